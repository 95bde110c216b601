using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using System.Web.SessionState;
using Newtonsoft.Json;

namespace D9App.Controllers
{
    /// <summary>
    /// 所有控制器的基类：登录状态（保存在会话中，跨请求保留）与统一的返回格式。
    /// </summary>
    public class WebBaseController : Controller
    {
        /// <summary>
        /// 登录失败次数过多后的等待秒数（本会话，按到期时刻算）
        /// </summary>
        public static int CountDown
        {
            get => Math.Max(0, (int)Math.Ceiling(((Session_?["LockedUntil"] as DateTime? ?? DateTime.MinValue) - DateTime.Now).TotalSeconds));
            set => Set("LockedUntil", DateTime.Now.AddSeconds(value));
        }

        /// <summary>
        /// 当前请求的 System.Web.HttpContext（控制器中 HttpContext.Current 由此取到静态成员）
        /// </summary>
        protected new System.Web.HttpContext HttpContext => System.Web.HttpContext.Current;

        private static HttpSessionState Session_ => System.Web.HttpContext.Current?.Session;

        private static string Get(string key) => Session_?[key] as string;

        private static void Set(string key, object value)
        {
            if (Session_ != null)
            {
                Session_[key] = value;
            }
        }

        /// <summary>
        /// 当前登录的账套库名
        /// </summary>
        public string DbName { get => Get("DbName"); set => Set("DbName", value); }

        /// <summary>
        /// 当前登录的账套库名（静态取用）
        /// </summary>
        public static string D9DbName => Get("DbName");

        public string D9ZtName { get => Get("D9ZtName"); set => Set("D9ZtName", value); }

        public string D9UserCode { get => Get("D9UserCode"); set => Set("D9UserCode", value); }

        public static string D9PhoneCode { get => Get("D9PhoneCode"); set => Set("D9PhoneCode", value); }

        public string LoginID { get => Get("LoginID"); set => Set("LoginID", value); }

        public string LoginName { get => Get("LoginName"); set => Set("LoginName", value); }

        public string SysType { get => Get("SysType"); set => Set("SysType", value); }

        /// <summary>
        /// 本会话连续登录失败次数
        /// </summary>
        public int ErrorTimes { get => Session_?["ErrorTimes"] as int? ?? 0; set => Set("ErrorTimes", value); }

        /// <summary>
        /// 发放表单身份验证票据，票据的用户数据带上登录信息
        /// </summary>
        protected void FormsAuthen(string dbName, string ztName, string userCode, string phoneCode, string loginID, string loginName, string sysType)
        {
            string userData = string.Join("|", dbName, ztName, userCode, phoneCode, loginID, loginName, sysType);
            var ticket = new FormsAuthenticationTicket(1, loginName, DateTime.Now, DateTime.Now.Add(FormsAuthentication.Timeout), false, userData);
            Response.Cookies.Add(new HttpCookie(FormsAuthentication.FormsCookieName, FormsAuthentication.Encrypt(ticket)) { HttpOnly = true });
        }

        /// <summary>
        /// 统一返回：Code（1 成功，0 失败）、Msg、Data
        /// </summary>
        protected ActionResult WebBackResult(string code, string msg, object data)
        {
            return Content(JsonConvert.SerializeObject(new { Code = code, Msg = msg, Data = data }), "application/json", Encoding.UTF8);
        }

        /// <summary>
        /// 表转为行列表（列名 → 值），供前台表格使用
        /// </summary>
        protected List<Dictionary<string, object>> SerializeDataTable(DataTable dt)
        {
            var rows = new List<Dictionary<string, object>>();
            foreach (DataRow dr in dt.Rows)
            {
                var row = new Dictionary<string, object>();
                foreach (DataColumn dc in dt.Columns)
                {
                    row[dc.ColumnName] = dr[dc] == DBNull.Value ? null : dr[dc];
                }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// 32 位小写 MD5（GarveVio 的 AppUtils.GetMd5）
        /// </summary>
        public static string MD5Encrypt32(string text)
        {
            return GarveVio.AppUtils.GetMd5(text);
        }

        /// <summary>
        /// 解密账套表中加密保存的注册数据（到期日等）：与 GarveVio 的 POSDES 解密相同，成功返回解密后的字符串，失败返回 "0"。
        /// </summary>
        protected string posOmDecrypt(string cipherText, string key)
        {
            return GarveVio.AppUtils.posOmDecrypt(cipherText, key);
        }

        /// <summary>
        /// 取汉字串的拼音首字母（其余字符原样保留）
        /// </summary>
        protected string GetChars(string text)
        {
            var gb = Encoding.GetEncoding("GB2312");
            int[] areaCodes = { 45217, 45253, 45761, 46318, 46826, 47010, 47297, 47614, 48119, 48119, 49062, 49324, 49896, 50371, 50614, 50622, 50906, 51387, 51446, 52218, 52698, 52698, 52698, 52980, 53689, 54481, 55290 };
            var sb = new StringBuilder();
            foreach (char c in text)
            {
                byte[] bytes = gb.GetBytes(c.ToString());
                if (bytes.Length < 2)
                {
                    sb.Append(c);
                    continue;
                }
                int code = bytes[0] * 256 + bytes[1];
                char initial = c;
                for (int i = 0; i < 26; i++)
                {
                    if (code >= areaCodes[i] && code < areaCodes[i + 1] && areaCodes[i] != areaCodes[i + 1])
                    {
                        initial = (char)('A' + i);
                        break;
                    }
                }
                sb.Append(initial);
            }
            return sb.ToString();
        }
    }
}
