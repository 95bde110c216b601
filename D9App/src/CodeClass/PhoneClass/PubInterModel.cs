namespace D9App.CodeClass.PhoneClass
{
    /// <summary>
    /// 手机端接口公共参数
    /// </summary>
    public class PubInterModel
    {
        /// <summary>
        /// Stays null when the request JSON has no DbName member.
        /// </summary>
        public string DbName { get; set; }
    }
}
