/*
 * Answers report queries from a phone client. Each public method deserializes its JSON payload
 * into a request object, builds T-SQL text, runs it through the Dapper helper picked by the
 * request's DbName with a 60-second timeout, and wraps the result in a PhoneBackResult, with
 * status "1" on success. The methods share no fields, so they can be called in any order. They
 * return serial numbers for a bill, recent price history for goods, current-month sales and
 * collection totals for a creator, and balances for a comma-separated list of BTypeID values.
 */
using D9App.DBManager;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    /// <summary>
    /// 报表读取
    /// </summary>
    public partial class D9PhoneReportClass : PhoneBaseClass
    {
        /// <summary>
        /// Returns the DetailID and Serial pairs of one bill, optionally narrowed to one detail
        /// row.
        /// </summary>
        public HttpResponseMessage GetSerialBill(dynamic jsonData)
        {
            StringBuilder DapperSeria = new StringBuilder();

            GetSerialBillRootObject Data = JsonConvert.DeserializeObject<GetSerialBillRootObject>(jsonData.ToString().Trim());
            // DetailID may be absent, so it becomes an empty string to keep Trim from failing; it
            // is bound only when the DID filter below is added.
            var parms = new { BillNumberID = Data.BillNumberID.Trim(), DetailID = (Data.DetailID ?? "").Trim() };
            StringBuilder where = new StringBuilder();
            // The filter starts with AND because the query appends it after an existing WHERE
            // condition.
            if (!string.IsNullOrEmpty(Data.DetailID))
            {
                where.Append("AND d.DID=@DetailID ");
            }
            where.Append("AND d.BillNo=@BillNumberID ");

            // The bill type picks a detail table and a serial table that share the same join
            // columns. Buy and BuyBack are checked apart from the else-if chain, which does not
            // overwrite them because none of its branches match those values.
            string photoTable = string.Empty, thumbnailTable = string.Empty;
            if (Data.BillType == "Buy")
            {
                photoTable = "PD_PchDetail";
                thumbnailTable = "PD_PchSerial";
            }
            if (Data.BillType == "BuyBack")
            {
                photoTable = "PD_PchRetDetail";
                thumbnailTable = "PD_PchRetSerial";
            }
            if (Data.BillType == "Sale")
            {
                photoTable = "PD_SellDetail";
                thumbnailTable = "PD_SellSerial";
            }
            else if (Data.BillType == "SaleBack")
            {
                photoTable = "PD_SellRetDetail";
                thumbnailTable = "PD_SellRetSerial";
            }
            else if (Data.BillType == "OtherOutBill" || Data.BillType == "OtherInBill")
            {
                photoTable = "PD_InOutWhsDetail";
                thumbnailTable = "PD_InOutWhsSerial";
            }
            else if (Data.BillType == "SameMove")
            {
                photoTable = "PD_AllotDetail";
                thumbnailTable = "PD_AllotSerial";
            }
            else if (Data.BillType == "LoseBill" || Data.BillType == "OverFlowBill")
            {
                photoTable = "PD_LossSpillDetail";
                thumbnailTable = "PD_LossSpillSerial";
            }

            // An empty name means the bill type matched no branch (for example null or
            // "Transfer"). The call then returns status "0" with a message instead of querying.
            if (photoTable.Length == 0)
            {
                return PublicParmBackClass.PhoneBackResult("0", "当前单据不支持查看序列号", "");
            }

            // The table names come only from the fixed strings above, while the bill number and
            // detail ID stay as parameters. Detail and serial rows are joined on DID = BillDID.
            DapperSeria.AppendFormat(@"SELECT d.DID AS DetailID,s.Serial FROM dbo.{0} d,dbo.{1} s WHERE d.DID=s.BillDID {2}", photoTable, thumbnailTable, where.ToString());

            return PublicParmBackClass.PhoneBackResult("1", "", SQLDBManger.getDbDapperHelper(Data.DbName).QueryToDataTable(DapperSeria.ToString(), parms, null, 60, null));
        }

        /// <summary>
        /// 最近价格追踪
        /// </summary>
        public HttpResponseMessage GetPriceTrackOnLine(dynamic jsonData)
        {
            // Holds the extra WHERE text for goods and business filters and is appended after
            // "where 1=1".
            string SelectPTypeID = ""; //搜索的商品ID
            //接收参数
            GetPriceTrackOnLineRootObject Para = JsonConvert.DeserializeObject<GetPriceTrackOnLineRootObject>(jsonData.ToString().Trim());
            //定义动态查询参数
            var parms = new { PTypeID_ = Para.PTypeID.Trim(), BTypeID_ = Para.BTypeID.Trim() };

            // A single ID is bound as a parameter. Several comma-separated IDs are written into an
            // IN list after apostrophes and parentheses have been stripped.
            if (Para.PTypeID.Trim().ToString() != "")
            {
                string safePTypeID = Para.PTypeID.Replace("'", "").Replace("(", "").Replace(")", "");
                try
                {
                    // Splitting "G1" gives one part, so the parameter form is used; "G1,G2" gives
                    // two parts, so the IN form is used.
                    if (Para.PTypeID.Split(',').Length == 1)
                    {
                        SelectPTypeID = " and  a.GoodsID=@PTypeID_ ";
                    }
                    else
                    {
                        SelectPTypeID = " and a.GoodsID in(" + safePTypeID + ") ";
                    }
                }
                catch
                {
                    // Fallback that embeds the stripped value as one quoted literal.
                    SelectPTypeID = " and  a.GoodsID='" + safePTypeID + "' ";
                }

                // Because the IDs contain no parentheses, the only parentheses here are those of
                // the IN wrapper. For example, " and a.GoodsID in(G1,G2) " becomes " and a.GoodsID
                // in('G1','G2') ".
                if (SelectPTypeID.Contains(','))
                {
                    SelectPTypeID = SelectPTypeID.Replace("(", "('").Replace(",", "','").Replace(")", "')");
                }
            }

            // The business filter is added only when BTypeID is non-empty. Both IDs must be
            // non-null, since Trim is called on them when the parameters are built.
            if (Para.BTypeID.Trim().ToString() != "")
            {
                SelectPTypeID += " and a.BtypeID=@BTypeID_ ";
            }

            //定义命令文本
            StringBuilder sql = new StringBuilder();
            // Price rows are joined to the goods price table on unit and goods, and to the units
            // table on unit name, to return UnitID_. Null prices and discounts become 0 with four
            // decimals, and GROUP BY removes duplicate rows that the joins produce.
            sql.AppendFormat(@"SELECT  b.UnitID_ as UnitID,BTypeID,a.GoodsID AS PTypeID, Cast(ISNULL(a.PchPrice,'0') as decimal(18,4))   AS BuyPrice, 
                                Cast(Cast(ISNULL(a.SellDis,'0') as decimal(18,4)) as decimal(18,4))  SaleDiscount, Cast(Cast(ISNULL(a.PchDis,'0') as decimal(18,4)) as decimal(18,4)) BuyDiscount,     
                                Cast(Cast(ISNULL(a.SellPrice,'0') as decimal(18,4)) as decimal(18,4))  AS SalePrice,SellDate SaleDate,PchDate BuyDate    
                                FROM PD_PriceTrail a, MdD9_units b, BD_Goods_Price c
                                where 1=1  {0}  AND a.UnitID=c.UnitID AND a.GoodsID=c.GoodsID  AND b.FullName=c.Unit
                                 group by b.UnitID_,BtypeID ,a.GoodsID ,a.PchPrice,a.PchDis,a.PchDate,a.SellDate,a.SellDis,a.SellPrice", SelectPTypeID);

            DataTable PriceTrackList = SQLDBManger.getDbDapperHelper(Para.DbName).QueryToDataTable(sql.ToString(), parms, null, 60, null);
            return PublicParmBackClass.PhoneBackResult("1", "", PriceTrackList);
        }

        /// <summary>
        /// 用户月度总和主界面数据
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage GetUserMonthSaleMainData(dynamic jsonData)
        {
            string beginDate = string.Empty;
            string endDate = string.Empty;
            // AddDays(1 - Day) moves to the first of the month. On day 15 it subtracts 14 days.
            beginDate = DateTime.Now.AddDays(1 - DateTime.Now.Day).Date.ToString("yyyy-MM-dd");
            // The first of next month minus one second is the last day of this month at 23:59:59.
            // Only the date part is kept, so endDate is the last day's date.
            endDate = DateTime.Now.AddDays(1 - DateTime.Now.Day).Date.AddMonths(1).AddSeconds(-1).ToString("yyyy-MM-dd");

            GetUserMonthSaleMainDataRootObject startData = JsonConvert.DeserializeObject<GetUserMonthSaleMainDataRootObject>(jsonData.ToString().Trim());

            //定义动态查询参数
            var parms = new { D9UserID = startData.D9UserID.Trim(), beginDate = beginDate, endDate = endDate };

            // Runs two batches. The first sums discounted sale detail totals minus sale-return
            // totals for the creators listed in D9UserID, split on commas. The second returns
            // received total minus privilege for bill type 402, plus sale PayRecTotal, minus
            // sale-return PayRecTotal, with each missing sum counted as 0.
            string sql = string.Format(@"SET NOCOUNT ON;
                                            ;WITH SumData
                                            AS (SELECT SUM(dtl.DiscTotal) [SaleTotalST] FROM PD_SellBill p
                                                INNER JOIN PD_SellDetail dtl ON p.BillNo = dtl.BillNo
                                                INNER JOIN dbo.UF_OT_Split_Int(@D9UserID, ',') _PEly ON _PEly.typeid = p.Creator
                                                WHERE dtl.BillDate BETWEEN @beginDate AND @endDate AND p.IsDraft = 0 AND p.Red = 0
                                            	UNION ALL
                                                SELECT SUM(dtl.DiscTotal) * -1 [SaleTotalST] FROM PD_SellRetBill p
                                                INNER JOIN PD_SellRetDetail dtl ON p.BillNo = dtl.BillNo
                                                INNER JOIN dbo.UF_OT_Split_Int(@D9UserID, ',') _PEly ON _PEly.typeid = p.Creator
                                                WHERE dtl.BillDate BETWEEN @beginDate AND @endDate AND p.IsDraft = 0 AND p.Red = 0),PageData
                                            AS (SELECT SaleTotalST AS SaleToTal FROM SumData)
                                            
                                            SELECT SUM(SaleToTal) AS SaleTotal FROM PageData;

                                            SELECT isnull(rec.RecTotal,0)-isnull(rec.RecPrivilege,0)+isnull(saleRec.saleRecTotal,0)-isnull(saleBackRec.saleBackRecTotal,0) AS CollectionTotal FROM 
                                            (SELECT  SUM(Total) AS RecTotal,SUM(Privilege) AS RecPrivilege FROM dbo.MF_PayRecBill 
                                            WHERE billtypeid=402 AND Red = 0 AND IsDraft =0 AND Creator = @D9UserID AND BillDate BETWEEN @beginDate AND @endDate) rec,
                                            (SELECT  SUM(PayRecTotal) AS saleRecTotal FROM dbo.PD_SellBill 
                                            WHERE Red = 0 AND IsDraft =0 AND Creator = @D9UserID AND BillDate BETWEEN @beginDate AND @endDate) saleRec,
                                            (SELECT  SUM(PayRecTotal) AS saleBackRecTotal FROM dbo.PD_SellRetBill 
                                            WHERE Red = 0 AND IsDraft =0 AND Creator = @D9UserID AND BillDate BETWEEN @beginDate AND @endDate) saleBackRec");
            // QueryToDataSet returns one table per SELECT, so table 0 holds the sales total and
            // table 1 holds the collection total.
            DataSet ds = SQLDBManger.getDbDapperHelper(startData.DbName).QueryToDataSet(sql, parms, null, 60, null);

            Dictionary<string, object> dic = new Dictionary<string, object>();
            // SUM over no matching rows gives NULL, and a DBNull value turns into an empty string
            // here, not "0".
            dic.Add("SaleTotal", ds.Tables[0].Rows[0][0].ToString().Trim());
            dic.Add("CollectionTotal", ds.Tables[1].Rows[0][0].ToString().Trim());
            return PublicParmBackClass.PhoneBackResult("1", "", dic);
        }

        /// <summary>
        /// 业务往来统计
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage GetBTypeARAPTotalBalance(dynamic jsonData)
        {
            GetBTypeARAPTotalBalanceRootObject startData = JsonConvert.DeserializeObject<GetBTypeARAPTotalBalanceRootObject>(jsonData.ToString().Trim());
            // Doubles any apostrophes, then wraps each ID in quotes to form a SQL list. For
            // example, "B1,B2" becomes "'B1','B2'", and a null value becomes "''".
            startData.BTypeIDs = "'" + (startData.BTypeIDs ?? "").Replace("'", "''") + "'";
            startData.BTypeIDs = startData.BTypeIDs.Replace(",", "','");
            //定义动态查询参数
            var parms = new { BTypeIDs = startData.BTypeIDs.Trim() };
            // The quoted list is placed straight into the IN clause. The AR total is the closing
            // receivable minus the closing payable, and each amount is rounded to two decimals and
            // then returned as a float.
            string sql = string.Format(@"SELECT BTypeID ,CAST(CAST(QmAR-QmAP  AS DECIMAL(18,2)) AS FLOAT) ARTotal,CAST(CAST(QmAP  AS DECIMAL(18,2))AS FLOAT) APTotal,CAST(CAST(QmBR  AS DECIMAL(18,2)) AS FLOAT) YRTotal,CAST(CAST(QmBP  AS DECIMAL(18,2)) AS FLOAT) YPTotal FROM dbo.BD_ARAP
                        WHERE   BTypeID IN ({0}) ", startData.BTypeIDs);
            DataTable data = SQLDBManger.getDbDapperHelper(startData.DbName).QueryToDataTable(sql, parms, null, 60, null);
            return PublicParmBackClass.PhoneBackResult("1", "", data);
        }

    }

}
