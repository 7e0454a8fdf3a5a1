/*
 * Defines the contract that DataSyncJob drives for a destination, together with its
 * relational-database implementation. A service applies one batch and then raises a success event
 * carrying the batch's high-water mark. DataSyncJob subscribes to those events to clear processed
 * delete items and to store the sync checkpoint. Because the events are raised only after commit,
 * progress is tied to data that was actually written.
 */
using Evvonex.Base.DataProvider;
using System.Collections.Generic;
using System.Data;

namespace Evvonex.WindowsService.DataSync
{
    /// <summary>
    /// max is either the highest QUEUE_ID or the formatted sync time of the batch just applied.
    /// </summary>
    public delegate void SyncSuccessEventHandler(object max);

    /// <summary>
    /// 同步服务接口
    /// </summary>
    public interface IDataSyncService
    {
        /// <summary>
        /// 删除同步成功事件
        /// </summary>
        event SyncSuccessEventHandler OnDeleteSuccess;
        /// <summary>
        /// 更新同步成功事件
        /// </summary>
        event SyncSuccessEventHandler OnUpdateSuccess;
        /// <summary>
        /// 服务中删除已经删除的数据
        /// </summary>
        /// <param name="conn">目标</param>
        /// <param name="queue">删除队列</param>
        void SyncDeleteData(DbconnModel conn, List<DataSyncQueue> queue, long maxQueueId);
        /// <summary>
        /// 服务中有数据更新的数据
        /// </summary>
        /// <param name="conn">目标</param>
        /// <param name="tables">数据表</param>
        void SyncUpdateData(DbconnModel conn, List<DataTable> tables, object maxTm, string pkeys = null);

    }

    public class DbSyncService : IDataSyncService
    {
        /// <summary>
        /// 删除同步成功事件
        /// </summary>
        public event SyncSuccessEventHandler OnDeleteSuccess;
        /// <summary>
        /// 更新同步成功事件
        /// </summary>
        public event SyncSuccessEventHandler OnUpdateSuccess;

        /// <summary>
        /// 服务中删除已经删除的数据
        /// </summary>
        /// <param name="conn">目标</param>
        /// <param name="queue">删除队列</param>
        public void SyncDeleteData(DbconnModel conn, List<DataSyncQueue> queue, long maxQueueId)
        {
            // Runs each queue item's CONTENT as SQL text on the destination inside one
            // transaction. If a statement throws, the commit and OnDeleteSuccess are skipped, so
            // the items stay queued for the next run.
            using (var provider = DataProviderFactory.GetProvider(conn.PROVIDER, conn.ConnStr))
            {
                provider.BeginTransaction();
                foreach (var c in queue)
                    provider.ExecuteNonQuery(c.CONTENT);
                provider.CommitTransaction();
                OnDeleteSuccess?.Invoke(maxQueueId);
            }
        }
        /// <summary>
        /// 服务中有数据更新的数据
        /// </summary>
        /// <param name="conn">目标</param>
        /// <param name="tables">数据表</param>
        public void SyncUpdateData(DbconnModel conn, List<DataTable> tables, object maxTm, string pkeys = null)
        {
            using (var provider = DataProviderFactory.GetProvider(conn.PROVIDER, conn.ConnStr))
            {
                provider.BeginTransaction();
                foreach (var tb in tables)
                {
                    if (tb.Rows.Count == 0)
                        continue;
                    // Each table is bulk-copied into the destination table of the same name; empty
                    // tables are skipped.
                    provider.BulkCopy(tb.TableName, tb);
                }
                provider.CommitTransaction();
                // Raised only after commit, so the checkpoint does not move past rows that were
                // never committed.
                OnUpdateSuccess?.Invoke(maxTm);
            }
        }
    }
}
