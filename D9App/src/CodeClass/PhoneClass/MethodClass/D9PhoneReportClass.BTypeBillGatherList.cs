/*
 * Builds a statement of account bills for one counterparty and returns it to the phone client. It
 * reads a JSON request, builds a WHERE fragment and settlement-state fragments, and splices them
 * into one of two large UNION ALL queries. GatherType "1" queries sales-side bills for customers
 * and "2" queries purchase-side bills for suppliers. Each side has a paged detail query and a
 * totals query, run through two different helpers against the database named in the request. Both
 * queries read the same four parameter values, and the three totals and the detail table are
 * returned together in one dictionary.
 */
using D9App.DBManager;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http;
using System.Text;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    /// <summary>
    /// 报表查询类
    /// </summary>
    public partial class D9PhoneReportClass : PhoneBaseClass
    {

        /// <summary>
        /// 获取往来单位账款单据汇总查询
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage GetBTypeBillGatherList(Object jsonData)
        {
            // A null jsonData throws here. The JSON text is trimmed and deserialised into the
            // request object that every later step reads. A JSON literal null yields a null
            // object, which fails at the first field access below.
            GetBTypeBillGatherListObject objParm = JsonConvert.DeserializeObject<GetBTypeBillGatherListObject>(jsonData.ToString().Trim());
            // Base filter for every bill table in both queries: only non-draft, non-red bills
            // whose AuditStatus is 4, 0 or 1. It starts with "1=1" so each optional condition can
            // be appended as " and ...". It is spliced in as {0}, but the opening-balance row from
            // BD_ARAP has its own where clause and so ignores it, along with the date and code
            // conditions added below.
            string sqlWhere = "WHERE 1=1 and IsDraft='0' and red='0' and AuditStatus in ('4','0','1')   ";
            string sqlTotal = "";
            // These five fragments stay empty unless GatherState is "1" or "2"; any other value
            // adds no settlement filter. Each serves a different table family because the
            // outstanding amount is computed differently per table. {2} is for stock bills and
            // returns, {3} for fee bills, {4} for the aliased ARAP bills and {5} for the BD_ARAP
            // opening row.
            string strSqlReceivableAmount = "";
            string strSqlRealityReceivableAmount = "";
            string strSqlRealityReceivableAmountRed = "";
            string strSqlQcAR = "";
            string strSqlQcAP = "";
            #region 判断条件
            // With a BTypeID the bill tables are narrowed to that counterparty. Without one they
            // are not filtered by unit, though the opening-balance row still compares against
            // @BTypeID, which is then bound to an empty string.
            if (!string.IsNullOrEmpty(objParm.BTypeID))
            {
                sqlWhere = sqlWhere + " and BTypeID=@BTypeID";
            }
            // The date range applies only when both ends are present; if either is missing there
            // is no date filter. BETWEEN includes both ends, and the values arrive as strings that
            // SQL Server converts when comparing them with BillDate.
            if (!string.IsNullOrEmpty(objParm.BeginDate) && !string.IsNullOrEmpty(objParm.EndDate))
            {
                sqlWhere = sqlWhere + " and BillDate BETWEEN @BeginDate AND @EndDate";
            }
            if (!string.IsNullOrEmpty(objParm.BillCode))
            {
                // Matches the bill code as a substring by concatenating inside SQL, so the user
                // text stays a parameter. Any % or _ in it still acts as a LIKE wildcard.
                sqlWhere = sqlWhere + " and BillCode like '%' + @BillCode + '%' ";
            }
            // "1" keeps only bills with a nonzero outstanding amount and "2" keeps only fully
            // settled ones.
            if (objParm.GatherState == "1") //未收
            {
                // For stock bills and their returns, the outstanding amount is Total minus
                // Privilege, PayRecTotal and PaidTotal. Total 1000, Privilege 50, PayRecTotal 100
                // and PaidTotal 850 give 0, so the bill is dropped under "1" and kept under "2".
                // With PaidTotal 800 the result is 50 and the reverse holds. A negative remainder
                // also counts as nonzero.
                strSqlReceivableAmount = " and (Total-Privilege-PayRecTotal)-PaidTotal !=0 ";
                // Fee bills have no Privilege term, so their outstanding amount is Total less both
                // paid columns.
                strSqlRealityReceivableAmount = " and (Total-PayRecTotal-PaidTotal) !=0 ";
                // This uses the mab alias, so it only fits the MF_ARAPBill and MF_ARAPBill_His
                // branches that declare that alias. Those bills settle through PaidTotal alone.
                strSqlRealityReceivableAmountRed = " and mab.Total-PaidTotal !=0 ";
                // Opening-balance rows compare the opening receivable or payable with what has
                // been paid against it. Only one of these two fragments is used, chosen by
                // GatherType.
                strSqlQcAR = " and QcAR - ARPaidTotal !=0 ";
                strSqlQcAP = " and QcAP - APPaidTotal !=0 ";
            }
            else if (objParm.GatherState == "2") //已收
            {
                // Same expressions as the unsettled branch with = in place of !=, so "1" and "2"
                // split the bills that pass the other filters into two disjoint sets.
                strSqlReceivableAmount = " and (Total-Privilege-PayRecTotal)-PaidTotal =0 ";
                strSqlRealityReceivableAmount = " and (Total-PayRecTotal-PaidTotal) =0 ";
                strSqlRealityReceivableAmountRed = " and mab.Total-PaidTotal =0 ";
                strSqlQcAR = " and QcAR - ARPaidTotal =0 ";
                strSqlQcAP = " and QcAP - APPaidTotal =0 ";
            }
            #endregion
            // Holds the detail SQL. It stays empty, and sqlTotal stays an empty string, when
            // GatherType is neither "1" nor "2".
            StringBuilder sqlBody = new StringBuilder();
            // The customer side covers sales bills and sales returns, other-income fee bills of
            // type 405, receivable add and reduce bills 501/502, and the opening receivable. Each
            // live table is paired with its _His table under the same filter, so bills from both
            // tables appear together.
            if (objParm.GatherType == "1") //往来客户
            {
                #region 往来客户
                // Detail query. The template goes through AppendFormat, so any literal brace added
                // to the SQL must be doubled. Returns negate BillTotal and BalanceTotal but keep
                // GatherTotal as the positive paid sum; reduce bills 502 negate all three. A UNION
                // takes its column names from its first SELECT, so the opening row's Summary and
                // Description aliases surface as Explain and Comment, with Explain holding its
                // label text. That row's date comes from the Period 1 StartDate in SS_MonthProc, a
                // scalar subquery that must return at most one row. It puts the unit id in
                // ETypeID, which is joined to BD_Employee like every other row. Style 23 renders
                // yyyy-mm-dd, so the date text still sorts chronologically.
                sqlBody.AppendFormat(@"  SELECT BillID,BillType,GraspBillTypeID,BillName,BillCode,CONVERT(VARCHAR(50),BillDate,23) AS BillDate,DlyOrder,ETypeID,e.ElyCode AS ETypeCode,e.ElyName AS ETypeName,BillQty,BillTotal,GatherTotal,BalanceTotal,Explain,Comment FROM 
                                                        (
                                                        SELECT BillNo AS BillID,'Sale' AS BillType,'201' AS GraspBillTypeID,'销售出库单' AS BillName,BillCode AS BillCode,BillDate AS BillDate,'0' AS DlyOrder,ElyID AS ETypeID,BillQty AS BillQty,Total AS BillTotal
                                                        ,(PaidTotal+PayRecTotal) AS GatherTotal,Total-Privilege-PaidTotal-PayRecTotal AS BalanceTotal,'' AS Explain,Summary AS Comment FROM PD_SellBill
                                                        {0} {2}
                                                        UNION ALL
                                                        SELECT BillNo AS BillID,'Sale' AS BillType,'201' AS GraspBillTypeID,'销售出库单' AS BillName,BillCode AS BillCode,BillDate AS BillDate,'0' AS DlyOrder,ElyID AS ETypeID,BillQty AS BillQty,Total AS BillTotal
                                                        ,(PaidTotal+PayRecTotal) AS GatherTotal,Total-Privilege-PaidTotal-PayRecTotal AS BalanceTotal,'' AS Explain,Summary AS Comment FROM PD_SellBill_His
                                                        {0} {2}
                                                        UNION ALL
                                                        SELECT BillNo AS BillID,'SaleBack' AS BillType,'202' AS GraspBillTypeID,'销售退货单' AS BillName,BillCode AS BillCode,BillDate AS BillDate,'0' AS DlyOrder,ElyID AS ETypeID,BillQty AS BillQty,-Total AS BillTotal
                                                        ,(PaidTotal+PayRecTotal) AS GatherTotal,-(Total-Privilege-PaidTotal-PayRecTotal) AS BalanceTotal,'' AS Explain,Summary AS Comment FROM dbo.PD_SellRetBill
                                                        {0} {2}
                                                        UNION ALL
                                                        SELECT BillNo AS BillID,'SaleBack' AS BillType,'202' AS GraspBillTypeID,'销售退货单' AS BillName,BillCode AS BillCode,BillDate AS BillDate,'0' AS DlyOrder,ElyID AS ETypeID,BillQty AS BillQty,-Total AS BillTotal
                                                        ,(PaidTotal+PayRecTotal) AS GatherTotal,-(Total-Privilege-PaidTotal-PayRecTotal) AS BalanceTotal,'' AS Explain,Summary AS Comment FROM dbo.PD_SellRetBill_His
                                                        {0} {2}
                                                        UNION ALL
                                                        SELECT BillNo AS BillID,'OtherIncomeBill'  AS BillType,BillTypeID AS GraspBillTypeID, '其他收入单'   AS  BillName,
                                                        BillCode AS BillCode,BillDate AS BillDate,'0' AS DlyOrder,ElyID AS ETypeID,0 AS BillQty,Total AS BillTotal
                                                        ,PayRecTotal+PaidTotal AS GatherTotal,Total-PaidTotal-PayRecTotal AS BalanceTotal,'' AS Explain,Summary AS Comment FROM dbo.MF_FeeRecBill
                                                        {0}  {3} and BillTypeID='405' 
                                                        UNION ALL
                                                        SELECT BillNo AS BillID,'OtherIncomeBill'  AS BillType,BillTypeID AS GraspBillTypeID, '其他收入单'   AS  BillName,
                                                        BillCode AS BillCode,BillDate AS BillDate,'0' AS DlyOrder,ElyID AS ETypeID,0 AS BillQty,Total AS BillTotal
                                                        ,PayRecTotal+PaidTotal AS GatherTotal,Total-PaidTotal-PayRecTotal AS BalanceTotal,'' AS Explain,Summary AS Comment FROM dbo.MF_FeeRecBill_His
                                                        {0} {3} and BillTypeID='405' 
                                                        UNION ALL
                                                        SELECT mab.BillNo AS BillID,
                                                        CASE WHEN mab.BillTypeID='501' THEN 'ReceivableAddBill'  
                                                        WHEN mab.BillTypeID='502' THEN 'ReceivableReduceBill'  
                                                        end AS BillType
                                                        ,mab.BillTypeID AS GraspBillTypeID,
                                                        CASE WHEN mab.BillTypeID='501' THEN '应收增加单' 
                                                        WHEN mab.BillTypeID='502' THEN '应收减少单'  
                                                        end AS  BillName,
                                                        BillCode AS BillCode,BillDate AS BillDate,'0' AS DlyOrder,ElyID AS ETypeID,0 AS BillQty,
                                                        CASE mab.BillTypeID WHEN 501 THEN mab.Total ELSE mab.Total * (-1) END AS BillTotal,
                                                        CASE mab.BillTypeID WHEN 501 THEN PaidTotal ELSE PaidTotal * (-1) END AS GatherTotal,
                                                        CASE mab.BillTypeID WHEN 501 THEN mab.Total-PaidTotal ELSE (mab.Total-PaidTotal) * (-1) END  AS BalanceTotal,
                                                        '' AS Explain,Summary AS Comment FROM dbo.MF_ARAPBill mab
                                                        {0}  {4} and mab.BillTypeID in  ('501','502') 
                                                        UNION ALL
                                                        SELECT mab.BillNo AS BillID,
                                                        CASE WHEN mab.BillTypeID='501' THEN 'ReceivableAddBill'  
                                                        WHEN mab.BillTypeID='502' THEN 'ReceivableReduceBill'  
                                                        end AS BillType
                                                        ,mab.BillTypeID AS GraspBillTypeID,
                                                        CASE WHEN mab.BillTypeID='501' THEN '应收增加单' 
                                                        WHEN mab.BillTypeID='502' THEN '应收减少单'  
                                                        end AS  BillName,
                                                        BillCode AS BillCode,BillDate AS BillDate,'0' AS DlyOrder,ElyID AS ETypeID,0 AS BillQty,
                                                        CASE mab.BillTypeID WHEN 501 THEN mab.Total ELSE mab.Total * (-1) END AS BillTotal,
                                                        CASE mab.BillTypeID WHEN 501 THEN PaidTotal ELSE PaidTotal * (-1) END AS GatherTotal, 
                                                        CASE mab.BillTypeID WHEN 501 THEN mab.Total-PaidTotal ELSE (mab.Total-PaidTotal) * (-1) END AS BalanceTotal,
                                                        '' AS Explain,Summary AS Comment FROM dbo.MF_ARAPBill_His mab
                                                        {0}  {4} and mab.BillTypeID in ('501','502') 
                                                        UNION ALL
                                                        SELECT ARAPID AS BillID,'InitialReceivableBill' AS BillType ,'998' AS GraspBillTypeID,'期初应收单' AS  BillName
                                                        ,'' AS BillCode,BillDate=(SELECT StartDate FROM SS_MonthProc WHERE Period = 1)
                                                        ,0 AS DlyOrder,b.BTypeID AS ETypeID,0 AS BillQty,
                                                        QcAR AS BillTotal,ARPaidTotal AS GatherTotal,(QcAR - ARPaidTotal) AS  BalanceTotal,'本年期初应收' AS Summary,'' AS Description
                                                        FROM BD_ARAP B 
                                                        where b.BTypeID=@BTypeID {5} 
                                                        ) bill
                                                        LEFT JOIN dbo.BD_Employee e ON bill.ETypeID=e.ElyID
                                                        ORDER by BillDate ASC ", sqlWhere, objParm.BTypeID, strSqlReceivableAmount, strSqlRealityReceivableAmount
                                                      , strSqlRealityReceivableAmountRed, strSqlQcAR);
                // Totals query over the same filtered rows without any paging, so the sums cover
                // every matching bill rather than just the returned page. An aggregate without
                // GROUP BY always yields one row, and ISNULL turns empty sums into 0. For stock
                // bills Privilege is added into SumGatherTotal, which keeps SumBalanceTotal equal
                // to the detail BalanceTotal. Example: Total 1000, Privilege 50, PaidTotal 300 and
                // PayRecTotal 100 give a detail gather of 400 and balance of 550, but a totals
                // gather of 450 and balance of 550. Unlike the detail rows, returns here negate
                // the gathered amount too.
                sqlTotal = string.Format(@"SELECT ISNULL(SUM(SumBillTotal),0) AS SumBillTotal,ISNULL(SUM(SumGatherTotal),0) AS SumGatherTotal,ISNULL(SUM((SumBillTotal-SumGatherTotal)),0)  AS SumBalanceTotal   FROM
                                                    (
                                                    SELECT Total  AS SumBillTotal, PayRecTotal+PaidTotal+Privilege AS SumGatherTotal FROM PD_SellBill
                                                    {0} {2}
                                                    UNION ALL
                                                    SELECT Total  AS SumBillTotal, PayRecTotal+PaidTotal+Privilege AS SumGatherTotal FROM PD_SellBill_His
                                                    {0} {2}
                                                    UNION ALL
                                                    SELECT -Total  AS SumBillTotal, -(PayRecTotal+PaidTotal+Privilege)  AS SumGatherTotal FROM dbo.PD_SellRetBill
                                                    {0} {2}
                                                    UNION ALL
                                                    SELECT -Total AS SumBillTotal, -(PayRecTotal+PaidTotal+Privilege)  AS SumGatherTotal FROM dbo.PD_SellRetBill_His
                                                    {0} {2}
                                                    UNION ALL
                                                    SELECT Total AS SumBillTotal,PaidTotal+PayRecTotal AS SumGatherTotal FROM dbo.MF_FeeRecBill
                                                    {0} {3} and BillTypeID='405' 
                                                    UNION ALL
                                                    SELECT Total AS SumBillTotal,PaidTotal+PayRecTotal AS SumGatherTotal FROM dbo.MF_FeeRecBill_His
                                                    {0} {3} and BillTypeID='405' 
                                                    UNION ALL
                                                    SELECT 
                                                    CASE BillTypeID WHEN 501 THEN Total ELSE Total * (-1) END AS SumBillTotal,
                                                    CASE BillTypeID WHEN 501 THEN mab.PaidTotal ELSE  (PaidTotal) *-1 END AS SumGatherTotal FROM dbo.MF_ARAPBill  mab
                                                    {0} {4} and BillTypeID in ('501','502') 
                                                    UNION ALL
                                                    SELECT 
                                                    CASE BillTypeID WHEN 501 THEN Total ELSE Total * (-1) END AS SumBillTotal,
                                                    CASE BillTypeID WHEN 501 THEN mab.PaidTotal ELSE (PaidTotal) * -1 END AS SumGatherTotal FROM dbo.MF_ARAPBill_His  mab
                                                    {0} {4} and BillTypeID in ('501','502') 
                                                    UNION ALL
                                                    SELECT QcAR AS SumBillTotal,ARPaidTotal AS SumGatherTotal FROM BD_ARAP B 
                                                    where b.BTypeID=@BTypeID {5}
                                                    ) bill", sqlWhere, objParm.BTypeID, strSqlReceivableAmount, strSqlRealityReceivableAmount
                                                      , strSqlRealityReceivableAmountRed, strSqlQcAR);
                #endregion
            }
            else if (objParm.GatherType == "2") //往来供应商
            {
                #region 往来供应商
                // The supplier side mirrors the customer query with purchase bills and purchase
                // returns. Returns are tagged 'SaleBack' in BillType and distinguished from sales
                // returns by GraspBillTypeID 102. It also covers general fee bills of type 404,
                // payable add and reduce bills 503/504 with 504 amounts negated, and the opening
                // payable built from QcAP and APPaidTotal, dated and labelled like the receivable
                // row.
                sqlBody.AppendFormat(@"  SELECT BillID,BillType,GraspBillTypeID,BillName,BillCode,CONVERT(VARCHAR(50),BillDate,23) AS BillDate,DlyOrder,ETypeID,e.ElyCode AS ETypeCode,e.ElyName AS ETypeName,BillQty,BillTotal,GatherTotal,BalanceTotal,Explain,Comment FROM 
                                                        (
                                                        SELECT BillNo AS BillID,'Buy' AS BillType,'101' AS GraspBillTypeID,'采购入库单' AS BillName,BillCode AS BillCode,BillDate AS BillDate,'0' AS DlyOrder,ElyID AS ETypeID,BillQty AS BillQty,Total AS BillTotal
                                                        ,(PaidTotal+PayRecTotal) AS GatherTotal,Total-Privilege-PaidTotal-PayRecTotal AS BalanceTotal,'' AS Explain,Summary AS Comment FROM dbo.PD_PchBill
                                                        {0}  {2}
                                                        UNION ALL
                                                        SELECT BillNo AS BillID,'Buy' AS BillType,'101' AS GraspBillTypeID,'采购入库单' AS BillName,BillCode AS BillCode,BillDate AS BillDate,'0' AS DlyOrder,ElyID AS ETypeID,BillQty AS BillQty,Total AS BillTotal
                                                        ,(PaidTotal+PayRecTotal) AS GatherTotal,Total-Privilege-PaidTotal-PayRecTotal AS BalanceTotal,'' AS Explain,Summary AS Comment FROM dbo.PD_PchBill_His
                                                        {0} {2}
                                                        UNION ALL
                                                        SELECT BillNo AS BillID,'SaleBack' AS BillType,'102' AS GraspBillTypeID,'采购退货单' AS BillName,BillCode AS BillCode,BillDate AS BillDate,'0' AS DlyOrder,ElyID AS ETypeID,BillQty AS BillQty,-Total AS BillTotal
                                                        ,(PaidTotal+PayRecTotal) AS GatherTotal,-(Total-Privilege-PaidTotal-PayRecTotal) AS BalanceTotal,'' AS Explain,Summary AS Comment FROM dbo.PD_PchRetBill
                                                        {0} {2}
                                                        UNION ALL
                                                        SELECT BillNo AS BillID,'SaleBack' AS BillType,'102' AS GraspBillTypeID,'采购退货单' AS BillName,BillCode AS BillCode,BillDate AS BillDate,'0' AS DlyOrder,ElyID AS ETypeID,BillQty AS BillQty,-Total AS BillTotal
                                                        ,(PaidTotal+PayRecTotal) AS GatherTotal,-(Total-Privilege-PaidTotal-PayRecTotal) AS BalanceTotal,'' AS Explain,Summary AS Comment FROM dbo.PD_PchRetBill_His
                                                        {0} {2}
                                                        UNION ALL
                                                        SELECT BillNo AS BillID,'MoneyBill'  AS BillType,BillTypeID AS GraspBillTypeID, '一般费用单'   AS  BillName,
                                                        BillCode AS BillCode,BillDate AS BillDate,'0' AS DlyOrder,ElyID AS ETypeID,0 AS BillQty,Total AS BillTotal
                                                        ,PaidTotal+PayRecTotal AS GatherTotal,Total-PaidTotal-PayRecTotal  AS BalanceTotal,'' AS Explain,Summary AS Comment FROM dbo.MF_FeeRecBill
                                                        {0}  {3} and BillTypeID='404' 
                                                        UNION ALL
                                                        SELECT BillNo AS BillID,'MoneyBill'  AS BillType,BillTypeID AS GraspBillTypeID, '一般费用单'   AS  BillName,
                                                        BillCode AS BillCode,BillDate AS BillDate,'0' AS DlyOrder,ElyID AS ETypeID,0 AS BillQty,Total AS BillTotal
                                                        ,PaidTotal+PayRecTotal AS GatherTotal,Total-PaidTotal-PayRecTotal  AS BalanceTotal,'' AS Explain,Summary AS Comment FROM dbo.MF_FeeRecBill_His
                                                        {0}  {3} and BillTypeID='404' 
                                                        UNION ALL
                                                        SELECT mab.BillNo AS BillID,
                                                        CASE WHEN mab.BillTypeID='503' THEN 'PayableAddBill'  
                                                        WHEN mab.BillTypeID='504' THEN 'PayableReduceBill'  
                                                        end AS BillType
                                                        ,mab.BillTypeID AS GraspBillTypeID,
                                                        CASE WHEN mab.BillTypeID='503' THEN '应付增加单' 
                                                        WHEN mab.BillTypeID='504' THEN '应付减少单'  
                                                        end AS  BillName,
                                                        BillCode AS BillCode,BillDate AS BillDate,'0' AS DlyOrder,ElyID AS ETypeID,0 AS BillQty,
                                                        CASE mab.BillTypeID WHEN 503 THEN mab.Total ELSE mab.Total * (-1) END AS BillTotal,
                                                        CASE mab.BillTypeID WHEN 503 THEN PaidTotal ELSE (PaidTotal ) * -1 END AS GatherTotal, 
                                                        CASE mab.BillTypeID WHEN 503 THEN mab.Total-PaidTotal ELSE (mab.Total-PaidTotal) * (-1) END  AS BalanceTotal,
                                                        '' AS Explain,Summary AS Comment FROM dbo.MF_ARAPBill mab
                                                        {0}   {4} and mab.BillTypeID in  ('503','504') 
                                                        UNION ALL
                                                        SELECT mab.BillNo AS BillID,
                                                        CASE WHEN mab.BillTypeID='503' THEN 'PayableAddBill'  
                                                        WHEN mab.BillTypeID='504' THEN 'PayableReduceBill'  
                                                        end AS BillType
                                                        ,mab.BillTypeID AS GraspBillTypeID,
                                                        CASE WHEN mab.BillTypeID='503' THEN '应付增加单' 
                                                        WHEN mab.BillTypeID='504' THEN '应付减少单'  
                                                        end AS  BillName,
                                                        BillCode AS BillCode,BillDate AS BillDate,'0' AS DlyOrder,ElyID AS ETypeID,0 AS BillQty,
                                                        CASE mab.BillTypeID WHEN 503 THEN mab.Total ELSE mab.Total * (-1) END AS BillTotal,
                                                        CASE mab.BillTypeID WHEN 503 THEN PaidTotal ELSE PaidTotal * (-1) END AS GatherTotal,
                                                        CASE mab.BillTypeID WHEN 503 THEN mab.Total-PaidTotal ELSE (mab.Total-PaidTotal) * (-1) END  AS BalanceTotal,
                                                        '' AS Explain,Summary AS Comment FROM dbo.MF_ARAPBill_His mab
                                                        {0}  {4} and mab.BillTypeID in ('503','504') 
                                                        UNION ALL
                                                        SELECT ARAPID AS BillID,'InitialPayableBill' AS BillType ,'999' AS GraspBillTypeID,'期初应付单' AS  BillName
                                                        ,'' AS BillCode,BillDate=(SELECT StartDate FROM SS_MonthProc WHERE Period = 1)
                                                        ,0 AS DlyOrder,b.BTypeID AS ETypeID,0 AS BillQty,
                                                        QcAP AS BillTotal,APPaidTotal AS GatherTotal,(QcAP - APPaidTotal) AS  BalanceTotal,'本年期初应付' AS Summary,'' AS Description
                                                        FROM BD_ARAP B 
                                                        where b.BTypeID=@BTypeID  {5}
                                                        ) bill
                                                        LEFT JOIN dbo.BD_Employee e ON bill.ETypeID=e.ElyID
                                                        ORDER by BillDate ASC ", sqlWhere, objParm.BTypeID, strSqlReceivableAmount, strSqlRealityReceivableAmount
                                                      , strSqlRealityReceivableAmountRed, strSqlQcAP);
                // Supplier totals follow the customer totals' rules. The query returns one row,
                // with zeros when nothing matches. Privilege is folded into the gathered sum for
                // purchase bills and returns, and 504 amounts are negated so they reduce the
                // payable.
                sqlTotal = string.Format(@"SELECT ISNULL(SUM(SumBillTotal),0) AS SumBillTotal,ISNULL(SUM(SumGatherTotal),0) AS SumGatherTotal,ISNULL(SUM((SumBillTotal-SumGatherTotal)),0)  AS SumBalanceTotal   FROM(
                                                    SELECT Total AS SumBillTotal, PayRecTotal+PaidTotal+Privilege AS SumGatherTotal FROM PD_PchBill
                                                    {0} {2}
                                                    UNION ALL
                                                    SELECT Total AS SumBillTotal, PayRecTotal+PaidTotal+Privilege AS SumGatherTotal FROM PD_PchBill_His
                                                    {0} {2}
                                                    UNION ALL
                                                    SELECT -Total  AS SumBillTotal, -(PayRecTotal+PaidTotal+Privilege) AS SumGatherTotal FROM dbo.PD_PchRetBill
                                                    {0} {2}
                                                    UNION ALL
                                                    SELECT -Total AS SumBillTotal, -(PayRecTotal+PaidTotal+Privilege) AS SumGatherTotal FROM dbo.PD_PchRetBill_His
                                                    {0} {2}
                                                    UNION ALL
                                                    SELECT Total AS SumBillTotal,PaidTotal+PayRecTotal AS SumGatherTotal FROM dbo.MF_FeeRecBill
                                                    {0} {3} and BillTypeID='404' 
                                                    UNION ALL
                                                    SELECT Total AS SumBillTotal,PaidTotal+PayRecTotal AS SumGatherTotal FROM dbo.MF_FeeRecBill_His
                                                    {0}  {3} and BillTypeID='404' 
                                                    UNION ALL
                                                    SELECT 
                                                    CASE BillTypeID WHEN 503 THEN Total ELSE Total * (-1) END AS SumBillTotal,
                                                    CASE BillTypeID WHEN 503 THEN PaidTotal ELSE PaidTotal * (-1) END AS SumGatherTotal 
                                                    FROM dbo.MF_ARAPBill mab
                                                    {0} {4} and BillTypeID in ('503','504') 
                                                    UNION ALL
                                                    SELECT 
                                                    CASE BillTypeID WHEN 503 THEN Total ELSE Total * (-1) END AS SumBillTotal,
                                                    CASE BillTypeID WHEN 503 THEN PaidTotal ELSE PaidTotal * (-1) END AS SumGatherTotal 
                                                    FROM dbo.MF_ARAPBill_His mab
                                                        {0} {4} and BillTypeID in ('503','504') 
                                                    UNION ALL
                                                    SELECT QcAP AS SumBillTotal,APPaidTotal AS SumGatherTotal FROM BD_ARAP B 
                                                    where b.BTypeID=@BTypeID  {5}
                                                    ) bill", sqlWhere, objParm.BTypeID, strSqlReceivableAmount, strSqlRealityReceivableAmount
                                                      , strSqlRealityReceivableAmountRed, strSqlQcAP);
                #endregion
            }
            #region 执行语句
            // Parameters for the Dapper-based totals query; the property names must match the @
            // placeholders. Null fields become empty strings so every placeholder is bound even
            // when its condition was not appended. This matters for @BTypeID, which the
            // opening-balance branch always references.
            object queryParam = new
            {
                BTypeID = objParm.BTypeID ?? "",
                BeginDate = objParm.BeginDate ?? "",
                EndDate = objParm.EndDate ?? "",
                BillCode = objParm.BillCode ?? ""
            };
            // The totals are queried first, against the database named by DbName.
            DataTable sumData = SQLDBManger.getDbDapperHelper(objParm.DbName).QueryToDataTable(sqlTotal, queryParam);//查询汇总
            Dictionary<string, object> DataPara = new Dictionary<string, object>();
            // Paging settings go to QueryTable in a dictionary rather than being written into the
            // SQL, so the detail SQL text itself has no row limit.
            DataPara["isNeedPaging"] = true;
            // CountNub is a 1-based page number, so page 3 with a PageSize of 20 starts at index
            // 40. int.Parse throws on a null, empty or non-numeric value, after the totals query
            // has already run.
            DataPara["startIndex"] = (int.Parse(objParm.CountNub) - 1) * PageSize;
            DataPara["pageLength"] = PageSize;
            // These are the same four values as queryParam, built as SqlParameter objects for the
            // other helper. Any new filter needs a matching entry in both places.
            SqlParameter[] sqlParams = new SqlParameter[]
            {
                new SqlParameter("@BTypeID", objParm.BTypeID ?? ""),
                new SqlParameter("@BeginDate", objParm.BeginDate ?? ""),
                new SqlParameter("@EndDate", objParm.EndDate ?? ""),
                new SqlParameter("@BillCode", objParm.BillCode ?? "")
            };
            // Fetches the detail rows for the requested page, ordered by bill date, using the same
            // DbName as the totals.
            DataTable dtd = SQLDBManger.getDbHelper(objParm.DbName).QueryTable(sqlBody.ToString(), DataPara, sqlParams); //查询明细

            // The totals are returned as trimmed strings from the single row of sumData, which the
            // one-row aggregate guarantees exists. BodyList carries the detail DataTable itself.
            Dictionary<string, object> reslt = new Dictionary<string, object>();
            reslt.Add("SumBillTotal", sumData.Rows[0]["SumBillTotal"].ToString().Trim());
            reslt.Add("SumGatherTotal", sumData.Rows[0]["SumGatherTotal"].ToString().Trim());
            reslt.Add("SumBalanceTotal", sumData.Rows[0]["SumBalanceTotal"].ToString().Trim());
            reslt.Add("BodyList", dtd);
            #endregion

            // Passes "1", an empty string and the result dictionary to
            // PublicParmBackClass.PhoneBackResult, whose HttpResponseMessage is returned as-is.
            return PublicParmBackClass.PhoneBackResult("1", "", reslt);
        }
    }
}
