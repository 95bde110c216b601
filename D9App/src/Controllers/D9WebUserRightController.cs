/*
 * Controller actions behind a user-rights screen. Each action ignores the incoming jsonData value
 * and replaces it with the JSON request body. It then runs parameterised SQL through the Dapper
 * helper for D9DbName against the user table MdD9_User and the grant table MdD9_UserRight. The
 * result goes back through WebBackResult. Adding or deleting rights also stamps XiwaMaxTime on the
 * granting user's row, if that user is not stopped, in the same batch.
 */
using D9App.DBManager;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Web.Mvc;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using Newtonsoft.Json;

namespace D9App.Controllers
{
   public class D9WebUserRightController : WebBaseController
    {
        /// <summary>
        /// 查询D9系统用户账户
        /// </summary>
        public ActionResult GetD9User(dynamic jsonData)
        {
            #region 参数
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject<dynamic>(sr.ReadToEnd());
            }
            // Page, PageSize and LoginName must all be present. Page and PageSize must parse as
            // integers, or Convert.ToInt32 throws.
            string Page = jsonData.Page.ToString().Trim();
            string PageSize = jsonData.PageSize.ToString().Trim();
            string LoginName = jsonData.LoginName.ToString().Trim();
            var objParams = new
            {
                LoginName = "%" + LoginName + "%",
                Page = Convert.ToInt32(Page),
                PageSize = Convert.ToInt32(PageSize)
            };
            string connStr = "";
            // The LIKE filter is appended only for a non-empty name. For "adm" it matches any
            // login name containing "%adm%". Otherwise the LoginName parameter goes unused.
            if (!string.IsNullOrEmpty(LoginName))
            {
                connStr += " AND U.LOGINNAME LIKE @LoginName";
            }
            #endregion
            #region DBSQL
            Dictionary<string, Object> obj = new Dictionary<string, Object>();
            // Total is the row count of the full filtered result, read back as a table. Its WHERE
            // clause matches the page query, so Total and TableList describe the same set.
            obj.Add("Total", SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(@"SELECT U.NUM FROM dbo.MdD9_User U LEFT JOIN BD_Employee E ON E.ElyID=U.ETypeID_ WHERE U.DELETED=0 AND U.SYSTYPE<>8" + connStr, objParams).Rows.Count);
            // Page acts as a row offset, not a page number. With Page=20 and PageSize=10, rows
            // numbered 21 to 30 by U.NUM are returned.
            obj.Add("TableList", SerializeDataTable(SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(@"SELECT * FROM (SELECT ROW_NUMBER() OVER(ORDER BY U.NUM) SYSID,U.LOGINID,U.LOGINNAME,U.SYSTYPE,U.ISSTOP,E.ELYNAME,U.ETYPEID_,U.DEFKTYPEID,U.DEFKTYPEIDIN,U.DEFETYPEID FROM dbo.MdD9_User U LEFT JOIN BD_Employee E ON E.ElyID=U.ETypeID_ WHERE U.DELETED=0 AND U.SYSTYPE<>8 " + connStr + ") TB WHERE TB.SYSID BETWEEN @Page + 1 AND @Page + @PageSize", objParams)));
            return WebBackResult("1", "", obj);
            #endregion
        }
        /// <summary>
        /// 查询D9系统用户权限
        /// </summary>
        public ActionResult GetD9UserRight(dynamic jsonData)
        {
            #region DBSQL
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject<dynamic>(sr.ReadToEnd());
            }
            var objParams = new
            {
                LoginID = (string)jsonData.LoginID.ToString().Trim()
            };
            // Lists each right granted to LoginID that points at a non-deleted user. _notAllow is
            // 1 on the row where the right is the user's own LoginID and 0 on the others.
            return WebBackResult("1", "", SerializeDataTable(SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(@"SELECT UR.RIGHTID,U.LOGINNAME,CASE WHEN UR.RIGHTID=@LoginID THEN 1 ELSE 0 END _notAllow FROM MdD9_UserRight UR,MdD9_User U WHERE U.LOGINID=UR.RIGHTID AND U.DELETED=0 AND UR.LOGINID=@LoginID", objParams)));
            #endregion
        }
        /// <summary>
        /// 添加D9系统用户权限
        /// </summary>
        public ActionResult UpdateD9UserRight(dynamic jsonData)
        {
            #region 参数
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject<dynamic>(sr.ReadToEnd());
            }
            string connStr = "";
            string LoginID = jsonData.LoginID.ToString().Trim();
            // RightID is parsed as a JSON array of login IDs, and each element is taken as a
            // string.
            dynamic AccArray = JToken.Parse(jsonData.RightID.ToString());
            List<string> Acc = new List<string>();
            for (int i = 0; i < AccArray.Count; i++)
            {
                Acc.Add(AccArray[i].ToString());
            }
            // Dapper expands IN @Acc into one parameter per list item. An empty list becomes 1=0,
            // so the INSERT selects nothing.
            if (Acc.Count > 0)
            {
                connStr = connStr + " AND LOGINID IN @Acc";
            }
            else
            {
                connStr = connStr + " AND 1=0";
            }

            var objParams = new
            {
                LoginID = LoginID,
                Acc = Acc
            };
            #endregion
            #region DBSQL
            // connStr ends the INSERT's WHERE clause. A right is added for each listed user not
            // already granted to LoginID, so existing grants are not duplicated. Success is judged
            // only by the helper's returned count being above zero.
            if (SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(@" UPDATE  dbo.MdD9_User SET XiwaMaxTime = CONVERT(varchar(100), GETDATE(), 20) WHERE IsStop = 0 AND LoginID = @LoginID
                   INSERT INTO MdD9_UserRight SELECT @LoginID,LOGINID,CONVERT(varchar(100), GETDATE(), 20) FROM MdD9_User WHERE LOGINID NOT IN (SELECT RIGHTID FROM MdD9_UserRight WHERE LOGINID=@LoginID)" + connStr, objParams) > 0)
                return WebBackResult("1", "添加成功", "");
            return WebBackResult("0", "添加失败", "");
            #endregion
        }
        /// <summary>
        /// 删除D9系统用户权限
        /// </summary>
        public ActionResult DeleteD9UserRight(dynamic jsonData)
        {
            #region 参数
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject<dynamic>(sr.ReadToEnd());
            }
            string LoginID = jsonData.LoginID.ToString().Trim();
            // RightID here is a single login ID, not an array.
            string RightID = jsonData.RightID.ToString().Trim();
            var objParams = new
            {
                LoginID = LoginID,
                RightID = RightID
            };
            #endregion
            #region DBSQL
            // The DELETE removes only the one LoginID/RightID pair, and the UPDATE stamps the
            // granting user in the same batch.
            if (SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(@"UPDATE [dbo].[MdD9_User] SET XiwaMaxTime = CONVERT(varchar(100), GETDATE(), 20) WHERE LoginID = @LoginID  AND IsStop = 0
                  DELETE FROM MdD9_UserRight WHERE LOGINID=@LoginID AND RIGHTID=@RightID;", objParams) > 0)
                return WebBackResult("1", "删除成功", "");
            return WebBackResult("0", "删除失败", "");
            #endregion
        }

    }
}
