using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Web.Mvc;
using D9App.CodeClass.PhoneClass.MethodClass;
using Newtonsoft.Json;

namespace D9App.Controllers
{
    /// <summary>
    /// 手机端接口入口：POST /D9Phone/Call?method=方法名，正文为该方法的 JSON 参数（解析后传入）；
    /// 调用 D9PhoneReportClass 或 D9PhoneRecordClass 中同名的公开方法并原样返回其结果。
    /// </summary>
    public class D9PhoneController : WebBaseController
    {
        public ActionResult Call(string method)
        {
            string jsonData;
            using (StreamReader reader = new StreamReader(Request.InputStream))
            { jsonData = reader.ReadToEnd(); }

            MethodInfo target = new[] { typeof(D9PhoneReportClass), typeof(D9PhoneRecordClass) }
                .Select(t => t.GetMethod(method ?? "", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                .FirstOrDefault(m => m != null && m.ReturnType == typeof(HttpResponseMessage) && m.GetParameters().Length == 1);
            if (target == null)
            {
                return HttpNotFound("no phone method " + method);
            }
            var response = (HttpResponseMessage)target.Invoke(System.Activator.CreateInstance(target.DeclaringType), new object[] { JsonConvert.DeserializeObject(jsonData) });
            Response.StatusCode = (int)response.StatusCode;
            return Content(response.Content.ReadAsStringAsync().Result, "application/json", System.Text.Encoding.UTF8);
        }
    }
}
