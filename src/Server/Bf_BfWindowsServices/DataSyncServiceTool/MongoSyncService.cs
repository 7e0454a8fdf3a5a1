/*
 * Writes synced tables into MongoDB collections named after each DataTable, replacing documents by
 * primary key. Deletes are not applied here: SyncDeleteData only raises its event, so the caller
 * still clears the queued items.
 */
using Evvonex.Base.DataProvider;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Data;

namespace Evvonex.WindowsService.DataSync
{
    public class MongoSyncService : IDataSyncService
    {
        public event SyncSuccessEventHandler OnDeleteSuccess;
        public event SyncSuccessEventHandler OnUpdateSuccess;

        public void SyncDeleteData(DbconnModel conn, List<DataSyncQueue> queue, long maxQueueId)
        {
            OnDeleteSuccess?.Invoke(maxQueueId);
        }
        public void SyncUpdateData(DbconnModel conn, List<DataTable> tables, object maxTm, string pkeys = null)
        {
            // 数据来源ConnStr,数据库名称
            string[] strs = conn.ConnStr.Split(';');
            var client = new MongoClient(strs[0]);
            var database = client.GetDatabase(strs[1]);
            foreach (var tb in tables)
            {
                var collection = database.GetCollection<BsonDocument>(tb.TableName);
                SyncData(collection, pkeys, tb);

            }

            // Raised even when no documents were written, e.g. when pkeys is empty.
            OnUpdateSuccess?.Invoke(maxTm);
        }

        private void SyncData(IMongoCollection<BsonDocument> collection, string pkeys, DataTable table)
        {
            // Without key columns, rows cannot be matched, so nothing is written.
            if (string.IsNullOrWhiteSpace(pkeys))
                return;

            //创建批量写入
            List<WriteModel<BsonDocument>> requests = new List<WriteModel<BsonDocument>>();
            foreach (DataRow row in table.Rows)
            {
                // Each row becomes a delete by key followed by an insert. IsOrdered keeps that
                // order, so the pair acts as a replace, and a row with no existing document is
                // simply inserted.
                requests.Add(new DeleteOneModel<BsonDocument>(GetFilter(pkeys, row)));
                requests.Add(new InsertOneModel<BsonDocument>(GetInsert(table.Columns, row)));
            }
            collection.BulkWrite(requests, new BulkWriteOptions { IsOrdered = true });
        }

        private BsonDocument GetInsert(DataColumnCollection cols, DataRow row)
        {
            var dr = new Dictionary<string, object>();
            foreach (DataColumn item in cols)
            {
                object val = row[item.ColumnName];
                // DBNull becomes null, so the field is stored as a BSON null.
                if (val is DBNull)
                    val = null;
                if (!dr.ContainsKey(item.ColumnName))
                    dr.Add(item.ColumnName, val);
            }

            return (new BsonDocument(dr));
        }

        private FilterDefinition<BsonDocument> GetFilter(string pkeys, DataRow row)
        {
            var builder = Builders<BsonDocument>.Filter;
            var keys = pkeys.Split(',');
            // pkeys is comma-separated and every key is ANDed into the filter, e.g. "ID,CODE"
            // matches on both ID and CODE; keys after the first are trimmed.
            var filter = builder.Eq(keys[0], row[keys[0]]);
            for (int i = 1; i < keys.Length; i++)
            {
                var one = keys[i].Trim();
                filter = filter & builder.Eq(one, row[one]);
            }
            return filter;
        }
    }
}
