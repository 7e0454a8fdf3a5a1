/*
 * Maps a DATASYNC_GROUP row; its NAME is joined in as a setting's trigger group name.
 */
using Evvonex.Base;
using Evvonex.DalUtils;

namespace Evvonex.WindowsService.DataSync
{
    public class DataSync_Group : Dao
    {
        public DataSync_Group() : base(typeof(DataSync_Group)) { }

        [BfDalFieldAttribute(BfDalFieldUsage.GridKey)]
        public int? ID { get; set; }

        public string NAME { get; set; }
    }
}
