// Stand-in for the Plus key's hidden-area driver, a device that cannot be had here. Each hidden
// area is a folder under DeviceFolder named by its drive letter ("E" for drive "E:\"). With no
// DeviceFolder (appSettings "PlusDeviceFolder") it lists no drive, and it ships no secret:
// GetSecretKey returns only what the area's ".secret<category>" file holds.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace BELRETIA.USBPlus.Library
{
    /// <summary>
    /// 隐藏区文件
    /// </summary>
    public class PlusFileInfo
    {
        public string Name { get; set; }

        /// <summary>
        /// 文件大小(MB)
        /// </summary>
        public double Size { get; set; }
    }

    public static class BELRETIAPlusHandler
    {
        public static string DeviceFolder = ConfigurationManager.AppSettings["PlusDeviceFolder"];

        static string Area(string driveName)
        {
            return Path.Combine(DeviceFolder ?? "", driveName.Substring(0, 1).ToUpper());
        }

        /// <summary>
        /// The driver reloads its codec here; a folder needs none.
        /// </summary>
        public static void UpdateCodec()
        {
        }

        public static List<string> 获取隐藏区驱动器列表()
        {
            if (string.IsNullOrEmpty(DeviceFolder) || !Directory.Exists(DeviceFolder)) return new List<string>();
            return Directory.GetDirectories(DeviceFolder).Select(d => Path.GetFileName(d) + ":\\").ToList();
        }

        public static List<PlusFileInfo> 获取隐藏区文件信息列表(string driveName)
        {
            if (!Directory.Exists(Area(driveName))) return new List<PlusFileInfo>();
            return new DirectoryInfo(Area(driveName)).GetFiles().Where(f => !f.Name.StartsWith("."))
                .Select(f => new PlusFileInfo { Name = f.Name, Size = f.Length / 1024.0 / 1024.0 }).ToList();
        }

        public static void DeleteFile(string driveName, string fileName)
        {
            File.Delete(Path.Combine(Area(driveName), fileName));
        }

        public static bool WriteFile(string driveName, string sourceFilePath)
        {
            try
            {
                File.Copy(sourceFilePath, Path.Combine(Area(driveName), Path.GetFileName(sourceFilePath)), true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string GetSecretKey(string driveName, int category)
        {
            var path = Path.Combine(Area(driveName), ".secret" + category);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }
    }
}
