using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace D9App.CodeClass.PhoneClass
{
    /// <summary>
    /// 手机端接口的统一返回
    /// </summary>
    public class PublicParmBackClass
    {
        /// <summary>
        /// 返回 JSON：Code（1 成功，0 失败）、Msg、Data
        /// </summary>
        public static HttpResponseMessage PhoneBackResult(string code, string msg, object data)
        {
            // The HTTP status is always 200. Success or failure is carried only in Code, and a
            // null data argument is serialized as JSON null.
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(JsonConvert.SerializeObject(new { Code = code, Msg = msg, Data = data }), Encoding.UTF8, "application/json")
            };
        }
    }
}
