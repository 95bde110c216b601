/*
 * Builds the mobile business day report for one database and an optional date range by running a
 * single batched SQL query that returns six result sets, then copying fixed cells of those sets
 * into five named dictionaries that go back through PublicParmBackClass.PhoneBackResult. A
 * permission lookup runs first and decides whether the report is limited to bills created by the
 * logged-in user. That choice and the date condition are spliced as text into every subquery. The
 * DataSet tables are read by fixed index 0 to 5, so the SELECT order in the SQL and the reading
 * order below must stay in step. EscapeSqlValue doubles single quotes in the login and date values
 * before they are concatenated.
 */
using System;
using Newtonsoft.Json;
using System.Net.Http;
using System.IO;
using System.Collections.Generic;
using D9App.DBManager;
using System.Data;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    /// <summary>
    /// D9报表类
    /// </summary>
    public partial class D9PhoneReportClass : PhoneBaseClass
    {
        /// <summary>
        /// 移动端查询营业日报
        /// </summary>
        /// <param name="jsonData">请求参数(数据库名、当前登录用户、开始日期、截止日期)</param>
        public HttpResponseMessage GetBusinessDayReport(dynamic jsonData)
        {
            // Parsing runs before the try block, so a malformed request or a field of the wrong
            // type throws out of this method instead of producing the "0" error result returned by
            // the catch below.
            GetBusinessDayReportObject jsonObject = JsonConvert.DeserializeObject<GetBusinessDayReportObject>(jsonData.ToString().Trim());
            // Any failure from here on is caught and turned into a "0" reply, including a failed
            // query and the fixed table and row indexing below.
            try
            {
                // Replaced by the query result before it is read; the empty instance is never
                // used.
                DataSet pDateSet = new DataSet();
                // Response body; it always receives the five section keys at the end, even when a
                // section dictionary stays empty.
                Dictionary<string, dynamic> dataDic = new Dictionary<string, dynamic>();
                // This and the next four dictionaries each hold one response section; a key is
                // only added when the matching result set has rows, except CashBankReport's
                // BodyList.
                Dictionary<string, dynamic> businessReport = new Dictionary<string, dynamic>();
                Dictionary<string, dynamic> buyReport = new Dictionary<string, dynamic>();
                Dictionary<string, dynamic> saleReport = new Dictionary<string, dynamic>();
                Dictionary<string, dynamic> payCollectionReport = new Dictionary<string, dynamic>();
                Dictionary<string, dynamic> cashBankReport = new Dictionary<string, dynamic>();
                // Stays empty unless the user is restricted to their own bills; it is spliced only
                // into the two cash/bank subqueries, between the PD_ListTable/BD_Finance join and
                // their WHERE.
                string join = "";
                // Appended right after every BillDate condition in the batch, so when set it must
                // begin with " and" to extend that condition.
                string where = "";
                //是否是销售账号
                string saleWhere = "SELECT LimitValue FROM dbo.MdD9_UserLimit WHERE TypeID_='" + EscapeSqlValue(jsonObject.LoginID) + "' AND LimitType='LookAllUserSaleData'";
                // Reads the LookAllUserSaleData limit for this user. A null scalar is turned into
                // "0" by the ?? operator, so a user with no limit row is treated like one whose
                // value is "0" and gets the creator filter; any other value, such as "1", leaves
                // where and join empty and the report covers every creator.
                if ((SQLDBManger.getDbDapperHelper(jsonObject.DbName).ExecuteScalar(saleWhere) ?? "0").ToString() == "0")
                {
                    //若是则查询销售员本人
                    where = " and creator=(SELECT TypeID_ FROM dbo.MdD9_User WHERE LoginID='" + EscapeSqlValue(jsonObject.LoginID) + "') ";
                    // The LEFT JOIN keeps every PD_ListTable row and adds a Creator column taken
                    // from PD_PchRetBill rows tagged '102', PD_SellBill rows tagged '201' and
                    // MF_PayRecBill rows of types 402 and 405, matched on both bill number and
                    // bill type; rows with no matching bill get a NULL Creator.
                    join = @"LEFT JOIN( 
                                                SELECT PPB.BillNo ,'102' AS BillTypeID, PPB.Creator FROM PD_PchRetBill PPB
                                                UNION all
                                                SELECT PSB.BillNo ,'201' AS BillTypeID, PSB.Creator FROM PD_SellBill PSB
                                                UNION all
                                                SELECT MPB.BillNo ,BillTypeID AS BillTypeID,MPB.Creator FROM MF_PayRecBill MPB WHERE MPB.BillTypeID IN('402','405')
							) bill ON bill.BillNo = PLT.BillNo AND bill.BillTypeID = PLT.BillTypeID";
                }
                // Holds the text that follows "BillDate" in every subquery of the batch.
                string BetweenWhere = "";
                // A range is applied only when both dates are non-empty; if BeginDate is given but
                // EndDate is empty, the report falls back to every dated bill.
                if (!string.IsNullOrEmpty(jsonObject.BeginDate) && !string.IsNullOrEmpty(jsonObject.EndDate))
                {
                    // Produces " BETWEEN 'begin' AND 'end'" after escaping; BETWEEN includes both
                    // end dates, and string.Format has no placeholders in this text.
                    BetweenWhere = string.Format(@" BETWEEN '" + EscapeSqlValue(jsonObject.BeginDate) + @"' AND '" + EscapeSqlValue(jsonObject.EndDate) + @"'");
                }
                else
                {
                    // Matches every bill whose BillDate is set, so the report then spans all
                    // history.
                    BetweenWhere = " IS NOT NULL";
                }

                // Six SELECT statements separated only by whitespace, so the query returns six
                // result sets in this order: sales totals, the cost/collection/arrival pivot,
                // three purchase rows, three sale rows, the pay/collection pivot, and one row per
                // cash/bank account. BetweenWhere and where follow each BillDate, and the text
                // returned by each D9PhoneSystemClass.GetUserLimit call, with a letter "B", "K" or
                // "A" and a column name, is placed straight after the other conditions of its
                // subquery.
                string sql = string.Format(@"--销售收入  成本  毛利 毛利率  销售发货量 
                                            SELECT ISNULL(CAST(SUM(nweT.SaleTotal) AS NUMERIC(20,2)),0) SaleTotal,
                                            ISNULL(CAST(SUM(nweT.SaleCost) AS NUMERIC(20,2)),0) SaleCost,
                                            ISNULL(CAST(SUM(nweT.ProfitTotal) AS NUMERIC(20,2)),0) ProfitTotal, 
                                            CASE WHEN  ISNULL(SUM(nweT.SaleTotal),0)=0  OR SUM(ISNULL(nweT.ProfitTotal,0))=0  THEN  CAST(0 AS FLOAT)
                                            WHEN SUM(ISNULL(nweT.ProfitTotal,0))=ISNULL(SUM(nweT.SaleTotal),0) THEN  CAST(0 AS FLOAT)
                                            ELSE CAST((ISNULL(SUM(nweT.ProfitTotal),0) / ISNULL(SUM(nweT.SaleTotal),0)) * 100.00 AS NUMERIC(20,2)) END   ProfitRate,
                                            SUM(nweT.Qty) AS SaleQty
		                                    FROM (
                                            SELECT 0 AS SaleTotal ,0 AS SaleCost ,-SUM(sellB.Privilege) AS ProfitTotal,0 AS Qty  FROM PD_SellBill sellB 
                                            WHERE sellB.Red = 0 AND sellB.IsDraft = 0 AND sellB.BillDate "+ BetweenWhere + where+@"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "B", "0", "sellB.BtypeID", jsonObject.DbName)+@"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "K", "0", "sellB.WhsID", jsonObject.DbName)+@"
                                            UNION ALL 
                                            SELECT SUM(sd.DiscTotal) SaleTotal,SUM(sd.GoodsCostTotal) SaleCost,SUM(sd.DiscTotal - sd.GoodsCostTotal) ProfitTotal,SUM(sd.BSQty) AS Qty FROM dbo.PD_SellBill sellB 
                                            INNER JOIN dbo.PD_SellDetail sd ON sellB.BillNo = sd.BillNo 
                                            WHERE sellB.Red = 0 AND sellB.IsDraft = 0 AND sellB.BillDate  " + BetweenWhere + where+@"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "B", "0", "sellB.BtypeID", jsonObject.DbName) + @"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "K", "0", "sellB.WhsID", jsonObject.DbName) + @"
                                            UNION ALL

                                            SELECT 0 AS SaleTotal ,0 AS SaleCost ,SUM(srb.Privilege) AS ProfitTotal,0 AS Qty FROM dbo.PD_SellRetBill srb 
                                            WHERE srb.Red = 0 AND srb.IsDraft = 0 AND srb.BillDate  " + BetweenWhere + where+@"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "B", "0", "srb.BtypeID", jsonObject.DbName) + @"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "K", "0", "srb.WhsID", jsonObject.DbName)+ @"
                                            UNION ALL
		                                    SELECT -SUM(srd.DiscTotal) SaleTotal,-SUM(srd.GoodsCostTotal) SaleCost,-SUM(srd.DiscTotal - srd.GoodsCostTotal) ProfitTotal,0 AS Qty FROM dbo.PD_SellRetBill srb 
                                            INNER JOIN dbo.PD_SellRetDetail srd ON srb.BillNo = srd.BillNo 
                                            WHERE srb.Red = 0 AND srb.IsDraft = 0 AND srb.BillDate " + BetweenWhere + where+@"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "B", "0", "srb.BtypeID", jsonObject.DbName) + @"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "K", "0", "srb.WhsID", jsonObject.DbName) + @") nweT

                                            --费用金额 回款金额  到货量 其他收入金额                
                                            SELECT 
                                            SUM(case when newT.Name = 'CostTotal' then newT.MONLY else 0 end) CostTotal,
                                            SUM(case when newT.Name = 'CollectionTotal' then newT.MONLY else 0 end) CollectionTotal,
                                            SUM(case when newT.Name = 'BuyQty' then newT.MONLY else 0 end) BuyQty,
                                            SUM(case when newT.Name = 'OtherIncomeTotal' then newT.MONLY else 0 end) OtherIncomeTotal
                                             FROM (
                                            --回款金额
                                            SELECT  CAST(ISNULL(SUM(mprd.Total),0) AS NUMERIC(20,2)) MONLY , 'CollectionTotal' AS [Name] FROM MF_PayRecBill mprb 
                                            JOIN MF_PayRecDetail mprd ON mprb.BillNo = mprd.BillNo 
                                            WHERE mprb.BillTypeID=402 --AND mprb.BPTotal = 0 
                                            AND mprb.Red = 0 AND mprb.IsDraft = 0 AND  mprd.FinanceID NOT IN(38)  AND mprb.BillDate "+ BetweenWhere + where+@"
                                            UNION ALL
                                            --到货量
                                            SELECT CAST(ISNULL(SUM(ppd.BSQty),0) AS NUMERIC(20,2)) MONLY, 'BuyQty'AS [Name] FROM dbo.PD_PchBill ppb 
                                            JOIN dbo.PD_PchDetail ppd ON ppb.BillNo = ppd.BillNo 
                                            WHERE ppb.Red = 0 AND ppb.IsDraft = 0  AND ppb.BillDate  " + BetweenWhere + where+@"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "B", "0", "ppb.BtypeID", jsonObject.DbName) + @"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "K", "0", "ppb.WhsID", jsonObject.DbName) + @"
                                            UNION ALL
                                            --费用
                                            SELECT CAST(ISNULL(SUM(MFRB.Total),0) AS NUMERIC(20,2)) AS MONLY  ,'CostTotal' AS [Name]  FROM  MF_FeeRecBill MFRB  
                                            WHERE MFRB.BillTypeID IN(SELECT BillTypeID FROM dbo.PD_BillType WHERE BillTypeID IN(403,404) ) AND
                                            MFRB.IsDraft = 0 AND MFRB.Red = 0 AND  MFRB.BillDate " + BetweenWhere + where + @"
                                            UNION ALL
                                            --其他收入
                                            SELECT ISNULL( CAST(SUM(MFRD.Total) AS NUMERIC(20,2)),0) AS MONLY , 'OtherIncomeTotal' AS Name FROM  dbo.MF_FeeRecBill MFRB 
                                            JOIN MF_FeeRecDetail MFRD ON MFRB.BillNo = MFRD.BillNo
                                            WHERE MFRB.IsDraft = 0 AND MFRB.Red = 0 AND MFRB.BillTypeID = 405  AND  MFRB.BillDate " + BetweenWhere + where+@"
                                            ) newT 

                                            --进货订单 笔数和金额 未完成金额之和
                                            SELECT 
                                            (SELECT COUNT(pob.BillNo) FROM PD_PchOrdBill pob WHERE pob.StopTag = 0 AND pob.AuditStatus IN (0,1,2,4)  AND pob.BillDate  "+ BetweenWhere + where+@" AND pob.IsDraft = 0
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "B", "0", "pob.BtypeID", jsonObject.DbName) + @" 
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "K", "0", "pob.WhsID", jsonObject.DbName) + @") AS orderBills,
                                           
                                            ISNULL(CAST(SUM(pod.DiscTotal) AS NUMERIC(20,2)),0) orderTotal,
                                            ISNULL(CAST(SUM((pod.DiscTotal - pod.ComTotal))AS NUMERIC(20,2)),0) AS orderUnfinishedTotal
                                            FROM PD_PchOrdBill pob JOIN dbo.PD_PchOrdDetail pod ON pob.BillNo = pod.BillNo 
                                            WHERE pob.IsDraft = 0 AND pob.StopTag = 0 AND pob.AuditStatus IN (0,1,2,4)  AND pob.BillDate " + BetweenWhere + where+@"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "B", "0", "pob.BtypeID", jsonObject.DbName) + @"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "K", "0", "pob.WhsID", jsonObject.DbName) + @"
                                            UNION ALL
                                            --进货单 笔数和金额
                                            SELECT 
                                           (SELECT COUNT(pb.BillNo) FROM PD_PchBill pb  WHERE pb.Red=0 AND  pb.AuditStatus IN (0,1,2,4)  AND pb.BillDate "+ BetweenWhere + where+@" AND pb.IsDraft = 0
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "B", "0", "pb.BtypeID", jsonObject.DbName) + @" 
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "K", "0", "pb.WhsID", jsonObject.DbName) + @" ) AS orderBills,
                                            ISNULL(CAST(SUM(ppd.DiscTotal) AS NUMERIC(20,2)),0) AS orderTotal,
                                            0
                                            FROM PD_PchBill pb JOIN dbo.PD_PchDetail ppd  ON pb.BillNo = ppd.BillNo WHERE pb.Red = 0 AND pb.IsDraft = 0 AND
                                            pb.IsAccounts IN(0,1,2,4)  AND pb.BillDate " + BetweenWhere + where+@"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "B", "0", "pb.BtypeID", jsonObject.DbName) + @"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "K", "0", "pb.WhsID", jsonObject.DbName)+ @"
                                            UNION ALL
                                            --进货退货单 笔数和金额
                                            SELECT 
                                            (SELECT COUNT(prb.BillNo) FROM PD_PchRetBill prb  WHERE prb.Red=0 AND   prb.AuditStatus IN (0,1,2,4)  AND prb.BillDate "+ BetweenWhere + where+@" AND prb.IsDraft = 0 
                                             " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "B", "0", "prb.BtypeID", jsonObject.DbName) + @" 
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "K", "0", "prb.WhsID", jsonObject.DbName) + @"     ) AS orderBills,
                                            ISNULL(CAST(SUM(prd.DiscTotal) AS NUMERIC(20,2)),0) AS orderTotal,
                                            0
                                            FROM dbo.PD_PchRetBill prb 
                                            JOIN PD_PchRetDetail prd ON prb.BillNo = prd.BillNo WHERE
                                            prb.Red = 0 AND prb.IsDraft = 0 AND prb.IsAccounts IN(0,1,2,4) AND prb.BillDate "+ BetweenWhere + where+@"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "B", "0", "prb.BtypeID", jsonObject.DbName) + @"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "K", "0", "prb.WhsID", jsonObject.DbName) + @"
                                            
                                            --销售订单 笔数和金额和未完成金额
                                            SELECT 
                                            (SELECT COUNT(psob.BillNo) FROM PD_SellOrdBill psob  WHERE psob.StopTag = 0 AND  psob.AuditStatus IN (0,1,2,4)  AND psob.BillDate  "+ BetweenWhere + where+@" AND psob.IsDraft = 0
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "B", "0", "psob.BtypeID", jsonObject.DbName) + @"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "K", "0", "psob.WhsID", jsonObject.DbName) + @")  AS saleBills,
                                            ISNULL(CAST(SUM(psod.TaxTotal) AS NUMERIC(20,2)),0) saleTotal,
                                            ISNULL(CAST(SUM((psod.TaxTotal - psod.ComTotal))AS NUMERIC(20,2)),0) AS saleUnfinishedTotal
                                            FROM PD_SellOrdBill psob 
                                            JOIN PD_SellOrdDetail psod  ON psob.BillNo = psod.BillNo 
                                            WHERE psob.IsDraft = 0 AND psob.StopTag = 0 AND psob.AuditStatus IN (0,1,2,4)  AND psob.BillDate "+ BetweenWhere + where+@"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "B", "0", "psob.BtypeID", jsonObject.DbName) + @"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "K", "0", "psob.WhsID", jsonObject.DbName) + @"
                                            UNION ALL
                                            --销售单
                                            SELECT 
                                            (SELECT COUNT(psb.BillNo) FROM PD_SellBill psb  WHERE psb.Red=0 and psb.AuditStatus IN (0,1,2,4)  AND psb.BillDate "+ BetweenWhere + where+@" AND psb.IsDraft = 0
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "B", "0", "psb.BtypeID", jsonObject.DbName) + @"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "K", "0", "psb.WhsID", jsonObject.DbName) + @") AS saleBills,
                                            ISNULL(CAST(SUM(psd.DiscTotal) AS NUMERIC(20,2)),0) AS saleTotal,
                                            0
                                            FROM PD_SellBill psb 
                                            JOIN PD_SellDetail psd  ON psb.BillNo = psd.BillNo WHERE psb.Red = 0 AND psb.IsDraft = 0 AND
                                            psb.IsAccounts IN(0,1,2,4)  AND psb.BillDate "+ BetweenWhere + where+@"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "B", "0", "psb.BtypeID", jsonObject.DbName) + @"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "K", "0", "psb.WhsID", jsonObject.DbName) + @"
                                            UNION ALL
                                            --销售退货单
                                            SELECT 
                                            (SELECT COUNT(psrb.BillNo) FROM PD_SellRetBill psrb  WHERE  psrb.Red = 0 AND  psrb.AuditStatus IN (0,1,2,4)  AND psrb.BillDate "+ BetweenWhere + where+@" AND psrb.IsDraft = 0
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "B", "0", "psrb.BtypeID", jsonObject.DbName) + @"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "K", "0", "psrb.WhsID", jsonObject.DbName)+ @" ) AS saleBills,
                                            ISNULL(CAST(SUM(psrd.DiscTotal) AS NUMERIC(20,2)),0) AS saleTotal,
                                            0
                                            FROM PD_SellRetBill psrb 
                                            JOIN PD_SellRetDetail psrd ON psrb.BillNo = psrd.BillNo WHERE
                                            psrb.Red = 0 AND psrb.IsDraft = 0 AND psrb.IsAccounts IN(0,1,2,4)  AND psrb.BillDate "+ BetweenWhere + where+@"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "B", "0", "psrb.BtypeID", jsonObject.DbName) + @"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "K", "0", "psrb.WhsID", jsonObject.DbName) + @"


                                            --收付款报表
                                            SELECT 
                                            ISNULL(SUM(CASE WHEN newT.BillTypeID = 401 THEN newT.Total ELSE 0  END ),0)AS PayBillTotal,
                                            ISNULL(SUM(CASE WHEN newT.BillTypeID = 402 THEN newT.Total ELSE 0  END ),0)AS CollectionBillTotal,
                                            ISNULL(SUM(CASE WHEN newT.BillTypeID = 501 THEN newT.Total ELSE 0  END ),0)AS ARTotalAdd,
                                            ISNULL(SUM(CASE WHEN newT.BillTypeID = 502 THEN newT.Total ELSE 0  END ),0)AS ARTotalReduce,
                                            ISNULL(SUM(CASE WHEN newT.BillTypeID = 503 THEN newT.Total ELSE 0  END ),0)AS APTotalAdd,
                                            ISNULL(SUM(CASE WHEN newT.BillTypeID = 504 THEN newT.Total ELSE 0  END ),0)AS APTotalReduce
                                             FROM (
                                            SELECT 
                                            ARAPBill.BillTypeID,
                                            CAST(SUM(ISNULL(ARAPBill.Total,0)) AS NUMERIC(20,2)) AS Total
                                             FROM (
                                            --应收应付单
                                            SELECT BillNo,BillTypeID,BillCode,BillDate,Total-Privilege AS Total,Red,StlTag,IsDraft,AuditStatus FROM MF_PayRecBill  
                                            WHERE BPTotal = 0 AND  Red =0 AND IsDraft = 0 AND BillDate "+ BetweenWhere + where+@" AND AuditStatus IN(0,1,2,4)
                                            UNION ALL
                                             --(应收应付增加减少单)
                                            SELECT BillNo,BillTypeID,BillCode,BillDate,Total,Red,StlTag,IsDraft,AuditStatus FROM  MF_ARAPBill 
                                            WHERE Red =0 AND IsDraft = 0 AND BillDate "+ BetweenWhere + where+@" AND AuditStatus IN(0,1,2,4)
                                            ) ARAPBill GROUP BY ARAPBill.BillTypeID
                                            ) newT

                                            --现金银行
                                            SELECT 
                                            newT.FinanceID AS ATypeRecID,
                                            newT.Path AS ATypeID,
                                            newT.FinanceNO AS ATypeCode,
                                            newT.FinanceName AS ATypeName,
                                            CAST(SUM(ISNULL(newT.CollectionTotal,0)) AS NUMERIC(20,2)) AS CollectionTotal,
                                            CAST(SUM(ISNULL(newT.PayTotal,0)) AS NUMERIC(20,2)) AS PayTotal,
                                            CAST((ISNULL(SUM(newT.CollectionTotal),0))- (ISNULL(SUM(newT.PayTotal),0)) AS NUMERIC(20,2))AS  Total
                                             FROM
                                            (
                                            --收款金额
                                            SELECT 
                                            CAST(SUM(ISNULL(PLT.JTotal,0)) AS NUMERIC(20,2)) CollectionTotal, 
                                            0 AS PayTotal,
                                            BF.FinanceID,
                                            BF.FinanceNO,
                                            BF.Path,
                                            BF.FinanceName
                                            FROM  PD_ListTable PLT 
                                            JOIN BD_Finance BF ON PLT.FinanceID = BF.FinanceID  
                                            "+join+ @"
                                            WHERE BF.ParID IN(5,6) AND  PLT.BillTypeID IN(201,102,402,405)  AND PLT.BillDate "+ BetweenWhere + where+@"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "A", "0", "BF.FinanceID", jsonObject.DbName)+ @"
                                            GROUP BY  BF.FinanceID,BF.FinanceNO,BF.Path,BF.FinanceName

                                            UNION ALL
                                            --付款金额
                                             --202销售退货单  101采购进货单 401 付款单 403现金费用单 404一般费用单  
                                            SELECT 
                                            0 AS CollectionTotal,
                                            CAST(SUM(ISNULL(PLT.DTotal,0)) AS NUMERIC(20,2)) PayTotal ,
                                            BF.FinanceID,
                                            BF.FinanceNO,
                                            BF.Path,
                                            BF.FinanceName 
                                            FROM  PD_ListTable PLT 
                                            JOIN BD_Finance BF ON PLT.FinanceID = BF.FinanceID 
                                            "+join+ @"
                                            WHERE BF.ParID IN(5,6) AND  PLT.BillTypeID IN(202,101,401,403,404)  AND PLT.BillDate "+ BetweenWhere + where+@"
                                            " + D9PhoneSystemClass.GetUserLimit(jsonObject.LoginID, "A", "0", "BF.FinanceID", jsonObject.DbName) + @"
                                             GROUP BY  BF.FinanceID,BF.FinanceNO,BF.Path,BF.FinanceName
                                            ) newT GROUP BY newT.FinanceID ,newT.Path,newT.FinanceNO,newT.FinanceName");

                // An aggregate SELECT without GROUP BY returns exactly one row even when no bill
                // matches, so tables 0, 1 and 4 have one row and tables 2 and 3 have three, one
                // per UNION ALL branch; table 5 has one row per account with movements and can be
                // empty.
                pDateSet = SQLDBManger.getDbDapperHelper(jsonObject.DbName).QueryToDataSet(sql);
                // Only the table count is checked here; tables 1 to 5 are indexed directly below,
                // which depends on the batch yielding all six result sets.
                if (pDateSet.Tables.Count > 0)
                {
                    #region 业务报表
                    //业务报表
                    if (pDateSet.Tables[0].Rows.Count > 0 && pDateSet.Tables[1].Rows.Count > 0)
                    {
                        // Table 0 adds up four branches: sell detail lines give sales, cost,
                        // profit (DiscTotal minus GoodsCostTotal) and quantity, sell bill
                        // Privilege is subtracted from profit, sell return lines are negated, and
                        // sell return Privilege is added back. Example: a sale of 100 with cost 60
                        // and Privilege 5, plus a return of 20 with cost 12 and Privilege 2, gives
                        // SaleTotal 80, SaleCost 48 and ProfitTotal 40 - 5 - 8 + 2 = 29.
                        businessReport["SaleTotal"] = pDateSet.Tables[0].Rows[0]["SaleTotal"].ToString(); ;
                        businessReport["SaleCost"] = pDateSet.Tables[0].Rows[0]["SaleCost"].ToString(); ;
                        businessReport["ProfitTotal"] = pDateSet.Tables[0].Rows[0]["ProfitTotal"].ToString(); ;
                        // Profit divided by sales times 100, rounded to two places: profit 29 on
                        // sales 80 gives 36.25. It is 0 when sales or profit is zero and also when
                        // profit equals sales. One CASE branch is FLOAT, so SQL Server types the
                        // whole column as float and the text may lack trailing zeros.
                        businessReport["ProfitRate"] = pDateSet.Tables[0].Rows[0]["ProfitRate"].ToString(); ;
                        // SaleQty has no ISNULL, but the three branches with a literal 0 quantity
                        // keep the SUM from being NULL, so it reads "0" when nothing was sold.
                        businessReport["SaleQty"] = pDateSet.Tables[0].Rows[0]["SaleQty"].ToString();

                        // Table 1 tags four single-value branches with a Name and pivots them into
                        // one row by summing per name. Collections skip detail lines with
                        // FinanceID 38, costs come from fee bills of types 403 and 404, and other
                        // income comes from type 405. Only the arrival quantity branch applies the
                        // GetUserLimit filters; every branch uses the date and creator filters.
                        businessReport["CostTotal"] = pDateSet.Tables[1].Rows[0]["CostTotal"].ToString(); ;
                        businessReport["CollectionTotal"] = pDateSet.Tables[1].Rows[0]["CollectionTotal"].ToString();
                        businessReport["BuyQty"] = pDateSet.Tables[1].Rows[0]["BuyQty"].ToString();
                        businessReport["OtherIncomeTotal"] = pDateSet.Tables[1].Rows[0]["OtherIncomeTotal"].ToString();
                    }

                    //进销存报表
                    if (pDateSet.Tables[2].Rows.Count > 0)
                    {
                        // Table 2 row 0 covers non-stopped purchase orders. Bills are counted in a
                        // subquery because the outer join to detail lines would count a bill once
                        // per line; the unfinished amount is DiscTotal minus ComTotal, so an order
                        // of 300 with 120 completed adds 180.
                        buyReport["BuyOrderBills"] = pDateSet.Tables[2].Rows[0]["orderBills"].ToString();
                        buyReport["BuyOrderTotal"] = pDateSet.Tables[2].Rows[0]["orderTotal"].ToString();
                        buyReport["BuyOrderUnfinishedTotal"] = pDateSet.Tables[2].Rows[0]["orderUnfinishedTotal"].ToString();

                        // Row 1 covers purchase bills. Its third column is a literal 0 that only
                        // keeps the UNION column count equal and is not read.
                        buyReport["BuyBills"] = pDateSet.Tables[2].Rows[1]["orderBills"].ToString();
                        buyReport["BuyTotal"] = pDateSet.Tables[2].Rows[1]["orderTotal"].ToString();

                        // Row 2 covers purchase return bills. Its amount is positive and is shown
                        // next to row 1 rather than netted against it.
                        buyReport["BuyBackBills"] = pDateSet.Tables[2].Rows[2]["orderBills"].ToString();
                        buyReport["BuyBackTotal"] = pDateSet.Tables[2].Rows[2]["orderTotal"].ToString();
                    }
                    // Rows 1 and 2 of tables 2 and 3 are read without a row-count check, relying
                    // on each of the three branches returning one row.
                    if (pDateSet.Tables[3].Rows.Count > 0)
                    {
                        // Table 3 mirrors table 2 for sales. Row 0 is sell orders, whose total and
                        // unfinished amount use TaxTotal, the latter being TaxTotal minus
                        // ComTotal.
                        saleReport["SaleOrderBills"] = pDateSet.Tables[3].Rows[0]["saleBills"].ToString();
                        saleReport["SaleOrderTotal"] = pDateSet.Tables[3].Rows[0]["saleTotal"].ToString();
                        saleReport["SaleOrderUnfinishedTotal"] = pDateSet.Tables[3].Rows[0]["saleUnfinishedTotal"].ToString();

                        // Row 1 is sell bills, summed by DiscTotal like the purchase bills.
                        saleReport["SaleBills"] = pDateSet.Tables[3].Rows[1]["saleBills"].ToString();
                        saleReport["SaleTotal"] = pDateSet.Tables[3].Rows[1]["saleTotal"].ToString();

                        // Row 2 is sell returns, also a positive amount that is not subtracted
                        // from row 1.
                        saleReport["SaleBackBills"] = pDateSet.Tables[3].Rows[2]["saleBills"].ToString();
                        saleReport["SaleBackTotal"] = pDateSet.Tables[3].Rows[2]["saleTotal"].ToString();
                    }
                    #endregion

                    #region 收付款报表

                    // Table 4 first sums MF_PayRecBill (Total minus Privilege, only where BPTotal
                    // is 0) and MF_ARAPBill per BillTypeID. It then spreads types 401, 402, 501,
                    // 502, 503 and 504 into the six columns; other types are dropped and absent
                    // types read 0 through ISNULL. These subqueries use the date and creator
                    // filters but no GetUserLimit.
                    if (pDateSet.Tables[4].Rows.Count > 0)
                    {
                        payCollectionReport["CollectionBillTotal"] = pDateSet.Tables[4].Rows[0]["CollectionBillTotal"].ToString();
                        payCollectionReport["PayBillTotal"] = pDateSet.Tables[4].Rows[0]["PayBillTotal"].ToString();
                        payCollectionReport["ARTotalAdd"] = pDateSet.Tables[4].Rows[0]["ARTotalAdd"].ToString();
                        payCollectionReport["ARTotalReduce"] = pDateSet.Tables[4].Rows[0]["ARTotalReduce"].ToString();
                        payCollectionReport["APTotalAdd"] = pDateSet.Tables[4].Rows[0]["APTotalAdd"].ToString();
                        payCollectionReport["APTotalReduce"] = pDateSet.Tables[4].Rows[0]["APTotalReduce"].ToString();
                    }
                    #endregion

                    #region 现金银行报表
                    // Table 5 takes PD_ListTable rows whose finance account has ParID 5 or 6.
                    // JTotal of bill types 201, 102, 402 and 405 counts as collection, and DTotal
                    // of 202, 101, 401, 403 and 404 counts as payment. Each branch groups per
                    // account and the outer query regroups, so an account appearing in both yields
                    // one row with Total = collection minus payment, such as 500 in and 200 out
                    // giving 300.
                    if (pDateSet.Tables[5].Rows.Count > 0)
                    {
                        // Compute with the filter "true" selects every row, so these are column
                        // sums across all accounts; accounts with Total 300 and -50 give SumTotal
                        // 250.
                        cashBankReport["SumCollectionTotal"] = pDateSet.Tables[5].Compute("sum(CollectionTotal)", "true").ToString();
                        cashBankReport["SumPayTotal"] = pDateSet.Tables[5].Compute("sum(PayTotal)", "true").ToString();
                        cashBankReport["SumTotal"] = pDateSet.Tables[5].Compute("sum(Total)", "true").ToString();
                    }
                    // Set even when the table is empty, so the client gets the per-account
                    // DataTable whenever the query returned tables; the three sums appear only
                    // when it has rows.
                    cashBankReport["BodyList"] = pDateSet.Tables[5];
                    #endregion
                }
                // A fresh dictionary, so each Add runs once per key and cannot collide; the
                // section dictionaries may be empty if their checks above failed.
                dataDic.Add("BusinessReport", businessReport);
                dataDic.Add("BuyReport", buyReport);
                dataDic.Add("SaleReport", saleReport);
                dataDic.Add("PayCollectionReport", payCollectionReport);
                dataDic.Add("CashBankReport", cashBankReport);
                // "1" marks success, with an empty message and the five-section dictionary as
                // data.
                return PublicParmBackClass.PhoneBackResult("1", "", dataDic);
            }
            catch (Exception ex)
            {
                // The method name is prefixed to the full exception text so the log entry can be
                // traced to this report.
                logError.Error("GetBusinessDayReport" + ex.ToString());
                // Failure replies with "0", the full exception text as message and the string "[]"
                // as data in place of the dictionary.
                return PublicParmBackClass.PhoneBackResult("0", ex.ToString(), "[]");
            }

        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            // Doubles every single quote so the value stays inside the quoted SQL literal it is
            // placed in, e.g. a'b becomes a''b; null is returned unchanged.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
