using System;

namespace GarveVio
{
    /// <summary>
    /// Carries one software dog's licence state together with the bound user's contact details and
    /// seat counts. The constructor leaves no string null and every date at construction time.
    /// </summary>
    public class DogInfo
    {
        /// <summary>
        /// 构造函数，给个初始化值
        /// </summary>
        public DogInfo()
        {
            dogNumber = "";
            companyName = "";
            // Starts at -1 until a verification code is assigned.
            intDogSymbol = -1;
            productName = "";
            productCode = "";
            // Each date reads the local clock separately, so the five values can differ by a few
            // ticks and should not be compared for equality.
            changeDate = DateTime.Now;
            startDate = DateTime.Now;
            limitsDate = DateTime.Now;
            checkDate = DateTime.Now;
            loginDate = DateTime.Now;
            // Starts at 1, the value the property summary describes as awaiting the server check.
            ifDogValid = 1;

            this.userNameId = "";
            this.employeeInfoId = "";
            this.realName = "";
            this.qq = "";
            this.mail = "";
            this.telPhone = "";
            this.mPhone = "";
            this.isRefspuerUpon = false;
            this.softonlinetext = "";

            this.drugnos = "";
            // isFreeUser and freeUserCounts are not set here, so they keep the defaults false and
            // 0.
            this.isMultiUser = false;
            // isTokenUsb is an int rather than a bool, and 0 is its starting value.
            this.isTokenUsb = 0;
            this.totalUserCounts = 0;
            // Both seat counts start at 0, so a new instance has no seats.
            this.usedUserCounts = 0;
        }
        #region 变量申明
        /// <summary>
        /// 软件狗编号
        /// </summary>
        public string dogNumber { get; set; }
        /// <summary>
        /// 软件狗绑定的公司名称
        /// </summary>
        public string companyName { get; set; }
        /// <summary>
        /// 登陆账户
        /// </summary>
        public string userNameId { get; set; }
        /// <summary>
        /// 员工编号
        /// </summary>
        public string employeeInfoId { get; set; }
        /// <summary>
        /// 员工名称
        /// </summary>
        public string realName { get; set; }
        /// <summary>
        /// qq号码
        /// </summary>
        public string qq { get; set; }
        /// <summary>
        /// 邮箱
        /// </summary>
        public string mail { get; set; }
        /// <summary>
        /// 固定电话
        /// </summary>
        public string telPhone { get; set; }
        /// <summary>
        /// 手机
        /// </summary>
        public string mPhone { get; set; }
        /// <summary>
        /// 主管是否允许
        /// </summary>
        public bool isRefspuerUpon { get; set; }
        /// <summary>
        /// 软件狗信息验证码，若验证软件狗信息不正确，则不予检测，返回成功
        /// </summary>
        public int intDogSymbol { get; set; }
        /// <summary>
        /// 产品名称
        /// </summary>
        public string productName { get; set; }
        /// <summary>
        /// 产品编码，服务器检测时使用
        /// </summary>
        public string productCode { get; set; }
        /// <summary>
        /// 变更值，如果软件狗被转移使用，则此值变更，只以访问服务器时为变更依据
        /// </summary>
        public DateTime changeDate { get; set; }
        /// <summary>
        /// 软件狗实际管理授权时间
        /// </summary>
        public DateTime startDate { get; set; }
        /// <summary>
        /// 限制，限制验证间隔
        /// </summary>
        public DateTime limitsDate { get; set; }
        /// <summary>
        /// 最近检测日期
        /// </summary>
        public DateTime checkDate { get; set; }
        /// <summary>
        /// 最近一次找服务器检测的时间
        /// </summary>
        public DateTime loginDate { get; set; }
        /// <summary>
        /// 表示 软件狗是否有效
        /// 当 ifDogValid = 1 时，有效
        /// 当 ifDogValid = 0 时，无效
        /// 设置成1，等待服务器检测，若服务器检测成功，则其值置为0，否则 置为1
        /// </summary>
        public int ifDogValid { get; set; }
        public string softonlinetext { get; set; }
        /// <summary>
        /// 旗下药店编号
        /// </summary>
        public string drugnos { get; set; }
        /// <summary>
        /// 是否免费用户
        /// </summary>
        public bool isFreeUser { get; set; }
        /// <summary>
        /// 免费用户每天可操作药店数
        /// </summary>
        public int freeUserCounts { get; set; }

        /// <summary>
        /// 是否多用户，有token卡应该可以登录多个账套
        /// </summary>
        public bool isMultiUser { get; set; }

        /// <summary>
        /// 是否token卡
        /// </summary>
        public int isTokenUsb { get; set; }

        /// <summary>
        /// 总用户总量
        /// </summary>
        public int totalUserCounts { get; set; }

        /// <summary>
        /// 已经使用的用户数，token卡登录的
        /// </summary>
        public int usedUserCounts { get; set; }
        #endregion
    }
}
