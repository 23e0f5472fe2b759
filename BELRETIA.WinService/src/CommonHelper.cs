/*
 * Helpers for the remote backup server. Parameters and timestamps are DES-encrypted with the
 * RemoteDesKey resource, and a signature is checked as the MD5 of the data followed by that same
 * key. Incoming timestamps must lie within TimestampSeconds of local time. The methods keep no
 * state and delegate to EncryptHelper and DateHelper.
 */
using System;
using BELRETIA.WinService.Properties;
using BRIVEVEL.Utility.Library;

namespace BELRETIA.WinService
{
    /// <summary>
    /// 远程备份服务器接口(/Api/?sign=...)的参数加密、时间戳与签名
    /// </summary>
    public static class CommonHelper
    {
        /// <summary>
        /// 时间戳有效期(秒)
        /// </summary>
        const int TimestampSeconds = 600;

        public static string DesEncode(string text)
        {
            return EncryptHelper.DESEncode(text, Resources.RemoteDesKey);
        }

        public static string DesDecode(string text)
        {
            // A null input is decoded as the empty string instead of being passed on.
            return EncryptHelper.DESDecode(text ?? "", Resources.RemoteDesKey);
        }

        /// <summary>
        /// 加密请求参数(如序列号)
        /// </summary>
        public static string EnCodeRequestParam(string sn)
        {
            return DesEncode(sn);
        }

        /// <summary>
        /// 加密后的当前时间戳(秒)
        /// </summary>
        public static string CreateTimestamp()
        {
            return DesEncode(DateHelper.GetTimeStamp());
        }

        public static bool VerifySign(string data, string sign)
        {
            // Dashes are removed and case is ignored, so a hex digest matches in upper or lower
            // case, with or without dashes.
            return string.Equals(EncryptHelper.MD5(data + Resources.RemoteDesKey).Replace("-", ""), sign, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 时间戳(秒)与本机时间相差不超过有效期
        /// </summary>
        public static bool VerifyTimestamp(string timestamp)
        {
            long seconds;
            // With the 600-second window, a local time of 10000 accepts 9400 through 10600; 9399
            // or text that is not a whole number gives false. The method parses plain seconds, not
            // the encrypted form that CreateTimestamp returns.
            return long.TryParse(timestamp, out seconds) && Math.Abs(long.Parse(DateHelper.GetTimeStamp()) - seconds) <= TimestampSeconds;
        }
    }
}
