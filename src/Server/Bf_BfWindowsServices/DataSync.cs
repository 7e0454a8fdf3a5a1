/*
 * Runs scheduled copies of configured data from a source database to a destination service.
 * GetSettingList reads the enabled settings and caches their intervals for CreateSchedulerTrigger.
 * Each firing calls Executekey, which loads the setting, its two connections and its scripts.
 * ExecDataSetting then opens the source and, using a service from DataSyncServiceFactory, first
 * replays queued deletes and then pushes changed rows in batches. Progress is tracked as a
 * sync-time checkpoint, which the service's success events write back to DATASYNC_SETTING and
 * which the job also advances in memory.
 */
using Evvonex.Base;
using Evvonex.Base.DataProvider;
using Evvonex.Logger;
using Evvonex.WindowsService.Utils;
using log4net;
using MongoDB.Driver;
using Newtonsoft.Json;
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Evvonex.WindowsService.DataSync
{
    /// <summary>
    /// Chooses how the sync-time checkpoint is read and written: Number keeps it as a long in text,
    /// and Binary keeps it as the Base64 of a byte array.
    /// </summary>
    public enum Tmtype : int
    {
        Number = 1,// 数字型
        Binary = 2,//二进制型
    }

    public class DataSyncJob : BfConfigurableJob
    {

        /// <summary>
        /// Batch size for reading the delete queue; a batch shorter than this is treated as the
        /// last one.
        /// </summary>
        private const int DEL_MAX_CNT = 1000;
        /// <summary>
        /// Sync interval in minutes per setting ID. GetSettingList fills it and
        /// CreateSchedulerTrigger reads it, so GetSettingList must run first or the lookup throws
        /// KeyNotFoundException.
        /// </summary>
        private static Dictionary<int?, int?> DicInterval { get; set; }


        /// <summary>
        /// 设置任务分组名称
        /// </summary>
        public override string GroupName
        {
            get
            {
                return ("数据同步服务");
            }
        }

        /// <summary>
        /// 日志
        /// </summary>
        protected override ILog BfLogger
        {
            get { return (DataSyncService.DataSyncLogger); }
        }

        /// <summary>
        /// Connection to the application database that holds the DATASYNC_* configuration tables;
        /// it is also used to persist the checkpoint.
        /// </summary>
        readonly IDataProvider pubProvider = BfConnInfo.BfAppConn.GetProvider();

        /// <summary>
        /// 设置调度器的触发器
        /// </summary>
        /// <returns></returns>
        public override ITrigger CreateSchedulerTrigger(BfConfigurableSetting setting)
        {
            // setting.Key is the setting ID as text (see GetSettingList). A null interval falls
            // back to 5 minutes, and the trigger repeats forever starting now.
            int? interval = DicInterval[Convert.ToInt32(setting.Key)];
            return TriggerBuilder.Create()
                 .WithIdentity(setting.ToString(), setting.GroupName ?? GroupName)
                 .WithSimpleSchedule(s => s.WithIntervalInMinutes(interval ?? 5).RepeatForever()).StartNow().Build();
        }

        /// <summary>
        /// 返回表中最大的时间字段
        /// </summary>
        /// <param name="field"></param>
        /// <param name="bSyncTm">是否同步时间字段</param>
        /// <param name="dt"></param>
        /// <returns></returns>
        private object GetDataTableMaxTm(string field, bool bSyncTm, DataTable dt)
        {
            // Returned unchanged when the field is absent, so callers get 0 as the max time.
            object maxTm = 0;
            if (!dt.Columns.Contains(field))
                return (maxTm);
            // Sorts descending by the field and takes the first row; SyncUpdateData calls this
            // only when the table has at least one row.
            maxTm = dt.Select("", field + " DESC")[0][field];

            // When the time field is not itself synced, it is dropped so the destination does not
            // receive that column.
            if (!bSyncTm)
                dt.Columns.Remove(field);
            return (maxTm);
        }

        /// <summary>
        /// 返回最小的时间
        /// </summary>
        /// <param name="tm"></param>
        /// <returns></returns>
        private object GetMinTm(string tm, Tmtype tmtype)
        {
            // An initial checkpoint of "0" for a Binary field becomes an 8-byte zero array.
            // Otherwise numeric text becomes a long ("12345" gives 12345L), and anything else is
            // decoded as Base64.
            if ("0" == tm && Tmtype.Binary == tmtype)
                return (new byte[8]);
            long v;
            if (long.TryParse(tm, out v))
                return (v);
            return (Convert.FromBase64String(tm));
        }


        private string GetMaxTm(object maxTm, Tmtype tmtype)
        {
            if (Tmtype.Binary == tmtype)
                return (Convert.ToBase64String((byte[])maxTm));
            string tmv = maxTm.ToString();
            // Keeps only the part before the first dot, so a decimal max such as 1234.00 is stored
            // as "1234".
            return (tmv.Split('.')[0]);
        }

        /// <summary>
        /// 去除已经删除的
        /// </summary>
        /// <param name="cfg">配置</param>
        /// <param name="provider">源数据库连接</param>
        /// <param name="service">数据服务实例</param>
        private void SyncRemoveData(DataSyncSetting cfg, IDataProvider provider, IDataSyncService service)
        {
            // Quoted, upper-cased table names for an IN list, with single quotes doubled, e.g. o'k
            // becomes 'O''K'.
            var tbllist = cfg.SqlScript.Select(s => string.Format("'{0}'", s.TBLNAME.ToUpper().Replace("'", "''")));
            // After the destination applies a batch, this removes the delete items for this
            // destination up to maxQueueId; that removal is what lets the next loop pass read the
            // following batch.
            service.OnDeleteSuccess += maxQueueId =>
            {
                string delSql = string.Format("DELETE FROM DELSYNC_ITEM WHERE DBCONNID={0} AND QUEUE_ID<={1} AND EXISTS(SELECT 1 FROM DELSYNC_QUEUE WHERE DELSYNC_ITEM.QUEUE_ID=DELSYNC_QUEUE.QUEUE_ID AND DELSYNC_QUEUE.BZ IN ({2}))", cfg.DEST, maxQueueId, string.Join(",", tbllist));
                provider.ExecuteNonQuery(delSql);
            };

            while (true)
            {
                // Reads pending deletes for this destination and these tables in QUEUE_ID order,
                // at most DEL_MAX_CNT at a time.
                string sql = string.Format("SELECT A.QUEUE_ID,A.CONTENT FROM DELSYNC_QUEUE A, DELSYNC_ITEM B WHERE A.QUEUE_ID = B.QUEUE_ID AND B.DBCONNID ={0} AND A.BZ IN({1}) ORDER BY A.QUEUE_ID", cfg.DEST, string.Join(",", tbllist));
                var list = provider.SelectList<DataSyncQueue>(sql, null, 0, DEL_MAX_CNT);
                if (list.Count == 0)
                {
                    break;
                }
                var isLast = list.Count < DEL_MAX_CNT;//是否为最后批次
                int maxQueueId = list.Select(q => q.QUEUE_ID).Max();
                service.SyncDeleteData(cfg.DstConn, list, maxQueueId);
                if (isLast)
                {
                    break;
                }
            }
            // Clears queue entries that no item references any more, across all tables and
            // destinations.
            provider.ExecuteNonQuery("DELETE FROM DELSYNC_QUEUE WHERE NOT EXISTS(SELECT 1 FROM DELSYNC_ITEM WHERE DELSYNC_ITEM.QUEUE_ID=DELSYNC_QUEUE.QUEUE_ID)");
        }

        /// <summary>
        /// 执行同步更新操作
        /// </summary>
        /// <param name="cfg">配置</param>
        /// <param name="provider">源数据库连接</param>
        /// <param name="service">数据服务实例</param>
        private void SyncUpdateData(DataSyncSetting cfg, IDataProvider provider, IDataSyncService service)
        {
            //获取脚本数组
            var array = cfg.SqlScript.OrderBy(scpt => scpt.INX).ToArray();
            if (0 == array.Length)
                return;
            //同步服务成功时修改同步时间
            service.OnUpdateSuccess += maxtm =>
            {
                // Persists the new checkpoint (the string from GetMaxTm) on the setting row, only
                // once the service reports success.
                new DataSyncSetting() { ID = cfg.ID, CUR_SYNC_TM = maxtm.ToString() }.Update(pubProvider);
            };

            while (true)
            {
                //定义每批次数据记录
                int maxCnt = cfg.DstConn.MaxAllowedDataCnt;
                // 获得上次同步时间,选择第一个脚本的时间最小值
                object pTm = GetMinTm(cfg.CUR_SYNC_TM, cfg.Tmtype);
                // The first script (lowest INX) drives the batch: it receives the checkpoint as
                // PTM and returns at most MaxAllowedDataCnt rows.
                DataTable dt = provider.SelectTable(array[0].SqlText, new { PTM = pTm}, 0, maxCnt);
                dt.TableName = array[0].TBLNAME;

                if (dt.Rows.Count == 0)
                {
                    // No new rows ends the run without touching the checkpoint.
                    return;
                }
                List<DataTable> list = new List<DataTable>() { dt };
                //取得最大的时间
                object maxTm = GetDataTableMaxTm(cfg.SyncTmField, cfg.EnableSyncTm, dt);
                //判断是否为最后一批记录
                bool isLast = dt.Rows.Count < maxCnt;
                // Later scripts receive the batch window from PTM to MAXTM, so they can fetch rows
                // belonging to the same batch; empty results are not sent.
                var param = new { MAXTM = maxTm, PTM = pTm };
                //执行从第2个脚本开始
                for (int i = 1; i < array.Length; i++)
                {
                    DataTable dtSub = provider.SelectTable(array[i].SqlText, param);
                    if (0 == dtSub.Rows.Count)
                        continue;
                    dtSub.TableName = array[i].TBLNAME;
                    list.Add(dtSub);
                }
                // Formatted once and used both as the value the service reports back and as the
                // in-memory checkpoint for the next pass.
                string strTm = GetMaxTm(maxTm, cfg.Tmtype);
                // The first script's PKEYS are passed for every table in the batch.
                service.SyncUpdateData(cfg.DstConn, list, strTm, array[0].PKEYS);
                //更新最大时间,以便下一次执行
                cfg.CUR_SYNC_TM = strTm;
                //批次数据为最后一批退出
                if (isLast)
                    return;
            }
        }

        /// <summary>
        /// 执行数据同步任务
        /// </summary>
        /// <param name="cfg"></param>
        private void ExecDataSetting(DataSyncSetting cfg)
        {
            //脚本为空时无需执行
            if (cfg.SqlScript == null || !cfg.SqlScript.Any() || !cfg.EnableSync)
                return;

            //连接源数据库
            using (IDataProvider provider = DataProviderFactory.GetProvider(cfg.SrcConn.PROVIDER, cfg.SrcConn.ConnStr))
            {
                // SQL run on the source goes to the shared SQL logger.
                provider.OnExecSql += BfConnInfo.SqlLoggerEvent;
                // A new service is created for each run, so the handlers added by SyncRemoveData
                // and SyncUpdateData do not pile up across runs.
                IDataSyncService service = DataSyncServiceFactory.GetService(cfg.DstConn.SERVICE);

                //删除操作
                if (cfg.SrcConn.EnableRemove)
                    SyncRemoveData(cfg, provider, service);
                //更新同步操作
                SyncUpdateData(cfg, provider, service);
            }

        }


        protected override void Executekey(string key)
        {
            //取得配置
            DataSyncSetting cfg = pubProvider.SelectObject<DataSyncSetting>("SELECT * FROM DATASYNC_SETTING WHERE ID=:ID", new { ID = key });
            // An unknown key stops the run with a BfException.
            if (cfg == null)
                throw new BfException(string.Format("Key[{0}]的配置不存在!", key));
            //获取数据库列表
            var list = pubProvider.SelectList<DbconnModel>("SELECT * FROM DATASYNC_DBCONN WHERE ID=:SOURCE OR ID=:DEST", cfg);
            // Both connections come from one query bound to the setting's SOURCE and DEST, and are
            // matched back by ID.
            cfg.SrcConn = list.FirstOrDefault(conn => conn.ID == cfg.SOURCE);
            cfg.DstConn = list.FirstOrDefault(conn => conn.ID == cfg.DEST);
            //取得脚本
            cfg.SqlScript = pubProvider.SelectList<SqlScriptModel>("SELECT * FROM DATASYNC_SCRIPT WHERE ID=:ID", cfg);
            ExecDataSetting(cfg);
        }

        /// <summary>
        /// 获取任务配置列表
        /// </summary>
        /// <returns></returns>
        public override List<BfConfigurableSetting> GetSettingList()
        {
            // Only settings with OFFSYNC=0 whose destination service differs from
            // DailySyncRefresh.serviceName are scheduled.
            var ScheduleCfg = pubProvider.SelectList<DataSyncSetting>("SELECT A.ID,A.NAME,B.NAME GROUPNAME,SYNC_INTERVAL FROM DATASYNC_SETTING A LEFT JOIN DATASYNC_GROUP B ON A.GROUPID=B.ID,DATASYNC_DBCONN C WHERE  OFFSYNC=0 AND A.DEST=C.ID AND C.SERVICE <>:SERVICE", new { SERVICE = DailySyncRefresh.serviceName });
            // ToDictionary throws if two rows share an ID.
            DicInterval = ScheduleCfg.ToDictionary(e => e.ID, e => e.SYNC_INTERVAL);

            var list = ScheduleCfg.Select(s => new BfConfigurableSetting()
            {
                Key = s.ID.ToString(),
                Description = s.NAME,
                GroupName=s.GroupName,
            }).ToList();
            return (list);
        }
    }

    public class DataSyncService : BfConfigurableService<DataSyncJob>
    {
        /// <summary>
        /// Shared with DataSyncJob, whose BfLogger returns this same logger.
        /// </summary>
        public readonly static ILog DataSyncLogger = BfLoggerService.AddLogger("DataSync");

        protected override string JobDescription
        {
            get { return "数据同步服务配置更新"; }
        }

        protected override ILog BfLogger
        {
            get { return DataSyncLogger; }
        }
    }

    public enum Dbtype : int
    {
        MySqlProvider = 1,
        OracleProvider = 2,
        PostgreProvider = 3,
        SqlServerProvider = 4,
        SybaseProvider = 5,
    }

}
