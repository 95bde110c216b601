using System;

[assembly: log4net.Config.XmlConfigurator]

namespace D9App.CodeClass.PhoneClass
{
    /// <summary>
    /// 手机端接口类的基类：分页行数、错误日志与返回格式
    /// </summary>
    public class PhoneBaseClass : PublicParmBackClass
    {
        /// <summary>
        /// 手机端列表每页行数
        /// </summary>
        public static int PageSize = 20;

        /// <summary>
        /// 错误日志
        /// </summary>
        public static readonly log4net.ILog logError = log4net.LogManager.GetLogger("logerror");

        /// <summary>
        /// One shared instance serves every caller. Random instances created close together on .NET
        /// Framework can repeat the same sequence.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>
        /// 文件名用的随机串（时间戳加随机数）
        /// </summary>
        protected static string FnameRandom()
        {
            // System.Random is not thread-safe, so concurrent requests use the shared instance
            // only under this lock.
            lock (random)
            {
                // The result is always 21 digits: the 17-digit yyyyMMddHHmmssfff stamp plus a
                // number from 1000 to 9999. Two calls in the same millisecond can still collide if
                // they draw the same number.
                return DateTime.Now.ToString("yyyyMMddHHmmssfff") + random.Next(1000, 10000);
            }
        }
    }
}
