/*
 * Holds the shared fixtures for all sync tests: providers for the configuration, source and
 * destination databases, and a Reset that rebuilds their tables. It also has helpers that insert
 * connections and settings into the configuration tables, read back counts and watermarks, and
 * build Quartz schedulers. Each test calls Reset first and then AddConn and AddSetting on the same
 * databases, so the assembly turns off parallel test runs.
 */
using Evvonex.Base.DataProvider;
using Evvonex.WindowsService.DataSync;
using Evvonex.WindowsService.Utils;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataSync.Tests
{
    /// <summary>
    /// The servers of .ci/run: the configuration database of App.config (MariaDB), a PostgreSQL source
    /// and a MariaDB destination. Reset() lays the tables anew from the shipped schema.sql.
    /// </summary>
    static class TestDb
    {
        public const string SrcConn = "Host=localhost;Database=datasync_src;Username=datasync;Password=datasync";
        public const string DstConn = "Server=localhost;Database=datasync_dst;User ID=datasync;Password=datasync";
        public static readonly IDataProvider Config = BfConnInfo.BfAppConn.GetProvider();
        public static readonly IDataProvider Src = DataProviderFactory.GetProvider("PostgreProvider", SrcConn);
        public static readonly IDataProvider Dst = DataProviderFactory.GetProvider("MySqlProvider", DstConn);

        public static void Reset()
        {
            // schema.sql is cut at each semicolon, lines starting with -- are dropped, and empty
            // pieces are skipped, giving one statement per entry.
            var schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")).Split(';')
                .Select(s => string.Join("\n", s.Split('\n').Where(l => !l.StartsWith("--"))).Trim()).Where(s => s != "").ToList();
            // Every listed table is dropped from all three databases, so no rows or column layouts
            // from an earlier test remain.
            foreach (var db in new[] { Config, Src, Dst })
            {
                foreach (var table in new[] { "DATASYNC_GROUP", "DATASYNC_DBCONN", "DATASYNC_SETTING", "DATASYNC_SCRIPT", "DELSYNC_QUEUE", "DELSYNC_ITEM", "ITEMS", "ITEM_TAGS", "DAILY_SALES" })
                    db.ExecuteNonQuery("DROP TABLE IF EXISTS " + table);
            }
            schema.ForEach(s => Config.ExecuteNonQuery(s));
            // The source gets only the DELSYNC_ statements, because the delete queue is read from
            // the source.
            schema.Where(s => s.Contains("DELSYNC_")).ToList().ForEach(s => Src.ExecuteNonQuery(s));
        }

        public static void Exec(IDataProvider db, params string[] sqls)
        {
            foreach (var sql in sqls)
                db.ExecuteNonQuery(sql);
        }

        public static long Count(IDataProvider db, string table)
        {
            // Convert.ToInt64 accepts whatever integer type each provider returns for COUNT(*).
            return (Convert.ToInt64(db.SelectTable("SELECT COUNT(*) FROM " + table, null).Rows[0][0]));
        }

        public static void AddConn(int id, string provider, string connStr, string service = "", int? maxCnt = null, DateTime? initDate = null)
        {
            // Connections are named conn1, conn2 and so on after their ID, and MAX_ALLOWED_CNT and
            // INITDATE are passed as null unless given.
            Config.ExecuteNonQuery("INSERT INTO DATASYNC_DBCONN(ID,NAME,PROVIDER,CONNECTION,SERVICE,MAX_ALLOWED_CNT,INITDATE) VALUES(:ID,:NAME,:PROVIDER,:CONNECTION,:SERVICE,:MAX_ALLOWED_CNT,:INITDATE)",
                new DbconnModel() { ID = id, NAME = "conn" + id, PROVIDER = provider, ConnStr = connStr, SERVICE = service, MAX_ALLOWED_CNT = maxCnt, INITDATE = initDate });
        }

        /// <summary>
        /// A setting from connection 1 to connection dest, its scripts given as (sql, tblname) in order
        /// </summary>
        public static void AddSetting(int id, int dest, int offsync, string pkeys, params (string sql, string tbl)[] scripts)
        {
            Config.ExecuteNonQuery("INSERT INTO DATASYNC_SETTING(ID,NAME,SOURCE,DEST,OFFSYNC) VALUES(:ID,:NAME,1,:DEST,:OFFSYNC)", new { ID = id, NAME = "setting" + id, DEST = dest, OFFSYNC = offsync });
            // INX counts from 1 in the given order, and every script of the setting gets the same
            // PKEYS.
            for (int i = 0; i < scripts.Length; i++)
                Config.ExecuteNonQuery("INSERT INTO DATASYNC_SCRIPT(ID,INX,SCRIPT,TBLNAME,PKEYS) VALUES(:ID,:INX,:SCRIPT,:TBLNAME,:PKEYS)",
                    new SqlScriptModel() { ID = id, INX = i + 1, SqlText = scripts[i].sql, TBLNAME = scripts[i].tbl, PKEYS = pkeys });
        }

        public static string CurSyncTm(int id)
        {
            return (Config.SelectObject<DataSyncSetting>("SELECT * FROM DATASYNC_SETTING WHERE ID=:ID", new { ID = id }).CUR_SYNC_TM);
        }

        /// <summary>
        /// A scheduler in standby: jobs are scheduled, none fires
        /// </summary>
        public static Task<IScheduler> NewScheduler()
        {
            // A new instance name on each call keeps StdSchedulerFactory from handing back a
            // scheduler that another test already used and shut down.
            return (new StdSchedulerFactory(new NameValueCollection() { { "quartz.scheduler.instanceName", Guid.NewGuid().ToString() } }).GetScheduler());
        }

        public static async Task<string[]> JobNames(IScheduler scheduler, string group)
        {
            // Names are sorted so they can be compared with ordered arrays.
            return ((await scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(group))).Select(k => k.Name).OrderBy(n => n).ToArray());
        }
    }

    /// <summary>
    /// Runs one setting the way the scheduler does, letting its exception through
    /// </summary>
    class SyncJob : DataSyncJob
    {
        /// <summary>
        /// Executekey takes the key as a string, which in these tests is the setting ID.
        /// </summary>
        public void Run(int key) => Executekey(key.ToString());
    }

    class DailyJob : DailySyncService
    {
        public void Run(int key) => Executekey(key.ToString());
    }
}
