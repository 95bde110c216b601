/*
 * Returns one page of attendance sign-in records, filtered by the JSON request body, plus the
 * total count of matching records. One shared WHERE fragment is built from the optional filters.
 * It is run first in an unpaged query to count rows, then in a ROW_NUMBER query that selects one
 * window, and both queries use the same parameter object. Both results go into one dictionary,
 * which WebBackResult returns with status "1".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using D9App;
using D9App.DBManager;
using Newtonsoft.Json;

namespace D9App.Controllers
{
    /// <summary> 
    /// 考勤签到明细控制器类 
    /// </summary> 
    public class D9WebSignDetailController : WebBaseController
    {
        /// <summary>考情轨迹接口</summary>
        /// <returns></returns>
        public ActionResult GetD9UserSignAttendanceList(dynamic jsonData)
        {
            using (var reader = new System.IO.StreamReader(Request.InputStream))
            {
                // The action argument is overwritten with the parsed raw request body, so any
                // value from model binding is discarded.
                jsonData = JsonConvert.DeserializeObject<object>(reader.ReadToEnd());
            }
            string strSQL = string.Empty;
            // All seven fields must be present in the body because ToString is called on each one.
            // Page and PageSize must also parse as integers, or Convert.ToInt32 throws.
            string PageCurrent = jsonData.Page.ToString().Trim(), PageSize = jsonData.PageSize.ToString().Trim(), LoginID = jsonData.LoginID.ToString().Trim(),
                   BeginDate = jsonData.BeginDate.ToString().Trim(), EndDate = jsonData.EndDate.ToString().Trim(), SignType = jsonData.SignType.ToString().Trim(),
                   BTYPEID = jsonData.BTypeID.ToString().Trim();
            var Conditions = new
            {
                LoginID,
                SignType,
                BTypeID=BTYPEID,
                BeginDate,
                EndDate,
                Page = Convert.ToInt32(PageCurrent),
                PageSize = Convert.ToInt32(PageSize),
            };//参数
            // An empty filter adds no clause, and the SQL ignores the matching parameter in
            // Conditions.
            if (!string.IsNullOrEmpty(LoginID))
            {
                strSQL += " AND USD.LOGINID=@LoginID ";
            }
            if (!string.IsNullOrEmpty(BTYPEID))
            {
                strSQL += " AND USD.BTYPEID=@BTypeID ";
            }
           
            if (!string.IsNullOrEmpty(BeginDate) && !string.IsNullOrEmpty(EndDate))
            {
                // Style 20 renders SIGNTIME as a "yyyy-mm-dd" string, so the BETWEEN compares
                // strings and takes whole days from both ends.
                strSQL += " AND CONVERT(VARCHAR(10),USD.SIGNTIME,20) BETWEEN @BeginDate AND @EndDate ";
            }
            else if (!string.IsNullOrEmpty(BeginDate) && string.IsNullOrEmpty(EndDate))
            {
                // A DATEDIFF result of zero or less keeps records signed on or after BeginDate's
                // day.
                strSQL += " AND DATEDIFF(DAY,USD.SIGNTIME,@BeginDate)<=0 ";
            }
            else if (string.IsNullOrEmpty(BeginDate) && !string.IsNullOrEmpty(EndDate))
            {
                // A DATEDIFF result of zero or more keeps records signed on or before EndDate's
                // day.
                strSQL += " AND DATEDIFF(DAY,USD.SIGNTIME,@EndDate)>=0 ";
            }

            var result = new Dictionary<string, object>();
            // Both queries drop records with an empty address, deleted users, or coordinates that
            // contain the letter E.
            string strSQLTotal = string.Format(@"SELECT USD.LOGINID
                                                FROM dbo.MdD9_UserSignData USD
                                                LEFT JOIN dbo.BD_Btype B ON B.BTypeCode=USD.BTYPEID
                                                LEFT JOIN dbo.MdD9_User U ON U.LoginID=USD.LOGINID
                                                WHERE USD.ADDRESS!='' AND U.DELETED=0  AND (USD.LONGITUDE NOT LIKE '%E%' AND USD.LATITUDE NOT LIKE '%E%') {0} ORDER BY USD.SIGNTIME DESC,USD.LOGINID
                                               ", strSQL);//不分页SQL
            // Total is the row count of the whole unpaged result, not a SQL COUNT.
            result.Add("Total", SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(strSQLTotal, Conditions).Rows.Count);
            
            // Page acts as a row offset, not a page index. For example, Page 20 with PageSize 10
            // returns rows numbered 21 through 30. SIGNTYPE '0' is labelled manual and any other
            // value automatic.
            string strSQLPage = string.Format(@" SELECT * FROM (
                                                SELECT ROW_NUMBER() OVER(ORDER BY USD.SIGNTIME DESC,USD.LOGINID) AS ID, B.ADRESS,USD.LOGINID,U.LOGINNAME,USD.SIGNTIME,USD.ADDRESS SIGNADDRESS,USD.SIGNOUTTIME,USD.SIGNOUTADDRESS,USD.COMMENT,B.BTYPENAME,USD.DEVICEID,
                                                CASE SIGNTYPE WHEN '0' THEN '手动' ELSE '自动' END SIGNTYPE
                                                FROM dbo.MdD9_UserSignData USD
                                                LEFT JOIN dbo.BD_Btype B ON B.BTypeID=USD.BTYPEID
                                                LEFT JOIN dbo.MdD9_User U ON U.LoginID=USD.LOGINID
                                                WHERE USD.ADDRESS!='' AND U.DELETED=0  AND (USD.LONGITUDE NOT LIKE '%E%' AND USD.LATITUDE NOT LIKE '%E%') {0} 
                                                ) TB 
                                                WHERE TB.ID BETWEEN @Page + 1 AND @Page + @PageSize
                                          ", strSQL);//分页SQL

            result.Add("TableList", SerializeDataTable(SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(strSQLPage, Conditions)));
            return WebBackResult("1", "", result);
        }

    }
}
