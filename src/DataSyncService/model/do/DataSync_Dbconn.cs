/*
 * Maps one DATASYNC_DBCONN row describing a source or destination database or endpoint. CONNECTION
 * and CONNINFO hold encrypted text, read through DbconnModel. SERVICE ties the row to the sync
 * service that uses it, and a null MAX_ALLOWED_CNT lets the provider default apply.
 */
using System;
using Evvonex.Base;
using Evvonex.DalUtils;
using Newtonsoft.Json;

namespace Evvonex.WindowsService.DataSync
{
    public class DataSync_Dbconn : Dao
    {
        public DataSync_Dbconn() : base(typeof(DataSync_Dbconn)) { }

        [BfDalFieldAttribute(BfDalFieldUsage.GridKey)]
        public int? ID { get; set; }

        [JsonIgnore]
        public int? OFFDEL { get; set; }

        public string NAME { get; set; }

        public string PROVIDER { get; set; }

        public string CONNECTION { get; set; }

        public string SERVICE { get; set; }

        public int? MAX_ALLOWED_CNT { get; set; }

        public int? POSDESTSYSID { get; set; }

        public string CONNINFO { get; set; }

        [JsonIgnore]
        public DateTime? INITDATE { get; set; }
    }
}
