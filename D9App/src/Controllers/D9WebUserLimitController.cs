/*
 * Serves JSON endpoints that manage account-set users in the D9 database: a paged user list,
 * create or edit, soft delete, stop and start, reading and writing per-user feature limits and
 * price-type limits, and copying both kinds of limit from one user to others. Every action ignores
 * its bound argument, deserializes the raw request body itself, reads trimmed string fields from
 * it, and runs SQL through the helper for D9DbName. Write actions answer "1" with a message when
 * the helper reports affected rows, and "0" otherwise. Lists of IDs are placed into IN clauses as
 * quoted literals rather than as parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using D9App.DBManager;

namespace D9App.Controllers
{
    /// <summary>
    /// Each action uses D9DbName, SerializeDataTable and WebBackResult from WebBaseController, and
    /// declares no fields of its own, so nothing here carries over between requests.
    /// </summary>
    public class D9WebUserLimitController : WebBaseController
    {
        /// <summary>
        /// 查询帐套用户表
        /// </summary>
        public ActionResult GetD9User(dynamic jsonData)
        {
            // The incoming jsonData argument is replaced by the parsed body, so the request must
            // carry its JSON in the body; every action below opens the same way.
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                string request = sr.ReadToEnd();
                jsonData = JsonConvert.DeserializeObject(request);
            }

            string strSql = "";
            // Page is used as a zero-based row offset, not a page number: Page=20 with PageSize=10
            // selects SYSID 21 through 30. Convert.ToInt32 below throws on non-numeric text.
            string Page = jsonData.Page.ToString().Trim();
            string PageSize = jsonData.PageSize.ToString().Trim();
            string LoginName = jsonData.LoginName.ToString().Trim();

            // The LIKE pattern is always built, but it only reaches the SQL when a name was sent,
            // so an empty name lists every user.
            var objParams = new { LoginName = "%" + LoginName + "%", Page = Convert.ToInt32(Page), PageSize = Convert.ToInt32(PageSize) };
            if (!string.IsNullOrEmpty(LoginName))
            {
                // strSql is appended to both queries, so the total and the page use the same
                // filter.
                strSql += " AND U.LOGINNAME LIKE @LoginName";
            }

            Dictionary<string, object> Result = new Dictionary<string, object>();
            // Total is the row count of the unpaged query, fetched in full and then counted.
            // Deleted users and users with SYSTYPE 8 are left out of both queries.
            Result.Add("Total", SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(@"SELECT U.NUM FROM dbo.MdD9_User U LEFT JOIN BD_Employee E ON E.ElyID=U.ETypeID_ WHERE U.DELETED=0 AND U.SYSTYPE<>8" + strSql, objParams).Rows.Count);
            // ROW_NUMBER orders the filtered rows by SYSTYPE descending and then NUM, and the
            // outer BETWEEN keeps one window of them. Because the employee is left-joined, a user
            // without a matching employee still appears, with a null ELYNAME.
            Result.Add("TableList", SerializeDataTable(SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(@"SELECT * FROM (SELECT ROW_NUMBER() OVER(ORDER BY U.SYSTYPE DESC,U.NUM ASC) SYSID,U.LOGINID,U.LOGINNAME,U.SYSTYPE,U.ISSTOP,E.ELYNAME,U.ETYPEID_,U.DEFKTYPEID,U.DEFKTYPEIDIN,U.DEFETYPEID FROM dbo.MdD9_User U LEFT JOIN BD_Employee E ON E.ElyID=U.ETypeID_ WHERE U.DELETED=0 AND U.SYSTYPE<>8 " + strSql + ") TB WHERE TB.SYSID BETWEEN @Page + 1 AND @Page + @PageSize", objParams)));

            return WebBackResult("1", "", Result);
        }

        /// <summary>
        /// 修改/新增帐套用户
        /// </summary>
        public ActionResult UpdateD9User(dynamic jsonData)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                string request = sr.ReadToEnd();
                jsonData = JsonConvert.DeserializeObject(request);
            }

            // A non-empty LoginID means an edit of that user; an empty one means a new user is
            // created.
            string loginId = jsonData.LoginID.ToString().Trim();
            string loginName = jsonData.LoginName.ToString().Trim();
            string loginPassWord = jsonData.LoginPassWord.ToString().Trim();
            string eTypeId = jsonData.ETypeID_.ToString().Trim();
            string defKTypeId = jsonData.DefKTypeID.ToString().Trim();
            string defETypeId = jsonData.DefETypeID.ToString().Trim();
            string defKTypeIdIn = jsonData.DefKTypeIDIn.ToString().Trim();

            if (!string.IsNullOrEmpty(loginId))
            {
                // This timestamp is formatted on the web server, while the insert branch uses the
                // database clock.
                var objParams = new { LoginID = loginId, LoginName = loginName, ETypeID_ = eTypeId, LoginPassWord = loginPassWord, DefETypeID = defETypeId, DefKTypeID = defKTypeId, DefKTypeIDIn = defKTypeIdIn, xiwamaxtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };

                // The name must be unique among non-deleted users other than this one, so saving a
                // user under its own unchanged name passes the check.
                if (SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(@"SELECT NUM FROM dbo.MdD9_User WHERE LOGINNAME=@LoginName AND LOGINID NOT IN (@LoginID) AND DELETED=0", objParams).Rows.Count > 0)
                {
                    return WebBackResult("0", "名称为" + loginName + "的用户已存在。", "");
                }
                // An empty password keeps the stored one through NULLIF and ISNULL. Each
                // display-name column is refilled from BD_Employee or BD_Whs by ID, and an ID with
                // no match stores null. Zero affected rows, as with an unknown LoginID, returns
                // failure.
                if (SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(@"UPDATE dbo.MdD9_User SET LOGINNAME=@LoginName,PASSWORD=ISNULL(NULLIF(@LoginPassWord,''),PASSWORD),IxverixMaxTime =@xiwamaxtime,ETYPEID_=@ETypeID_,EFULLNAME=(SELECT ELYNAME FROM dbo.BD_Employee WHERE ELYID=@ETypeID_),DEFETYPEID=@DefETypeID,DEFETYPENAME=(SELECT ELYNAME FROM dbo.BD_Employee WHERE ELYID=@DefETypeID),DEFKTYPEID=@DefKTypeID,DEFKTYPENAME=(SELECT WHSNAME FROM dbo.BD_Whs WHERE WHSID=@DefKTypeID),DEFKTYPEIDIN=@DefKTypeIDIn,DEFKTYPENAMEIN=(SELECT WHSNAME FROM dbo.BD_Whs WHERE WHSID=@DefKTypeIDIn) WHERE LOGINID=@LoginID", objParams) > 0)
                {
                    return WebBackResult("1", "修改成功", "");
                }
                else
                {
                    return WebBackResult("0", "修改失败", "");
                }
            }
            else
            {
                // A new user gets an upper-case GUID as its LoginID, and the batch below reuses it
                // as the key of the user's limit and right rows.
                var objParams = new { LoginID = Guid.NewGuid().ToString().ToUpper(), LoginName = loginName, ETypeID_ = eTypeId, LoginPassWord = loginPassWord, DefETypeID = defETypeId, DefKTypeID = defKTypeId, DefKTypeIDIn = defKTypeIdIn };

                // On create, any non-deleted user with the same name blocks the insert.
                if (SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(@"SELECT NUM FROM dbo.MdD9_User WHERE LOGINNAME=@LoginName AND DELETED=0", objParams).Rows.Count > 0)
                {
                    return WebBackResult("0", "名称为" + loginName + "的用户已存在。", "");
                }
                // One batch inserts the user and one limit row, with value 0, for each entry in
                // MdD9_UserLimitType. It then adds a MdD9_UserRight row pairing the user with
                // itself and one row pairing each SYSTYPE 1 user with the new one. Success is
                // judged on the count the helper returns for the batch.
                if (SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(@"INSERT INTO dbo.MdD9_User(LOGINID,LOGINNAME,PASSWORD,ETYPEID_,EFULLNAME,DEFKTYPEID,DEFKTYPENAME,DEFKTYPEIDIN,DEFKTYPENAMEIN,DEFETYPEID,DEFETYPENAME,IxverixMaxTime) 
                VALUES (@LoginID,@LoginName,@LoginPassWord,@ETypeID_,(SELECT ELYNAME FROM dbo.BD_Employee WHERE ELYID=@ETypeID_),@DefKTypeID,
                (SELECT WHSNAME FROM dbo.BD_Whs WHERE WHSID=@DefKTypeID),@DefKTypeIDIn,(SELECT WHSNAME FROM dbo.BD_Whs WHERE WHSID=@DefKTypeIDIn),
                @DefETypeID,(SELECT ELYNAME FROM dbo.BD_Employee WHERE ELYID=@DefETypeID),CONVERT(varchar(100), GETDATE(), 20));

                insert into [dbo].[MdD9_UserLimit] (Sort,SortNum,SortName,TypeID_,LimitType,LimitName,LimitValue,xiwamaxtime,Deleted,Comment) 
                SELECT Sort,SortNum,SortName,@LoginID,LimitType,LimitName,0,CONVERT(varchar(100), GETDATE(), 20),0,Comment FROM [dbo].[MdD9_UserLimitType];

                insert into [dbo].[MdD9_UserRight]
                SELECT @LoginID,@LoginID,CONVERT(varchar(100), GETDATE(), 20);

                insert into [dbo].[MdD9_UserRight]
                SELECT LoginID,@LoginID,CONVERT(varchar(100), GETDATE(), 20) FROM dbo.MdD9_User WHERE SYSTYPE=1;

                --insert into MdD9_UserPriceLimit
                --SELECT @LoginID,PRICETYPEID,FULLNAME,CONVERT(varchar(100), GETDATE(), 20)  FROM MdD9_PriceType;
                ", objParams) > 0)
                {
                    return WebBackResult("1", "新增成功", "");
                }
                else
                {
                    return WebBackResult("0", "新增失败", "");
                }
            }
        }
        /// <summary>
        /// 删除帐套用户
        /// </summary>
        public ActionResult DeleteD9User(dynamic jsonData)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                string request = sr.ReadToEnd();
                jsonData = JsonConvert.DeserializeObject(request);
            }

            // Deletion is soft: only DELETED and the timestamp change, and the user's limit and
            // right rows stay. The user drops out of the listing and the duplicate-name checks.
            string loginId = jsonData.LoginID.ToString().Trim();
            var objParams = new { LoginID = loginId, xiwamaxtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };

            if (SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(@"UPDATE dbo.MdD9_User SET DELETED=1,IxverixMaxTime = @xiwamaxtime WHERE LOGINID=@LoginID", objParams) > 0)
            {
                return WebBackResult("1", "删除成功", "");
            }
            return WebBackResult("0", "删除失败", "");
        }

        /// <summary>
        /// 修改帐套用户状态
        /// </summary>
        public ActionResult UpdateD9UserState(dynamic jsonData)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                string request = sr.ReadToEnd();
                jsonData = JsonConvert.DeserializeObject(request);
            }

            string loginId = jsonData.LoginID.ToString().Trim();
            // IsStop is written as the text received, and its value is not checked here. An
            // unknown LoginID returns failure.
            string isStop = jsonData.IsStop.ToString().Trim();

            var objParams = new { LoginID = loginId, IsStop = isStop };

            if (SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(@"UPDATE dbo.MdD9_User SET ISSTOP=@IsStop WHERE LOGINID=@LoginID", objParams) > 0)
            {
                return WebBackResult("1", "修改成功", "");
            }
            else
            {
                return WebBackResult("0", "修改失败", "");
            }
        }

        /// <summary>
        /// 查询帐套用户权限
        /// </summary>
        public ActionResult GetD9UserLimit(dynamic jsonData)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                string request = sr.ReadToEnd();
                jsonData = JsonConvert.DeserializeObject(request);
            }

            string strSql = "";
            string loginId = jsonData.LoginID.ToString().Trim();
            string sort = jsonData.Sort.ToString().Trim();

            // With a Sort value, only limit types of that group are returned; an empty value
            // returns all groups.
            if (!string.IsNullOrEmpty(sort))
            {
                strSql += " AND LT.SORT=@Sort";
            }

            var objParams = new { LoginID = loginId, Sort = sort };

            // Every limit type is listed even when the user has no row for it; the left join then
            // gives null, which is reported as 0. SORTNUM is cast to INT so that, for example, 10
            // sorts after 9 rather than after 1.
            return WebBackResult("1", "", SerializeDataTable(SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(@"SELECT LT.SORT,LT.SORTNAME,LT.LIMITTYPE,LT.LIMITNAME,CASE WHEN L.LIMITVALUE IS NULL THEN 0 ELSE L.LIMITVALUE END LIMITVALUE,LT.COMMENT,LT.SORTNUM FROM [DBO].[MDD9_USERLIMITTYPE] LT 
            LEFT JOIN  [DBO].[MDD9_USERLIMIT] L ON L.LIMITTYPE=LT.LIMITTYPE AND TYPEID_=@LoginID WHERE 1=1 " + strSql + " ORDER BY LT.SORT,CAST(LT.SORTNUM AS INT) ASC", objParams)));
        }
        /// <summary>
        /// 修改帐套用户权限
        /// </summary>
        public ActionResult UpdateD9UserLimit(dynamic jsonData)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                string request = sr.ReadToEnd();
                jsonData = JsonConvert.DeserializeObject(request);
            }

            string strSql = "";
            string strLimitType = "";

            string sort = jsonData.Sort.ToString().Trim();
            string loginId = jsonData.LoginID.ToString().Trim();
            // LimitType is a JSON array of the limit types to switch on, and every other limit in
            // scope is switched off.
            dynamic Arr = JToken.Parse(jsonData.LimitType.ToString());
            List<string> lstLT = new List<string>();
            for (int i = 0; i < Arr.Count; i++)
            {
                // Doubling single quotes keeps each value a valid SQL string literal once the list
                // is written into the SQL; ["A","B"] becomes 'A','B'.
                lstLT.Add(Arr[i].ToString().Replace("'", "''"));
            }
            string limitType = lstLT.Count > 0 ? "'" + string.Join("','", lstLT) + "'" : "";

            // Sort narrows both limit updates, so limits in other groups are left as they were.
            if (!string.IsNullOrEmpty(sort))
            {
                strSql += " AND SORT=@Sort";
            }

            if (!string.IsNullOrEmpty(limitType))
            {
                strLimitType += " AND LimitType in (" + limitType + ")";
            }

            var objParams = new { LoginID = loginId, Sort = sort };
            // The order matters. The user's timestamp is touched first, only when the user is not
            // stopped; then every non-deleted limit row in scope is reset to 0; then the listed
            // types are set to 1. An empty list appends AND 1=2, so the last update matches
            // nothing and every limit in scope ends at 0. The timestamp update alone can make the
            // count positive.
            if (SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(@"
                 UPDATE [dbo].[MdD9_User] SET IxverixMaxTime = CONVERT(varchar(100), GETDATE(), 20) WHERE LoginID = @LoginID  AND IsStop = 0
                 UPDATE [dbo].[MdD9_UserLimit] SET LimitValue=0,xiwamaxtime=CONVERT(varchar(100), GETDATE(), 20) WHERE Deleted=0 AND TypeID_=@LoginID " + strSql + @";
                 UPDATE [dbo].[MdD9_UserLimit] SET LimitValue=1,xiwamaxtime=CONVERT(varchar(100), GETDATE(), 20) WHERE Deleted=0 AND TypeID_=@LoginID " + strSql + (string.IsNullOrEmpty(strLimitType) ? " AND 1=2" : strLimitType), objParams) > 0)
            {
                return WebBackResult("1", "修改成功", "");
            }
            return WebBackResult("0", "修改失败", "");
        }

        /// <summary>
        /// 查询帐套用户价格权限
        /// </summary>
        public ActionResult GetD9UserPriceLimit(dynamic jsonData)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                string request = sr.ReadToEnd();
                jsonData = JsonConvert.DeserializeObject(request);
            }

            string loginId = jsonData.LoginID.ToString().Trim();
            var objParams = new { LoginID = loginId };

            // LIMITVALUE is 1 when a MdD9_UserPriceLimit row exists for this user and price type.
            // That table stores only the granted types, not a flag.
            return WebBackResult("1", "", SerializeDataTable(SQLDBManger.getDbDapperHelper(D9DbName).QueryToDataTable(@"SELECT PT.PRICETYPEID,PT.FULLNAME,PT.COMMENT,CASE WHEN UPL.PRICETYPE IS NOT NULL THEN 1 ELSE 0 END LIMITVALUE 
            FROM MDD9_PRICETYPE PT LEFT JOIN MDD9_USERPRICELIMIT UPL ON UPL.PRICETYPE=PT.PRICETYPEID AND UPL.LOGINID=@LoginID", objParams)));
        }

        /// <summary>
        /// 修改帐套用户价格权限
        /// </summary>
        public ActionResult UpdateD9UserPriceLimit(dynamic jsonData)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                string request = sr.ReadToEnd();
                jsonData = JsonConvert.DeserializeObject(request);
            }

            string strSql = "";

            string loginId = jsonData.LoginID.ToString().Trim();
            // PriceType lists the price-type IDs to grant, and it replaces the user's existing set
            // rather than adding to it.
            dynamic Arr = JToken.Parse(jsonData.PriceType.ToString());
            List<string> lstLT = new List<string>();
            for (int i = 0; i < Arr.Count; i++)
            {
                lstLT.Add(Arr[i].ToString().Replace("'", "''"));
            }
            string priceType = lstLT.Count > 0 ? "'" + string.Join("','", lstLT) + "'" : "";

            if (!string.IsNullOrEmpty(priceType))
            {
                strSql = strSql + " AND PRICETYPEID IN (" + priceType + ")";
            }
            else
            {
                // An empty list adds AND 1=2, so the insert below copies no rows and the user is
                // left with no price types.
                strSql += " AND 1=2";
            }

            var objParams = new { LoginID = loginId };
            // The delete runs before the insert so the new set fully replaces the old one. Each
            // full name is copied from MdD9_PriceType at this moment.
            if (SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(@"
                UPDATE [dbo].[MdD9_User] SET IxverixMaxTime = CONVERT(varchar(100), GETDATE(), 20) WHERE LoginID = @LoginID  AND IsStop = 0
                DELETE FROM MdD9_UserPriceLimit WHERE LOGINID=@LoginID;
                INSERT INTO MdD9_UserPriceLimit SELECT
                @LoginID,PRICETYPEID,FULLNAME,CONVERT(varchar(100), GETDATE(), 20) FROM MdD9_PriceType WHERE 1=1 " + strSql, objParams) > 0)
            {
                return WebBackResult("1", "修改成功", "");
            }
            return WebBackResult("0", "修改失败", "");
        }

        /// <summary>
        /// 复制权限
        /// </summary>
        public ActionResult CopyD9UserLimitAndPriceLimit(dynamic jsonData)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                string request = sr.ReadToEnd();
                jsonData = JsonConvert.DeserializeObject(request);
            }

            string strBatch = "";
            // LoginID is the source user, and Copy_LoginID is an array of target users that
            // receive its limits.
            string loginId = jsonData.LoginID.ToString().Trim();
            dynamic Arr = JToken.Parse(jsonData.Copy_LoginID.ToString());
            // UserLimit and PriceLimit work as switches: any non-empty value, including "0", turns
            // that part of the copy on.
            string userLimit = jsonData.UserLimit.ToString().Trim();
            string priceLimit = jsonData.PriceLimit.ToString().Trim();

            List<string> lstToLogin = new List<string>();
            for (int i = 0; i < Arr.Count; i++)
            {
                lstToLogin.Add(Arr[i].ToString().Replace("'", "''"));
            }
            // The quoted target list feeds the DELETE ... IN clauses, and each ID is also written
            // as a literal into its own INSERT.
            string LoginToId = lstToLogin.Count > 0 ? "'" + string.Join("','", lstToLogin) + "'" : "";

            var objParams = new { LoginID = loginId };

            if (!string.IsNullOrEmpty(userLimit))
            {
                // The targets' existing limit rows are removed first. They are then rebuilt from
                // the full limit-type list, taking the source's value where the source has a row
                // and 0 where it does not, so types the source lacks still get a row.
                strBatch = strBatch + "DELETE FROM MdD9_UserLimit WHERE TYPEID_ IN (" + LoginToId + ");";
                for (int i = 0; i < lstToLogin.Count; i++)
                {
                    strBatch += @"INSERT INTO MdD9_UserLimit (SORT,SORTNUM,SORTNAME,TYPEID_,LIMITTYPE,LIMITNAME,LIMITVALUE,XIWAMAXTIME,COMMENT)
                    SELECT LT.SORT,LT.SORTNUM,LT.SORTNAME,'" + lstToLogin[i] + @"',LT.LIMITTYPE,LT.LIMITNAME,
                    CASE WHEN UL.LIMITVALUE IS NOT NULL THEN UL.LIMITVALUE ELSE 0 END,CONVERT(varchar(100), GETDATE(), 20),LT.COMMENT 
                    FROM MdD9_UserLimitType LT LEFT JOIN MdD9_UserLimit UL ON UL.LIMITTYPE=LT.LIMITTYPE AND UL.TYPEID_=@LoginID;";
                }
            }

            if (!string.IsNullOrEmpty(priceLimit))
            {
                // Price limits are copied row for row from the source's granted set after the
                // targets' own rows are deleted. A source with no price rows leaves its targets
                // with none.
                strBatch = strBatch + "DELETE FROM MdD9_UserPriceLimit WHERE LOGINID IN (" + LoginToId + ");";
                for (int i = 0; i < lstToLogin.Count; i++)
                {
                    strBatch += @"INSERT INTO MdD9_UserPriceLimit SELECT
                    '" + lstToLogin[i] + @"',PRICETYPE,FULLNAME,CONVERT(varchar(100), GETDATE(), 20) FROM MdD9_UserPriceLimit WHERE LOGINID=@LoginID;";
                }
            }

            // The whole batch runs in one call, with the source user bound as @LoginID.
            if (SQLDBManger.getDbDapperHelper(D9DbName).ExecuteNonQuery(strBatch, objParams) > 0)
            {
                return WebBackResult("1", "复制成功", "");
            }
            return WebBackResult("0", "复制失败", "");
        }
    }
}
