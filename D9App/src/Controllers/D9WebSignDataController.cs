/*
 * Serves sign-in statistics as JSON: reads the request body, builds an optional WHERE fragment
 * from the date range and login ID, then runs two queries that share that fragment and one
 * parameter object. The first counts the grouped rows for the total, and the second returns one
 * page of them, keyed by user and day. Both results go into a dictionary returned through
 * WebBackResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Web;
using System.Web.Mvc;
using System.Net.Http;
using D9App.DBManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace D9App.Controllers
{
    public class D9WebSignDataController : WebBaseController
    {
        #region---获取签到统计数据集
        /// <summary>
        /// 获取签到统计数据集
        /// </summary>
         public ActionResult GetD9UserSignStatisticsList(dynamic jsonData)
         {

             #region---获取前台数据
             using (StreamReader sr = new StreamReader(Request.InputStream))
             {
                 // The incoming jsonData argument is replaced by the parsed request body.
                 jsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());

             }
             #endregion
             #region---参数定义
             string _WhereConditionTotal = string.Empty;
             // Every field must be present in the body, because a missing field fails at the
             // ToString call.
             string BeginDate = jsonData.BeginDate.ToString().Trim();
             string EndDate = jsonData.EndDate.ToString().Trim();
             string LoginID = jsonData.LoginID.ToString().Trim();
             string PageSize = jsonData.PageSize.ToString().Trim();
             string Page = jsonData.Page.ToString().Trim();
             #endregion
             #region---查询条件
             // Page is used as a row offset, not a page number. Page=20 and PageSize=10 select
             // rows 21 to 30. Non-numeric text makes Convert.ToInt32 throw.
             var param = new { LoginID, BeginDate, EndDate, Page = Convert.ToInt32(Page), PageSize = Convert.ToInt32(PageSize) };
             if (!string.IsNullOrEmpty(BeginDate) && !string.IsNullOrEmpty(EndDate))
             {
                 // Style 20 gives the yyyy-mm-dd form, so BETWEEN compares date strings and
                 // includes both ends.
                 _WhereConditionTotal += " AND CONVERT(VARCHAR(10),USD.SIGNTIME,20) BETWEEN @BeginDate AND @EndDate ";
             }
             else if (!string.IsNullOrEmpty(BeginDate) && string.IsNullOrEmpty(EndDate))
             {
                 // A DATEDIFF result of zero or less keeps sign-ins on or after BeginDate's day.
                 _WhereConditionTotal += " AND DATEDIFF(DAY,USD.SIGNTIME,@BeginDate)<=0 ";
             }
             else if (string.IsNullOrEmpty(BeginDate) && !string.IsNullOrEmpty(EndDate))
             {
                 // A DATEDIFF result of zero or more keeps sign-ins on or before EndDate's day.
                 _WhereConditionTotal += " AND DATEDIFF(DAY,USD.SIGNTIME,@EndDate)>=0 ";
             }

             if (!string.IsNullOrEmpty(LoginID))
             {
                 _WhereConditionTotal += " AND USD.LOGINID = @LoginID ";
             }
             #endregion

             #region---返回参数
             Dictionary<string, object> _Dict = new Dictionary<string, object>();
             #endregion
             #region---查询SQL
             #region---数据总数SQL
             // Rows group by the first ten characters of SIGNTIME, giving one row per user per
             // day. Rows whose longitude or latitude text contains E are dropped.
             string _SqlTotal = string.Format(
                @" SELECT USD.LOGINID FROM (
                                                       SELECT USD.LOGINID,U.LOGINNAME,SUBSTRING(USD.SIGNTIME,1,10) AS SIGNTIME FROM dbo.MdD9_UserSignData USD 
                                                         LEFT JOIN dbo.MdD9_User U ON U.LOGINID=USD.LOGINID WHERE 1=1 {0} AND (USD.LONGITUDE NOT LIKE '%E%' AND USD.LATITUDE NOT LIKE '%E%') 
                                                        GROUP BY SUBSTRING(USD.SIGNTIME,1,10),U.LOGINNAME,USD.LOGINID ) USD"
                 , _WhereConditionTotal);
             DataTable _TabelTotal = SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(_SqlTotal, param);
             // The total is the number of grouped rows, not the number of sign-in records.
             _Dict.Add("Total", _TabelTotal.Rows.Count);
             #endregion
             #region---TableList数据集
             // OBLIGATE counts the sign-ins in each user-day. Rows are numbered newest day first,
             // then by login ID, before the offset window is applied. SYSID is a fresh NEWID on
             // each call.
             string _SqlTableList = string.Format(
                @" SELECT TBNEW.SYSID,TBNEW.LOGINID,TBNEW.LOGINNAME,TBNEW.OBLIGATE,TBNEW.SIGNTIME FROM 
                                               (SELECT ROW_NUMBER() OVER(ORDER BY TB.SIGNTIME DESC,TB.LOGINID ASC) AS ID,TB.SYSID,TB.LOGINID,TB.LOGINNAME,TB.OBLIGATE,TB.SIGNTIME 
                                                  FROM
                                                    (SELECT NEWID() AS SYSID,USD.LOGINID,U.LOGINNAME,COUNT(*) AS OBLIGATE,SUBSTRING(USD.SIGNTIME,1,10) AS SIGNTIME FROM dbo.MdD9_UserSignData USD 
                                                         LEFT JOIN dbo.MdD9_User U ON U.LOGINID=USD.LOGINID WHERE 1=1 {0} AND (USD.LONGITUDE NOT LIKE '%E%' AND USD.LATITUDE NOT LIKE '%E%') 
                                                        GROUP BY SUBSTRING(USD.SIGNTIME,1,10),U.LOGINNAME,USD.LOGINID ) TB ) TBNEW
                                                  WHERE TBNEW.ID BETWEEN @Page + 1 AND @Page + @PageSize ",
                 _WhereConditionTotal);
             _Dict.Add("TableList", SerializeDataTable(SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(_SqlTableList, param)));
             #endregion
             #endregion
             // The status is "1" with an empty message.
             return WebBackResult("1", "", _Dict);
         }
         #endregion

    }
}
