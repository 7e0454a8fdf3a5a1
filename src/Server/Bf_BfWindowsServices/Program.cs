/*
 * Either prints the CONNECTION value of a DbconnModel built from the second argument, or registers
 * both sync services on one Quartz scheduler, starts it and waits for Ctrl+C or SIGTERM.
 */
using Quartz.Impl;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Evvonex.WindowsService.DataSync
{
    public static class Program
    {
        /// <summary>
        /// 启动数据同步与日数据同步服务,Ctrl+C或SIGTERM停止;
        /// "encrypt 文本" 输出配置表中保存的加密形式
        /// </summary>
        public static async Task Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "encrypt")
            {
                Console.WriteLine(new DbconnModel() { ConnStr = args[1] }.CONNECTION);
                return;
            }
            var scheduler = await new StdSchedulerFactory().GetScheduler();
            await new DataSyncService().Start(scheduler);
            await new DailySyncRefresh().Start(scheduler);
            await scheduler.Start();

            var stop = new TaskCompletionSource();
            // Setting Cancel stops the runtime's default termination, so the await below returns
            // and the shutdown can run.
            Action<PosixSignalContext> handler = ctx => { ctx.Cancel = true; stop.TrySetResult(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, handler))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, handler))
                await stop.Task;
            // Passing true makes shutdown wait for running jobs to finish.
            await scheduler.Shutdown(true);
        }
    }
}
