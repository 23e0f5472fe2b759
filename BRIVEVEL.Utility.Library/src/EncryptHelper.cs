/*
 * Converts strings, streams and bytes to MD5 or SHA1 digests, DES ciphertext, Base64 and hex text.
 * MD5 results are uppercase hex with hyphens and SHA1 results are uppercase hex without them.
 * DESEncode produces lowercase hex that DESDecode parses back when given the same eight-byte key.
 * Most methods catch exceptions and return an empty string or the input unchanged, while SHA1
 * rethrows a wrapped exception and HexToBytes and BytesToHex let exceptions through. HexToBytes
 * and BytesToHex reverse each other, and so do StrToHex and HexToStr, since HexToStr strips the
 * spaces that StrToHex inserts.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace BRIVEVEL.Utility.Library
{
    public class EncryptHelper
    {
        private static byte[] keys = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// md5加密
        /// </summary>
        /// <param name="dataString">字符串</param>
        /// <returns></returns>
        public static string MD5(string dataString)
        {
            try
            {
                //请求参数的MD5值
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                // A null dataString makes GetBytes throw, so the method returns "".
                byte[] bytes = Encoding.UTF8.GetBytes(dataString);
                // BitConverter.ToString writes each byte as two uppercase hex digits joined by
                // hyphens, so the 16-byte digest becomes 47 characters: 32 digits and 15 hyphens.
                string md5val = BitConverter.ToString(md5.ComputeHash(bytes));

                return md5val;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// M5加密(Stream)
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static string MD5(Stream stream)
        {
            try
            {
                //请求参数的MD5值
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                // ComputeHash reads from the stream's current position to its end and does not
                // close it. A stream that has already been read must be rewound first, or only the
                // remaining bytes are hashed.
                return BitConverter.ToString(md5.ComputeHash(stream));
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// MD5加密(字节)
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string MD5(byte[] bytes)
        {
            try
            {
                //请求参数的MD5值
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                // A null array makes ComputeHash throw, and the catch returns "".
                return BitConverter.ToString(md5.ComputeHash(bytes));
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// DES加密(与JAVA通用)
        /// </summary>
        /// <param name="encryptString">待加密字符串</param>
        /// <param name="encryptKey">密钥(8位)</param>
        /// <returns></returns>
        public static string DESEncode(string encryptString, string encryptKey)
        {
            try
            {
                // Key and IV are both the UTF-8 bytes of encryptKey, and DES needs exactly 8
                // bytes. A key that encodes to another length throws and returns ""; for example,
                // two Chinese characters encode to 6 bytes. The provider's default CBC mode and
                // PKCS7 padding apply, so the other side must use the same settings.
                var desProvider = new DESCryptoServiceProvider
                                      {
                                          Key = Encoding.UTF8.GetBytes(encryptKey),
                                          IV = Encoding.UTF8.GetBytes(encryptKey)
                                      };
                var inputBytes = Encoding.UTF8.GetBytes(encryptString);
                var mStream = new MemoryStream();
                var cStream = new CryptoStream(mStream, desProvider.CreateEncryptor(), CryptoStreamMode.Write);
                cStream.Write(inputBytes, 0, inputBytes.Length);
                // FlushFinalBlock writes the last padded block; without it the final block would
                // be missing from mStream. Padding always adds at least one byte, so 5 input bytes
                // give 8 bytes of ciphertext and 8 input bytes give 16.
                cStream.FlushFinalBlock();
                var ret = new StringBuilder();
                foreach (var b in mStream.ToArray())
                {
                    // Each ciphertext byte becomes two hex digits, so 16 bytes give 32 characters,
                    // which are then lowercased.
                    ret.AppendFormat("{0:X2}", b);
                }
                return ret.ToString().ToLower();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// DES解密(与JAVA通用)
        /// </summary>
        /// <param name="decryptString">待解密字符串</param>
        /// <param name="decryptKey">密钥(8为)</param>
        /// <returns></returns>
        public static string DESDecode(string decryptString, string decryptKey)
        {
            try
            {
                decryptString = decryptString.ToUpper();
                var desProvider = new DESCryptoServiceProvider();
                // Integer division drops a trailing odd character, so 33 characters parse as 16
                // bytes. A pair that is not hex throws, and the method returns "".
                int len = decryptString.Length / 2;
                var inputByteArray = new Byte[len];
                for (int x = 0; x < len; x++)
                {
                    inputByteArray[x] = (byte)Convert.ToInt32(decryptString.Substring(x * 2, 2), 16);
                }
                // The key must be the same as the one used by DESEncode. A different key usually
                // fails the padding check in FlushFinalBlock, and the method then returns "".
                desProvider.Key = Encoding.UTF8.GetBytes(decryptKey);
                desProvider.IV = Encoding.UTF8.GetBytes(decryptKey);
                var mStream = new MemoryStream();
                var cStream = new CryptoStream(mStream, desProvider.CreateDecryptor(), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                byte[] bytes = mStream.ToArray();
                return Encoding.UTF8.GetString(bytes);
            }
            catch (Exception)
            {
                return "";
            }
        }

        
        /// <summary>
        /// base64编码指定字符
        /// </summary>
        /// <param name="encode"></param>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string EncodeBase64(Encoding encode, string source)
        {
            // GetBytes runs outside the try, so a null source throws ArgumentNullException to the
            // caller instead of falling back.
            byte[] bytes = encode.GetBytes(source);
            string str = "";
            try
            {
                // "ab" in UTF-8 is the bytes 0x61 0x62, which encode to "YWI=".
                str = Convert.ToBase64String(bytes);
            }
            catch
            {
                str = source;
            }
            return str;
        }

        /// <summary>
        /// base64编码Uft8编码指定字符
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string EncodeBase64(string source)
        {
            return EncodeBase64(Encoding.UTF8, source);
        }

        /// <summary>
        /// base64解码指定字符
        /// </summary>
        /// <param name="encode"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static string DecodeBase64(Encoding encode, string result)
        {
            string decode = "";
            try
            {
                // Text that is not valid Base64 throws FormatException, and the input is returned
                // unchanged; "abc" comes back as "abc" because its length is not a multiple of 4.
                byte[] bytes = Convert.FromBase64String(result);
                decode = encode.GetString(bytes);
            }
            catch
            {
                decode = result;
            }
            return decode;
        }

        /// <summary>
        /// base64解码Uft8解码指定字符
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public static string DecodeBase64(string result)
        {
            return DecodeBase64(Encoding.UTF8, result);
        }

        /// <summary>
        /// sha1 加密（utf8编码）
        /// </summary>
        /// <param name="content">明文</param>
        /// <returns>sha1加密后的密文</returns>
        public static string SHA1(string content)
        {
            return SHA1(content, Encoding.UTF8);
        }
        /// <summary>
        /// SHA1 加密
        /// </summary>
        /// <param name="content">明文</param>
        /// <param name="encode">字符编码</param>
        /// <returns>sha1加密后的密文</returns>
        public static string SHA1(string content, Encoding encode)
        {
            try
            {
                // 获取要加密的字段，并转化为Byte[]数组 
                var sha1 = new SHA1CryptoServiceProvider();
                // A null content makes GetBytes throw, and the handler below reports it as a SHA1
                // error.
                Byte[] data = encode.GetBytes(content);
                // 创建加密对象 
                // 加密Byte[]数组 
                Byte[] result = sha1.ComputeHash(data); 
                // 将加密后的Byte[]数组转换为string，并返回 
                return BitConverter.ToString(result).Replace("-", ""); 
            }
            catch (Exception ex)
            {
                // Rethrows as a plain Exception that carries only the message text; the original
                // exception type and stack trace are not attached.
                throw new Exception("SHA1加密出错：" + ex.Message);
            }
        }
        
        #region 16进制与字节、字符串相互转换
        /// <summary>
        /// 将16进制字符串转换为byte数组
        /// </summary>
        /// <param name="Hex">等待转换为Byte数组的16进制字符串</param>
        /// <returns>转换好的Byte数组</returns>
        public static byte[] HexToBytes(string Hex)
        {
            // Even-length input gives Length/2 bytes, so "0AFF" gives 2 bytes. Odd lengths go
            // through Math.Round, which rounds halves to even.
            int Size = (int)Math.Round(Hex.Length / 2d);//计算要转化出来的Byte数组的大小
            byte[] Bytes = new Byte[Size];
            for (int i = 0; i <= Size - 1; i++)
            {
                string CharOfHex = Hex.Substring(i * 2, 2);//每两个16进制字符为一组，获取这一组字符
                // HexNumber accepts either letter case. A pair that is not hex throws
                // FormatException to the caller, because nothing here catches it.
                Bytes[i] = (byte)int.Parse(CharOfHex, NumberStyles.HexNumber);//按16进制解析这一组字符
            }
            return Bytes;
        }

        /// <summary>
        /// 将byte类型数组转换为转化成十六进制的字符
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string BytesToHex(byte[] bytes)
        {
            var sOutput = new StringBuilder(bytes.Length);
            for (int i = 0; i <= bytes.Length - 1; i++)
            {
                // Writes uppercase digits with no separators, so {0x0A, 0xFF} becomes "0AFF",
                // which HexToBytes turns back into the same bytes.
                sOutput.AppendFormat("{0:X2}", bytes[i]);
            }
            return sOutput.ToString();
        }

        /// <summary>
        /// Reads hex text, which may be space-separated as StrToHex produces it, into bytes and
        /// decodes them as UTF-8; "48 69" gives "Hi".
        /// </summary>
        public static string HexToStr(string Hex)
        {
            Hex = Hex.Replace(" ", "");
            if (Hex.Length <= 0) return "";
            // With the spaces removed, every two characters give one byte.
            var bytes = new byte[Hex.Length/2];
            for (var i = 0; i < Hex.Length; i += 2)
            {
                if (
                    !byte.TryParse(Hex.Substring(i, 2), System.Globalization.NumberStyles.HexNumber, null,
                                   out bytes[i/2]))
                {
                    // A pair that is not valid hex becomes a zero byte rather than failing the
                    // call, so "4G69" decodes to a NUL character followed by "i".
                    bytes[i/2] = 0;
                }
            }
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Produces uppercase hex pairs separated by single spaces, since ToString gives "48-69"
        /// for "Hi" and the hyphens become spaces, giving "48 69". HexToStr reads this form back.
        /// </summary>
        public static string StrToHex(string str)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(str);
            return BitConverter.ToString(bytes).Replace("-", " ");
        }

        /// <summary>
        /// Percent-encodes every UTF-8 byte, including letters and digits, using lowercase hex, so
        /// "a b" becomes "%61%20%62". A null str makes GetBytes throw, and the catch returns it
        /// unchanged.
        /// </summary>
        public static string UrlEncode(string str)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                byte[] byStr = System.Text.Encoding.UTF8.GetBytes(str);
                for (int i = 0; i < byStr.Length; i++)
                {
                    sb.Append(@"%" + byStr[i].ToString("x2"));
                }
                return (sb.ToString());
            }
            catch
            {
                return str;
            }
        }
        #endregion
    }
}
