/*
 * Base for Quartz jobs in which one subclass serves many configured entries. Each scheduled job is
 * named after a setting key, and Execute passes that key to Executekey. Exceptions are logged, not
 * rethrown, so each run completes normally.
 */
using log4net;
using Quartz;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evvonex.WindowsService.Utils
{
    /// <summary>
    /// 可配置任务:每项配置一个作业,作业名为配置的Key
    /// </summary>
    public abstract class BfConfigurableJob : IJob
    {
        /// <summary>
        /// 作业分组名称
        /// </summary>
        public abstract string GroupName { get; }

        protected abstract ILog BfLogger { get; }

        public abstract ITrigger CreateSchedulerTrigger(BfConfigurableSetting setting);

        public abstract List<BfConfigurableSetting> GetSettingList();

        protected abstract void Executekey(string key);

        public Task Execute(IJobExecutionContext context)
        {
            // The name comes from the JobKey that BfConfigurableService.Refresh builds from
            // BfConfigurableSetting.Key.
            string key = context.JobDetail.Key.Name;
            try
            {
                Executekey(key);
            }
            catch (Exception ex)
            {
                BfLogger.Error(string.Format("{0}[{1}]执行失败", GroupName, key), ex);
            }
            return (Task.CompletedTask);
        }
    }
}
