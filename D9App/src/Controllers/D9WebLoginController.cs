/*
 * Signs a user into a named account set and returns small pieces of session information. D9Login
 * reads JSON from the request body and looks up the account set in the D9Master database to find
 * its own database. It then checks the user name and password in that database. On success it
 * stores the identity values in base-class properties and calls FormsAuthen. Each failure goes
 * through Imprisonment, and the third failure sets the shared static CountDown to 60, which blocks
 * D9Login while it is nonzero. GetQrcodeInfo reads from the DbName that a successful login set,
 * and D9Logoff clears part of that state.
 */
using Dapper;
using D9App.DBManager;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Web.Http;
using System.Web.Mvc;
using System.Web;
using System.Web.UI;
using System.Data;
using System.IO;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using ICSharpCode.SharpZipLib.Zip;

namespace D9App.Controllers
{
    /// <summary>
    /// 登录等相关功能
    /// </summary>
    public class D9WebLoginController : WebBaseController
    {
        #region GetQrCodeInfo 获取二维码相关指令信息
        /// <summary>
        /// 获取二维码相关指令信息
        /// </summary>
        /// <param name="jsonData">filter</param>
        public ActionResult GetQrcodeInfo(dynamic jsonData)
        {
            // The jsonData parameter is replaced by the body parsed as JSON, but this method never
            // reads the parsed value.
            using (StreamReader reader = new StreamReader(Request.InputStream))
            { jsonData = JsonConvert.DeserializeObject<dynamic>(reader.ReadToEnd()); }
            var backmodel = new GetQrcodeInfoBackModel();

            backmodel.D9UserCode = D9UserCode;
            // Queries the database named by DbName, which D9Login sets, and uses only the first
            // column of the first row.
            using (var dt = SQLDBManger.getDbDapperHelper(DbName).
                QueryToDataTable("SELECT Version FROM dbo.D9ZTInfo", null, commandTimeout: 60))
            {
                if (dt.Rows.Count > 0)
                {
                    backmodel.Version = dt.Rows[0][0].ToString();
                }
            }
            // Status "1" with an empty message; Version stays an empty string when D9ZTInfo has no
            // rows.
            return WebBackResult("1", "", backmodel);
        }
        private class GetQrcodeInfoBackModel
        {
            public string D9UserCode { get; set; }
            /// <summary>
            /// Defaults to an empty string so that an empty table gives "" in the result rather
            /// than null.
            /// </summary>
            public string Version { get; set; } = string.Empty;
        }
        #endregion

        #region D9Login 登录
        /// <summary>
        /// 登录
        /// </summary>
        /// <param name="jsonData">登录信息</param>
        [System.Web.Mvc.AllowAnonymous]
        public ActionResult D9Login(dynamic jsonData)
        {
            
            // CountDown is a static on WebBaseController, so it is shared by all requests. While
            // it is nonzero, the body is not even read.
            if (WebBaseController.CountDown == 0)
            {
                using (StreamReader reader = new StreamReader(Request.InputStream))
                { jsonData = JsonConvert.DeserializeObject<dynamic>(reader.ReadToEnd()); }
                // The body must carry ZtName, LoginName and PassWord; each value is trimmed before
                // use.
                string ztName = jsonData.ZtName.ToString().Trim();
                string loginName = jsonData.LoginName.ToString().Trim();
                string passWord = jsonData.PassWord.ToString().Trim();
                // The hash is taken from the trimmed password, so the queries can match a stored
                // value in either plain or hashed form.
                string MD5Encrypt32PassWord = WebBaseController.MD5Encrypt32(jsonData.PassWord.ToString().Trim());

                dynamic selectparam = new
                {
                    ZtName = ztName
                };
                // D9Master lists the account sets by FULLNAME, and each row names the database
                // (DBNAME) that holds that set's users.
                string selectsql = string.Format("SELECT DBNAME,D9PHONECODE,USERCODE FROM dbo.D9AccountList WHERE FULLNAME=@ZtName AND DELETED=0");

                using (DataTable dt = SQLDBManger.getDbDapperHelper("D9Master").QueryToDataTable(selectsql, selectparam, commandTimeout: 60))
                {
                    if (dt.Rows.Count > 0)
                    {
                        dynamic parms = new
                        {
                            LoginName = loginName,
                            NMD5PassWord = MD5Encrypt32PassWord,
                            PassWord = passWord
                        };
                        // Accepts a user row whose PASSWORD equals either the trimmed plain text
                        // or its MD5 hash.
                        string sql = string.Format("SELECT LOGINID,LOGINNAME,SYSTYPE FROM dbo.MdD9_User WHERE LOGINNAME=@LoginName AND (PASSWORD=@PassWord OR PASSWORD=@NMD5PassWord) AND DELETED=0");
                        DataTable dt2 = SQLDBManger.getDbDapperHelper(dt.Rows[0]["DBNAME"].ToString()).QueryToDataTable(sql, parms, commandTimeout: 60);
                        if (dt2.Rows.Count == 0)
                        {
                            // Runs only when the first query found no row, and matches the hashed
                            // form alone.
                            sql = string.Format("SELECT LOGINID,LOGINNAME,SYSTYPE FROM dbo.MdD9_User WHERE LOGINNAME=@LoginName AND  PASSWORD=@NMD5PassWord AND DELETED=0");
                            dt2 = SQLDBManger.getDbDapperHelper(dt.Rows[0]["DBNAME"].ToString()).QueryToDataTable(sql, parms, commandTimeout: 60);
                        }
                        if (dt2.Rows.Count > 0)
                        {
                            // A successful login resets the failure counter before the session
                            // values are stored.
                            ErrorTimes = 0;
                            DbName = dt.Rows[0]["DBNAME"].ToString();
                            D9ZtName = ztName;
                            D9UserCode = dt.Rows[0]["USERCODE"].ToString();
                            D9PhoneCode = dt.Rows[0]["D9PHONECODE"].ToString();
                            LoginID = dt2.Rows[0]["LOGINID"].ToString();
                            LoginName = dt2.Rows[0]["LOGINNAME"].ToString();
                            SysType = dt2.Rows[0]["SYSTYPE"].ToString();

                            D9WebLoginInfoController Service = new D9WebLoginInfoController();
                            // TimeCheck runs against the account set's database before FormsAuthen
                            // receives the same seven values that were just stored.
                            Service.TimeCheck(dt.Rows[0]["DBNAME"].ToString());
                            FormsAuthen(dt.Rows[0]["DBNAME"].ToString(), ztName, dt.Rows[0]["USERCODE"].ToString(), dt.Rows[0]["D9PHONECODE"].ToString(), dt2.Rows[0]["LOGINID"].ToString(), dt2.Rows[0]["LOGINNAME"].ToString(), dt2.Rows[0]["SYSTYPE"].ToString());
                            return WebBackResult("1", "", "登录成功，欢迎您 " + dt2.Rows[0]["LOGINNAME"].ToString());
                        }
                        else
                        {
                            // Records the failure, which may start the 60-second lockout.
                            Imprisonment();
                            if (WebBaseController.CountDown == 0)
                            {
                                // Remaining tries are 3 - ErrorTimes. After a first failure
                                // ErrorTimes is 1, so the message says 2. The third failure resets
                                // the counter and sets CountDown, so the other branch answers.
                                return WebBackResult("0", "登录名称或密码错误，您还剩" + (3 - ErrorTimes).ToString() + "次机会。", "");
                            }
                            else
                            {
                                return WebBackResult("0", "抱歉，请 " + WebBaseController.CountDown.ToString() + "s 后再进行登录操作。", "");
                            }
                        }
                    }
                    else
                    {
                        // An unknown account set name counts against the same counter as a wrong
                        // password.
                        Imprisonment();
                        if (WebBaseController.CountDown == 0)
                        {
                            return WebBackResult("0", "无此账套：" + ztName  + "，您还剩" + (3 - ErrorTimes).ToString() + "次机会。", "");
                        }
                        else
                        {
                            return WebBackResult("0", "抱歉，请 " + WebBaseController.CountDown.ToString() + "s 后再进行登录操作。", "");
                        }
                    }
                }
            }
            else
            {
                return WebBackResult("0", "抱歉，请 " + WebBaseController.CountDown.ToString() + "s 后再进行登录操作。", "");
            }
        }
        #region 注销
        public ActionResult D9Logoff(dynamic jsonData)
        {
            // Clears DbName, LoginID, LoginName and SysType only; D9ZtName, D9UserCode and
            // D9PhoneCode keep their values.
            DbName = "";
            LoginID = "";
            LoginName = "";
            SysType = "";
            return WebBackResult("1", "", "注销成功。");
        }
        #endregion
        #region 密码错误次数过多 禁止登录一分钟的处理
        /// <summary>
        ///  密码错误次数过多 禁止登录一分钟的处理
        /// </summary>
        private void Imprisonment()
        {
            // On the third failure ErrorTimes goes from 2 to 3. It is then reset to 0 and
            // CountDown is set to 60.
            ErrorTimes = ErrorTimes + 1;
            if (ErrorTimes == 3)
            {
                ErrorTimes = 0;
                WebBaseController.CountDown = 60;
            }
        }
        #endregion
        #endregion
    }
}
