/*
 * Serves the system settings page: reads visible, non-deleted rows from dbo.MdD9_Sysdata and
 * updates them. GetD9SysData runs four queries, serializes each result table under its own key and
 * returns them in one response. UpdateD9SysData writes a single setting's value by name.
 * DeletePayImg blanks the stored value and image of the Alipay or WeChat QR code setting. Each
 * action reads its JSON body from the request stream, and each update stamps XiwaMaxTime with the
 * current server time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Net.Http.Headers;
using System.Text;
using log4net;
using System.Web.Mvc;
using Newtonsoft.Json;
using D9App.DBManager;

namespace D9App.Controllers
{
    /// <summary>
    /// 系统配置相关
    /// </summary>
    public class D9WebSysDataController : WebBaseController
    {
        /// <summary>
        /// 查询基本信息
        /// </summary>
        /// <returns></returns>
        public ActionResult GetD9SysData(dynamic jsonData)
        {
            // The body is parsed here and replaces whatever value jsonData was bound with, but
            // this action never reads it afterwards.
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject<dynamic>(sr.ReadToEnd());
            }

            StringBuilder strSql = new StringBuilder();
            // General settings are returned in SORTNUM order. The excluded names are either
            // fetched by the queries below or not returned at all.
            strSql.Append("SELECT VALUETYPE,TYPENAME,FULLNAME,TYPEVALUES,COMMENT,ENUMVALUE,MINVALUE,MAXVALUE,READONLY FROM dbo.MdD9_Sysdata WHERE DELETED=0 AND SYSVALUES=1 AND TypeName NOT IN ('QrCodeAlipay','QrCodeWeChat','SubmitBillSendMessageToAllUser','D9ServerApiUrl','AppPrintImage','WLTAI_Enabled') ORDER BY SORTNUM ");
            var _input_data = SQLDBManger.getDbDapperHelper(WebBaseController.D9DbName).QueryToDataTable(strSql.ToString());
            strSql.Clear();
            // ISNULL turns an unset QR code value into an empty string instead of a null.
            strSql.Append("SELECT VALUETYPE,TYPENAME,FULLNAME,ISNULL(TYPEVALUES,'') TYPEVALUES,COMMENT,ENUMVALUE,MINVALUE,MAXVALUE,READONLY FROM dbo.MdD9_Sysdata WHERE DELETED=0 AND SYSVALUES=1 AND TypeName IN ('QrCodeAlipay','QrCodeWeChat') ORDER BY SORTNUM ");
            var _img_data = SQLDBManger.getDbDapperHelper(WebBaseController.D9DbName).QueryToDataTable(strSql.ToString());
            strSql.Clear();
            strSql.Append("SELECT VALUETYPE,TYPENAME,FULLNAME,ISNULL(TYPEVALUES,'') TYPEVALUES,COMMENT,ENUMVALUE,MINVALUE,MAXVALUE,READONLY FROM dbo.MdD9_Sysdata WHERE DELETED=0 AND SYSVALUES=1 AND TypeName ='SubmitBillSendMessageToAllUser' ORDER BY SORTNUM ");
            var _ifSendMessage_data = SQLDBManger.getDbDapperHelper(WebBaseController.D9DbName).QueryToDataTable(strSql.ToString());
            strSql.Clear();
            strSql.Append("SELECT VALUETYPE,TYPENAME,FULLNAME,ISNULL(TYPEVALUES,'') AS TYPEVALUES,COMMENT,ENUMVALUE,MINVALUE,MAXVALUE,[READONLY] FROM dbo.MdD9_Sysdata WHERE Deleted=0 AND SYSVALUES=1 AND TypeName='D9ServerApiUrl' ORDER BY SORTNUM;");
            var _d9ServerApiUrl_data = SQLDBManger.getDbDapperHelper(WebBaseController.D9DbName).QueryToDataTable(strSql.ToString());
            strSql.Clear();
            // The result has four fixed keys, one per query, and WebBackResult wraps it with
            // status "1".
            Dictionary<string, object> json = new Dictionary<string, object>();
            json.Add("InputData", SerializeDataTable(_input_data));
            json.Add("ImgData", SerializeDataTable(_img_data));
            json.Add("IfSendMessageData", SerializeDataTable(_ifSendMessage_data));
            json.Add("D9ServerApiUrlData", SerializeDataTable(_d9ServerApiUrl_data));
            return WebBackResult("1", "", json);
        }
        /// <summary>
        /// 修改配置表数据
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public ActionResult UpdateD9SysData(dynamic jsonData)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject<dynamic>(sr.ReadToEnd());
            }
            // TypeName and TypeValues must both be in the body. If either is missing, calling
            // ToString on the missing member throws before any update runs.
            string _TypeName = jsonData.TypeName.ToString().Trim();
            string xwaitingtime = jsonData.TypeValues.ToString().Trim();

            // XiwaMaxTime is stored as local server time in text form, for example "2024-01-31
            // 13:05:00".
            var sql_data = new
            {
                TypeName = _TypeName,
                TypeValues = xwaitingtime,
                xiwamaxtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            // Success requires at least one non-deleted row with that TypeName to be updated. An
            // unknown name affects no rows and returns status "0" with a failure message.
            if (SQLDBManger.getDbDapperHelper(WebBaseController.D9DbName).ExecuteNonQuery("UPDATE dbo.MdD9_Sysdata SET TYPEVALUES=@TypeValues,XiwaMaxTime =@xiwamaxtime " +
                 " WHERE TYPENAME=@TypeName AND DELETED=0", sql_data) > 0)
            {
                return WebBackResult("1", "修改成功", "");
            }
            return WebBackResult("0", "修改失败", "");
        }
        /// <summary>
        /// 删除二维码
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public ActionResult DeletePayImg(dynamic jsonData)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                jsonData = JsonConvert.DeserializeObject<dynamic>(sr.ReadToEnd());
            }
            // After trimming, only the exact lowercase values "alipay" and "wechat" are mapped to
            // a setting name.
            string _Type = jsonData.Type.ToString().Trim();
            string _TypeName = "";

            if (_Type == "alipay")
            {
                _TypeName = "QrCodeAlipay";
            }
            else if (_Type == "wechat")
            {
                _TypeName = "QrCodeWeChat";
            }
            var sql_data = new
            {
                TypeName = _TypeName,
                xiwamaxtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            // This statement clears both TypeValues and TypeImage. Unlike UpdateD9SysData, its
            // WHERE clause does not filter on DELETED.
            string strSql = string.Format(" UPDATE dbo.MdD9_Sysdata SET TypeValues='',TypeImage='',xiwamaxtime=@xiwamaxtime WHERE TypeName=@TypeName ");
            var _sql = SQLDBManger.getDbDapperHelper(WebBaseController.D9DbName).QueryToDataTable(strSql, sql_data);
            // The response is "1" only when the update reports at least one affected row, and "0"
            // otherwise.
            if (SQLDBManger.getDbDapperHelper(WebBaseController.D9DbName).ExecuteNonQuery(strSql, sql_data) > 0)
            {
                return WebBackResult("1", "删除成功", "");
            }
            return WebBackResult("0", "删除失败", "");
        }
    }
}
