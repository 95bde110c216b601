/*
 * Authorizes Web API calls by checking the token in the auth header in four steps. It must still
 * be in the ASP.NET cache, it must decode as an HS256 JWT signed with the UTF-8 bytes of the
 * companyIdent header, its expiry must be later than now, and its second and third roles must
 * match a server and database row in ServerConfigModel. A failed step that sets a 403 response
 * keeps it, and any other refusal gets a 401 from HandleUnauthorizedRequest.
 */
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.Token;
using JWT;
using JWT.Algorithms;
using JWT.Builder;
using JWT.Serializers;
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace JalleDex.AuthAttributes
{
    /// <summary>
    /// 反射自定义权限认证属性类
    /// </summary>
    public class ApiAuthorizeAttribute : AuthorizeAttribute
    {
        /// <summary>
        /// Created with new on each attribute instance rather than resolved from the Autofac
        /// container; it is used only for the server configuration lookup.
        /// </summary>
        public SqlContextApi sqlContextApi = new SqlContextApi();

        /// <summary>
        ///     /授权验证
        /// </summary>
        /// <param name="actionContext">上下文</param>
        /// <returns></returns>
        protected override bool IsAuthorized(HttpActionContext actionContext)
        {

            LogHelper.Default.WriteInfo("开始进入验证");
            ResultMsg result = new ResultMsg();
            //如果此请求里在Header头没有发现auth标志，直接弹出 401未授权
            var userToken = actionContext.Request.Headers.Where(t => string.Equals(t.Key, "auth", System.StringComparison.OrdinalIgnoreCase)).Select(t => t.Value.FirstOrDefault());

            var userName = actionContext.Request.Headers.Where(t => string.Equals(t.Key, "companyIdent", System.StringComparison.OrdinalIgnoreCase)).Select(t => t.Value.FirstOrDefault());


            if (userToken != null)
            {
                LogHelper.Default.WriteInfo("获取到Header头Auth信息");
                var userNameValues = userName.FirstOrDefault();
                var tokenValues = userToken.FirstOrDefault();
                LogHelper.Default.WriteInfo("获取Token以及密钥");
                //获取的Header头带有auth标志
                if (!string.IsNullOrEmpty(tokenValues))
                {
                    LogHelper.Default.WriteInfo("解密token信息");
                    //解密算法
                    try
                    {
                        if (HttpContext.Current.Cache[tokenValues] == null)
                        {
                            actionContext.Response = ToolHelper.GetRequestMeg(actionContext, (int)HttpStatusCode.Forbidden, "令牌已失效");
                            return false;
                        }
                        // The signing key is the companyIdent header value, so a token only
                        // verifies when it is sent with the same identifier it was signed with; a
                        // missing header makes GetBytes throw, and the catch turns that into a
                        // 401.
                        byte[] key = Encoding.UTF8.GetBytes(userNameValues);
                        IJwtAlgorithm algo = new HMACSHA256Algorithm(); //验证密匙
                        IJsonSerializer serializer = new JsonNetSerializer(); //Json转换适配器
                        IDateTimeProvider date = new UtcDateTimeProvider(); //日期处理接口
                        IJwtValidator validator = new JwtValidator(serializer, date); //验证token
                        IBase64UrlEncoder encode = new JwtBase64UrlEncoder(); //64加密
                        IJwtDecoder decoder = new JwtDecoder(serializer, validator, encode, algo); //解密
                        // Passing true verifies the HMAC-SHA256 signature; a bad signature or a
                        // malformed token throws and ends in the catch.
                        var tokenJ = decoder.DecodeToObject<Models.AuthInfo>(tokenValues, key, true);
                        if (tokenJ != null)
                        {
                            // Expiry is compared with local time, so ExpiryDateTime must be stored
                            // as local time, not UTC.
                            if (tokenJ.ExpiryDateTime < DateTime.Now)
                            {
                                LogHelper.Default.WriteError("Token已失效");
                                actionContext.Response = ToolHelper.GetRequestMeg(actionContext, (int)HttpStatusCode.Forbidden, "令牌已失效");
                                return false;
                            }
                            // Roles must hold at least three entries: index 1 names the server and
                            // index 2 the database, while index 0 is not read here.
                            if (sqlContextApi.db.Queryable<ServerConfigModel>().Where(a => a.ServerName == tokenJ.Roles[1] && a.DatabaseName == tokenJ.Roles[2]).Single() == null)
                            {
                                LogHelper.Default.WriteError("未获取到配置信息");
                                actionContext.Response = ToolHelper.GetRequestMeg(actionContext, (int)HttpStatusCode.Forbidden, "未查询到配置信息");
                                return false;
                            }
                            LogHelper.Default.WriteInfo("Token验证通过");
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Default.WriteError(ex.Message);
                        // No response is set here, so HandleUnauthorizedRequest answers with 401.
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs when IsAuthorized returns false; it keeps a 403 already placed on the response and
        /// otherwise replies 401 with a decode-failure message.
        /// </summary>
        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            var result = new ResultMsg();
            // 用户权限异常
            if (actionContext.Response == null)
            {
                LogHelper.Default.WriteInfo("解码失败,无效的访问令牌");
                actionContext.Response = ToolHelper.GetRequestMeg(actionContext, (int)HttpStatusCode.Unauthorized, "解码失败,无效的访问令牌");
            }
        }
    }
}
