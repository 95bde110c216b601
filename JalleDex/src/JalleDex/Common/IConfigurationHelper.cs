using System.Configuration;

namespace JalleDex
{
    /// <summary>
    /// 配置读取（Web.config appSettings）
    /// </summary>
    public static class IConfigurationHelper
    {
        /// <summary>
        /// appSettings 中 key 的值；未配置时为空字符串
        /// </summary>
        public static string GetConfigString(string key)
        {
            return ConfigurationManager.AppSettings[key] ?? "";
        }
    }
}
