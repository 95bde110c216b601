// Stand-in for D9.Services.Service.LoginService of the maker's D9 cloud services (not part of this project and not
// served by any package feed), with only the member this project calls: LoginByOpenId, the sign-in of a WeChat user
// by its openid (GoodController.SaveGoodsInfoInCfgPriceForCS). That cloud sign-in cannot be had here, so this
// stand-in knows no user and always refuses: it returns null.
namespace D9.Services.Service
{
    public class LoginService
    {
        /// <summary>
        /// Signs a user in by its WeChat openid; null when the sign-in is refused (always, in this stand-in).
        /// </summary>
        public LoginResult LoginByOpenId(string openid, string param1, string param2)
        {
            return null;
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
