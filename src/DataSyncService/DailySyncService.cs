/*
 * Runs a Quartz job for each enabled DATASYNC_SETTING row whose destination connection belongs to
 * the daily service, copying one day of source data at a time. GetSettingList loads those rows and
 * fills the static DicInterval, which CreateSchedulerTrigger reads, so the list must be loaded
 * before triggers are built. On each run, Executekey reloads the setting with its connections and
 * scripts, and ExecDataSetting opens the source provider. SyncData then pages the first script's
 * rows for the next unsynced day into SyncUpdateData. That method bulk-copies each page and saves
 * the page index, so an interrupted day resumes after the last saved page.
 */
using Evvonex.WindowsService.Utils;
using Quartz;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using Evvonex.Base.DataProvider;
using System.Linq;
using Evvonex.Base;

namespace Evvonex.WindowsService.DataSync
{
    /// <summary>
    /// 日数据同步具体作业
    /// </summary>
    public class DailySyncService : BfConfigurableJob
    {
        #region 数据库入口

        /// <summary>
        /// Provider for the configuration database holding the DATASYNC_* tables, separate from the
        /// source and destination providers opened per run.
        /// </summary>
        private readonly IDataProvider pubProvider = BfConnInfo.BfAppConn.GetProvider(0);

        #endregion 数据库入口

        #region 常量

        /// <summary>
        /// Parameters bind from the setting object itself, so cfg's CUR_SYNC_TM, PAGEINX and ID are
        /// written back as they stand.
        /// </summary>
        private readonly string undateSettingSql = @"UPDATE DATASYNC_SETTING SET CUR_SYNC_TM=:CUR_SYNC_TM,PAGEINX=:PAGEINX WHERE ID=:ID";

        #endregion 常量

        #region 辅助对象

        /// <summary>
        /// Sync interval in minutes per setting ID, rebuilt on each GetSettingList call; it is
        /// static so the trigger factory sees the last loaded values.
        /// </summary>
        private static Dictionary<int?, int?> DicInterval { get; set; }

        #endregion 辅助对象

        #region 服务属性

        public override string GroupName
        {
            get { return "日数据同步服务"; }
        }

        /// <summary>
        /// 日志器
        /// </summary>
        protected override ILog BfLogger
        {
            get { return DailySyncRefresh.DateSyncLogger; }
        }

        #endregion 服务属性

        #region 服务方法重写

        public override Quartz.ITrigger CreateSchedulerTrigger(BfConfigurableSetting setting)
        {
            // setting.Key is the setting ID as text; a null SYNC_INTERVAL falls back to repeating
            // every 5 minutes.
            int? interval = DicInterval[Convert.ToInt32(setting.Key)];
            return Quartz.TriggerBuilder.Create()
              .WithIdentity(setting.ToString(), setting.GroupName ?? GroupName)
              .WithSimpleSchedule(s =>
              {
                  s.WithIntervalInMinutes(interval ?? 5).RepeatForever();
              })
              .StartNow()
              .Build();
        }

        public override List<BfConfigurableSetting> GetSettingList()
        {
            var @params = new { SERVICE = DailySyncRefresh.serviceName };
            // OFFSYNC=0 keeps only enabled settings. The left join keeps settings without a group,
            // and their null GroupName makes the trigger use this job's GroupName.
            var list = pubProvider.SelectList<DataSyncSetting>(@"SELECT A.ID,A.NAME,B.NAME GROUPNAME,SYNC_INTERVAL  FROM DATASYNC_SETTING A LEFT JOIN DATASYNC_GROUP B ON A.GROUPID=B.ID, DATASYNC_DBCONN C WHERE OFFSYNC=0 AND A.DEST=C.ID AND C.SERVICE =:SERVICE ", @params);
            DicInterval = list.ToDictionary(e => e.ID, e => e.SYNC_INTERVAL);
            return list.Select(s => new BfConfigurableSetting() { Key = s.ID.ToString(), Description = s.NAME, GroupName = s.GroupName }).ToList();
        }

        #endregion 服务方法重写

        #region 日数据核心方法

        private void SyncUpdateData(DataSyncSetting cfg, DataTable table, int pageInx)
        {
            var conn = cfg.DstConn;
            using (var provider = DataProviderFactory.GetProvider(conn.PROVIDER, conn.ConnStr, null, null))
            {
                provider.BeginTransaction();
                // An empty page writes nothing and leaves PAGEINX unchanged.
                if (table.Rows.Count == 0) return;
                provider.BulkCopy(table.TableName, table);
                provider.CommitTransaction();
                // The page index is saved only after the commit, so a restart resumes with the
                // page after the last one written.
                cfg.PAGEINX = pageInx;
                cfg.Update(pubProvider);
            }
        }

        /// <summary>
        /// 日数据所有配置同步
        /// </summary>
        private void SyncData(DataSyncSetting cfg, IDataProvider provider)
        {
            var sqlScripts = cfg.SqlScript.OrderBy(s => s.INX).ToArray();
            if (sqlScripts.Length == 0) return;
            // With CUR_SYNC_TM still "0", the first day is the destination's INITDATE. Otherwise
            // CUR_SYNC_TM names the last finished day in yyyyMMdd, and the next day is one later.
            DateTime? syncDate = cfg.DstConn.INITDATE.Value.Date;
            if ("0" != cfg.CUR_SYNC_TM)
            {
                var curDate = DateTime.ParseExact(cfg.CUR_SYNC_TM, "yyyyMMdd", null);
                syncDate = curDate.AddDays(1);
            }
            // Only fully past days are synced. Reaching today ends the run without work, so one
            // run advances at most one day.
            if (syncDate >= DateTime.Now.Date) return;
            while (true)
            {
                var dataCnt = cfg.DstConn.MaxAllowedDataCnt;
                var @params = new { SyncDate = syncDate };
                // Continues after the saved page: with PAGEINX 2, the query asks for page index 3;
                // with no saved page it starts at 0.
                var pageInx = cfg.PAGEINX == null ? 0 : cfg.PAGEINX.Value + 1;
                // Only the first script by INX is run, and its rows are written to that script's
                // TBLNAME in the destination.
                var res = provider.SelectTable(sqlScripts[0].SqlText, @params, pageInx, dataCnt);
                res.TableName = sqlScripts[0].TBLNAME;
                if (res.Rows.Count == 0) break;
                // A short page is the last one. A full page may be followed by more: exactly 10000
                // rows with a page size of 10000 leads to one more query, which returns nothing
                // and breaks the loop.
                var isEnd = res.Rows.Count < dataCnt;
                SyncUpdateData(cfg, res, pageInx);
                if (isEnd) break;
            }
            // Marks the day done and clears the page index so the next day starts from page 0.
            cfg.CUR_SYNC_TM = syncDate?.ToString("yyyyMMdd");
            cfg.PAGEINX = null;
            pubProvider.ExecuteNonQuery(undateSettingSql, cfg);
        }

        private void ExecDataSetting(DataSyncSetting cfg)
        {
            if (cfg.SqlScript == null || !cfg.SqlScript.Any()) return;
            using (var provider = DataProviderFactory.GetProvider(cfg.SrcConn.PROVIDER, cfg.SrcConn.ConnStr, null, null))
            {
                // Routes statements run on the source through the shared SQL logger.
                provider.OnExecSql += BfConnInfo.SqlLoggerEvent;
                SyncData(cfg, provider);
            }
        }

        #endregion 日数据核心方法

        protected override void Executekey(string key)
        {
            var @params = new { ID = key };
            var cfg = pubProvider.SelectObject<DataSyncSetting>("SELECT * FROM DATASYNC_SETTING WHERE ID=:ID", @params);
            if (cfg == null) throw new BfException($"Key[{key}]的配置不存在!");
            //提取数据库连接
            var conns = pubProvider.SelectList<DbconnModel>("SELECT * FROM DATASYNC_DBCONN WHERE ID=:SOURCE OR ID=:DEST", cfg);
            cfg.SrcConn = conns.FirstOrDefault(conn => conn.ID == cfg.SOURCE);
            cfg.DstConn = conns.FirstOrDefault(conn => conn.ID == cfg.DEST);

            //提取Sql语句
            cfg.SqlScript = pubProvider.SelectList<SqlScriptModel>("SELECT * FROM DATASYNC_SCRIPT WHERE ID=:ID", cfg);
            ExecDataSetting(cfg);
        }
    }
}
