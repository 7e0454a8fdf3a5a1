/*
 * Configures log4net once, in the static constructor, from the application config's log4net
 * section, then hands out named loggers from this assembly's repository. Without that section
 * nothing is configured.
 */
using log4net;
using log4net.Config;
using System.Configuration;
using System.Xml;

namespace Evvonex.Logger
{
    public static class BfLoggerService
    {
        /// <summary>
        /// 按程序配置文件的log4net节配置一次
        /// </summary>
        static BfLoggerService()
        {
            if (ConfigurationManager.GetSection("log4net") is XmlElement section)
                XmlConfigurator.Configure(LogManager.GetRepository(typeof(BfLoggerService).Assembly), section);
        }

        public static ILog AddLogger(string name)
        {
            return (LogManager.GetLogger(typeof(BfLoggerService).Assembly, name));
        }
    }
}
