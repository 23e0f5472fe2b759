/*
 * Wraps DotNetZip to pack one file into a new zip archive, logging any error and returning false
 * instead of throwing.
 */
using System;
using System.Text;
using BRIVEVEL.Utility.Library;
using Ionic.Zip;

namespace BELRETIA.WinService
{
    public static class ZipHelper
    {
        /// <summary>
        /// 将一个文件压缩为zip文件，失败返回false
        /// </summary>
        public static bool Zip(string sourceFilePath, string zipFilePath)
        {
            try
            {
                using (var zip = new ZipFile(Encoding.UTF8))
                {
                    // The empty directory path puts the file at the archive root under its own
                    // name; UTF-8 keeps non-ASCII entry names readable.
                    zip.AddFile(sourceFilePath, "");
                    zip.Save(zipFilePath);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLog("压缩文件失败:" + sourceFilePath + "," + ex.Message);
                return false;
            }
        }
    }
}
