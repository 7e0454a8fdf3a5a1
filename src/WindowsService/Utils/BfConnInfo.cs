/*
 * Wraps a connectionStrings entry from the application config and turns its provider name and
 * connection string into an IDataProvider through DataProviderFactory. A static instance holds the
 * BfAppConn entry. SqlLoggerEvent matches OnExecSql's signature and writes SQL to the "Sql" logger
 * at debug level.
 */
using Evvonex.Base.DataProvider;
using Evvonex.Logger;
using log4net;
using System.Configuration;

namespace Evvonex.WindowsService.Utils
{
    /// <summary>
    /// 数据库连接信息
    /// </summary>
    public class BfConnInfo
    {
        private static readonly ILog SqlLogger = BfLoggerService.AddLogger("Sql");

        /// <summary>
        /// 程序配置库(配置文件connectionStrings中的BfAppConn)
        /// </summary>
        public static readonly BfConnInfo BfAppConn = new BfConnInfo(ConfigurationManager.ConnectionStrings["BfAppConn"]);

        private readonly ConnectionStringSettings setting;

        public BfConnInfo(ConnectionStringSettings setting)
        {
            this.setting = setting;
        }

        /// <summary>
        /// 获取数据库访问实例
        /// </summary>
        /// <param name="commandTimeout">命令超时(秒),0为不限</param>
        public IDataProvider GetProvider(int? commandTimeout = null)
        {
            // Each call returns a new provider instance; with no timeout the provider's default
            // applies.
            return (DataProviderFactory.GetProvider(setting.ProviderName, setting.ConnectionString, commandTimeout));
        }

        /// <summary>
        /// 以debug级别记录执行的SQL
        /// </summary>
        public static void SqlLoggerEvent(string sql)
        {
            SqlLogger.Debug(sql);
        }
    }
}
