/*
 * Builds an accounts receivable/payable statement for one business partner from seven bill tables
 * and an opening-balance table. Three SQL statements share a common filter, and each gets its own
 * date condition: one sums everything dated before the period, one sums everything up to the
 * period end, and one lists the signed bills inside the period one page at a time. Each bill table
 * maps its amounts onto one signed scale, so positive and negative rows cancel when summed. The
 * two totals and the page of rows go back together in one response dictionary.
 */
using D9App.CodeClass;
using D9App.DBManager;
using Microsoft.SqlServer.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Data.SqlClient;
namespace D9App.CodeClass.PhoneClass.MethodClass
{
   public partial class D9PhoneReportClass : PhoneBaseClass
    {
        /// <summary>
        /// Reads the JSON request, runs the two balance queries and the paged detail query against
        /// the database named in the request, and packs the results under BeforeApArTotal,
        /// AfterApArTotal and BodyList.
        /// </summary>
        public HttpResponseMessage GetAPARTotalDetailReport(dynamic jsonData)
        {
            var dy = jsonData;
            // Turns the dynamic payload back into JSON text so it can be deserialized into the
            // typed request object.
            string JsonD = dy.ToString().ToString().Trim();
            GetAPARTotalDetailReportObject reparm = JsonConvert.DeserializeObject<GetAPARTotalDetailReportObject>(JsonD.ToString());
            Dictionary<string, object> mydic = new Dictionary<string, object>();
            // The WHERE 1=1 base lets each optional condition be appended with a leading " and".
            // All three clauses keep only rows with IsDraft='0' and red='0', and they differ only
            // in how the date is restricted.
            var wherestr = "WHERE 1=1  and IsDraft='0' and red='0'   ";
            var wherestrBef = "WHERE 1=1  and IsDraft='0' and red='0'  ";
            var wherestrAft = "WHERE 1=1  and IsDraft='0' and red='0' ";
            // With no BTypeID, the bill tables are summed and listed across all partners.
            if (!string.IsNullOrEmpty(reparm.BTypeID))
            {
                wherestr += " and BTypeID=@BTypeID";
                wherestrBef += " and BTypeID=@BTypeID";
                wherestrAft += " and BTypeID=@BTypeID";
            }
            // The date conditions are added only when both dates are present, so a lone BeginDate
            // or EndDate applies no date filter. Without them, all three clauses are identical and
            // the two totals come out equal.
            if(!string.IsNullOrEmpty(reparm.BeginDate) && !string.IsNullOrEmpty(reparm.EndDate))
            {
                wherestr += " and BillDate BETWEEN @BeginDate AND @EndDate";
                // Strictly before the start gives the opening position. Because BETWEEN is
                // inclusive at both ends, the opening total plus the sum of the period's detail
                // rows equals the closing total from the <=EndDate clause.
                wherestrBef += " and BillDate<@BeginDate";
                wherestrAft += " and BillDate<=@EndDate";
            }
            // The property names must match the @-placeholders. This object feeds both
            // Dapper-style aggregate queries, and its BTypeID is also used unconditionally by the
            // BD_ARAP opening-balance select.
            var sqlParam = new { BTypeID = reparm.BTypeID, BeginDate = reparm.BeginDate, EndDate = reparm.EndDate };

            // Signs used throughout the union: sales and purchase returns count positive, sale
            // returns and purchases negative. For example, a sale with Total 100, Privilege 10 and
            // PayRecTotal 30 adds +60, and the same figures on a purchase add -60. Type 401 adds
            // Total and 402 subtracts it, but only when BPTotal=0. Fee type 404 is negative and
            // 405 positive. ARAP types 501 and 504 are positive, 502 and 503 negative.
            string sqlBP = string.Format(@"SELECT ISNULL(SUM(Total),0) AS BeforeApArTotal FROM 
                                                        (
                                                        SELECT QcAR-QcAP AS Total FROM  BD_ARAP
                                                        where BTypeID=@BTypeID
                                                        UNION ALL
                                                        SELECT Total-Privilege-PayRecTotal AS Total FROM PD_SellBill
                                                        {0}
                                                        UNION ALL
                                                        SELECT -(Total-Privilege-PayRecTotal) AS Total FROM dbo.PD_SellRetBill
                                                        {0}
                                                        UNION ALL
                                                        SELECT -(Total-Privilege-PayRecTotal) AS Total FROM dbo.PD_PchBill
                                                        {0}
                                                        UNION ALL
                                                        SELECT Total-Privilege-PayRecTotal AS Total FROM dbo.PD_PchRetBill
                                                        {0}
                                                        UNION ALL
                                                        SELECT CASE  WHEN BillTypeID='401' THEN CASE  WHEN BPTotal=0 THEN Total ELSE 0 END  WHEN BillTypeID='402' THEN  CASE  WHEN BPTotal=0 THEN -(Total) ELSE 0 END end AS Total FROM dbo.MF_PayRecBill
                                                        {0} 
                                                        UNION ALL
                                                        SELECT CASE WHEN BillTypeID='404' THEN -(Total-PayRecTotal) WHEN BillTypeID='405' THEN Total-PayRecTotal end AS Total  FROM dbo.MF_FeeRecBill
                                                        {0} and BillTypeID in ('404','405')
                                                        UNION ALL
                                                        SELECT CASE WHEN BillTypeID='501' THEN Total WHEN BillTypeID='502' THEN -Total WHEN BillTypeID='503' THEN -Total WHEN BillTypeID='504' THEN Total end AS Total FROM dbo.MF_ARAPBill
                                                        {0}
                                                        ) bill ", wherestrBef);
            // The outer query is an aggregate with no GROUP BY, so it always yields exactly one
            // row. ISNULL turns an empty union into 0, which makes the Rows[0] read further down
            // valid.
            DataTable dtBP = SQLDBManger.getDbDapperHelper(reparm.DbName).QueryToDataTable(sqlBP, sqlParam, null, 60, null);

            // Same union as the opening query but built from the <=EndDate clause, giving the
            // balance as of the period end. It still includes the BD_ARAP opening figure.
            string sqlAP = string.Format(@"SELECT ISNULL(SUM(Total),0) AS AfterApArTotal FROM 
                                                        (
                                                        SELECT QcAR-QcAP AS Total FROM  BD_ARAP
                                                        where BTypeID=@BTypeID
                                                        UNION ALL
                                                        SELECT Total-Privilege-PayRecTotal AS Total FROM PD_SellBill
                                                        {0}
                                                        UNION ALL
                                                        SELECT -(Total-Privilege-PayRecTotal) AS Total FROM dbo.PD_SellRetBill
                                                        {0}
                                                        UNION ALL
                                                        SELECT -(Total-Privilege-PayRecTotal) AS Total FROM dbo.PD_PchBill
                                                        {0}
                                                        UNION ALL
                                                        SELECT Total-Privilege-PayRecTotal AS Total FROM dbo.PD_PchRetBill
                                                        {0}
                                                        UNION ALL
                                                        SELECT CASE  WHEN BillTypeID='401' THEN CASE  WHEN BPTotal=0 THEN Total ELSE 0 END  WHEN BillTypeID='402' THEN  CASE  WHEN BPTotal=0 THEN -(Total) ELSE 0 END end AS Total FROM dbo.MF_PayRecBill
                                                        {0} 
                                                        UNION ALL
                                                        SELECT CASE WHEN BillTypeID='404' THEN -(Total-PayRecTotal) WHEN BillTypeID='405' THEN Total-PayRecTotal end AS Total  FROM dbo.MF_FeeRecBill
                                                        {0} and BillTypeID in ('404','405')
                                                        UNION ALL
                                                        SELECT CASE WHEN BillTypeID='501' THEN Total WHEN BillTypeID='502' THEN -Total WHEN BillTypeID='503' THEN -Total WHEN BillTypeID='504' THEN Total end AS  Total FROM dbo.MF_ARAPBill
                                                        {0} 
                                                        ) bill ", wherestrAft);
            // Like dtBP, this returns a single row, so Rows[0] always exists.
            DataTable dtAP = SQLDBManger.getDbDapperHelper(reparm.DbName).QueryToDataTable(sqlAP, sqlParam, null, 60, null);
            StringBuilder sbSQL = new StringBuilder();
            // Detail rows use the same signed amounts as the totals, so summing BillTotal over
            // every page reproduces AfterApArTotal minus BeforeApArTotal. The four stock-bill
            // selects drop rows whose net is zero, which leaves that sum unchanged. The ORDER BY
            // resolves to the BillDate alias, which is already converted to a yyyy-mm-dd string by
            // style 23, so text order matches date order.
            sbSQL.AppendFormat(@"  SELECT BillID,BillType,BillName,BillCode,CONVERT(VARCHAR(50),BillDate,23) AS BillDate,BillTotal,Explain,Comment FROM 
                                                    (
                                                    SELECT BillNo AS BillID,'Sale' AS BillType,'销售出库单' AS BillName,BillCode AS BillCode,BillDate AS BillDate,Total-Privilege-PayRecTotal AS BillTotal
                                                    ,'' AS Explain,Summary AS Comment FROM PD_SellBill
                                                    {0} and Total-Privilege-PayRecTotal !='0'
                                                    UNION ALL
                                                    SELECT BillNo AS BillID,'SaleBack' AS BillType,'销售退货' AS BillName,BillCode AS BillCode,BillDate AS BillDate,-(Total-Privilege-PayRecTotal) AS BillTotal
                                                    ,'' AS Explain,Summary AS Comment FROM dbo.PD_SellRetBill
                                                    {0} and Total-Privilege-PayRecTotal !='0'
                                                    UNION ALL
                                                    SELECT BillNo AS BillID,'Buy' AS BillType,'采购入库单' AS BillName,BillCode AS BillCode,BillDate AS BillDate,-(Total-Privilege-PayRecTotal) AS BillTotal
                                                    ,'' AS Explain,Summary AS Comment FROM dbo.PD_PchBill
                                                    {0} and Total-Privilege-PayRecTotal !='0'
                                                    UNION ALL
                                                    SELECT BillNo AS BillID,'BuyBack' AS BillType,'采购退货单' AS BillName,BillCode AS BillCode,BillDate AS BillDate,Total-Privilege-PayRecTotal AS BillTotal
                                                    ,'' AS Explain,Summary AS Comment FROM dbo.PD_PchRetBill
                                                    {0} and Total-Privilege-PayRecTotal !='0'
                                                    UNION ALL
                                                    SELECT BillNo AS BillID,
                                                    CASE  WHEN BillTypeID='401' THEN 'PayBill'  WHEN BillTypeID='402' THEN 'CollectionBill' 
                                                    end AS BillType,
                                                    CASE  WHEN BillTypeID='401' THEN '付款单'  WHEN BillTypeID='402' THEN '收款单' 
                                                    end AS  BillName,
                                                    BillCode AS BillCode,BillDate AS BillDate,
                                                    CASE  WHEN BillTypeID='401' THEN CASE  WHEN BPTotal=0 THEN Total ELSE 0 END  WHEN BillTypeID='402' THEN  CASE  WHEN BPTotal=0 THEN -(Total) ELSE 0 END end AS BillTotal 
                                                    ,'' AS Explain,Summary AS Comment FROM dbo.MF_PayRecBill
                                                     {0} 
                                                    UNION ALL
                                                    SELECT BillNo AS BillID,
                                                    CASE WHEN BillTypeID='404' THEN 'MoneyBill' WHEN BillTypeID='405' THEN 'OtherIncomeBill' end AS BillType,
                                                    CASE WHEN BillTypeID='404' THEN '一般费用单' WHEN BillTypeID='405' THEN '其他收入单'  end AS  BillName,
                                                    BillCode AS BillCode,BillDate AS BillDate,
                                                    CASE WHEN BillTypeID='404' THEN -(Total-PayRecTotal) WHEN BillTypeID='405' THEN Total-PayRecTotal end AS BillTotal
                                                    ,'' AS Explain,Summary AS Comment FROM dbo.MF_FeeRecBill
                                                     {0} and BillTypeID in ('404','405') 
                                                    UNION ALL
                                                    SELECT mab.BillNo AS BillID,
                                                    CASE WHEN mab.BillTypeID='501' THEN 'ARAddBill'  WHEN mab.BillTypeID='502' THEN 'ReceivableReduceBill' WHEN mab.BillTypeID='503' THEN 'PayableAddBill'  WHEN mab.BillTypeID='504' THEN 'PayableReduceBill' end AS BillType,
                                                    CASE WHEN mab.BillTypeID='501' THEN '应收增加单' WHEN mab.BillTypeID='502' THEN '应收减少单' WHEN mab.BillTypeID='503' THEN '应付增加单' WHEN mab.BillTypeID='504' THEN '应付减少单' end AS  BillName,
                                                    BillCode AS BillCode,BillDate AS BillDate,
                                                    CASE WHEN mab.BillTypeID='501' THEN mab.Total WHEN mab.BillTypeID='502' THEN -mab.Total WHEN mab.BillTypeID='503' THEN -mab.Total WHEN mab.BillTypeID='504' THEN mab.Total end AS  BillTotal
                                                    ,'' AS Explain,Summary AS Comment FROM dbo.MF_ARAPBill mab
                                                    {0} 
                                                    ) bill
                                                    ORDER by BillDate ASC
                                                    ", wherestr);
            // CountNub is a 1-based page number, and int.Parse throws if it is missing or not
            // numeric. If PageSize were 20, page 3 would give startIndex (3-1)*20 = 40 and a
            // length of 20 rows.
            Dictionary<string, object> parmdata = new Dictionary<string, object>
                {
                    { "isNeedPaging", true },
                    { "startIndex", (int.Parse(reparm.CountNub)-1)*PageSize },
                    { "pageLength", PageSize }
                };
            // This helper takes SqlParameter objects instead of an anonymous object. A null value
            // is replaced with DBNull.Value so the parameter is still sent to SQL Server as NULL
            // rather than omitted.
            SqlParameter[] sqlParams = new SqlParameter[]
                {
                    new SqlParameter("@BTypeID", (object)reparm.BTypeID ?? DBNull.Value),
                    new SqlParameter("@BeginDate", (object)reparm.BeginDate ?? DBNull.Value),
                    new SqlParameter("@EndDate", (object)reparm.EndDate ?? DBNull.Value)
                };
            // Only this query goes through getDbHelper with the paging dictionary, so it is the
            // only result that is paged. Both totals are computed over the full range regardless
            // of the requested page.
            DataTable result = SQLDBManger.getDbHelper(reparm.DbName).QueryTable(sbSQL.ToString(), parmdata, sqlParams);
            // Each total is returned as a trimmed string rather than a number.
            mydic.Add("BeforeApArTotal", dtBP.Rows[0]["BeforeApArTotal"].ToString().Trim());
            mydic.Add("AfterApArTotal", dtAP.Rows[0]["AfterApArTotal"].ToString().Trim());
            // Holds only the rows for the requested page, in ascending date order.
            mydic.Add("BodyList", result);
            // The shared response builder receives status "1", an empty message and the dictionary
            // holding the two totals and the page.
            return PublicParmBackClass.PhoneBackResult("1", "", mydic);
        }
    }
}
