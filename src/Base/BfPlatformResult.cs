namespace Evvonex.Base
{
    /// <summary>
    /// 平台接口返回结果
    /// </summary>
    public class BfPlatformResult
    {
        /// <summary>
        /// 返回码,"0"为成功
        /// </summary>
        public string RetCode { get; set; }

        public string RetMsg { get; set; }
    }
}
