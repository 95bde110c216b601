using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Web.Mvc;
using D9App.CodeClass.PhoneClass.MethodClass;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace D9App.Controllers
{
    /// <summary>
    /// 手机端接口入口：POST /D9Phone/Call?method=方法名，正文为该方法的 JSON 参数（以 PhoneJson 或该方法的参数类型传入）；
    /// 调用 D9PhoneReportClass 或 D9PhoneRecordClass 中同名的公开方法并原样返回其结果。
    /// </summary>
    public class D9PhoneController : WebBaseController
    {
        public ActionResult Call(string method)
        {
            string jsonData;
            using (StreamReader reader = new StreamReader(Request.InputStream))
            { jsonData = reader.ReadToEnd(); }

            // D9PhoneReportClass is searched first, so a name present in both classes resolves to
            // it. Overloads sharing the name make GetMethod throw AmbiguousMatchException.
            MethodInfo target = new[] { typeof(D9PhoneReportClass), typeof(D9PhoneRecordClass) }
                .Select(t => t.GetMethod(method ?? "", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                .FirstOrDefault(m => m != null && m.ReturnType == typeof(HttpResponseMessage) && m.GetParameters().Length == 1);
            if (target == null)
            {
                return HttpNotFound("no phone method " + method);
            }
            System.Type parameterType = target.GetParameters()[0].ParameterType;
            // An object parameter gets the raw text wrapped in PhoneJson. Any other type is built
            // by Json.NET, and an empty body gives a null argument.
            object argument = parameterType == typeof(object) ? new PhoneJson(jsonData) : JsonConvert.DeserializeObject(jsonData, parameterType);
            // A new instance is created for every call. Exceptions thrown by the method arrive
            // wrapped in TargetInvocationException.
            var response = (HttpResponseMessage)target.Invoke(System.Activator.CreateInstance(target.DeclaringType), new object[] { argument });
            // Methods returning PhoneBackResult always give 200, so the outcome is read from Code
            // in the body.
            Response.StatusCode = (int)response.StatusCode;
            return Content(response.Content.ReadAsStringAsync().Result, "application/json", System.Text.Encoding.UTF8);
        }
    }

    /// <summary>
    /// 传给手机端方法的 JSON 参数：成员访问取解析后的值，字符串方法（Trim 等）、ToString 与序列化用原文。
    /// </summary>
    [JsonConverter(typeof(PhoneJson.Writer))]
    public class PhoneJson : DynamicObject
    {
        private readonly string text;
        private readonly JToken parsed;

        public PhoneJson(string text)
        {
            this.text = text;
            // An empty or whitespace body leaves parsed null, so every member reads as null.
            // Invalid JSON throws here.
            parsed = string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // Returning true means a missing member, or a root that is not an object, yields null
            // instead of a binder exception. Values come back as JToken, not string.
            result = parsed is JObject o ? o[binder.Name] : null;
            return true;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            // The string method is chosen by the exact runtime types of the arguments, and a null
            // argument matches only an object parameter. A null result, including from void
            // methods, returns false and the binder throws.
            result = typeof(string).GetMethod(binder.Name, args.Select(a => a?.GetType() ?? typeof(object)).ToArray())?.Invoke(text, args);
            return result != null;
        }

        public override string ToString() => text;

        private class Writer : JsonConverter
        {
            public override bool CanRead => false;
            public override bool CanConvert(System.Type objectType) => objectType == typeof(PhoneJson);
            /// <summary>
            /// The original body is written unchanged, so the output keeps the client's formatting
            /// and member order.
            /// </summary>
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteRawValue(((PhoneJson)value).text);
            public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer) => throw new System.NotSupportedException();
        }
    }
}
