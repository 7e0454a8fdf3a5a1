/*
 * One configurable job entry: Key names the job and Description is attached to it. ToString gives
 * e.g. "[A1]Daily sync" for logging.
 */
namespace Evvonex.WindowsService.Utils
{
    /// <summary>
    /// 可配置任务的一项配置
    /// </summary>
    public class BfConfigurableSetting
    {
        public string Key { get; set; }

        public string Description { get; set; }

        public string GroupName { get; set; }

        /// <summary>
        /// 每项配置唯一,用作触发器名称
        /// </summary>
        public override string ToString()
        {
            return (string.Format("[{0}]{1}", Key, Description));
        }
    }
}
