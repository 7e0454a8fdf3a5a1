/*
 * Hashes the UTF-8 bytes of a string with MD5 and returns the 16-byte digest as 32 lowercase hex
 * characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Evvonex.Base.Utils
{
    public static class BfMd5Utils
    {
        /// <summary>
        /// UTF-8文本的MD5(小写十六进制)
        /// </summary>
        public static string ComputMD5(string str)
        {
            return (Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(str))));
        }
    }
}
