/*
 * Registers the daily sync service as a configurable trigger over DailySyncService. It supplies
 * the service name used to select connection rows and the logger that DailySyncService also writes
 * to.
 */
using log4net;
using Evvonex.WindowsService.Utils;
using Evvonex.Logger;
using Evvonex.Base;

namespace Evvonex.WindowsService.DataSync
{
    /// <summary>
    /// 服务触发器
    /// </summary>
    public class DailySyncRefresh : BfConfigurableService<DailySyncService>
    {
        /// <summary>
        /// 服务名
        /// </summary>
        public static readonly string serviceName = "DailySyncService";

        /// <summary>
        /// 全局服务日志
        /// </summary>
        public static readonly ILog DateSyncLogger = BfLoggerService.AddLogger(serviceName);

        protected override string JobDescription
        {
            get { return "日数据同步服务配置更新"; }
        }

        protected override ILog BfLogger
        {
            get { return DateSyncLogger; }
        }
    }
}
