/*
 * Serves three phone report endpoints: expense analysis by account, the ledger lines behind one
 * expense account, and virtual-warehouse stock. Each method deserializes `jsonData` into its own
 * request model and runs its queries on the database named by `DbName`. Each then packs named
 * entries into a dictionary and returns it through `PhoneBackResult` with status "1". The expense
 * methods load the full result and page it in memory, while the stock method passes the page
 * number to a stored procedure. The nested stock request models declared first are not read by
 * these three methods.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Net.Http;
using System.Data;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Newtonsoft.Json;
using D9App.DBManager;
namespace D9App.CodeClass.PhoneClass.MethodClass
{
    /// <summary>
    /// Phone端报表接口
    /// </summary>
    public partial class D9PhoneReportClass : PhoneBaseClass 
    {
        /// <summary>
        /// 数据对象模型
        /// </summary>
        protected class GetStockReportRootObject
        {
            /// <summary>
            /// Every member here except `classLinear` and `NotZero` is a string, so IDs and the
            /// page number `CountNub` arrive as text and must be converted by whoever reads them.
            /// </summary>
            public string DbName { get; set; }
            public string KTypeID_ { get; set; }
            public string PTypeID_ { get; set; }
            public string CountNub { get; set; }
            public string CodeWord { get; set; }
            public string LoginID { get; set; }
            public string STypeID_ { get; set; }
            /// <summary>
            /// 商品分类层级
            /// </summary>
            public int classLinear { get; set; }
            /// <summary>
            /// 是否过滤零库存
            /// </summary>
            public int NotZero { get; set; }
            /// <summary>
            /// 排序字段
            /// </summary>
            public string SortParam { get; set; }
            /// <summary>
            /// 排序类型
            /// </summary>
            public string SortType { get; set; }
            public string SortID { get; set; }

        }

        /// <summary>
        /// 数据对象模型
        /// </summary>
        protected class GetStockAreaReportRootObject
        {
            /// <summary>
            /// Only `NotZero` is typed as int in this model; the rest, including `CountNub` and
            /// `CargoID`, stay strings.
            /// </summary>
            public string DbName { get; set; }
            public string LoginID { get; set; }
            public string SortID { get; set; }
            public string PTypeID_ { get; set; }
            public string KTypeID_ { get; set; }
            public string STypeID_ { get; set; }
            public string CountNub { get; set; }
            public string CargoID { get; set; }
            /// <summary>
            /// 是否过滤零库存
            /// </summary>
            public int NotZero { get; set; }

        }
        /// <summary>
        /// Inherits from `PubInterModel`, so the date range, IDs, sort fields and page number
        /// declared here are added to whatever that base class declares.
        /// </summary>
        public class GetStockDetailReportRootObject : PubInterModel
        {
            public string BeginDate { get; set; }
            public string EndDate { get; set; }
            public string PTypeID { get; set; }
            public string KTypeID { get; set; }
            public string SortParam { get; set; }
            public string SortType { get; set; }
            public string CountNub { get; set; }
        }
        protected partial class GetBTypeAPTotalReportRootObject
        {
            public string DbName { get; set; }
            public string STypeID_ { get; set; }
            public string BTypeID_ { get; set; }
            public string CountNub { get; set; }
            public string LoginID { get; set; }
        }

        /// <summary>
        /// 获取费用分析报表数据
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage GetExpenseReport(object jsonData)
        {
            // The raw request object is turned into text by interpolation and trimmed before
            // Json.NET parses it.
            var model = JsonConvert.DeserializeObject<GetExpenseReportModel>($"{jsonData}".Trim());
            Dictionary<string, object> dicPages = new Dictionary<string, object>();
            //表体
            string strWhere = string.Empty;
            //条件过滤
            strWhere = "  BillDate BETWEEN @BeginDate AND  @EndDate";
            // The sort column is spliced into the SQL text, so only identifier-like values pass,
            // such as "fc.FinanceNO". A value like "ATypeCode desc" contains a space, so it fails
            // and the order falls back to ATypeCode.
            string sortParam = Regex.IsMatch($"{model.SortParam}", @"^[A-Za-z_][A-Za-z0-9_\.]*$") ? model.SortParam : "ATypeCode";
            string strOrder = string.Empty;
            // Only SortType "0" sorts descending; any other value, including null, sorts
            // ascending.
            if (model.SortType == "0")
            {
                strOrder = $" order by {sortParam} desc ";
            }
            else
            {
                strOrder = $" order by {sortParam} ASC";
            }


            // The union yields two rows per account, each with the other column zero-filled.
            // BQTotal is the JTotal-DTotal change inside the date range, and Total is the
            // cumulative change up to EndDate. For example, 100 in range and 30 before BeginDate
            // give PeriodChangeTotal 100 and SumChangeTotal 130. Only leaf accounts (SonNum=0)
            // under path '00003' with lvl>1, excluding 5401, non-red rows and the listed bill
            // types are summed.
            string strSumSql = $@"SELECT	SUM(b.Total) as SumChangeTotal,SUM(b.BQTotal) as PeriodChangeTotal 
					FROM BD_Finance fc
					INNER JOIN
					(SELECT FinanceID,SUM(JTotal-DTotal) AS BQTotal,0 AS Total  FROM PD_ListTable WHERE    {strWhere} AND BillTypeID IN (403,404,503,502,101,102,201,202,401,402)	AND Red=0 GROUP BY FinanceID
					  UNION ALL
					  SELECT FinanceID,0 AS BQTotal ,SUM(JTotal-DTotal) AS Total  FROM PD_ListTable WHERE    BillDate  <= @EndDate AND BillTypeID IN (403,404,503,502,101,102,201,202,401,402)	AND Red=0 GROUP BY FinanceID
					)b ON fc.FinanceID = b.FinanceID WHERE FinanceNO<>'5401' AND Path LIKE '00003%' AND lvl>1 AND SonNum=0    
                   {D9PhoneSystemClass.GetUserLimit(model.LoginID, "A", "0", "fc.FinanceID",model.DbName,"")}";
            // Uses the same union and filters as the totals query but groups per account, exposes
            // the account as ATypeID/ATypeName/ATypeCode, and appends the chosen ordering.
            string strSql = $@"SELECT	fc.FinanceID AS ATypeID,fc.FinanceName AS ATypeName,fc.FinanceNO AS ATypeCode,SUM(b.Total) SumChangeTotal,SUM(b.BQTotal) PeriodChangeTotal
					FROM BD_Finance fc
					INNER JOIN
					(SELECT FinanceID,SUM(JTotal-DTotal) AS BQTotal,0 AS Total  FROM PD_ListTable WHERE  {strWhere} AND BillTypeID IN (403,404,503,502,101,102,201,202,401,402)	AND Red=0 GROUP BY FinanceID
					  UNION ALL
					  SELECT FinanceID,0 AS BQTotal ,SUM(JTotal-DTotal) AS Total  FROM PD_ListTable WHERE    BillDate  <= @EndDate AND BillTypeID IN (403,404,503,502,101,102,201,202,401,402)	AND Red=0 GROUP BY FinanceID
					)b ON fc.FinanceID = b.FinanceID WHERE FinanceNO<>'5401' AND Path LIKE '00003%' AND lvl>1 AND SonNum=0 
                   {D9PhoneSystemClass.GetUserLimit(model.LoginID, "A", "0", "fc.FinanceID", model.DbName,"")}
            GROUP BY fc.FinanceID,fc.FinanceName ,fc.FinanceNO {strOrder}";

            // Dates are bound as parameters, and @EndDate is shared by both union branches.
            var ps = new { BeginDate = model.BeginDate, EndDate = model.EndDate };
            DataTable dt = SQLDBManger.getDbDapperHelper(model.DbName).QueryToDataTable(strSql, ps);
            DataTable Sumdt = SQLDBManger.getDbDapperHelper(model.DbName).QueryToDataTable(strSumSql, ps);

            Dictionary<string, object> dicts = new Dictionary<string, object>();
            // An aggregate without GROUP BY still returns one row, but with no matching rows its
            // sums are NULL. Totals are therefore read only when the per-account query found rows,
            // and "0" strings are written otherwise.
            if (dt.Rows.Count > 0)
            {
                dicts.Add("PeriodChangeTotal", $"{Sumdt.Rows[0]["PeriodChangeTotal"]}");
                dicts.Add("SumChangeTotal", $"{Sumdt.Rows[0]["SumChangeTotal"]}");
            }
            else
            {
                dicts.Add("PeriodChangeTotal", "0");
                dicts.Add("SumChangeTotal", "0");
            }
            dicPages.Add("SummarizedData", dicts);

            D9PhoneSystemClass d9PhoneSystemClass = new D9PhoneSystemClass();
            // `GetPageTable` receives a zero-based page index, so CountNub "1" becomes 0.
            // `int.Parse` throws on a null or non-numeric CountNub.
            dt = d9PhoneSystemClass.GetPageTable(dt, int.Parse(model.CountNub) - 1);
            dicPages.Add("BodyList", dt);

            // Status "1" with an empty message; the dictionary holds SummarizedData and BodyList.
            return PublicParmBackClass.PhoneBackResult("1", "", dicPages);
        }
        /// <summary>
        /// 获取费用明细数据
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage GetExpenseDetailReport(object jsonData)
        {
            var model = JsonConvert.DeserializeObject<GetATypeDetailReportModel>($"{jsonData}".Trim());
            Dictionary<string, object> dicPages = new Dictionary<string, object>();
            //表体
            string strWhere = string.Empty;
            //条件过滤
            strWhere = "  BillDate BETWEEN @BeginDate AND  @EndDate";
            // The defaulting rule is the same as in `GetExpenseReport`, but the fallback column is
            // BillDate.
            string sortParam = Regex.IsMatch($"{model.SortParam}", @"^[A-Za-z_][A-Za-z0-9_\.]*$") ? model.SortParam : "BillDate";
            string strOrder = string.Empty;
            if (model.SortType == "0")
            {
                // BillID and DetailID follow in the same direction as tie-breakers, so rows with
                // equal sort keys keep a fixed order between pages. DetailID is always 0 in the
                // select, so BillID decides the ties.
                strOrder = $" order by {sortParam} desc, BillID desc, DetailID desc ";
            }
            else
            {
                strOrder = $" order by {sortParam} ASC, BillID ASC, DetailID ASC ";
            }

            // Nine bill sources are unioned, each labelled with a BillType string. Purchase and
            // sale tables get constant type IDs 101/102/201/202, while the others filter on their
            // own BillTypeID. Drafts and red bills are excluded, and the date range applies to the
            // bill header. The union joins back to PD_ListTable on both BillNo and BillTypeID, so
            // only ledger lines of account @ATypeID are kept. Partner and employee use LEFT JOINs,
            // so a missing one leaves NULL columns instead of dropping the row. Style 21 formats
            // BillDate as yyyy-mm-dd hh:mi:ss.mmm.
            string strSql = $@"		
        			SELECT a.BillNo AS BillID,0 AS DetailID,bill.BillType AS  BillType,CONVERT(NVARCHAR(120),bill.BillDate,21) AS BillDate,
					BillCode,a.JTotal-a.DTotal AS  ATypeTotal,bill.Summary AS Comment, Description AS Summary,PosTime  AS AccountTime,
					bb.BTypeID, bb.BTypeCode, bb.BTypeName, be.ElyID AS ETypeID, be.ElyCode AS ETypeCode, be.ElyName AS ETypeName FROM PD_ListTable  a INNER JOIN (
					SELECT bill.BillNo ,'PayableAddBill' as BillType,bill.BillTypeID,bill.BillCode,bill.PosTime,bill.CreateTime,bill.BillDate,bill.Summary,bill.[Description],bill.BTypeID,bill.ElyID 
								FROM MF_ARAPBill bill  WHERE {strWhere}  AND bill.IsDraft=0 and  bill.Red=0 AND bill.BillTypeID=503 
					UNION ALL
					SELECT bill.BillNo ,'ReceivableReduceBill' as BillType,bill.BillTypeID,bill.BillCode,bill.PosTime,bill.CreateTime,bill.BillDate,bill.Summary,bill.[Description],bill.BTypeID,bill.ElyID 
								FROM MF_ARAPBill bill  WHERE {strWhere}  AND bill.IsDraft=0  AND  bill.Red=0 AND bill.BillTypeID=502 
					UNION ALL
					SELECT bill.BillNo ,'CashBill' as BillType,bill.BillTypeID,bill.BillCode,bill.PosTime,bill.CreateTime,bill.BillDate,bill.Summary,bill.[Description],bill.BTypeID,bill.ElyID 
								FROM MF_FeeRecBill bill  WHERE {strWhere}  AND bill.IsDraft=0  AND  bill.Red=0 AND bill.BillTypeID=403 
					UNION ALL
					SELECT bill.BillNo ,'MoneyBill' as BillType,bill.BillTypeID,bill.BillCode,bill.PosTime,bill.CreateTime,bill.BillDate,bill.Summary,bill.[Description],bill.BTypeID,bill.ElyID 
								FROM MF_FeeRecBill bill  WHERE {strWhere}  AND bill.IsDraft=0  AND  bill.Red=0 AND bill.BillTypeID=404 
                    -- 采购入库单
					UNION ALL
					SELECT bill.BillNo ,'Buy' as BillType,101 AS BillTypeID,bill.BillCode,bill.PosTime,bill.CreateTime,bill.BillDate,bill.Summary,bill.[Description],bill.BTypeID,bill.ElyID 
								FROM PD_PchBill bill  WHERE  {strWhere}   AND bill.IsDraft=0  AND  bill.Red=0  
					 -- 采购退货单
					UNION ALL
					SELECT bill.BillNo ,'BuyBack' as BillType,102 AS BillTypeID,bill.BillCode,bill.PosTime,bill.CreateTime,bill.BillDate,bill.Summary,bill.[Description],bill.BTypeID,bill.ElyID 
								FROM PD_PchRetBill bill  WHERE   {strWhere}    AND bill.IsDraft=0  AND  bill.Red=0  
					 -- 销售出库单
					UNION ALL
					SELECT bill.BillNo ,'Sale' as BillType,201 AS BillTypeID,bill.BillCode,bill.PosTime,bill.CreateTime,bill.BillDate,bill.Summary,bill.[Description],bill.BTypeID,bill.ElyID 
								FROM PD_SellBill bill  WHERE  {strWhere}    AND bill.IsDraft=0  AND  bill.Red=0  
					-- 销售退货单
					UNION ALL
					SELECT bill.BillNo ,'SaleBack' as BillType,202 AS BillTypeID,bill.BillCode,bill.PosTime,bill.CreateTime,bill.BillDate,bill.Summary,bill.[Description],bill.BTypeID,bill.ElyID 
								FROM PD_SellRetBill bill  WHERE  {strWhere}   AND bill.IsDraft=0  AND  bill.Red=0  
					-- 付款单
					UNION ALL
					SELECT bill.BillNo ,'PayBill' as BillType,bill.BillTypeID,bill.BillCode,bill.PosTime,bill.CreateTime,bill.BillDate,bill.Summary,bill.[Description],bill.BTypeID,bill.ElyID 
								FROM MF_PayRecBill bill  WHERE   {strWhere}    AND bill.IsDraft=0  AND  bill.Red=0   AND bill.BillTypeID=401 
					-- 收款单
					UNION ALL
					SELECT bill.BillNo ,'CollectionBill' as BillType,bill.BillTypeID,bill.BillCode,bill.PosTime,bill.CreateTime,bill.BillDate,bill.Summary,bill.[Description],bill.BTypeID,bill.ElyID 
								FROM MF_PayRecBill bill  WHERE   {strWhere}    AND bill.IsDraft=0  AND  bill.Red=0   AND bill.BillTypeID=402 
					) bill ON bill.BillNo = a.BillNo   AND bill.BillTypeID = a.BillTypeID
					LEFT JOIN  dbo.BD_Btype bb ON bb.BTypeID = bill.BTypeID
					LEFT JOIN dbo.BD_Employee be ON be.ElyID = bill.ElyID 
					WHERE a.FinanceID=@ATypeID {D9PhoneSystemClass.GetUserLimit(model.LoginID, "B", "0", "bb.BtypeID", model.DbName,"")}{strOrder}";

            // ATypeID is bound as a parameter alongside the two dates to pick the account whose
            // lines are listed.
            var ps = new { BeginDate = model.BeginDate, EndDate = model.EndDate, ATypeID = model.ATypeID };
            DataTable dt = SQLDBManger.getDbDapperHelper(model.DbName).QueryToDataTable(strSql, ps);
            D9PhoneSystemClass d9PhoneSystemClass = new D9PhoneSystemClass();
            // Paging works as in `GetExpenseReport`: all matching lines are loaded, then one page
            // is cut out from CountNub minus one.
            dt = d9PhoneSystemClass.GetPageTable(dt, int.Parse(model.CountNub) - 1);
            dicPages.Add("BodyList", dt);

            return PublicParmBackClass.PhoneBackResult("1", "", dicPages);
        }
        /// <summary>
        /// 获取虚仓库存报表数据
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage GetVirtualStockReport(object jsonData)
        {
            // Unlike the expense reports, sorting, filtering and paging all happen inside the
            // stored procedure.
            Dictionary<string, object> dicPages = new Dictionary<string, object>();
            var model = JsonConvert.DeserializeObject<GetVirtualStockReportModel>($"{jsonData}".Trim());

            //查询条件-库存=>日期、仓库
            string strSortStr = "";
            // "Default" maps to goodsno and "Qty" to vqty; any other SortParam, including null,
            // sorts by Total. SortType "0" adds desc. The order string is built only from these
            // literals and is passed as a parameter.
            if (model.SortParam == "Default") { strSortStr = model.SortType == "0" ? "goodsno desc" : " goodsno "; }
            else if (model.SortParam == "Qty") { strSortStr = model.SortType == "0" ? "vqty desc" : " vqty "; }
            else { strSortStr = model.SortType == "0" ? "Total desc" : " Total "; }
            // Missing product or warehouse IDs become "" so the Trim calls below do not throw.
            if (string.IsNullOrEmpty(model.PTypeID)) { model.PTypeID = ""; }
            if (string.IsNullOrEmpty(model.KTypeID)) { model.KTypeID = ""; }
            // PageNo is passed unchanged with no minus-one adjustment, and the page size is fixed
            // at 50. LoginID and NotZero are not defaulted, so they must be present or Trim
            // throws.
            var ps = new
            {
                PageNo = model.CountNub,
                PageSize = "50",
                WhsID = model.KTypeID.Trim(),
                GoodsID = model.PTypeID.Trim(),
                OperatorID = model.LoginID.Trim(),
                OrderStr = strSortStr,
                NotZero = model.NotZero.Trim()
            };
            // Each procedure argument is named explicitly. The inline -- notes end at each line
            // break, so every argument stays on its own line.
            string strSql = $@" exec [PR_MdD9_VirtualStock]  @PageNo  =@PageNo,                      --页码
                             @PageSize  = @PageSize,                    --页大小
	                         @WhsID  =@WhsID,            --仓库ID		
	                         @GoodsID  = @GoodsID,            --商品ID	
	                         @OperatorID  = @OperatorID,                  --操作员ID
	                         @OrderStr  =@OrderStr,            --排序字符串  
	                         @NotZero =@NotZero";
           // A DataSet is used because the procedure can return several result sets: the page rows
           // first and the totals second.
           DataSet ds1 = SQLDBManger.getDbDapperHelper(model.DbName).QueryToDataSet(strSql, ps);
            // Totals come from the first row of the second result set. With one or no result sets,
            // zeros and an empty table are returned even if a first table exists.
            if (ds1.Tables.Count > 1)//返回汇总值
            {
                dicPages.Add("SumQty", $"{ds1.Tables[1].Rows[0]["Qty"]}");
                dicPages.Add("SumTotal", $"{ds1.Tables[1].Rows[0]["Total"]}");
                dicPages.Add("BodyList", ds1.Tables[0]);
            }
            else//返回空的Table
            {
                // The zero totals are strings, matching the text form produced by the interpolated
                // values above.
                dicPages.Add("SumQty", "0");
                dicPages.Add("SumTotal", "0");
                dicPages.Add("BodyList", new DataTable());
            }
            //JSON返回父类-数据
            return PublicParmBackClass.PhoneBackResult("1", "", dicPages);
        }
    }
}
