/*
 * Encrypts text with AES-CBC and returns Base64 of the random IV followed by the ciphertext;
 * Decrypt reverses it by taking the first 16 bytes as the IV. Both sides must be built from the
 * same passphrase, which the constructor hashes once.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Evvonex.Base.Cryptor
{
    /// <summary>
    /// 对称加密(AES-CBC,密钥为key的SHA256,密文前16字节为IV),Base64文本
    /// </summary>
    public class BfSslCryptor
    {
        private readonly byte[] key;

        public BfSslCryptor(string key)
        {
            // SHA-256 always yields 32 bytes, so a passphrase of any length gives an AES-256 key.
            this.key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        }

        public string Encrypt(string str)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                var data = aes.EncryptCbc(Encoding.UTF8.GetBytes(str), aes.IV);
                return (Convert.ToBase64String(aes.IV.Concat(data).ToArray()));
            }
        }

        public string Decrypt(string str)
        {
            var data = Convert.FromBase64String(str);
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                return (Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16))));
            }
        }
    }
}
