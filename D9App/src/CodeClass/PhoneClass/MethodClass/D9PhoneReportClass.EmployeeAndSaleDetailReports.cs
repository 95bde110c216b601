/*
 * Two mobile report endpoints read a JSON request, build parameterised T-SQL in strings, and
 * return the figures through PublicParmBackClass.PhoneBackResult. The first sums each employee's
 * sales from UV_WLT_SellInOut, and the second lists individual lines from sale bills and return
 * bills. Both methods run the same steps in order. They check the caller's LookAllUserSaleData
 * limit, add optional warehouse, employee, goods and Btype filters, and add the limits returned by
 * D9PhoneSystemClass.GetUserLimit. They then run one page of rows through the getDbHelper path
 * with SqlParameter objects, and one grand-total query through the Dapper path. Both parameter
 * sets must carry the same names, because either query may reference any of them.
 */
using System;
using System.Data;
using System.Text;
using System.Web;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Linq;
using System.IO;
using System.Web.Script.Serialization;
using DataTable = System.Data.DataTable;
using D9App.DBManager;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    public partial class D9PhoneReportClass:PhoneBaseClass
    {
        #region 查询二开员工销售数量
        /// <summary>
        /// Builds the per-employee sales report: one paged list of employees with their net
        /// quantity, average price, amount and margin, plus grand totals over the same filters.
        /// CountNub is the 1-based page number, and SortParam and SortType choose the ordering.
        /// </summary>
        public HttpResponseMessage GetEmployeeSaleReport(dynamic jsonData)
        {

            // Every filter field is later passed to Trim, and CountNub to int.Parse, so a missing
            // field or a page number that is not numeric throws before any query runs.
            GetEmployeeSaleReportRootObject rootObject = JsonConvert.DeserializeObject<GetEmployeeSaleReportRootObject>(jsonData.ToString().Trim());

            string loginid = rootObject.LoginID;
            string dbname = rootObject.DbName;
            // 部门权限
            string authoritysql = "";
            //判断是否能查看所有人业务员数据
            string showDataSql = "SELECT LimitValue FROM dbo.MdD9_UserLimit WHERE TypeID_=@LoginID AND LimitType='LookAllUserSaleData'";
            // If no LimitValue row exists, the null result becomes "0" and is treated the same as
            // an explicit "0", which restricts the report to bills created by the caller.
            if ((SQLDBManger.getDbDapperHelper(dbname).ExecuteScalar(showDataSql, new { LoginID = loginid ?? "" }) ?? "0").ToString() == "0")
            {
                // The restriction maps the caller's LoginID to a TypeID_ in MdD9_User and compares
                // it with s.creator, so it needs @LoginID in both parameter sets.
                authoritysql = " and s.creator=(SELECT TypeID_ FROM dbo.MdD9_User WHERE LoginID=@LoginID) ";
            }
            else
            {
                authoritysql = "";
            }

            //员工 条件
            if (rootObject.ETypeID == "00000")
            {
                // "00000" is treated as "all employees": clearing it makes the Length check below
                // skip the employee filter.
                rootObject.ETypeID = "";
            }

            // The same values are packaged twice. The anonymous object feeds the Dapper sum query,
            // and the SqlParameter array feeds QueryTable for the paged list, so adding a filter
            // means adding it to both.
            var dapperParams = new
            {
                PTypeID = rootObject.PTypeID.Trim(),
                KTypeID = rootObject.KTypeID.Trim(),
                BTypeID = rootObject.BTypeID.Trim(),
                ETypeID = rootObject.ETypeID.Trim(),
                BeginDate = rootObject.BeginDate.Trim(),
                EndDate = rootObject.EndDate.Trim(),
                LoginID = loginid ?? ""
            };

            SqlParameter[] Params = new SqlParameter[] {
                new SqlParameter("@KTypeID", rootObject.KTypeID.Trim()), 
                new SqlParameter("@PTypeID", rootObject.PTypeID.Trim()),
                new SqlParameter("@BTypeID", rootObject.BTypeID.Trim()), 
                new SqlParameter("@ETypeID", rootObject.ETypeID.Trim()),
                new SqlParameter("@BeginDate", rootObject.BeginDate.Trim()),
                new SqlParameter("@EndDate", rootObject.EndDate.Trim()),
                new SqlParameter("@LoginID", loginid ?? "")
                };

            StringBuilder sbSql = new StringBuilder();

            //搜索条件
            StringBuilder sbWhere = new StringBuilder();
            // 构造排序条件
            string sort = "";
            // BillDate is turned into a 'yyyy-mm-dd' string (style 20) and compared as text, so
            // BeginDate and EndDate must use that exact format to compare in date order.
            sbWhere.Append(" AND CONVERT(varchar(10), s.BillDate, 20) between @BeginDate AND @EndDate ");

            // Any SortParam other than "Qty" or "Total", including null, falls back to ordering by
            // employee code.
            if (rootObject.SortParam == "Qty")
            {
                sort = " ORDER BY gs.Qty ";
            }
            else if (rootObject.SortParam == "Total")
            {
                sort = " ORDER BY gs.DiscTotal  ";
            }
            else
            {
                sort = " ORDER BY  b.ETypeCode ";
            }

            // Only "0" adds DESC; any other SortType leaves the order ascending.
            if (rootObject.SortType == "0")
            {
                // 降序
                sort += " DESC ";
            }

            //whs条件
            if (rootObject.KTypeID.Length > 0)
            {
                // KTypeID matches either a single warehouse whose ID, as text, equals it, or every
                // warehouse whose type Path starts with it, so one value can select a whole branch
                // of the warehouse-type tree.
                sbWhere.Append(@" AND s.WhsID IN (SELECT BW.WhsID FROM BD_Whs BW WHERE (CAST(BW.WhsID AS VARCHAR(50))=@KTypeID) OR WhsTypeID IN (SELECT WhsTypeID FROM dbo.BD_Whs_Type BWT WHERE [Path] LIKE @KTypeID+'%')) ");
            }

            //employee 条件
            if (rootObject.ETypeID.Length > 0)
            {
                // In the list query the employee is matched by direct equality, while the sum
                // query below uses an IN subquery on BD_Employee.
                sbWhere.Append(" AND s.ElyID=@ETypeID ");
            }

            //good 条件
            if (rootObject.PTypeID.Length > 0)
            {
                sbWhere.Append(@" AND s.GoodsID IN (SELECT BG.GoodsID FROM BD_Goods BG WHERE (CAST(BG.GoodsID AS VARCHAR(50))=@PTypeID) OR GoodsTypeID IN (SELECT GoodsTypeID FROM dbo.BD_Goods_Type BGT WHERE [Path] LIKE @PTypeID+'%')) ");
            }

            //Btype 条件
            if (rootObject.BTypeID.Length > 0)
            {
                sbWhere.Append(@" AND s.BtypeID IN (SELECT BG.BTypeID FROM dbo.BD_Btype BG WHERE (CAST(BG.BTypeID AS VARCHAR(50))=@BTypeID) OR BG.BtypeTypeID IN (SELECT BtypeTypeID FROM dbo.BD_Btype_Type BGT WHERE [Path] LIKE @BTypeID+'%')) ");
            }
            // The row window comes from CountNub. If PageSize were 20, page 1 gives BETWEEN 0 AND
            // 20 and page 2 gives 21 AND 40. The INNER JOIN to GS drops employees with no matching
            // bills. Rows of BillType 201 add to the sums and rows of 202 subtract. Price is
            // DiscTotal/Qty, so Qty 4 and DiscTotal 100 give 25.000000, and it is '0' when Qty is
            // 0.
            sbSql.AppendFormat(@"SELECT * FROM (
                                    Select ROW_NUMBER() OVER ({0}) AS Row,b.ETypeID,b.ETypeCode,'' as ParID,'0' as Sonnum,b.ETypeName,  
                                    Cast(Cast(IsNull(GS.Qty,'0') as decimal(18,4)) as varchar(20)) as Qty,  
                                    CASE WHEN GS.Qty=0 THEN '0' ELSE Cast(Cast(IsNull(GS.DiscTotal/gs.Qty,'0') as decimal(18,6)) as varchar(20)) end as Price,      
                                    Cast(IsNull(GS.DiscTotal,'0') as varchar(20))  as Total,
                                    Cast(IsNull(MTotal,'0') as varchar(20)) as MTotal  
                                    From (
                                    SELECT db.ElyID AS ETypeID,db.ElyCode AS ETypeCode,db.ElyName AS ETypeName,0 AS Del FROM BD_Employee db --WHERE db.DeptId>0
                                    ) B
                                    INNER join  ( 
                                    SELECT s.ElyID AS ETypeID,
                                    ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.BSQty WHEN s.BillType=202 THEN -s.BSQty end),'0') AS Qty,
                                    ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.DiscTotal WHEN s.BillType=202 THEN -s.DiscTotal end),'0') AS DiscTotal,
                                    ISNULL(SUM(CASE WHEN s.BillType=201 THEN (s.DiscTotal-s.GoodsCostTotal) WHEN s.BillType=202 THEN -(s.DiscTotal-s.GoodsCostTotal) end),'0') AS MTotal 
                                     FROM dbo.UV_WLT_SellInOut s,dbo.BD_Employee g WHERE s.ElyID=g.ElyID 
                                    {1}
                                    " + authoritysql + @"
                                    " + D9PhoneSystemClass.GetUserLimit(loginid, "B", "0", "s.BtypeID", dbname, "") + @"
                                    " + D9PhoneSystemClass.GetUserLimit(loginid, "K", "0", "s.WhsID", dbname, "") + @"
                                    GROUP BY s.ElyID
                                    )GS						  
                                    on gs.ETypeID = b.ETypeID   
                                    where b.Del='0'  
                                    )  source WHERE Row BETWEEN {2} AND {3}
                                    ", sort, sbWhere.ToString(), int.Parse(rootObject.CountNub) == 1 ? (int.Parse(rootObject.CountNub) - 1) * PageSize : (int.Parse(rootObject.CountNub) - 1) * PageSize + 1, PageSize * int.Parse(rootObject.CountNub));

            Dictionary<string, dynamic> dic = new Dictionary<string, dynamic>();
            // The window is already written into the SQL as Row BETWEEN, and this flag is handed
            // to QueryTable together with it.
            dic["isNeedPaging"] = false;

            // The filter text is rebuilt for the sum query, reusing the same parameter names, so
            // both queries cover the same bills.
            sbWhere.Clear();
            sbWhere.Append(" AND CONVERT(varchar(10), s.BillDate, 20) between @BeginDate AND @EndDate ");

            if (rootObject.KTypeID.Length > 0)
            {
                sbWhere.Append(@" --仓库条件
                                        AND s.WhsID IN 
                                        (
                                        SELECT BW.WhsID FROM BD_Whs BW
                                        WHERE (CAST(BW.WhsID AS VARCHAR(50))=@KTypeID) OR WhsTypeID IN (SELECT WhsTypeID FROM dbo.BD_Whs_Type BWT WHERE [Path] LIKE @KTypeID+'%')
                                        ) ");
            }

            if (rootObject.ETypeID.Length > 0)
            {
                // The employee is matched through BD_Employee by comparing the ID cast to text,
                // unlike the direct equality used in the list query.
                sbWhere.Append(@"   --职员条件
                                        AND s.ElyID IN 
                                        (
                                        SELECT BG.ElyID FROM dbo.BD_Employee BG
                                        WHERE (CAST(BG.ElyID AS VARCHAR(50))=@ETypeID)
                                        ) ");
            }

            if (rootObject.PTypeID.Length > 0)
            {
                sbWhere.Append(@" --商品条件
                                        AND s.GoodsID IN 
                                        (
                                        SELECT BG.GoodsID FROM BD_Goods BG
                                        WHERE (CAST(BG.GoodsID AS VARCHAR(50))=@PTypeID) OR GoodsTypeID IN (SELECT GoodsTypeID FROM dbo.BD_Goods_Type BGT WHERE [Path] LIKE @PTypeID+'%')
                                        ) ");
            }

            if (rootObject.BTypeID.Length > 0)
            {
                sbWhere.Append(@" --客户条件
                                        AND s.BtypeID IN
                                        (
                                        SELECT BG.BTypeID FROM dbo.BD_Btype BG
                                        WHERE(CAST(BG.BTypeID AS VARCHAR(50)) = @BTypeID) OR BG.BtypeTypeID IN(SELECT BtypeTypeID FROM dbo.BD_Btype_Type BGT WHERE[Path] LIKE @BTypeID + '%')
                                        ) ");
            }

            // Grand totals use the same signed 201/202 sums without grouping. SumMlRate is margin
            // divided by amount times 100, so amount 200 and margin 50 give '25.00%', and it is
            // '0%' when the amount sum is 0.
            string sumSql = string.Format(@"SELECT 
                                        ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.BSQty WHEN s.BillType=202 THEN -s.BSQty end),'0') AS SumQty,
                                        ISNULL(SUM(CASE WHEN s.BillType=201 THEN s.DiscTotal WHEN s.BillType=202 THEN -s.DiscTotal end),'0') AS SumTotal,
                                        ISNULL(SUM(CASE WHEN s.BillType=201 THEN (s.DiscTotal-s.GoodsCostTotal) WHEN s.BillType=202 THEN -(s.DiscTotal-s.GoodsCostTotal) end),'0') AS SumMTotal,
                                        CASE WHEN SUM(CASE WHEN s.BillType=201 THEN s.DiscTotal WHEN s.BillType=202 THEN -s.DiscTotal end)=0 THEN '0%' ELSE CAST(CAST(SUM(CASE WHEN s.BillType=201 THEN (s.DiscTotal-s.GoodsCostTotal) WHEN s.BillType=202 THEN -(s.DiscTotal-s.GoodsCostTotal) end)/SUM(CASE WHEN s.BillType=201 THEN s.DiscTotal WHEN s.BillType=202 THEN -s.DiscTotal end)*100 AS DECIMAL(18,2)) AS NVARCHAR(18))+'%' END AS SumMlRate
                                        FROM dbo.UV_WLT_SellInOut s
                                        WHERE 1=1 {0}" + authoritysql + @"
                                        " + D9PhoneSystemClass.GetUserLimit(loginid, "B", "0", "s.BtypeID", dbname, "") + @"
                                        " + D9PhoneSystemClass.GetUserLimit(loginid, "K", "0", "s.WhsID", dbname, "") + @"
                                        ", sbWhere.ToString());

            // An aggregate without GROUP BY always returns exactly one row, so Rows[0] is present
            // even when no bill matches.
            DataTable dtTotal = SQLDBManger.getDbDapperHelper(dbname).QueryToDataTable(sumSql, dapperParams);

            Dictionary<string, dynamic> dt = new Dictionary<string, dynamic>();
            dt.Add("SumQty", dtTotal.Rows[0]["SumQty"].ToString().Trim());
            dt.Add("SumTotal", dtTotal.Rows[0]["SumTotal"].ToString().Trim());
            dt.Add("SumMTotal", dtTotal.Rows[0]["SumMTotal"].ToString().Trim());
            dt.Add("SumMlRate", dtTotal.Rows[0]["SumMlRate"].ToString().Trim());
            // The paged employee rows are returned under BodyList next to the totals. QueryTable
            // takes ADO.NET SqlParameter objects, not the Dapper object used for the totals.
            dt.Add("BodyList", SQLDBManger.getDbHelper(dbname).QueryTable(sbSql.ToString(), dic, Params));

            // "1" is passed as the first argument of PhoneBackResult, with an empty message and
            // the totals-plus-list dictionary.
            return PublicParmBackClass.PhoneBackResult("1", "", dt);
        }
        #endregion 

        #region 销售明细表
        /// <summary>
        /// Builds the sales detail report, one row per bill line, paged the same way as the
        /// employee report. Sale bills and return bills are merged, returns are given negative
        /// quantity and amount, and grand quantity and amount totals are returned alongside the
        /// page.
        /// </summary>
        public HttpResponseMessage GetSaleDetailReport(dynamic jsonData)
        {
            // As in the employee report, every filter field and CountNub must be present, because
            // Trim and int.Parse are applied to them.
            GetSaleDetailReportRootObject rootObject = JsonConvert.DeserializeObject<GetSaleDetailReportRootObject>(jsonData.ToString().Trim());

            string loginid = rootObject.LoginID;
            string dbname = rootObject.DbName;
            // 部门权限
            string authoritysql = "";
            //判断是否能查看所有人业务员数据
            string showDataSql = "SELECT LimitValue FROM dbo.MdD9_UserLimit WHERE TypeID_=@LoginID AND LimitType='LookAllUserSaleData'";
            if ((SQLDBManger.getDbDapperHelper(dbname).ExecuteScalar(showDataSql, new { LoginID = loginid ?? "" }) ?? "0").ToString() == "0")
            {
                // The restriction uses the a. alias because it is inserted into both arms of the
                // UNION below, once for sale bills and once for return bills.
                authoritysql = " and a.creator=(SELECT TypeID_ FROM dbo.MdD9_User WHERE LoginID=@LoginID) ";
            }
            else
            {
                authoritysql = "";
            }

            //商品 条件
            if (rootObject.PTypeID == "00000")
            {
                // Here "00000" means "all goods", and it clears PTypeID instead of the employee
                // filter.
                rootObject.PTypeID = "";
            }

            var dapperParams = new
            {
                PTypeID = rootObject.PTypeID.Trim(),
                KTypeID = rootObject.KTypeID.Trim(),
                BTypeID = rootObject.BTypeID.Trim(),
                ETypeID = rootObject.ETypeID.Trim(),
                BeginDate = rootObject.BeginDate.Trim(),
                EndDate = rootObject.EndDate.Trim(),
                LoginID = loginid ?? ""
            };

            SqlParameter[] Params = new SqlParameter[] {
                new SqlParameter("@KTypeID", rootObject.KTypeID.Trim()), 
                new SqlParameter("@PTypeID", rootObject.PTypeID.Trim()),
                new SqlParameter("@BTypeID", rootObject.BTypeID.Trim()), 
                new SqlParameter("@ETypeID", rootObject.ETypeID.Trim()),
                new SqlParameter("@BeginDate", rootObject.BeginDate.Trim()),
                new SqlParameter("@EndDate", rootObject.EndDate.Trim()),
                new SqlParameter("@LoginID", loginid ?? "")
                };

            StringBuilder sbSql = new StringBuilder();
            StringBuilder sbWhere = new StringBuilder();

            // The filters use exact equality on body columns, with no tree matching by Path as in
            // the employee report, and are applied outside the UNION so they cover both bill
            // kinds.
            sbWhere.Append(" AND CONVERT(varchar(10), body.BillDate, 20) between @BeginDate AND @EndDate ");

            if (rootObject.KTypeID.Length > 0)
            {
                sbWhere.Append(" AND body.WhsID=@KTypeID ");
            }

            if (rootObject.ETypeID.Length > 0)
            {
                sbWhere.Append(" AND body.ElyID=@ETypeID ");
            }

            if (rootObject.PTypeID.Length > 0)
            {
                sbWhere.Append(" AND body.PTypeID=@PTypeID ");
            }

            if (rootObject.BTypeID.Length > 0)
            {
                // b is the LEFT JOINed BD_Btype row, so a line whose BTypeID has no BD_Btype row
                // is excluded whenever this filter is set.
                sbWhere.Append(" AND b.BTypeID=@BTypeID ");
            }
            
            // Only bills with IsDraft=0 and Red=0 are read. Return lines negate BSQty, Qty and
            // DiscTotal but keep DiscPrice positive. The INNER JOIN to BD_Goods_Price on goods and
            // unit drops any line whose unit has no price row.
            string bodySql = @"SELECT a.BillNo AS BillNumberID,a.BillDate,a.BillCode,'Sale' AS BillType,a.ElyID,a.BtypeID AS BTypeID,b.WhsID
            ,b.GoodsID AS PTypeID,b.UnitID,p.Convfactor AS UnitRate,p.Unit AS UnitName,b.BSQty,b.Qty,b.DiscPrice,b.DiscTotal--,b.GoodsCostTotal,b.Total,b.DiscTotal,b.Discount,b.Tax,b.TaxRate
            FROM PD_SellBill a 
            INNER JOIN PD_SellDetail b ON a.BillNo = b.BillNo
            INNER JOIN dbo.BD_Goods_Price p ON b.GoodsID=p.GoodsID AND b.UnitID=p.UnitID
            WHERE a.IsDraft=0 AND a.Red=0 " + authoritysql + @"
            " + D9PhoneSystemClass.GetUserLimit(loginid, "B", "0", "a.BtypeID", dbname, "") + @"
            " + D9PhoneSystemClass.GetUserLimit(loginid, "K", "0", "a.WhsID", dbname, "") + @"
            UNION ALL
            SELECT a.BillNo AS BillNumberID,a.BillDate,a.BillCode,'SaleBack' AS BillType,a.ElyID,a.BtypeID AS BTypeID,b.WhsID
            ,b.GoodsID AS PTypeID,b.UnitID,p.Convfactor AS UnitRate,p.Unit AS UnitName,-b.BSQty,-b.Qty,b.DiscPrice,-b.DiscTotal--,b.GoodsCostTotal,b.Total,b.DiscTotal,b.Discount,b.Tax,b.TaxRate
            FROM PD_SellRetBill a 
            INNER JOIN PD_SellRetDetail b ON a.BillNo = b.BillNo
            INNER JOIN dbo.BD_Goods_Price p ON b.GoodsID=p.GoodsID AND b.UnitID=p.UnitID
            WHERE a.IsDraft=0 AND a.Red=0  " + authoritysql + @"
            " + D9PhoneSystemClass.GetUserLimit(loginid, "B", "0", "a.BtypeID", dbname, "") + @"
            " + D9PhoneSystemClass.GetUserLimit(loginid, "K", "0", "a.WhsID", dbname, "") + @" ";

            // Rows are numbered newest bill date first. The INNER JOIN to BD_Goods also drops
            // lines whose goods row is missing. Numbers are cast to NVARCHAR(18), and the window
            // follows the same CountNub rule as the employee report.
            sbSql.AppendFormat(@"SELECT * FROM (
            SELECT ROW_NUMBER() OVER (ORDER BY body.BillDate desc) AS Row,body.BillNumberID,CONVERT(varchar(10), body.BillDate, 20) AS BillDate,body.BillCode,body.BillType,body.BTypeID,ISNULL(b.BTypeCode,'') AS BTypeCode,ISNULL(b.BTypeName,'') AS BTypeName,
            body.PTypeID,ISNULL(g.GoodsNo,'') AS PTypeCode,ISNULL(g.GoodsName,'') AS PTypeName,g.Spec AS Standard,g.Model AS Type,
            g.Place AS Area,body.UnitID,CAST(body.UnitRate AS NVARCHAR(18)) AS UnitRate,body.UnitName,CAST(body.Qty AS NVARCHAR(18)) AS UnitQty,
            CAST(body.DiscPrice AS NVARCHAR(18)) AS UnitPrice,CAST(body.DiscTotal AS NVARCHAR(18)) AS Total
             FROM (
            {0}
            ) body 
            LEFT JOIN dbo.BD_Btype b ON b.BTypeID = body.BTypeID
            INNER JOIN dbo.BD_Goods g ON g.GoodsID=body.PTypeID
            WHERE 1=1 {1}
            )  source WHERE Row BETWEEN {2} AND {3}", 
            bodySql,sbWhere.ToString(),
            int.Parse(rootObject.CountNub) == 1 ? (int.Parse(rootObject.CountNub) - 1) * PageSize : (int.Parse(rootObject.CountNub) - 1) * PageSize + 1, 
            PageSize * int.Parse(rootObject.CountNub));

            Dictionary<string, dynamic> dic = new Dictionary<string, dynamic>();
            dic["isNeedPaging"] = false;

            // The totals reuse bodySql and the same filters. SumQty sums BSQty, while the list
            // shows Qty as UnitQty, so the two may differ.
            string sumSql = string.Format(@"SELECT ISNULL(CAST(SUM(body.BSQty) AS NVARCHAR(18)),'0') AS SumQty,ISNULL(CAST(SUM(body.DiscTotal) AS NVARCHAR(18)),'0') AS SumTotal
             FROM (
            {0}
            ) body 
            LEFT JOIN dbo.BD_Btype b ON b.BTypeID = body.BTypeID
            INNER JOIN dbo.BD_Goods g ON g.GoodsID=body.PTypeID
            WHERE 1=1 {1} ", bodySql, sbWhere.ToString());

            DataTable dtTotal = SQLDBManger.getDbDapperHelper(dbname).QueryToDataTable(sumSql, dapperParams);

            Dictionary<string, dynamic> dt = new Dictionary<string, dynamic>();
            // The single aggregate row gives the totals, with '0' when nothing matches because of
            // ISNULL.
            dt.Add("SumQty", dtTotal.Rows[0]["SumQty"].ToString().Trim());
            dt.Add("SumTotal", dtTotal.Rows[0]["SumTotal"].ToString().Trim());
            dt.Add("BodyList", SQLDBManger.getDbHelper(dbname).QueryTable(sbSql.ToString(), dic, Params));

            // The response has the same shape as the employee report but without SumMTotal and
            // SumMlRate.
            return PublicParmBackClass.PhoneBackResult("1", "", dt);
        }
        #endregion

    }
}
