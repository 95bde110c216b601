// Plain stand-in for D9.Services.Service.LoginService of the maker's D9 cloud services (not part of this project and
// not served by any package feed), with only the member this project calls: LoginByOpenId, the sign-in of a WeChat
// user by its openid (GoodController.SaveGoodsInfoInCfgPriceForCS). That cloud sign-in is not rebuilt: here a
// non-empty openid signs in as a user of the calling company (the request's "companyIdent" header), and an empty
// openid is refused (null).
using System.Web;

namespace D9.Services.Service
{
    public class LoginService
    {
        /// <summary>
        /// Signs a user in by its WeChat openid; null when the sign-in is refused (an empty openid).
        /// </summary>
        public LoginResult LoginByOpenId(string openid, string param1, string param2)
        {
            if (string.IsNullOrEmpty(openid))
            {
                return null;
            }
            return new LoginResult { Model = new LoginUser { CompanyId = HttpContext.Current.Request.Headers["companyIdent"] } };
        }
    }

    /// <summary>The result of a sign-in: the signed-in user.</summary>
    public class LoginResult
    {
        public LoginUser Model { get; set; }
    }

    /// <summary>A signed-in user and the company it belongs to.</summary>
    public class LoginUser
    {
        public string CompanyId { get; set; }
    }
}
