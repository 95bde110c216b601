/*
 * Issues JWTs for client companies and encrypts posted data for clients. GetToken checks the
 * company's authorization window in the master config table, decrypts the request's server
 * settings and upserts them into the server config table. It then signs an HS256 token with the
 * company identifier as the key. The token goes into the ASP.NET cache as the key for the original
 * login request, with a sliding expiry, after any earlier cached login for the same company,
 * server and database is removed. GetConfig and GetJson return encrypted strings of what is
 * posted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.Token;
using JalleDex.Models;
using JWT;
using JWT.Algorithms;
using JWT.Serializers;
using Newtonsoft.Json;
using SqlSugar;
using System.Web.Caching;
using System.Configuration;
using System.Web.Http.ModelBinding;

namespace JalleDex.Controllers.Token
{
    /// <summary>
    /// 获取服务器上的token
    /// </summary>
    [RoutePrefix("api/Token")]
    public class TokenController : ApiController
    {
        #region Repository

        /// <summary>
        /// Database context whose db client runs every query and upsert in GetToken; it has to be
        /// assigned before that action is called.
        /// </summary>
        public SqlContextApi sqlContextApi { get; set; }

        #endregion Repository

        /// <summary>
        /// 验证用户名 密码 数据库正确性
        /// </summary>
        /// <param name="loginRequest">登陆用户名密码</param>
        [HttpPost, Route("GetToken")]
        public ResultMsg GetToken([FromBody] LoginRequestModel loginRequest)
        {
            LogHelper.Default.WriteInfo("开始生成Token");
            ResultMsg resultMsg = new ResultMsg();
            // Only the company identifier is logged, so the encrypted settings never reach the
            // log.
            LogHelper.Default.WriteInfo(JsonConvert.SerializeObject(loginRequest == null ? null : new { loginRequest.CompanyIdent }));
            try
            {
                // First returns null when no row matches, which is the case handled just below.
                MasterApiConfigModel masterApiConfig = sqlContextApi.db.Queryable<MasterApiConfigModel>().First(a =>a.CompanyId == loginRequest.CompanyIdent);
                if (masterApiConfig == null)
                {
                    LogHelper.Default.WriteError("未获取到公司授权信息");
                    resultMsg.Success = false;
                    resultMsg.Message = "未获取到公司授权信息";
                    return resultMsg;
                }
                LogHelper.Default.WriteError("验证有效期");
                DateTime nowDate = DateTime.Now;
                // Both bounds are inclusive: a request made exactly at StartDate or EndDate passes
                // the check.
                if (nowDate < masterApiConfig.StartDate || nowDate > masterApiConfig.EndDate)
                {
                    resultMsg.Success = false;
                    resultMsg.Message = "授权已过期;";
                    return resultMsg;
                }
                // Encrypt holds encrypted JSON of a ServerConfigModel, the same shape GetConfig
                // serializes before encrypting.
                string configJsonStr = ToolHelper.DecryptDES(loginRequest.Encrypt);
                ServerConfigModel serverConfig = JsonConvert.DeserializeObject<ServerConfigModel>(configJsonStr);
                serverConfig.MasterID = masterApiConfig.MasterID;
                // The password is re-encrypted with the database-side scheme before the settings
                // are stored.
                serverConfig.PassWord = ToolHelper.EncryptDbDES(serverConfig.PassWord);
                // Copying the Sid of an existing row with the same server and database name lets
                // the Storageable below see the record as existing, so it updates that row instead
                // of adding a second one.
                var sidQuery = sqlContextApi.db.Queryable<ServerConfigModel>().With("WITH(NOLOCK) ").First(a => a.ServerName == serverConfig.ServerName && a.DatabaseName == serverConfig.DatabaseName);
                if (sidQuery!=null)
                {
                    serverConfig.Sid = sidQuery.Sid;
                }
                // SplitUpdate takes the record if it already exists in the table, and SplitInsert
                // takes anything left. The single record lands in only one of the two sets, so
                // running both commands writes it once.
                var storageable = sqlContextApi.db.Storageable(serverConfig).SplitUpdate(it => it.Any()).SplitInsert(it => true).ToStorage();
                storageable.AsInsertable.ExecuteCommand();
                storageable.AsUpdateable.ExecuteCommand();
                if (loginRequest != null)
                {
                    LogHelper.Default.WriteInfo("获取到登陆参数");
                    // TokenExpiration is read as minutes. For example, 30 gives the token an
                    // expiry of now plus 30 minutes and the cache entry below a 30-minute sliding
                    // lifetime.
                    int timeOut = Convert.ToInt32(ConfigurationManager.AppSettings["TokenExpiration"]);
                    AuthInfo authInfo = new AuthInfo
                    {
                        CompanyIdent = loginRequest.CompanyIdent,
                        Roles = new List<string> { loginRequest.CompanyIdent, serverConfig.ServerName, serverConfig.DatabaseName },
                        ExpiryDateTime = DateTime.Now.AddMinutes(timeOut),
                    };
                    // The HMAC key is the company identifier itself, so checking the signature
                    // needs that same identifier.
                    string securityKey = loginRequest.CompanyIdent;
                    try
                    {
                        LogHelper.Default.WriteInfo("开始进行加密计算");
                        byte[] symmetricKey = System.Text.Encoding.UTF8.GetBytes(securityKey);
                        IJwtAlgorithm algorithm = new HMACSHA256Algorithm();
                        IJsonSerializer serializer = new JsonNetSerializer();
                        IBase64UrlEncoder urlEncoder = new JwtBase64UrlEncoder();

                        IJwtEncoder encoder = new JwtEncoder(algorithm, serializer, urlEncoder);
                        string token = encoder.Encode(authInfo, symmetricKey);
                        resultMsg.Success = true;
                        resultMsg.Data = token;
                        resultMsg.Message = "OK";
                        // Entries with string values are skipped, and the rest are read as
                        // LoginRequestModel. A match on company, server name and database name
                        // marks an earlier token for the same target. That token is removed so
                        // only the newest one stays cached.
                        foreach (DictionaryEntry cacheTocken in HttpContext.Current.Cache)
                        {
                            if (cacheTocken.Value.GetType().FullName!= "System.String")
                            {
                                string oldCompanyIdent = ((LoginRequestModel)cacheTocken.Value).CompanyIdent;
                                ServerConfigModel oldServerConfig = ToolHelper.GetServerConfig(((LoginRequestModel)cacheTocken.Value).Encrypt);
                                if (oldCompanyIdent == loginRequest.CompanyIdent && oldServerConfig.ServerName == serverConfig.ServerName && oldServerConfig.DatabaseName == serverConfig.DatabaseName)
                                {
                                    HttpContext.Current.Cache.Remove(cacheTocken.Key.ToString());
                                }
                            }
                        }

                       
                        // The token string is the cache key and the login request is the value, so
                        // a lookup by token gets the request back. Sliding expiration restarts the
                        // timeout each time the entry is accessed.
                        HttpContext.Current.Cache.Insert(token, loginRequest, null, Cache.NoAbsoluteExpiration,TimeSpan.FromMinutes(timeOut),CacheItemPriority.High, new CacheItemRemovedCallback(RemoveCache));
                        LogHelper.Default.WriteInfo("生成成功");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Default.WriteError(ex.Message);
                        resultMsg.Success = false;
                        resultMsg.Message = ex.Message.ToString();
                    }
                }
                else
                {
                    LogHelper.Default.WriteError("未获取到参数");
                    resultMsg.Success = false;
                    resultMsg.Message = "用户信息为空";
                }
            }
            catch (Exception ex)
            {
                LogHelper.Default.WriteError(ex.Message);
                resultMsg.Success = false;
                resultMsg.Message = ex.Message.ToString();
            }
            return resultMsg;
        }

        /// <summary>
        /// Encrypts a posted server config into a string of the form GetToken decrypts from
        /// Encrypt.
        /// </summary>
        [HttpPost]
        public ResultMsg GetConfig(ServerConfigModel config)
        {
            ResultMsg resultMsg= new ResultMsg();
            string configInfo = ToolHelper.EncryptDES(JsonConvert.SerializeObject(config));
            resultMsg.Data = configInfo;
            return resultMsg;
        }
        [HttpPost, Route("GetJson")]
        public ResultMsg GetJson([FromBody] dynamic jsonStr)
        {
            ResultMsg resultMsg = new ResultMsg();
            // The whole posted body is turned into text with ToString and encrypted, with no check
            // of its fields.
            string getJsonStr = ToolHelper.EncryptDES(jsonStr.ToString());
            resultMsg.Data = getJsonStr;
            return resultMsg;
        }

        private void RemoveCache(string key, object value, CacheItemRemovedReason reason)
        {
            // The cache calls this on every removal, including the explicit removals in GetToken,
            // but only expiry is logged.
            if (reason == CacheItemRemovedReason.Expired)
            {
                LogHelper.Default.WriteInfo("缓存已移除，移除原因为：已过期；");
            }

        }

        /// <summary>
        /// 根据加密参数创建实例
        /// </summary>
        /// <param name="serverConfig">配置参数</param>
        private SqlSugarClient GetInstance(ServerConfigModel serverConfig)
        {
            // Builds a SQL Server client from the given settings. IsAutoCloseConnection closes the
            // connection after each operation.
            string connection = ToolHelper.GetConnection(serverConfig);
            var masterApiInstance = new SqlSugarClient(new ConnectionConfig()
            {
                ConnectionString = connection,
                DbType = DbType.SqlServer,
                IsAutoCloseConnection = true
            });
            return masterApiInstance;
        }

    }
}
