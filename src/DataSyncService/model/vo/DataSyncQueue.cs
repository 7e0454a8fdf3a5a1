/*
 * One queued change, identified by QUEUE_ID, with its payload in CONTENT.
 */
namespace Evvonex.WindowsService.DataSync
{
    /// <summary>
    /// 数据同步对象
    /// </summary>
    public class DataSyncQueue
    {
        public int QUEUE_ID { get; set; }
        public string CONTENT { get; set; }
    }
}
