/*
 * Encrypts UTF-8 text with RSA to Base64 and decrypts it back, loading the XML key into a new
 * provider on each call. The false argument selects PKCS#1 v1.5 padding, so one call can carry at
 * most the key size in bytes minus 11, which is 117 bytes for a 1024-bit key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BELRETIA.WinService
{
    /// <summary>
    /// RSA加解密，密钥为XML格式字符串
    /// </summary>
    public static class RsaHelper
    {
        public static string RSAEncrypt(string publicKey, string content)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKey);
                return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(content), false));
            }
        }

        public static string RSADecrypt(string privateKey, string content)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKey);
                // The key XML must include the private parameters; with a public-only key, Decrypt
                // throws.
                return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(content), false));
            }
        }
    }
}
