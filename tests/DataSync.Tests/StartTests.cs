/*
 * Checks that the data sync service schedules one Quartz job per enabled setting, named by setting
 * ID, and that a refresh follows later changes to the setting table.
 */
using Evvonex.WindowsService.DataSync;
using Quartz;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DataSync.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task DataSyncService_SchedulesEnabledSettings_AndFollowsTheTables()
        {
            TestDb.Reset();
            TestDb.AddConn(1, "PostgreProvider", TestDb.SrcConn);
            TestDb.AddConn(2, "MySqlProvider", TestDb.DstConn);
            TestDb.AddSetting(1, 2, 0, null);
            TestDb.AddSetting(2, 2, 0, null);
            // Setting 3 has OFFSYNC set to 1 and gets no job.
            TestDb.AddSetting(3, 2, 1, null);
            var scheduler = await TestDb.NewScheduler();
            string group = new DataSyncJob().GroupName;

            await new DataSyncService().Start(scheduler);
            Assert.Equal(new[] { "1", "2" }, await TestDb.JobNames(scheduler, group));

            // disabled, changed and added settings
            TestDb.Exec(TestDb.Config, "UPDATE DATASYNC_SETTING SET OFFSYNC=1 WHERE ID=2", "UPDATE DATASYNC_SETTING SET SYNC_INTERVAL=7 WHERE ID=1");
            TestDb.AddSetting(4, 2, 0, null);
            await new DataSyncService().Refresh(scheduler);
            // Refresh drops the job of the disabled setting 2 and adds one for the new setting 4.
            Assert.Equal(new[] { "1", "4" }, await TestDb.JobNames(scheduler, group));
            // Each job has a single simple trigger, whose repeat interval comes from SYNC_INTERVAL
            // in minutes.
            var interval = async (string key) => ((ISimpleTrigger)(await scheduler.GetTriggersOfJob(new JobKey(key, group))).Single()).RepeatInterval;
            Assert.Equal(TimeSpan.FromMinutes(7), await interval("1"));
            // Setting 4 was inserted without SYNC_INTERVAL and is expected to repeat every five
            // minutes.
            Assert.Equal(TimeSpan.FromMinutes(5), await interval("4"));
            await scheduler.Shutdown();
        }
    }
}
