/*
 * Web API action filter that rejects a request with 403 before the action runs unless its auth
 * header holds a token that is still present in the ASP.NET cache. Setting actionContext.Response
 * in OnActionExecuting short-circuits the pipeline, so the action never executes.
 */
using JalleDex.Data;
using JalleDex.Model.Token;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;


namespace JalleDex.App_Start
{
    /// <summary>
    /// 过滤处理常规请求信息
    /// </summary>
    public class FilterAttribute : ActionFilterAttribute
    {

        public SqlContextApi sqlContextApi = new SqlContextApi();

        /// <summary>
        /// 执行请求之前
        /// </summary>
        /// <param name="actionContext"></param>
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            base.OnActionExecuting(actionContext);
            ResultMsg result = new ResultMsg();
            // Header names are matched case-insensitively, and only the first value of the first
            // matching auth header is taken; null means the header is absent.
            var userToken = actionContext.Request.Headers.Where(t => string.Equals(t.Key, "auth", System.StringComparison.OrdinalIgnoreCase)).Select(t => t.Value.FirstOrDefault()).FirstOrDefault();

            var userName = actionContext.Request.Headers.Where(t => string.Equals(t.Key, "companyIdent", System.StringComparison.OrdinalIgnoreCase)).Select(t => t.Value.FirstOrDefault()).FirstOrDefault();

          
            if (userToken != null)
            {
                var tokenValues = userToken;                
                // The raw token string is the cache key, and a missing entry is treated as an
                // expired token.
                if (HttpContext.Current.Cache[tokenValues] == null)
                {
                    actionContext.Response = ToolHelper.GetRequestMeg(actionContext, 403, "令牌已失效");
                    return;
                }
            }
            else
            {
                actionContext.Response = ToolHelper.GetRequestMeg(actionContext, 403, "未查询到令牌");
            }
        }
    }
}
