/*
 * Runs the sync against a local HTTP stub of the data platform and checks both sides: the rows the
 * stub received, and the watermark and delete queue left in the databases. Setup builds the
 * configuration afresh and puts the secret after the URL in the destination's connection string,
 * so one test can be accepted and one refused.
 */
using Evvonex.Base;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace DataSync.Tests
{
    /// <summary>
    /// DataSyncJob with ApiSyncService against stubs/platform.js, started by .ci/run as
    /// node stubs/platform.js 18080 platform-secret datasync-token
    /// </summary>
    public class ApiSyncTests
    {
        private const string PlatformUrl = "http://127.0.0.1:18080/api/data";

        private static string Setup(string secret)
        {
            // A new table name on each run means the rows read back by name from the stub belong
            // to this run only.
            string tblname = "API_" + DateTime.Now.Ticks;
            TestDb.Reset();
            TestDb.AddConn(1, "PostgreProvider", TestDb.SrcConn);
            TestDb.AddConn(2, "MySqlProvider", PlatformUrl + ";" + secret, "ApiSyncService");
            TestDb.AddSetting(1, 2, 0, null, ("SELECT ID,NAME,SYNC_TM FROM ITEMS WHERE SYNC_TM>:PTM", tblname));
            // The queue entry names the table in upper case, and DELSYNC_ITEM ties queue entry 1
            // to destination connection 2.
            TestDb.Exec(TestDb.Src, "CREATE TABLE ITEMS(ID INT, NAME VARCHAR(20), SYNC_TM BIGINT)", "INSERT INTO ITEMS VALUES(1, 'a', 10), (2, 'b', 20)",
                "INSERT INTO DELSYNC_QUEUE VALUES(1, 'DELETE', '" + tblname.ToUpper() + "')", "INSERT INTO DELSYNC_ITEM VALUES(1, 2)");
            return (tblname);
        }

        [Fact]
        public async Task Accepted_RowsReachThePlatform_AndDeletesAreAcknowledged()
        {
            string tblname = Setup("platform-secret");
            new SyncJob().Run(1);
            var received = JObject.Parse(await new HttpClient().GetStringAsync(PlatformUrl))[tblname];
            Assert.Equal(new[] { "a", "b" }, received.Select(r => (string)r["name"]));
            // 20 is the larger SYNC_TM of the two source rows (10 and 20).
            Assert.Equal("20", TestDb.CurSyncTm(1));
            Assert.Equal(0, TestDb.Count(TestDb.Src, "DELSYNC_QUEUE"));
        }

        [Fact]
        public void WrongSecret_IsRefused_AndCurSyncTmStays()
        {
            Setup("wrong-secret");
            var ex = Assert.Throws<BfException>(() => new SyncJob().Run(1));
            Assert.Contains("1001", ex.Message);
            Assert.Equal("0", TestDb.CurSyncTm(1));
        }
    }
}
