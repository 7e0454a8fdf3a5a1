/*
 * Exposes the script's SQL as plain text, decrypting SCRIPT on read and encrypting on write
 * through DataSyncCryptor.
 */
using Evvonex.Base;

namespace Evvonex.WindowsService.DataSync
{
    /// <summary>
    /// 脚本文件对象
    /// </summary>
    public class SqlScriptModel : DataSync_Script
    {
        public string SqlText
        {
            get { return DataSyncCryptor.Decyrpt(SCRIPT); }
            set { SCRIPT = DataSyncCryptor.Encyrpt(value); }
        }
    }
}
