namespace JalleDex.Model.Token
{
    /// <summary>
    /// 登录请求模型
    /// </summary>
    public class LoginRequestModel
    {
        /// <summary>
        /// 供应商
        /// </summary>
        public string CompanyIdent { get; set; }

        /// <summary>
        /// 加密数据
        /// </summary>
        public string Encrypt { get; set; }


    }
}
