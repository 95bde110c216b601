// Stand-in for Carpa.Web.CarpaWebClient of the Carpa web framework (not served by any package feed), with
// only the member this project calls: GetData<T> reads rows of T from the ERP's web service over HTTP and
// JSON. The service's base address is the appSetting "CarpaWebServiceUrl" (Web.config), pointing at this
// machine; what answers there is not part of this client.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Carpa.Web
{
    public static class CarpaWebClient
    {
        /// <summary>
        /// GETs the given path under the service's base address and returns its JSON as a list of T
        /// (a JSON array, or a single object as a list of one).
        /// </summary>
        public static List<T> GetData<T>(string url)
        {
            string baseUrl = ConfigurationManager.AppSettings["CarpaWebServiceUrl"];
            if (string.IsNullOrEmpty(baseUrl))
            {
                throw new ConfigurationErrorsException("appSetting CarpaWebServiceUrl is not set");
            }
            string json;
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.Accept] = "application/json";
                json = client.DownloadString(new Uri(new Uri(baseUrl), url));
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            if (json.TrimStart().StartsWith("["))
            {
                return serializer.Deserialize<List<T>>(json);
            }
            return new List<T> { serializer.Deserialize<T>(json) };
        }
    }
}
