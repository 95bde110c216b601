/*
 * Serves lookup data for selector controls from the D9 database through
 * `SQLDBManger.getDbDapperHelper(D9DbName)`, returning each result with `WebBackResult` and code
 * "1". All actions but the last read the raw request body and parse it with Newtonsoft, replacing
 * the `jsonData` argument. Only the two user-table actions read fields from that body, passing
 * `LoginID` and `LoginName` as query parameters. Most actions return a `DataTable` through
 * `SerializeDataTable`. The limit-type action instead builds a two-level tree from the two model
 * classes declared here.
 */
using D9App.DBManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.IO;
using System.Net.Http;
using System.Web.Http;
using System.Web.Mvc;

namespace D9App.Controllers
{
    /// <summary>
    /// Top-level node of the tree built by `GetD9LimitTypeTree`; `value` names the group and
    /// `children` holds its category entries.
    /// </summary>
    public class ObjectDropSelModel
    {
        public string value { get; set; }
        public string label { get; set; }
        public List<ObjectDropChildrenModel> children { get; set; }
        /// <summary>
        /// Every node built in this controller sets this to false.
        /// </summary>
        public bool loading { get; set; }
    }
    /// <summary>
    /// Leaf entry under an `ObjectDropSelModel`; this controller fills only `label` and `value`, so
    /// `name` stays null and `disabled` stays false.
    /// </summary>
    public class ObjectDropChildrenModel
    {
        public string value { get; set; }
        public string label { get; set; }
        public string name { get; set; }
        public bool disabled { get; set; }
    }

    public class D9WebSelectorController : WebBaseController
    {
        /// <summary>
        /// Returns every `WHSID`/`WHSNAME` row of `BD_Whs`, with no filter or ordering.
        /// </summary>
        public ActionResult GetD9Whs(object jsonData)
        {
            using (var streamReader = new StreamReader(Request.InputStream))
            {
                var requestFromPost = streamReader.ReadToEnd();
                jsonData = Newtonsoft.Json.JsonConvert.DeserializeObject(requestFromPost);
            }

            return WebBackResult("1", "", SerializeDataTable(SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable("SELECT WHSID,WHSNAME FROM dbo.BD_Whs")));
        }
        /// <summary>
        /// Returns every `ELYID`/`ELYNAME` row of `BD_Employee`, unfiltered.
        /// </summary>
        public ActionResult GetD9Employee(object jsonData)
        {
            using (var streamReader = new StreamReader(Request.InputStream))
            {
                var requestFromPost = streamReader.ReadToEnd();
                jsonData = Newtonsoft.Json.JsonConvert.DeserializeObject(requestFromPost);
            }

            return WebBackResult("1", "", SerializeDataTable(SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable("SELECT ELYID,ELYNAME FROM dbo.BD_Employee")));
        }

        /// <summary>
        /// Splits the limit-type categories into two fixed groups: `SORT` codes A–F and F1 go under
        /// "mobile", and G–K go under "server". `DISTINCT` covers the `SORT`/`SORTNAME` pair, so a
        /// code with two names yields two children. `ORDER BY` on the string puts 'F' before 'F1'.
        /// </summary>
        public ActionResult GetD9LimitTypeTree(object jsonData)
        {
            using (var streamReader = new StreamReader(Request.InputStream))
            {
                var requestFromPost = streamReader.ReadToEnd();
                jsonData = Newtonsoft.Json.JsonConvert.DeserializeObject(requestFromPost);
            }

            var items = new List<object>();

            var submodels = new List<ObjectDropChildrenModel>();
            var submodels2 = new List<ObjectDropChildrenModel>();
            foreach (DataRow dr in SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable("SELECT DISTINCT SORT,SORTNAME FROM [dbo].[MdD9_UserLimitType] WHERE SORT IN ('A','B','C','D','E','F','F1') ORDER BY SORT").Rows)
            {
                submodels.Add(new ObjectDropChildrenModel { label = dr["SORTNAME"].ToString(), value = dr["SORT"].ToString() });
            }
            foreach (DataRow dr in SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable("SELECT DISTINCT SORT,SORTNAME FROM [dbo].[MdD9_UserLimitType] WHERE SORT IN ('G','H','I','J','K') ORDER BY SORT").Rows)
            {
                submodels2.Add(new ObjectDropChildrenModel { label = dr["SORTNAME"].ToString(), value = dr["SORT"].ToString() });
            }

            // A group whose query finds no rows is still sent, with an empty `children` list.
            items.Add(new ObjectDropSelModel { loading = false, value = "mobile", children = submodels, label = "手机端权限" });
            items.Add(new ObjectDropSelModel { loading = false, value = "server", children = submodels2, label = "服务端权限" });

            return WebBackResult("1", "", items);
        }

        /// <summary>
        /// Lists users other than the caller, leaving out deleted rows and `SYSTYPE` 1 and 8. It
        /// can be narrowed by a name substring, and it sorts by `SYSTYPE` descending, then `NUM`.
        /// </summary>
        public ActionResult GetD9UserTable(object jsonData)
        {
            using (var streamReader = new StreamReader(Request.InputStream))
            {
                var requestFromPost = streamReader.ReadToEnd();
                jsonData = Newtonsoft.Json.JsonConvert.DeserializeObject(requestFromPost);
            }
            var wherecase = "";
            // The dynamic access fails if the body is not a JSON object with both `LoginID` and
            // `LoginName` present and non-null.
            string LoginID = ((dynamic)jsonData).LoginID.ToString().Trim();
            string LoginName = ((dynamic)jsonData).LoginName.ToString().Trim();

            // The pattern is always built, but it is referenced only when the clause below is
            // appended; e.g. "li" becomes "%li%" and matches any name containing "li".
            var param = new { LoginID, LoginName = "%" + LoginName + "%" };
            if (!string.IsNullOrEmpty(LoginName))
            {
                wherecase = wherecase + " AND LoginName LIKE @LoginName";
            }
            // `NOT IN (@LoginID)` binds one value, so it acts as `LOGINID <> @LoginID`.
            return WebBackResult("1", "", SerializeDataTable(SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(@"SELECT LOGINID,SYSTYPE,LOGINNAME FROM MdD9_User WHERE DELETED=0 AND SYSTYPE<>8 AND SYSTYPE<>1 AND LOGINID NOT IN (@LoginID) " + wherecase + @"  ORDER BY SYSTYPE DESC,NUM ASC", param)));
        }

        /// <summary>
        /// Same filters as `GetD9UserTable`, but it also drops users already stored as a `RIGHTID`
        /// for this `LoginID` in `MdD9_UserRight`. The result is ordered by `NUM` only.
        /// </summary>
        public ActionResult GetD9UserRightTable(object jsonData)
        {
            using (var streamReader = new StreamReader(Request.InputStream))
            {
                var requestFromPost = streamReader.ReadToEnd();
                jsonData = Newtonsoft.Json.JsonConvert.DeserializeObject(requestFromPost);
            }
            var wherecase = "";
            string LoginID = ((dynamic)jsonData).LoginID.ToString().Trim();
            string LoginName = ((dynamic)jsonData).LoginName.ToString().Trim();

            var param = new { LoginID, LoginName = "%" + LoginName + "%" };
            if (!string.IsNullOrEmpty(LoginName))
            {
                wherecase = wherecase + " AND LoginName LIKE @LoginName";
            }
            return WebBackResult("1", "", SerializeDataTable(SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(@"SELECT LOGINID,SYSTYPE,LOGINNAME FROM MdD9_User WHERE DELETED=0 AND SYSTYPE<>8 AND SYSTYPE<>1 AND LOGINID NOT IN (@LoginID) AND LOGINID NOT IN (SELECT RIGHTID FROM MdD9_UserRight WHERE LOGINID=@LoginID) " + wherecase + @" ORDER BY NUM", param)));
        }


        /// <summary>
        /// Unlike the user tables, this keeps `SYSTYPE` 1 users and the caller; it drops only
        /// deleted rows and `SYSTYPE` 8.
        /// </summary>
        public ActionResult GetD9UserSelect(object jsonData)
        {
            using (var streamReader = new StreamReader(Request.InputStream))
            {
                var requestFromPost = streamReader.ReadToEnd();
                jsonData = Newtonsoft.Json.JsonConvert.DeserializeObject(requestFromPost);
            }
            return WebBackResult("1", "", SerializeDataTable(SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(@"SELECT LOGINID,LOGINNAME FROM MdD9_User WHERE DELETED=0 AND SYSTYPE<>8 ORDER BY SYSTYPE DESC,NUM ASC")));
        }
        /// <summary>
        /// Returns all `BTYPEID`/`BTYPENAME` rows of `BD_Btype`, unfiltered.
        /// </summary>
        public ActionResult GetD9BtypeSelect(object jsonData)
        {
            using (var streamReader = new StreamReader(Request.InputStream))
            {
                var requestFromPost = streamReader.ReadToEnd();
                jsonData = Newtonsoft.Json.JsonConvert.DeserializeObject(requestFromPost);
            }

            return WebBackResult("1", "", SerializeDataTable(SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable("SELECT BTYPEID,BTYPENAME FROM BD_Btype")));
        }

        /// <summary>
        /// Returns undeleted image types with `SYSTYPE` 0 in `SORTNUM` order. `ISSTOP` is returned
        /// but not filtered, so stopped types are included.
        /// </summary>
        public ActionResult GetD9ImageTypeTable(object jsonData)
        {
            using (var streamReader = new StreamReader(Request.InputStream))
            {
                var requestFromPost = streamReader.ReadToEnd();
                jsonData = Newtonsoft.Json.JsonConvert.DeserializeObject(requestFromPost);
            }

            return WebBackResult("1", "", SerializeDataTable(SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(@"SELECT NUM,SYSTYPE,TYPELID,TYPEUSERCODE,TYPENAME,COMMENT,DELETED,ISSTOP,SORTNUM FROM MDD9_IMAGETYPE 
                WHERE DELETED=0 AND SYSTYPE=0 ORDER BY SORTNUM")));
        }

        /// <summary>
        /// Reads no request body. It returns the `TypeValues` of every `MdD9_Sysdata` row named
        /// `WLTAI_Enabled`, or an empty table when none exists.
        /// </summary>
        public ActionResult GetD9WLTAI_EnabledTable(object jsonData)
        {
            return WebBackResult("1", "", SerializeDataTable(SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(@"SELECT TypeValues FROM dbo.MdD9_Sysdata WHERE   TypeName='WLTAI_Enabled'")));

        }
    }
}
