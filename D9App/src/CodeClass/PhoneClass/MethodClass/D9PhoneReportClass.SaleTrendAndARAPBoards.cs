/*
 * Builds two home-screen dashboard payloads for the phone client from the database named in the
 * request. The first is a sales trend: net sales minus returns over a date window, plus per-day or
 * per-month buckets. The second is a receivable/payable balance with the three partners holding
 * the largest balance. Each method deserializes the request, composes SQL that includes permission
 * fragments from D9PhoneSystemClass.GetUserLimit, runs it through SQLDBManger.getDbDapperHelper,
 * and returns a map of a total plus a BodyList table with code "1". Errors are logged and returned
 * with code "0".
 */
using D9App.DBManager;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Configuration;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    public partial class D9PhoneReportClass : PhoneBaseClass
    {
        /// <summary>
        /// 扫货走势
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage GetMainBoardOfSaleTrendReport(dynamic jsonData)
        {
            // Deserialization runs before the try, so a malformed request throws out of the method
            // instead of producing a code "0" response.
            GetMainBoardOfSaleTrendReportObject checkObject = JsonConvert.DeserializeObject<GetMainBoardOfSaleTrendReportObject>(jsonData.ToString().Trim());
            try
            {
                string WhereSQL = "";
                string UserLimit = "SELECT LimitValue FROM dbo.MdD9_UserLimit WHERE TypeID_=@LoginID AND LimitType='LookAllUserSaleData'";//查看全部员工单据权限【0否 1有】
                // When no limit row exists, ExecuteScalar yields null, which becomes "0" and means
                // no permission; any other stored value grants it.
                bool isLookAllUserSaleData = (SQLDBManger.getDbDapperHelper(checkObject.DbName).ExecuteScalar(UserLimit, new { LoginID = checkObject.LoginID }) ?? "0").ToString() == "0" ? false : true; //单据
                if (isLookAllUserSaleData == false)
                {
                    // Without the permission, only bills whose creator matches the user's TypeID_
                    // are counted; @LoginID is supplied by the anonymous parameter object built
                    // below.
                    WhereSQL = @" and creator=(SELECT TypeID_ FROM dbo.MdD9_User WHERE LoginID=@LoginID) ";
                }
                DataTable dt = new DataTable();
                DateTime now = System.DateTime.Now;

                string BeginDate = ""; //时间
                string EndDate = "";
                // BETWEEN is inclusive, so each window also includes its EndDate boundary; for
                // example, if today is the 10th, SevenDay spans the 4th through the 11th.
                if (checkObject.DateType == "SevenDay")
                {
                    BeginDate = now.AddDays(-6).ToString("yyyy-MM-dd");
                    EndDate = now.AddDays(1).ToString("yyyy-MM-dd");
                }
                else if (checkObject.DateType == "Month")
                {
                    // Month runs from the first of the current month to the first of the next
                    // month.
                    BeginDate = now.ToString("yyyy-MM-01");
                    EndDate = now.AddMonths(1).ToString("yyyy-MM-01");
                }
                else
                {
                    // Any DateType other than SevenDay or Month, including null, falls through to
                    // the whole current year.
                    BeginDate = now.ToString("yyyy-01-01");
                    EndDate = now.AddYears(1).ToString("yyyy-01-01");
                }
                string SumTaxTotal = ""; //销售金额 
                // Only active, undeleted users are returned; if none match, Rows[0] on the next
                // line throws and the catch returns code "0".
                dt = SQLDBManger.getDbDapperHelper(checkObject.DbName).QueryToDataSet("SELECT SysType,ETypeID_ FROM  dbo.MdD9_User WHERE LoginID = @LoginID AND IsStop = 0 AND Deleted = 0", new { LoginID = checkObject.LoginID }).Tables[0];//查询人员关联
                string ETypeID_ = (string)dt.Rows[0]["ETypeID_"];
                string srbETypeID = "";
                string sellBETypeID = "";
                // Any SysType other than 1 also restricts bills to those created by the user's
                // linked ETypeID_; this stacks with WhereSQL, so both creator filters can apply at
                // once.
                if ((int)dt.Rows[0]["SysType"] != 1) //员工 
                {
                    srbETypeID = "srb.creator = @ETypeID_ AND";
                    sellBETypeID = "sellB.creator = @ETypeID_ AND ";
                }
                // Supplies every named parameter used by all the queries below, including @LoginID
                // for the WhereSQL subquery.
                var dy = new
                {
                    ETypeID_ = ETypeID_,
                    BeginDate = BeginDate,
                    EndDate = EndDate,
                    LoginID = checkObject.LoginID
                };
                // Computes sales detail TaxTotal minus returns TaxTotal within the window,
                // excluding drafts and red bills, as NUMERIC(20,2). {0} and {1} receive the
                // creator filters for returns and sales, or empty strings for SysType 1.
                string sql = String.Format(@"SELECT  CAST(ISNULL(SUM(sd.TaxTotal),0)- (SELECT ISNULL(SUM(srd.TaxTotal),0) FROM PD_SellRetBill srb 
                                  INNER JOIN PD_SellRetDetail srd ON srb.BillNo = srd.BillNo 
                                  WHERE {0} srb.BillDate BETWEEN @BeginDate AND @EndDate  AND  srb.IsDraft = 0 AND srb.Red = 0 
                                  " + WhereSQL + @"
                                  " + D9PhoneSystemClass.GetUserLimit(checkObject.LoginID, "B", "0", "srb.BtypeID", checkObject.DbName, "") + @"
                                  " + D9PhoneSystemClass.GetUserLimit(checkObject.LoginID, "K", "0", "srb.WhsID", checkObject.DbName, "") + @"
                                   ) AS NUMERIC(20,2)) SumTaxTotal  FROM PD_SellBill sellB 
                                   INNER JOIN PD_SellDetail sd ON sellB.BillNo = sd.BillNo 
                                   WHERE  {1} sellB.BillDate BETWEEN @BeginDate AND @EndDate  AND  sellB.IsDraft = 0 AND sellB.Red = 0 
                                  " + WhereSQL + @"
                                    " + D9PhoneSystemClass.GetUserLimit(checkObject.LoginID, "B", "0", "sellB.BtypeID", checkObject.DbName, "") + @"
                                  " + D9PhoneSystemClass.GetUserLimit(checkObject.LoginID, "K", "0", "sellB.WhsID", checkObject.DbName, ""), srbETypeID, sellBETypeID);
                dt = SQLDBManger.getDbDapperHelper(checkObject.DbName).QueryToDataSet(sql, dy).Tables[0];

                // The aggregate query yields one row, so SumTaxTotal normally gets a value and
                // stays empty only if no row comes back.
                if (dt.Rows.Count > 0)
                {
                    SumTaxTotal = dt.Rows[0]["SumTaxTotal"].ToString();
                }

                // For day buckets, master..spt_values type 'p' numbers generate one row per day
                // from BeginDate while the day is before EndDate. SevenDay therefore gives 7 rows
                // (today minus 6 through today), and Month gives one row per day of the month. The
                // inner sales and returns sums carry no date filter; the left join to this
                // calendar limits them, and days without bills come out as 0.
                if (checkObject.DateType == "SevenDay" || checkObject.DateType == "Month")
                {
                    sql = String.Format(@" SELECT ROW_NUMBER() OVER(ORDER BY MT.Date) AS ItemID , DATENAME (dd,MT.Date ) AS ItemName,isnull(CAST(dn.TaxTotal AS NUMERIC(20,2)),0) as ItemValue FROM 
                                       (SELECT convert(varchar(10), dateadd(day, number, @BeginDate), 120) as Date FROM master..spt_values  WHERE  
                                        datediff(day, dateadd(day, number,  @BeginDate),@EndDate) > 0  and type = 'p' and type = 'p') MT 
                                        LEFT JOIN(SELECT SumTaxTab.Date,SUM(SumTaxTab.TaxTotal ) TaxTotal FROM ( SELECT sellB.BillDate AS Date,ISNULL(SUM(sd.TaxTotal),0) AS TaxTotal 
		                                        FROM dbo.PD_SellBill sellB 
		                                        JOIN dbo.PD_SellDetail sd ON sellB.BillNo = sd.BillNo  WHERE {1} sellB.IsDraft = 0 AND sellB.Red = 0 
                                                " + WhereSQL + @"
                                                " + D9PhoneSystemClass.GetUserLimit(checkObject.LoginID, "B", "0", "sellB.BtypeID", checkObject.DbName, "") + @"
                                                " + D9PhoneSystemClass.GetUserLimit(checkObject.LoginID, "K", "0", "sellB.WhsID", checkObject.DbName, "") + @"
		                                        GROUP BY sellB.BillDate
                                        UNION ALL
	                                    SELECT srb.BillDate AS Date,ISNULL(-SUM(srd.TaxTotal),0) AS TaxTotal FROM dbo.PD_SellRetBill srb 
		                                        JOIN dbo.PD_SellRetDetail srd ON srb.BillNo = srd.BillNo 
		                                        WHERE {0} srb.IsDraft = 0 AND srb.Red = 0 
                                                " + WhereSQL + @"
                                                " + D9PhoneSystemClass.GetUserLimit(checkObject.LoginID, "B", "0", "srb.BtypeID", checkObject.DbName, "") + @"
                                                " + D9PhoneSystemClass.GetUserLimit(checkObject.LoginID, "K", "0", "srb.WhsID", checkObject.DbName, "") + @" 
		                                        GROUP BY srb.BillDate
                                        ) SumTaxTab GROUP BY  SumTaxTab.Date
                                        ) dn ON dn.Date = MT.Date", srbETypeID, sellBETypeID);
                }
                else
                {
                    // For year buckets, twelve months are generated from January 1. ItemName
                    // truncates the yyyy-MM-dd string to seven characters (yyyy-MM), and returns
                    // enter as negative sums so each month holds the net value matched on year and
                    // month.
                    sql = String.Format(@"SELECT ROW_NUMBER() OVER(ORDER BY MT.date) AS ItemID,CONVERT(VARCHAR(7),MT.Date) AS ItemName,ISNULL(CAST(dn.TaxTotal AS NUMERIC(20,2)),0) AS ItemValue FROM 
                                      (SELECT CONVERT(VARCHAR(10),DATEADD(MONTH,number,@BeginDate),120)  AS Date FROM master..spt_values WHERE number<12 AND type='p' ) MT
                                       LEFT JOIN(
                                       SELECT SumTaxTab.DateY,SumTaxTab.DateX,SUM(SumTaxTab.TaxTotal) TaxTotal FROM (
                                       SELECT YEAR(sellB.BillDate) AS DateY,MONTH(sellB.BillDate) AS DateX,ISNULL(SUM(sd.TaxTotal),0) AS TaxTotal 
		                                        FROM dbo.PD_SellBill sellB 
		                                        JOIN dbo.PD_SellDetail sd ON sellB.BillNo = sd.BillNo  WHERE {1} sellB.IsDraft = 0 AND sellB.Red = 0  
                                                " + WhereSQL + @"
                                                " + D9PhoneSystemClass.GetUserLimit(checkObject.LoginID, "B", "0", "sellB.BtypeID", checkObject.DbName, "") + @"
                                                " + D9PhoneSystemClass.GetUserLimit(checkObject.LoginID, "K", "0", "sellB.WhsID", checkObject.DbName, "") + @"
		                                        GROUP BY YEAR(sellB.BillDate) ,MONTH(sellB.BillDate)
                                       UNION ALL
                                       SELECT YEAR(srb.BillDate) AS DateY,MONTH(srb.BillDate) AS DateX,ISNULL(-SUM(srd.TaxTotal),0) AS TaxTotal FROM dbo.PD_SellRetBill srb 
		                                        JOIN dbo.PD_SellRetDetail srd ON srb.BillNo = srd.BillNo 
		                                        WHERE {0} srb.IsDraft = 0 AND srb.Red = 0 
                                                " + WhereSQL + @"
                                                " + D9PhoneSystemClass.GetUserLimit(checkObject.LoginID, "B", "0", "srb.BtypeID", checkObject.DbName, "") + @"
                                                " + D9PhoneSystemClass.GetUserLimit(checkObject.LoginID, "K", "0", "srb.WhsID", checkObject.DbName, "") + @"
		                                        GROUP BY YEAR(srb.BillDate) ,MONTH(srb.BillDate)
                                       ) SumTaxTab GROUP BY SumTaxTab.DateY,SumTaxTab.DateX
                                       ) dn ON dn.DateY = YEAR(MT.Date) AND dn.DateX = MONTH(MT.Date)", srbETypeID, sellBETypeID);
                }
                // The resulting table has columns ItemID (ordinal by date), ItemName and
                // ItemValue, and becomes BodyList.
                dt = SQLDBManger.getDbDapperHelper(checkObject.DbName).QueryToDataSet(sql, dy).Tables[0];
                Dictionary<string, object> map = new Dictionary<string, object>();
                map.Add("SumTaxTotal", SumTaxTotal);
                map.Add("BodyList", dt);
                // The client reads the keys SumTaxTotal and BodyList; the message is a single
                // space.
                return PublicParmBackClass.PhoneBackResult("1", " ", map);
            }
            catch (Exception e)
            { // 记录错误日志
                logError.Error("GetMainBoardOfSaleTrendReport" + e.ToString());
                // The full exception text, including the stack trace, is sent back as the message,
                // with "[]" as the data.
                return PublicParmBackClass.PhoneBackResult("0", "" + e.ToString() + "", "[]");
            }
        }
        /// <summary>
        /// 往来总额
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage GetMainBoardOfARAPTotalReport(dynamic jsonData)
        {
            // This reuses the sale-trend request type, but only LoginID and DbName are read;
            // DateType has no effect here.
            GetMainBoardOfSaleTrendReportObject checkObject = JsonConvert.DeserializeObject<GetMainBoardOfSaleTrendReportObject>(jsonData.ToString().Trim());
            try
            {
                DataTable dt = new DataTable();
                string SumARTotal = ""; //往来总额
                string sql = "";
                //获取客户往来总额
                sql = string.Format(@"SELECT (SUM(ISNULL(Barap.QmAR,0))) -  SUM(ISNULL(Barap.QmAP,0)) - SUM(ISNULL(Barap.QmBR,0))  +  SUM(ISNULL(Barap.QmBP,0)) AS SumARTotal  FROM dbo.BD_ARAP Barap  INNER JOIN dbo.BD_Btype btype ON Barap.BTypeID = btype.BTypeID 
                                     WHERE 1=1 " + D9PhoneSystemClass.GetUserLimit(checkObject.LoginID, "B", "0", "Barap.BtypeID", checkObject.DbName, "") + @" ");
                // The balance is QmAR − QmAP − QmBR + QmBP summed over every partner row allowed
                // by the "B" limit. For example, 500 − 200 − 50 + 30 = 280.
                dt = SQLDBManger.getDbDapperHelper(checkObject.DbName).QueryToDataSet(sql).Tables[0];
                if (dt.Rows.Count > 0)
                {
                    // If no partner rows match, SUM yields NULL, and DBNull converts to an empty
                    // string.
                    SumARTotal = dt.Rows[0]["SumARTotal"].ToString().Trim();
                }

                //TOP3客户 BD_ARAP  
                sql = string.Format(@"SELECT TOP 3  b.BTypeID,b.BTypeName,b.BTypeCode,ISNULL(CAST(BB.ARTotal AS NUMERIC(20,2)),0) AS ARTotal FROM (
                                    SELECT b.BTypeID,b.BTypeName ,b.BTypeCode,b.Stt,bt.Path FROM dbo.BD_Btype b , BD_Btype_Type bt WHERE b.BtypeTypeID=bt.BtypeTypeID ) b INNER JOIN(
                                    SELECT apar.BTypeID as TypeID,b.BTypeName,ISNULL(QmAR,0) - ISNULL(QmAP,0) - ISNULL(QmBR,0) + ISNULL(QmBP,0) AS ARTotal From BD_ARAP apar,BD_Btype b,BD_Btype_Type bt  
                                    WHERE b.BtypeTypeID=bt.BtypeTypeID AND apar.BTypeID=b.BTypeID " + D9PhoneSystemClass.GetUserLimit(checkObject.LoginID, "B", "0", "apar.BtypeID", checkObject.DbName, "") + @" 
                                    ) BB ON BB.TypeID = b.BTypeID WHERE b.Stt = 1 ORDER BY BB.ARTotal DESC");
                // Uses the same per-partner formula, keeping only partners with Stt = 1 and a row
                // in BD_ARAP and BD_Btype_Type. It returns at most three, largest positive balance
                // first, and the order between ties is not fixed.
                dt = SQLDBManger.getDbDapperHelper(checkObject.DbName).QueryToDataSet(sql).Tables[0];
                Dictionary<string, object> map = new Dictionary<string, object>();
                map.Add("SumARTotal", SumARTotal);
                map.Add("BodyList", dt);
                // The client reads the keys SumARTotal and BodyList, with BodyList columns
                // BTypeID, BTypeName, BTypeCode and ARTotal.
                return PublicParmBackClass.PhoneBackResult("1", " ", map);
            }
            catch (Exception e)
            { // 记录错误日志
                logError.Error("GetMainBoardOfARAPTotalReport" + e.ToString());
                // Mirrors the sale-trend error path: the exception is logged under this method's
                // name and returned with code "0".
                return PublicParmBackClass.PhoneBackResult("0", "" + e.ToString() + "", "[]");
            }
        }
    }
}
