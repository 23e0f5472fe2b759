/*
 * Addresses and version strings are read from appSettings once, when the class is first used, and
 * each falls back to a built-in default when its key is absent. The fields are public and
 * writable, so a later assignment replaces the configured value for the whole process.
 * ClientHttpHost ends with '?' so that sign=... can be appended directly.
 */
using System.Configuration;

namespace BELRETIA.WinService.Logics
{
    /// <summary>
    /// 软件版本与服务器、客户端地址(appSettings中同名设置)
    /// </summary>
    public static class CommParams
    {
        /// <summary>
        /// 备份工具版本号
        /// </summary>
        public static string ClientSoftVersion = Setting("ClientSoftVersion", "1.0.0.0");

        /// <summary>
        /// 远程备份服务器端口
        /// </summary>
        public static string RemoteServerPort = Setting("RemoteServerPort", "8737");

        public static string BELRETIABackUpServerHost = Setting("BELRETIABackUpServerHost", "http://127.0.0.1:8740/BackUpServer/");

        public static string BELRETIABackUpServerHost2 = Setting("BELRETIABackUpServerHost2", "http://127.0.0.1:8740/BackUpServer2/");

        public static string BELRETIAServiceHost = Setting("BELRETIAServiceHost", "http://127.0.0.1:8740/Service/");

        public static string BELRETIACloudServerHost = Setting("BELRETIACloudServerHost", "http://127.0.0.1:8740/Cloud/");

        /// <summary>
        /// 客户端http监听地址，后接sign=...
        /// </summary>
        public static string ClientHttpHost = Setting("ClientHttpHost", "http://127.0.0.1:8736/BELRETIAClient/?");

        internal static string Setting(string key, string defaultValue)
        {
            // Only a missing key falls back; a key that is present with an empty value returns the
            // empty string.
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }
    }
}
