using D9App.DBManager;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using Newtonsoft.Json;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    public partial class D9PhoneReportClass : PhoneBaseClass
    {
        #region 手机销售统计报表——主面板信息
        /// <summary>
        /// Builds the six figures of the sales dashboard for the logged-in user over today, this
        /// month or this year, each cut down to the bills that user may see.
        /// </summary>
        public HttpResponseMessage GetMainBoardOfMySaleReport(object jsonData)
        {
            // Deserialised outside the try, so a malformed payload throws to the caller instead of
            // coming back as a "0" result.
            GetMainBoardOfMySaleReportObject Get = JsonConvert.DeserializeObject<GetMainBoardOfMySaleReportObject>(jsonData.ToString().Trim());
            try
            {
                string userFilter = "";
                string limitSql = "SELECT LimitValue FROM dbo.MdD9_UserLimit WHERE TypeID_=@LoginID AND LimitType='LookAllUserSaleData'";
                // A user with no LookAllUserSaleData row gets null here, which becomes "0" and
                // restricts them to their own bills.
                string limitValue = (SQLDBManger.getDbDapperHelper(Get.DbName).ExecuteScalar(limitSql, new { LoginID = Get.LoginID }) ?? "0").ToString();
                if (limitValue == "0")
                {
                    // This fragment uses @LoginID, so the parameter object below must keep LoginID
                    // even though the other SQL does not need it.
                    userFilter = " and creator=(SELECT TypeID_ FROM dbo.MdD9_User WHERE LoginID=@LoginID) ";
                }
                string beginDate = "";
                string endDate = "";
                // Used only for the month's last day; a 30-day month gives an end date on day 30.
                int daysInMonth = DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month);
                // Any DateType other than "Day" or "Month", including null, falls through to the
                // whole calendar year.
                if (Get.DateType == "Day")
                {
                    beginDate = DateTime.Now.ToString("yyyy-MM-dd");
                    endDate = DateTime.Now.ToString("yyyy-MM-dd");
                }
                else if (Get.DateType == "Month")
                {
                    beginDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).ToString("yyyy-MM-dd");
                    endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, daysInMonth).ToString("yyyy-MM-dd");
                }
                else
                {
                    beginDate = new DateTime(DateTime.Now.Year, 1, 1).ToString("yyyy-MM-dd");
                    endDate = new DateTime(DateTime.Now.Year, 12, 31).ToString("yyyy-MM-dd");
                }
                // The user must exist, be active and not deleted, or Rows[0] below throws and the
                // caught error is returned as a "0" result.
                var userDataSet = SQLDBManger.getDbDapperHelper(Get.DbName).QueryToDataSet("SELECT SysType,ETypeID_ FROM  dbo.MdD9_User WHERE LoginID = @LoginID AND IsStop = 0 AND Deleted = 0", new { LoginID = Get.LoginID });
                // The cast throws if ETypeID_ is NULL; the same ETypeID_ drives both the creator
                // filters and the ranking.
                var parameters = new
                {
                    ETypeID_ = (string)userDataSet.Tables[0].Rows[0]["ETypeID_"],
                    BeginDate = beginDate,
                    EndDate = endDate,
                    LoginID = Get.LoginID
                };
                // Each filter ends in "AND" because it sits directly before the next predicate in
                // a WHERE clause, so it must be either empty or end with AND.
                string retCreatorFilter = "";
                string sellCreatorFilter = "";
                string payRecCreatorFilter = "";
                string payRecBillCreatorFilter = "";
                // SysType 1 leaves the creator filters empty, so every creator's bills are
                // counted; any other SysType only counts bills created under the user's ETypeID_.
                if ((int)userDataSet.Tables[0].Rows[0]["SysType"] != 1)
                {
                    retCreatorFilter = "srb.Creator =  @ETypeID_ AND";
                    sellCreatorFilter = "sellB.Creator =@ETypeID_ AND";
                    payRecCreatorFilter = " mpr.Creator = @ETypeID_ AND";
                    payRecBillCreatorFilter = "mprb.Creator = @ETypeID_ AND";
                }
                // One batch that returns six result sets in a fixed order: net sales, discounts,
                // amount after discount, amount received, ranking, cash collected. The reading
                // code below indexes tables 0 to 5 in that order, so change both together.
                string sql = string.Format(@"
                                        --销售
                                        SELECT  CAST(ISNULL(SUM(sd.TaxTotal),0)- (SELECT ISNULL(SUM(srd.TaxTotal),0) FROM PD_SellRetBill srb 
                                        INNER JOIN PD_SellRetDetail srd ON srb.BillNo = srd.BillNo 
                                        WHERE {0} srb.BillDate BETWEEN @BeginDate AND @EndDate  AND  srb.IsDraft = 0 AND srb.Red = 0 
                                        " + userFilter + @"
                                          " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "B", "0", "srb.BtypeID", Get.DbName) + @"
                                          " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "K", "0", "srb.WhsID", Get.DbName) + @"
                                        ) 
                                         
                                         AS NUMERIC(20,2)) SumTaxTotal  FROM PD_SellBill sellB 
                                        INNER JOIN PD_SellDetail sd ON sellB.BillNo = sd.BillNo WHERE {1}
                                        sellB.BillDate BETWEEN @BeginDate AND @EndDate  AND  sellB.IsDraft = 0 AND sellB.Red = 0 	
                                         " + userFilter + @"
                                          " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "B", "0", "sellB.BtypeID", Get.DbName) + @"
                                          " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "K", "0", "sellB.WhsID", Get.DbName) + @"
                                         --优惠
                                        SELECT CAST(ISNULL(SUM(sellB.Privilege),0)-(SELECT ISNULL(SUM(srb.Privilege),0) FROM PD_SellRetBill srb 
                                        WHERE {0} srb.BillDate  BETWEEN @BeginDate AND @EndDate AND  srb.IsDraft = 0 AND srb.Red = 0 
                                          " + userFilter + @"
                                          " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "B", "0", "srb.BtypeID", Get.DbName) + @"
                                          " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "K", "0", "srb.WhsID", Get.DbName) + @"
                                        )+(SELECT ISNULL(SUM(mpr.Privilege),0) FROM MF_PayRecBill mpr          
                                        WHERE mpr.BPTotal = 0 AND mpr.BillTypeID = 402  AND {2} mpr.BillDate BETWEEN @BeginDate AND @EndDate  AND  mpr.IsDraft = 0 AND mpr.Red = 0 )AS NUMERIC(20,2)) SumPreferenceTotal FROM 
                                        PD_SellBill sellB  WHERE {1} sellB.BillDate BETWEEN @BeginDate AND @EndDate AND  sellB.IsDraft = 0 AND sellB.Red = 0 
                                        " + userFilter + @"
                                        " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "B", "0", "sellB.BtypeID", Get.DbName) + @"
                                        " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "K", "0", "sellB.WhsID", Get.DbName) + @"
                                        --待收
                                        SELECT CAST( ISNULL(SUM(sellB.Total),0) -ISNULL( SUM(sellB.Privilege),0)-(SELECT ISNULL(SUM(srb.Total),0) - ISNULL(SUM(srb.Privilege),0)+(SELECT ISNULL(SUM(mpr.Privilege),0) FROM MF_PayRecBill mpr          
                                        WHERE mpr.BPTotal = 0 AND mpr.BillTypeID = 402  AND {2} mpr.BillDate BETWEEN @BeginDate AND @EndDate  AND  mpr.IsDraft = 0 AND mpr.Red = 0 ) FROM  dbo.PD_SellRetBill srb WHERE {0} srb.BillDate 
                                        BETWEEN @BeginDate AND @EndDate AND  srb.IsDraft = 0 AND srb.Red = 0
                                        " + userFilter + @"
                                         " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "B", "0", "srb.BtypeID", Get.DbName) + @"
                                         " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "K", "0", "srb.WhsID", Get.DbName) + @"
                                        ) AS NUMERIC(20,2) ) SumTotalAfterPreferential FROM  dbo.PD_SellBill sellB WHERE {1} sellB.BillDate 
                                        BETWEEN @BeginDate AND @EndDate AND  sellB.IsDraft = 0 AND sellB.Red = 0 
                                        " + userFilter + @"
                                        " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "B", "0", "sellB.BtypeID", Get.DbName) + @"
                                        " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "K", "0", "sellB.WhsID", Get.DbName) + @"

                                       --已收金额 
                                        SELECT CAST(ISNULL(SUM(sellB.PayRecTotal),0)-(
                                        SELECT ISNULL(SUM(srb.PayRecTotal),0) FROM  dbo.PD_SellRetBill srb WHERE BillDate  BETWEEN @BeginDate AND @EndDate  AND {0} srb.IsDraft = 0 AND srb.Red = 0 
                                        " + userFilter + @"
                                         " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "B", "0", "srb.BtypeID", Get.DbName) + @"
                                         " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "K", "0", "srb.WhsID", Get.DbName) + @"
                                        )+(
                                        SELECT CAST(ISNULL(SUM(mprd.Total),0) AS NUMERIC(20,2)) AS bodyTotal FROM MF_PayRecBill mprb JOIN MF_PayRecDetail mprd ON mprb.BillNo = mprd.BillNo 
                                         WHERE mprb.BPTotal = 0 AND mprb.BillTypeID = 402  AND BillDate  BETWEEN @BeginDate AND @EndDate AND {3}  mprb.IsDraft = 0 AND mprb.Red = 0  
                                        ) AS NUMERIC(20,2)) SumGatherTotal
                                         FROM  dbo.PD_SellBill sellB   WHERE {1}  BillDate  BETWEEN @BeginDate AND @EndDate AND  sellB.IsDraft = 0 AND sellB.Red = 0  
                                        " + userFilter + @"
                                         " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "B", "0", "sellB.BtypeID", Get.DbName) + @"
                                         " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "K", "0", "sellB.WhsID", Get.DbName) + @"

                                         --排名
                                        IF(EXISTS (SELECT 1 FROM  dbo.PD_SellBill WHERE Creator = @ETypeID_ AND BillDate BETWEEN @BeginDate AND @EndDate AND IsDraft = 0 AND Red = 0))
	                                        SELECT(
	                                        SELECT COUNT(1) + 1 FROM (
	                                        SELECT sellB.Creator, ISNULL(SUM(sellB.Total),0) total  FROM PD_SellBill sellB WHERE sellB.BillDate BETWEEN @BeginDate AND @EndDate AND sellB.IsDraft = 0 AND sellB.Red = 0 
                                            " + userFilter + @"
                                            " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "B", "0", "sellB.BtypeID", Get.DbName) + @"
                                            " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "K", "0", "sellB.WhsID", Get.DbName) + @"
                                            GROUP BY sellB.Creator
	                                        ) t WHERE t.total > newT.total
	                                        ) AS SaleRanking
	                                         FROM  (SELECT sellB.Creator, ISNULL(SUM(sellB.Total),0) total  FROM PD_SellBill sellB WHERE sellB.BillDate BETWEEN @BeginDate AND @EndDate AND sellB.IsDraft = 0 AND sellB.Red = 0 
                                            " + userFilter + @"
                                            " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "B", "0", "sellB.BtypeID", Get.DbName) + @"
                                            " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "K", "0", "sellB.WhsID", Get.DbName) + @"
                                             GROUP BY sellB.Creator) AS newT  WHERE newT.Creator =@ETypeID_ ORDER BY newT.total
                                        ELSE
	                                        SELECT TOP 1 '-' SaleRanking FROM dbo.MdD9_User
                                        --收现
                                        SELECT CAST(ISNULL(SUM(plt.JTotal),0)  -( 
                                        SELECT ISNULL(SUM(plt.DTotal),0)  FROM  PD_ListTable plt 
                                        JOIN (SELECT * FROM dbo.PD_SellRetBill srb WHERE {0} srb.BillDate   BETWEEN @BeginDate AND @EndDate AND 
                                        srb.IsDraft = 0 AND srb.Red = 0  
                                        " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "B", "0", "srb.BtypeID", Get.DbName) + @" 
                                        " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "K", "0", "srb.WhsID", Get.DbName) + @") sellRetBill ON plt.BillNo = sellRetBill.BillNo 
                                        WHERE plt.FinanceID IN (SELECT FinanceID FROM  dbo.BD_Finance WHERE FinanceID IN ( SELECT FinanceID FROM BD_Finance WHERE ParID = 5  " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "Fin", "0", "BD_Finance.FinanceID", Get.DbName) + @")) 
                                        AND plt.BillTypeID  = 202 AND plt.BillDate  BETWEEN @BeginDate AND @EndDate
                                        )
                                        +(
                                            SELECT ISNULL(SUM(plt.JTotal),0) FROM  PD_ListTable plt 
                                            JOIN (
                                                SELECT * FROM dbo.MF_PayRecBill mprb 
                                                WHERE mprb.BPTotal = 0 AND mprb.BillTypeID = 402  AND {3} mprb.BillDate  BETWEEN @BeginDate AND @EndDate AND  mprb.IsDraft = 0 AND mprb.Red = 0 
                                                 " + userFilter + @"
                                            ) MF_PayRecBill ON plt.BillNo = MF_PayRecBill.BillNo 
                                            WHERE plt.FinanceID IN (SELECT FinanceID FROM  dbo.BD_Finance WHERE FinanceID IN ( SELECT FinanceID FROM BD_Finance WHERE ParID = 5 " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "Fin", "0", "BD_Finance.FinanceID", Get.DbName) + @")) AND plt.BillTypeID  = 402 AND plt.BillDate  BETWEEN @BeginDate AND @EndDate
                                        ) AS NUMERIC(20,2)) AS SumCashCollectionTotal FROM  PD_ListTable plt JOIN (
                                        SELECT * FROM dbo.PD_SellBill sellB WHERE  {1} sellB.BillDate   BETWEEN @BeginDate AND @EndDate AND  sellB.IsDraft = 0 AND sellB.Red = 0 
                                         " + userFilter + @"
                                        " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "B", "0", "sellB.BtypeID", Get.DbName) + " " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "K", "0", "sellB.WhsID", Get.DbName) + @") sellBill 
                                        ON plt.BillNo = sellBill.BillNo WHERE plt.FinanceID IN (SELECT FinanceID FROM  dbo.BD_Finance WHERE 
                                        FinanceID IN ( SELECT FinanceID FROM BD_Finance WHERE ParID = 5  " + D9PhoneSystemClass.GetUserLimit(Get.LoginID, "Fin", "0", "BD_Finance.FinanceID", Get.DbName) + @")) AND plt.BillTypeID  = 201 AND plt.BillDate  BETWEEN @BeginDate AND @EndDate
                                        ", retCreatorFilter, sellCreatorFilter, payRecCreatorFilter, payRecBillCreatorFilter);
                // All six result sets come back in a single round trip on the tenant database
                // named by DbName.
                var reportDataSet = SQLDBManger.getDbDapperHelper(Get.DbName).QueryToDataSet(sql, parameters);
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                // A missing result set or an empty one is reported as "0". Every value is a
                // trimmed string, not a number.
                if (reportDataSet.Tables.Count > 0)
                {
                    if (reportDataSet.Tables[0].Rows.Count > 0)
                    {
                        dictionary.Add("SumTaxTotal", reportDataSet.Tables[0].Rows[0]["SumTaxTotal"].ToString().Trim());
                    }
                    else
                    {
                        dictionary.Add("SumTaxTotal", "0");
                    }
                    if (reportDataSet.Tables.Count > 1)
                    {
                        if (reportDataSet.Tables[1].Rows.Count > 0)
                        {
                            dictionary.Add("SumPreferenceTotal", reportDataSet.Tables[1].Rows[0]["SumPreferenceTotal"].ToString().Trim());
                        }
                        else
                        {
                            dictionary.Add("SumPreferenceTotal", "0");
                        }
                    }
                    else
                    {
                        dictionary.Add("SumPreferenceTotal", "0");
                    }
                    if (reportDataSet.Tables.Count > 2)
                    {
                        if (reportDataSet.Tables[2].Rows.Count > 0)
                        {
                            dictionary.Add("SumTotalAfterPreferential", reportDataSet.Tables[2].Rows[0]["SumTotalAfterPreferential"].ToString().Trim());
                        }
                        else
                        {
                            dictionary.Add("SumTotalAfterPreferential", "0");
                        }
                    }
                    else
                    {
                        dictionary.Add("SumTotalAfterPreferential", "0");
                    }
                    if (reportDataSet.Tables.Count > 3)
                    {
                        if (reportDataSet.Tables[3].Rows.Count > 0)
                        {
                            dictionary.Add("SumGatherTotal", reportDataSet.Tables[3].Rows[0]["SumGatherTotal"].ToString().Trim());
                        }
                        else
                        {
                            dictionary.Add("SumGatherTotal", "0");
                        }
                    }
                    else
                    {
                        dictionary.Add("SumGatherTotal", "0");
                    }
                }
                else
                {
                    dictionary.Add("SumTaxTotal", "0");
                    dictionary.Add("SumPreferenceTotal", "0");
                    dictionary.Add("SumTotalAfterPreferential", "0");
                    dictionary.Add("SumGatherTotal", "0");
                }
                // The ranking defaults to the char '-', which Json.NET writes as the one-character
                // string "-".
                if (reportDataSet.Tables.Count > 4)
                {
                    // SysType 1 users always get "-", even though the batch still computes a
                    // ranking for them.
                    if ((int)userDataSet.Tables[0].Rows[0]["SysType"] != 1)
                    {
                        if (reportDataSet.Tables[4].Rows.Count > 0)
                        {
                            dictionary.Add("SaleRanking", reportDataSet.Tables[4].Rows[0]["SaleRanking"].ToString().Trim());
                        }
                        else
                        {
                            dictionary.Add("SaleRanking", '-');
                        }
                    }
                    else
                    {
                        dictionary.Add("SaleRanking", '-');
                    }
                }
                else
                {
                    dictionary.Add("SaleRanking", '-');
                }
                if (reportDataSet.Tables.Count > 5)
                {
                    if (reportDataSet.Tables[5].Rows.Count > 0)
                    {
                        dictionary.Add("SumCashCollectionTotal", reportDataSet.Tables[5].Rows[0]["SumCashCollectionTotal"].ToString().Trim());
                    }
                    else
                    {
                        dictionary.Add("SumCashCollectionTotal", "0");
                    }
                }
                else
                {
                    dictionary.Add("SumCashCollectionTotal", "0");
                }
                // "1" marks success; the message is a single space.
                return PublicParmBackClass.PhoneBackResult("1", " ", dictionary);
            }
            catch (Exception ex)
            {
                PhoneBaseClass.logError.Error("GetMainBoardOfMySaleReport" + ex.ToString());
                // On failure the status is "0", the message is the full exception text and the
                // data is the literal "[]".
                return PublicParmBackClass.PhoneBackResult("0", ex.ToString(), "[]");
            }
        }
        #endregion
    }
}
