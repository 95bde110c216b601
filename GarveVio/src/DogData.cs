namespace GarveVio
{
    /// <summary>
    /// 一次验证得到的软件狗数据（来自本地 D9AccountList 记录或联网验证结果），由 WebDog 填写并写回本地记录。
    /// </summary>
    public class DogData
    {
        /// <summary>狗号</summary>
        public string DogNO { get; set; }
        /// <summary>允许用户数</summary>
        public int UserNumber { get; set; }
        /// <summary>注册客户名称</summary>
        public string RegisterName { get; set; }
        /// <summary>是否注册</summary>
        public int RegFlag { get; set; }
        /// <summary>注册日期</summary>
        public string RegDate { get; set; }
        /// <summary>到期日期</summary>
        public string ExpiringDate { get; set; }
        /// <summary>验证天数</summary>
        public int newRyDay { get; set; }
        /// <summary>验证天数（本地记录原值）</summary>
        public string RyDays { get; set; }
        /// <summary>加密验证天数</summary>
        public string EnRydays { get; set; }
        /// <summary>最后一次验证日期</summary>
        public string RyDate { get; set; }
        /// <summary>加密最后一次验证日期</summary>
        public string EnRyDate { get; set; }
        /// <summary>服务器日期</summary>
        public string DogServerDate { get; set; }
        /// <summary>是否限制登录</summary>
        public string islimitlogin { get; set; }
        /// <summary>加密终止日期</summary>
        public string desd9enddate { get; set; }
    }
}
