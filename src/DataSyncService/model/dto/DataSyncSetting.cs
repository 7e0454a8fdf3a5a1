/*
 * Extends a setting row with the connections, scripts and group name loaded at run time. It also
 * exposes typed true/false and enum views over raw integer columns.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Evvonex.WindowsService.DataSync
{
    /// <summary>
    /// 一个同步配置实体
    /// </summary>
    public class DataSyncSetting : DataSync_Setting
    {
        /// <summary>
        /// 源连接
        /// </summary>
        [JsonIgnore]
        public DbconnModel SrcConn { get; set; }

        /// <summary>
        /// 目标连接
        /// </summary>
        [JsonIgnore]
        public DbconnModel DstConn { get; set; }

        /// <summary>
        /// 分组名(配置分组后由服务初始化)
        /// </summary>
        [JsonIgnore]
        public string GroupName { get; set; }

        /// <summary>
        /// Falls back to "SYNC_TM" when TMFIELD is null or empty.
        /// </summary>
        public string SyncTmField
        {
            get { return string.IsNullOrEmpty(TMFIELD) ? "SYNC_TM" : TMFIELD; }
            set { TMFIELD = value; }
        }

        /// <summary>
        /// 启用了日数据同步
        /// </summary>
        public bool EnableSyncTm
        {
            // Any SYNCTM above zero counts as enabled; the setter stores only 1 or 0.
            get => SYNCTM.HasValue && SYNCTM.Value > 0;
            set => SYNCTM = (value ? 1 : 0);
        }

        /// <summary>
        /// 启用定时同步
        /// </summary>
        public bool EnableSync
        {
            // A null or non-positive OFFSYNC counts as enabled; the setter stores 0 for enabled
            // and 1 for disabled.
            get => !OFFSYNC.HasValue || OFFSYNC.Value <= 0;
            set => OFFSYNC = (value ? 0 : 1);
        }

        public Tmtype Tmtype
        {
            // A null SYNC_TM_TYPE reads as Tmtype.Number.
            get { return (Tmtype?)SYNC_TM_TYPE ?? Tmtype.Number; }
            set { SYNC_TM_TYPE = (int)value; }
        }

        /// <summary>
        /// 脚本文件集合
        /// </summary>
        public List<SqlScriptModel> SqlScript { get; set; }
    }
}
