using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System;
using System.IO;
using System.Web;

namespace JalleDex.Log
{
    /// <summary>
    /// 日志（log4net，写入站点 App_Data/Logs/JalleDex.log）
    /// </summary>
    public class LogHelper
    {
        public static readonly LogHelper Default = new LogHelper();

        private readonly ILog log;

        private LogHelper()
        {
            // AppDomainAppPath is null outside a hosted site, so the app domain's base directory
            // is used instead.
            string folder = Path.Combine(HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Logs");
            Directory.CreateDirectory(folder);
            PatternLayout layout = new PatternLayout("%date [%thread] %-5level %message%newline");
            layout.ActivateOptions();
            // MinimalLock holds the file only while writing, so other processes can open it
            // between writes.
            FileAppender appender = new FileAppender { File = Path.Combine(folder, "JalleDex.log"), AppendToFile = true, Layout = layout, LockingModel = new FileAppender.MinimalLock() };
            appender.ActivateOptions();
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository(typeof(LogHelper).Assembly);
            hierarchy.Root.AddAppender(appender);
            // Root level Info drops Debug, so the static Debug method writes nothing at this
            // level.
            hierarchy.Root.Level = log4net.Core.Level.Info;
            hierarchy.Configured = true;
            log = LogManager.GetLogger(typeof(LogHelper));
        }

        public void WriteInfo(string message)
        {
            log.Info(message);
        }

        public void WriteError(string message)
        {
            log.Error(message);
        }

        public static void Debug(string message)
        {
            Default.log.Debug(message);
        }
    }
}
