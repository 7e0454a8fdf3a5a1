/*
 * Maps a DATASYNC_SCRIPT row, keyed by ID and INX together. ID matches the owning setting, and INX
 * orders that setting's scripts. SCRIPT holds encrypted SQL.
 */
using Evvonex.Base;
using Evvonex.DalUtils;
using Newtonsoft.Json;

namespace Evvonex.WindowsService.DataSync
{
    public class DataSync_Script : Dao
    {
        public DataSync_Script() : base(typeof(DataSync_Script)) { }

        [BfDalFieldAttribute(BfDalFieldUsage.GridKey)]
        public int? ID { get; set; }

        [BfDalFieldAttribute(BfDalFieldUsage.GridKey)]
        public int? INX { get; set; }

        [JsonIgnore]
        public string SCRIPT { get; set; }

        public string TBLNAME { get; set; }

        public string PKEYS { get; set; }
    }
}
