using System.Configuration;
using System.Net;
using System.Text;

namespace D9App.CodeClass.Utils
{
    /// <summary>
    /// 调用厂商注册服务；地址取自 Web.config 的 appSettings["RegServiceUrl"]。
    /// </summary>
    public static class HttpPost
    {
        /// <summary>
        /// 以 JSON 正文 POST 到注册服务，返回应答正文
        /// </summary>
        public static string regInfoWithJson(string postData)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                // A missing RegServiceUrl key passes a null address, and UploadString throws. A
                // non-success HTTP status throws WebException instead of returning a body.
                return client.UploadString(ConfigurationManager.AppSettings["RegServiceUrl"], postData);
            }
        }
    }
}
