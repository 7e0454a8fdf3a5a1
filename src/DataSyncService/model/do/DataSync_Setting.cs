/*
 * Maps one DATASYNC_SETTING row: source and destination connection IDs, day progress in
 * CUR_SYNC_TM and PAGEINX, the OFFSYNC enable flag and the sync interval in minutes.
 */
using Evvonex.Base;
using Evvonex.DalUtils;
using Newtonsoft.Json;

namespace Evvonex.WindowsService.DataSync
{
    public class DataSync_Setting : Dao
    {
        public DataSync_Setting() : base(typeof(DataSync_Setting)) { }

        [BfDalFieldAttribute(BfDalFieldUsage.GridKey)]
        public int? ID { get; set; }

        public string NAME { get; set; }

        public string TMFIELD { get; set; }

        [JsonIgnore]
        public int? SYNCTM { get; set; }

        public int? SOURCE { get; set; }

        public int? DEST { get; set; }

        /// <summary>
        /// Holds "0" until a day has been synced, then the last finished day as yyyyMMdd.
        /// </summary>
        [JsonIgnore]
        public string CUR_SYNC_TM { get; set; }

        public string REMARK { get; set; }

        [JsonIgnore]
        public int? OFFSYNC { get; set; }

        public int? GROUPID { get; set; }

        [JsonIgnore]
        public int? PAGEINX { get; set; }

        public int? SYNC_TM_TYPE { get; set; }

        public int? SYNC_INTERVAL { get; set; }
    }
}
