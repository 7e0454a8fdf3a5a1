/*
 * Checks the daily service, which copies one calendar day per run in pages, starting from the
 * destination connection's INITDATE. Setup gives connection 3 the daily service name, a
 * MAX_ALLOWED_CNT of 2 and Day1 as its start. It puts three rows on Day1 and one on the next day,
 * and adds an ordinary setting 1 beside the daily setting 2. The tests follow CUR_SYNC_TM as the
 * last finished day and PAGEINX as the last copied page of the day in progress.
 */
using Evvonex.WindowsService.DataSync;
using System;
using System.Threading.Tasks;
using Xunit;

namespace DataSync.Tests
{
    /// <summary>
    /// DailySyncService: PostgreSQL source, MariaDB destination whose SERVICE is DailySyncService
    /// </summary>
    public class DailySyncTests
    {
        private static readonly DateTime Day1 = DateTime.Today.AddDays(-3);

        private static void Setup()
        {
            TestDb.Reset();
            TestDb.AddConn(1, "PostgreProvider", TestDb.SrcConn);
            TestDb.AddConn(2, "MySqlProvider", TestDb.DstConn);
            TestDb.AddConn(3, "MySqlProvider", TestDb.DstConn, DailySyncRefresh.serviceName, 2, Day1);
            TestDb.AddSetting(1, 2, 0, null);
            // ORDER BY AMOUNT fixes the pages: with two rows a page, Day1 splits into amounts 1
            // and 2 on page 0 and amount 3 on page 1.
            TestDb.AddSetting(2, 3, 0, null, ("SELECT SALE_DATE,AMOUNT FROM DAILY_SALES WHERE SALE_DATE=:SyncDate ORDER BY AMOUNT", "DAILY_SALES"));
            TestDb.Exec(TestDb.Src, "CREATE TABLE DAILY_SALES(SALE_DATE DATE, AMOUNT INT)",
                string.Format("INSERT INTO DAILY_SALES VALUES('{0:yyyy-MM-dd}', 1), ('{0:yyyy-MM-dd}', 2), ('{0:yyyy-MM-dd}', 3), ('{1:yyyy-MM-dd}', 4)", Day1, Day1.AddDays(1)));
            TestDb.Exec(TestDb.Dst, "CREATE TABLE DAILY_SALES(SALE_DATE DATE, AMOUNT INT)");
        }

        [Fact]
        public void EachRun_CopiesOneDay_PageByPage()
        {
            Setup();
            new DailyJob().Run(2);
            Assert.Equal(3, TestDb.Count(TestDb.Dst, "DAILY_SALES"));
            // CUR_SYNC_TM holds the finished day as yyyyMMdd.
            Assert.Equal(Day1.ToString("yyyyMMdd"), TestDb.CurSyncTm(2));

            new DailyJob().Run(2);
            Assert.Equal(4, TestDb.Count(TestDb.Dst, "DAILY_SALES"));
            Assert.Equal(Day1.AddDays(1).ToString("yyyyMMdd"), TestDb.CurSyncTm(2));
            // Once a day is finished, its page index is cleared.
            Assert.Null(TestDb.Config.SelectObject<DataSyncSetting>("SELECT * FROM DATASYNC_SETTING WHERE ID=2", null).PAGEINX);
        }

        [Fact]
        public void InterruptedDay_GoesOnFromTheNextPage()
        {
            Setup();
            // page 0 of the first day was copied before the stop
            TestDb.Exec(TestDb.Config, "UPDATE DATASYNC_SETTING SET PAGEINX=0 WHERE ID=2");
            new DailyJob().Run(2);
            // With page 0 marked as done, only amount 3, the single row of page 1, is copied.
            Assert.Equal(3, TestDb.Dst.SelectTable("SELECT AMOUNT FROM DAILY_SALES", null).Rows[0][0]);
            Assert.Equal(1, TestDb.Count(TestDb.Dst, "DAILY_SALES"));
            Assert.Equal(Day1.ToString("yyyyMMdd"), TestDb.CurSyncTm(2));
        }

        [Fact]
        public void FailedCommit_KeepsThePage()
        {
            Setup();
            // a PostgreSQL destination whose AMOUNT key is checked at commit
            TestDb.Exec(TestDb.Config, "DELETE FROM DATASYNC_DBCONN WHERE ID=3");
            TestDb.AddConn(3, "PostgreProvider", TestDb.SrcConn + ";Search Path=dst", DailySyncRefresh.serviceName, 2, Day1);
            // The deferred UNIQUE on AMOUNT lets the inserts pass and fails only at commit, where
            // Day1's amount 1 meets the row already there.
            TestDb.Exec(TestDb.Src, "DROP SCHEMA IF EXISTS dst CASCADE", "CREATE SCHEMA dst", "CREATE TABLE dst.DAILY_SALES(SALE_DATE DATE, AMOUNT INT UNIQUE DEFERRABLE INITIALLY DEFERRED)",
                "INSERT INTO dst.DAILY_SALES VALUES('2000-01-01', 1)");
            Assert.ThrowsAny<Exception>(() => new DailyJob().Run(2));
            // The failed commit leaves PAGEINX unset, so page 0 is not counted as copied.
            Assert.Null(TestDb.Config.SelectObject<DataSyncSetting>("SELECT * FROM DATASYNC_SETTING WHERE ID=2", null).PAGEINX);
        }

        [Fact]
        public async Task DailySettings_AreScheduledByDailySyncRefresh_Only()
        {
            Setup();
            var scheduler = await TestDb.NewScheduler();
            await new DataSyncService().Start(scheduler);
            await new DailySyncRefresh().Start(scheduler);
            // Setting 2 targets the daily connection, so the ordinary service schedules only
            // setting 1 and the refresh schedules only setting 2.
            Assert.Equal(new[] { "1" }, await TestDb.JobNames(scheduler, new DataSyncJob().GroupName));
            Assert.Equal(new[] { "2" }, await TestDb.JobNames(scheduler, new DailySyncService().GroupName));
            await scheduler.Shutdown();
        }
    }
}
