// Plain stand-in for the sign-in checks that GoodController.SaveGoodsInfo and SaveGoodsInfoInCfgPrice(ForCS) call
// (BaseToken, CheckToken, LoginToken); the sign-in service they come from is not part of this project. Here a user
// is signed in when the request's "Authorization: Bearer <token>" carries a token that this Web API issued through
// api/Token/GetToken and that is still live (the token cache the auth guard reads), and the user's company is the
// company that token was issued to. Nothing else signs a user in.
using System;
using System.Web;
using JalleDex.Model.Token;

namespace JalleDex.Controllers.Good
{
    /// <summary>
    /// 登录用户（由令牌取得）
    /// </summary>
    public class BaseToken
    {
        public string CompanyId { get; set; }

        /// <summary>
        /// 令牌对应的登录用户；令牌无效或已过期时为 null
        /// </summary>
        public static BaseToken GetUserinfoByToken(string token)
        {
            LoginRequestModel login = string.IsNullOrEmpty(token) ? null : HttpContext.Current.Cache[token] as LoginRequestModel;
            return login == null ? null : new BaseToken { CompanyId = login.CompanyIdent };
        }
    }

    /// <summary>
    /// 登录校验
    /// </summary>
    public static class CheckToken
    {
        public static bool CheckLogin(string loginToken)
        {
            return BaseToken.GetUserinfoByToken(loginToken) != null;
        }

        /// <summary>
        /// 令牌无效时抛出异常
        /// </summary>
        public static void ValidateToken(string token)
        {
            if (!CheckLogin(token))
            {
                throw new Exception("令牌已失效");
            }
        }
    }

    public partial class GoodController
    {
        /// <summary>
        /// 本次请求的登录令牌 (Authorization: Bearer ...)
        /// </summary>
        protected string LoginToken
        {
            get { return Request.Headers.Authorization == null ? null : Request.Headers.Authorization.Parameter; }
        }
    }
}
