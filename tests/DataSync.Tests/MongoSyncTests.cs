/*
 * Syncs ITEMS into a MongoDB collection served by a local stub and checks that a row changed at
 * the source replaces its document rather than adding a new one. The destination connection string
 * carries the MongoDB URL and, after the semicolon, the database name.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System.Linq;
using Xunit;

namespace DataSync.Tests
{
    /// <summary>
    /// DataSyncJob with MongoSyncService against stubs/mongo.js on 127.0.0.1:27017, started by .ci/run
    /// </summary>
    public class MongoSyncTests
    {
        [Fact]
        public void RowsReplaceTheDocumentsWithTheSameKeys()
        {
            TestDb.Reset();
            var collection = new MongoClient("mongodb://127.0.0.1:27017").GetDatabase("datasync_test").GetCollection<BsonDocument>("ITEMS");
            // Emptying the collection first leaves only this test's documents.
            collection.DeleteMany(FilterDefinition<BsonDocument>.Empty);
            TestDb.AddConn(1, "PostgreProvider", TestDb.SrcConn);
            TestDb.AddConn(2, "MySqlProvider", "mongodb://127.0.0.1:27017;datasync_test", "MongoSyncService");
            TestDb.AddSetting(1, 2, 0, "id", ("SELECT ID,NAME,SYNC_TM FROM ITEMS WHERE SYNC_TM>:PTM", "ITEMS"));
            TestDb.Exec(TestDb.Src, "CREATE TABLE ITEMS(ID INT, NAME VARCHAR(20), SYNC_TM BIGINT)", "INSERT INTO ITEMS VALUES(1, 'a', 10), (2, NULL, 20)");

            new SyncJob().Run(1);
            TestDb.Exec(TestDb.Src, "UPDATE ITEMS SET NAME='b2', SYNC_TM=30 WHERE ID=2");
            new SyncJob().Run(1);

            // Documents are sorted by id because Find gives no set order. Exactly two names shows
            // that row 2 was replaced, its NULL name now b2.
            var docs = collection.Find(FilterDefinition<BsonDocument>.Empty).ToList().OrderBy(d => d["id"].AsInt32).ToList();
            Assert.Equal(new[] { "a", "b2" }, docs.Select(d => d["name"].AsString));
            Assert.Equal("30", TestDb.CurSyncTm(1));
        }
    }
}
