/*
 * Encrypts and decrypts stored connection strings and scripts with one shared BfSslCryptor built
 * from a fixed key. Null and empty strings pass through unchanged in both directions.
 */
using Evvonex.Base.Cryptor;

namespace Evvonex.WindowsService.DataSync
{
    /// <summary>
    /// 脚本加密辅助类
    /// </summary>
    static class DataSyncCryptor
    {
        private const string SSL_PUB_KEY = "<SSL_PUB_KEY>";
        private static readonly BfSslCryptor Cryptor = new BfSslCryptor(SSL_PUB_KEY);

        public static string Encyrpt(string str)
        {
            if (string.IsNullOrEmpty(str)) return str;
            return Cryptor.Encrypt(str);
        }
        public static string Decyrpt(string str)
        {
            if (string.IsNullOrEmpty(str)) return str;
            return Cryptor.Decrypt(str);
        }
    }
}
