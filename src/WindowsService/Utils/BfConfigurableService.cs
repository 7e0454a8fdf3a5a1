/*
 * Keeps the Quartz jobs in TJob's group in line with the settings TJob returns. Start reconciles
 * once, then schedules this service as a job that repeats Refresh every RefreshMinutes. Refresh
 * deletes jobs whose key is gone, adds missing ones and reschedules those whose trigger changed.
 */
using log4net;
using Quartz;
using Quartz.Impl.Matchers;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Evvonex.WindowsService.Utils
{
    /// <summary>
    /// 按配置列表维护TJob作业:启动时及每隔RefreshMinutes分钟添加、更新、删除
    /// </summary>
    public abstract class BfConfigurableService<TJob> : IJob
        where TJob : BfConfigurableJob, new()
    {
        public const int RefreshMinutes = 1;

        protected abstract string JobDescription { get; }

        protected abstract ILog BfLogger { get; }

        /// <summary>
        /// 同步一次配置,并定时更新
        /// </summary>
        public async Task Start(IScheduler scheduler)
        {
            await Refresh(scheduler);
            // The job and trigger are named after the subclass type, giving one refresh job per
            // service. The first run is delayed because Start has just refreshed.
            var job = JobBuilder.Create(GetType()).WithIdentity(GetType().Name).WithDescription(JobDescription).Build();
            var trigger = TriggerBuilder.Create().WithIdentity(GetType().Name)
                .StartAt(DateBuilder.FutureDate(RefreshMinutes, IntervalUnit.Minute))
                .WithSimpleSchedule(s => s.WithIntervalInMinutes(RefreshMinutes).RepeatForever()).Build();
            await scheduler.ScheduleJob(job, trigger);
        }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                await Refresh(context.Scheduler);
            }
            catch (Exception ex)
            {
                BfLogger.Error(JobDescription + "失败", ex);
            }
        }

        public async Task Refresh(IScheduler scheduler)
        {
            // This instance only supplies the settings, group name and triggers; Quartz creates
            // its own instances to execute.
            var job = new TJob();
            var settings = job.GetSettingList();
            foreach (var key in await scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(job.GroupName)))
            {
                if (settings.Any(s => s.Key == key.Name))
                    continue;
                await scheduler.DeleteJob(key);
                BfLogger.InfoFormat("{0}: 移除[{1}]", JobDescription, key.Name);
            }
            foreach (var setting in settings)
            {
                var jobKey = new JobKey(setting.Key, job.GroupName);
                var trigger = job.CreateSchedulerTrigger(setting);
                // Only the job's first trigger is compared.
                var old = (await scheduler.GetTriggersOfJob(jobKey)).FirstOrDefault();
                if (old == null)
                {
                    await scheduler.ScheduleJob(JobBuilder.Create<TJob>().WithIdentity(jobKey).WithDescription(setting.Description).Build(), trigger);
                    BfLogger.InfoFormat("{0}: 添加{1}", JobDescription, setting);
                }
                else if (!old.Key.Equals(trigger.Key) || (old as ISimpleTrigger)?.RepeatInterval != (trigger as ISimpleTrigger)?.RepeatInterval)
                {
                    await scheduler.RescheduleJob(old.Key, trigger);
                    BfLogger.InfoFormat("{0}: 更新{1}", JobDescription, setting);
                }
            }
        }
    }
}
