/*
 * Drives the database-to-database sync through two ordered scripts, ITEMS then ITEM_TAGS, both
 * keyed on ID. The tests cover batched copying and the SYNC_TM watermark kept in CUR_SYNC_TM. They
 * also cover the delete queue, which runs per destination and is switched off by OFFDEL, and check
 * that a failure, even one at commit, keeps the watermark and the queue.
 */
using Evvonex.Base;
using Evvonex.WindowsService.DataSync;
using Xunit;

namespace DataSync.Tests
{
    /// <summary>
    /// DataSyncJob with DbSyncService: PostgreSQL source, MariaDB destination
    /// </summary>
    public class DbSyncTests
    {
        /// <summary>
        /// :PTM is the lower bound a run fills from the setting's watermark, so a later run reads
        /// only newer rows.
        /// </summary>
        private const string ItemsSql = "SELECT ID,NAME,SYNC_TM FROM ITEMS WHERE SYNC_TM>:PTM ORDER BY SYNC_TM";
        private const string TagsSql = "SELECT ID,TAG FROM ITEM_TAGS WHERE SYNC_TM>:PTM AND SYNC_TM<=:MAXTM";

        private static void Setup(int maxCnt)
        {
            TestDb.Reset();
            TestDb.AddConn(1, "PostgreProvider", TestDb.SrcConn);
            // maxCnt becomes the destination's MAX_ALLOWED_CNT, the batch size these tests vary.
            TestDb.AddConn(2, "MySqlProvider", TestDb.DstConn, "", maxCnt);
            TestDb.AddSetting(1, 2, 0, "ID", (ItemsSql, "ITEMS"), (TagsSql, "ITEM_TAGS"));
            TestDb.Exec(TestDb.Src, "CREATE TABLE ITEMS(ID INT, NAME VARCHAR(20), SYNC_TM BIGINT)", "CREATE TABLE ITEM_TAGS(ID INT, TAG VARCHAR(20), SYNC_TM BIGINT)",
                "INSERT INTO ITEMS SELECT i, 'item' || i, i * 10 FROM generate_series(1, 5) i", "INSERT INTO ITEM_TAGS SELECT i, 'tag' || i, i * 10 FROM generate_series(1, 5) i");
            // The destination ITEMS has no SYNC_TM column. ITEM_TAGS is created only by the tests
            // that need it and left out where a failure is wanted.
            TestDb.Exec(TestDb.Dst, "CREATE TABLE ITEMS(ID INT, NAME VARCHAR(20))");
        }

        [Fact]
        public void UpdateSync_CopiesInBatches_ThenOnlyNewerRows()
        {
            // With two rows a batch, the five rows go in three batches: 2, 2 and 1.
            Setup(2);
            TestDb.Exec(TestDb.Dst, "CREATE TABLE ITEM_TAGS(ID INT, TAG VARCHAR(20))");

            new SyncJob().Run(1);
            Assert.Equal(5, TestDb.Count(TestDb.Dst, "ITEMS"));
            Assert.Equal(5, TestDb.Count(TestDb.Dst, "ITEM_TAGS"));
            Assert.Equal("50", TestDb.CurSyncTm(1));

            TestDb.Exec(TestDb.Src, "INSERT INTO ITEMS VALUES(6, 'item6', 60)", "INSERT INTO ITEM_TAGS VALUES(6, 'tag6', 60)");
            new SyncJob().Run(1);
            // Six rather than eleven shows the second run copied only the row above the watermark
            // of 50.
            Assert.Equal(6, TestDb.Count(TestDb.Dst, "ITEMS"));
            Assert.Equal(6, TestDb.Count(TestDb.Dst, "ITEM_TAGS"));
            Assert.Equal("item6", TestDb.Dst.SelectTable("SELECT NAME FROM ITEMS WHERE ID=6", null).Rows[0][0]);
            Assert.Equal("60", TestDb.CurSyncTm(1));
        }

        [Fact]
        public void Deletes_QueuedForTheDestination_AreRunThenDequeued_UnlessOffdel()
        {
            Setup(100);
            TestDb.Exec(TestDb.Dst, "CREATE TABLE ITEM_TAGS(ID INT, TAG VARCHAR(20))");
            new SyncJob().Run(1);
            // Deletes 1 and 2 are queued for destination 2, and delete 3 for connection 9, which
            // this setting never reaches.
            TestDb.Exec(TestDb.Src, "INSERT INTO DELSYNC_QUEUE VALUES(1, 'DELETE FROM ITEMS WHERE ID=1', 'ITEMS'), (2, 'DELETE FROM ITEMS WHERE ID=2', 'ITEMS'), (3, 'DELETE FROM ITEMS WHERE ID=3', 'ITEMS')",
                "INSERT INTO DELSYNC_ITEM VALUES(1, 2), (2, 2), (3, 9)");

            // OFFDEL is set on the source connection, and while it is 1 no queued delete runs.
            TestDb.Exec(TestDb.Config, "UPDATE DATASYNC_DBCONN SET OFFDEL=1 WHERE ID=1");
            new SyncJob().Run(1);
            Assert.Equal(5, TestDb.Count(TestDb.Dst, "ITEMS"));

            TestDb.Exec(TestDb.Config, "UPDATE DATASYNC_DBCONN SET OFFDEL=0 WHERE ID=1");
            new SyncJob().Run(1);
            Assert.Equal(3, TestDb.Count(TestDb.Dst, "ITEMS"));
            // the item queued for another destination stays
            Assert.Equal(3, TestDb.Src.SelectTable("SELECT QUEUE_ID FROM DELSYNC_ITEM", null).Rows[0][0]);
            Assert.Equal(1, TestDb.Count(TestDb.Src, "DELSYNC_ITEM"));
            // Each delete that ran is removed from both queue tables, while the entry for
            // connection 9 stays in both.
            Assert.Equal(1, TestDb.Count(TestDb.Src, "DELSYNC_QUEUE"));
        }

        [Fact]
        public void FailingDestination_RollsBack_AndKeepsCurSyncTm()
        {
            Setup(100);
            // ITEM_TAGS is missing in the destination
            Assert.ThrowsAny<System.Exception>(() => new SyncJob().Run(1));
            // The destination has no ITEMS rows either, so the first script's inserts were rolled
            // back with the failing second script.
            Assert.Equal(0, TestDb.Count(TestDb.Dst, "ITEMS"));
            Assert.Equal("0", TestDb.CurSyncTm(1));
        }

        [Fact]
        public void FailedCommit_KeepsDeleteQueue_AndCurSyncTm()
        {
            Setup(100);
            // a PostgreSQL destination whose tags reference items, checked at commit
            TestDb.Exec(TestDb.Config, "DELETE FROM DATASYNC_DBCONN WHERE ID=2");
            TestDb.AddConn(2, "PostgreProvider", TestDb.SrcConn + ";Search Path=dst");
            // The deferred foreign key is checked only at commit. The new tag 9 has no item 9, and
            // the queued delete of item 7 would leave tag 7 without its item.
            TestDb.Exec(TestDb.Src, "DROP SCHEMA IF EXISTS dst CASCADE", "CREATE SCHEMA dst", "CREATE TABLE dst.ITEMS(ID INT PRIMARY KEY, NAME VARCHAR(20))",
                "CREATE TABLE dst.ITEM_TAGS(ID INT REFERENCES dst.ITEMS DEFERRABLE INITIALLY DEFERRED, TAG VARCHAR(20))",
                "INSERT INTO dst.ITEMS VALUES(7, 'item7')", "INSERT INTO dst.ITEM_TAGS VALUES(7, 'tag7')", "INSERT INTO ITEM_TAGS VALUES(9, 'tag9', 50)",
                "INSERT INTO DELSYNC_QUEUE VALUES(1, 'DELETE FROM ITEMS WHERE ID=7', 'ITEMS')", "INSERT INTO DELSYNC_ITEM VALUES(1, 2)");

            Assert.ThrowsAny<System.Exception>(() => new SyncJob().Run(1));
            // The queue is cleared only after a commit that succeeds.
            Assert.Equal(1, TestDb.Count(TestDb.Src, "DELSYNC_ITEM"));

            TestDb.Exec(TestDb.Config, "UPDATE DATASYNC_DBCONN SET OFFDEL=1 WHERE ID=1");
            // With deletes off, tag 9 still breaks the commit, so the watermark stays at 0.
            Assert.ThrowsAny<System.Exception>(() => new SyncJob().Run(1));
            Assert.Equal("0", TestDb.CurSyncTm(1));
        }

        [Fact]
        public void ServiceFactory_PicksByName()
        {
            Assert.IsType<DbSyncService>(DataSyncServiceFactory.GetService(""));
            // The lookup ignores case, and an empty name gives the database service.
            Assert.IsType<MongoSyncService>(DataSyncServiceFactory.GetService("mongosyncservice"));
            Assert.Throws<BfException>(() => DataSyncServiceFactory.GetService("NoSuchService"));
        }
    }
}
