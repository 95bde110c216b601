/*
 * Calls remote web services in one of two ways. IWS and InvokeWebService download a service's
 * WSDL, generate and compile a proxy class in memory, then call a named method through reflection;
 * they return any failure as an Exception value instead of throwing it. NIWS posts a JSON string
 * over HTTP and returns the raw response text, and it throws when something fails. The two paths
 * share no state, and each call does all of its work from scratch.
 */
using Carpa.Web.Script;
using Microsoft.CSharp;
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Web.Services.Description;

namespace GarveVio
{
    public static class WSHelper
    {
        #region by inword

        /// <summary>
        /// Passes a null class name, so InvokeWebService takes the class name from the last segment
        /// of the URL.
        /// </summary>
        static public object IWS(string url, string methodname, object[] args, string ip)
        {
            return InvokeWebService(url, null, methodname, args, ip);
        }

        /// <summary>
        /// 动态调用web服务
        /// </summary>
        /// <param name="url">WSDL服务地址</param>
        /// <param name="classname">类名</param>
        /// <param name="methodname">方法名</param>
        /// <param name="args">参数</param>
        /// <param name="ip">所用的参数</param>
        /// <returns></returns>
        static public object InvokeWebService(string url, string classname, string methodname, object[] args, string ip)
        {     
            // Namespace for the generated proxy; the reflection lookup further down prepends this
            // same name, so the two must stay identical.
            string @namespace = "GWS.WebService.DWC";
            if ((classname == null) || (classname == ""))
            {
                // A null or empty class name falls back to the file name in the URL, without its
                // extension.
                classname = GetWsClassName(url);
            }

            try
            {
                //获取WSDL
                WebClient wc = new WebClient();
                // Appends "?WSDL" to url, so url must be the bare service endpoint with no query
                // string of its own.
                System.Web.Services.Description.ServiceDescription sd = ServiceDescription.Read(wc.OpenRead(url + "?WSDL"));
                ServiceDescriptionImporter sdi = new ServiceDescriptionImporter();
                sdi.AddServiceDescription(sd, "", "");

                CodeNamespace cn = new CodeNamespace(@namespace);

                //生成客户端代理类代码
                CodeCompileUnit ccu = new CodeCompileUnit();
                ccu.Namespaces.Add(cn);
                // Import fills the namespace with proxy types built from the WSDL, and these types
                // are what gets compiled below.
                sdi.Import(cn, ccu);
                CSharpCodeProvider csc = new CSharpCodeProvider();

                //设定编译参数
                CompilerParameters cplist = new CompilerParameters();
                cplist.GenerateExecutable = false;
                // The proxy assembly exists only in memory and is never written to disk.
                cplist.GenerateInMemory = true;
                cplist.ReferencedAssemblies.Add("System.dll");
                cplist.ReferencedAssemblies.Add("System.XML.dll");
                cplist.ReferencedAssemblies.Add("System.Web.Services.dll");
                cplist.ReferencedAssemblies.Add("System.Data.dll");

                //编译代理类
                CompilerResults cr = csc.CompileAssemblyFromDom(cplist, ccu);
                // Compile errors are reported as a returned Exception with a fixed message, not
                // thrown.
                if (true == cr.Errors.HasErrors)
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    foreach (System.CodeDom.Compiler.CompilerError ce in cr.Errors)
                    {
                        sb.Append(ce.ToString());
                        sb.Append(System.Environment.NewLine);
                    }
                    //错误信息返回
                    return new Exception(string.Format("{0}я{1}я{2}я", "E", "CompilerResultsError", ip));
                }

                //生成代理实例，并调用方法
                System.Reflection.Assembly assembly = cr.CompiledAssembly;
                // With throwOnError and ignoreCase both true, a missing class throws, and the
                // catch below turns that into a returned Exception.
                Type t = assembly.GetType(@namespace + "." + classname, true, true);
                object obj = Activator.CreateInstance(t);

                // GetMethod matches by name only and returns null for an unknown name; the Invoke
                // call then throws, and the catch handles it.
                System.Reflection.MethodInfo mi = t.GetMethod(methodname);

                //得到返回值
                return mi.Invoke(obj, args);            
            }
            catch (Exception ex)
            {
                // Failures come back as an Exception value whose message has the form "E",
                // message, ip, each followed by the separator character я, so callers must check
                // the type of the result.
                return new Exception(string.Format("{0}я{1}я{2}я", "E", ex.Message, ip));
            }
        }

        /// <summary>
        /// 从URL获取类名
        /// </summary>
        /// <param name="wsUrl"></param>
        /// <returns></returns>
        private static string GetWsClassName(string wsUrl)
        {
            // For example, a URL ending in "/Services/Dog.asmx" gives the last segment "Dog.asmx",
            // and then "Dog".
            string[] parts = wsUrl.Split('/');
            string[] pps = parts[parts.Length - 1].Split('.');

            return pps[0];
        }
        #endregion

        #region by niws
        /// <summary>
        /// Invokes request and retrieves the response object.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="Jsparams">The json string base params.</param>
        /// <returns></returns>
        static public object NIWS(string url, string Jsparams, string defaultip)
        {
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            StreamReader reader = null;
            string result = string.Empty;
            try
            {
                // Sends one JSON POST with a 20-second timeout and returns the whole response body
                // as a string.
                request = (HttpWebRequest)HttpWebRequest.Create(url);

                request.ContentType = "application/json";
                request.Method = "POST";
                //设置超时时间为20 * 1000ms = 20s
                request.Timeout = 20*1000;
                byte[] dataArray = System.Text.Encoding.UTF8.GetBytes(Jsparams);
                // ContentLength must be set before the request stream is opened, and it is the
                // UTF-8 byte count, not the character count.
                request.ContentLength = dataArray.Length;
                //写入请求的参数流
                request.GetRequestStream().Write(dataArray, 0, dataArray.Length);
                //获取响应信息
                response = (HttpWebResponse)request.GetResponse();

                reader = new StreamReader(response.GetResponseStream());

                result = reader.ReadToEnd();
            }
            catch(Exception ex)
            {
               // Callers receive a plain Exception that carries only the original message.
               throw new Exception(ex.Message);
            }
            finally
            {
                // Runs on both success and failure, releasing the response, the reader and the
                // request.
                if (response != null) { response.Close(); }
                if (reader != null) { reader.Close(); }
                if (request != null) { request.Abort(); }
            }

            return result;
        }
        #endregion
    }
}
