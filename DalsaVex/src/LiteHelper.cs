/*
 * Keeps records of downloaded cloud files in a LiteDB file named ConfigDB.db in a data folder
 * under the application base directory. Every public method opens its own database through GetDB,
 * works on the collection LiteDB names after DownBELRETIACloudFile, and disposes the database
 * before returning. Failures are turned into false or null results instead of exceptions.
 */
using System;
using LiteDB;
using System.IO;


namespace DalsaVex
{
    public class LiteHelper
    {
        private static LiteDatabase GetDB()
        {
            try
            {
                // The folder is created on first use, so the database file can be created inside
                // it on the first save.
                string path = AppDomain.CurrentDomain.BaseDirectory + @"data\";
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // The connection is opened in Shared mode, so other connections may open the same
                // file.
                return new LiteDatabase(new ConnectionString() { Filename = path + "ConfigDB.db", Connection = ConnectionType.Shared });
            }
            catch (Exception)
            {
                // Returning null makes the callers' GetCollection call throw, and their catch
                // blocks absorb it, so saving or deleting returns false and lookup returns null.
                return null;
            }
        }


        /// <summary>
        /// 存储已下载文件的相关信息
        /// </summary>
        /// <param name="data"></param>
        /// <returns>是否已存储</returns>
        public static bool SaveDownCloudFileInfo(DownBELRETIACloudFile data)
        {
            try
            {
                using (var db = GetDB())
                {
                    var col = db.GetCollection<DownBELRETIACloudFile>();
                    // Save acts as an upsert keyed by Id: the first save of an Id inserts, and a
                    // later save with that Id replaces the stored record.
                    if (col.FindById(data.Id) != null)
                    {
                        col.Update(data.Id, data);
                    }
                    else
                    {
                        col.Insert(data.Id, data);
                    }
                }
                // True is returned only after the using block has disposed the database without an
                // exception.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 获取已下载文件的相关信息
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static DownBELRETIACloudFile GetDownCloudFileInfo(Guid id)
        {
            try
            {
                using (var db = GetDB())
                {
                    var col = db.GetCollection<DownBELRETIACloudFile>();
                    // A missing Id gives null, the same result as a failure.
                    return col.FindById(id);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }



        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="id"></param>
        /// <returns>是否已删除（没有这条记录也算）</returns>
        public static bool DelDownCloudFileInfo(Guid id)
        {
            try
            {
                using (var db = GetDB())
                {
                    var col = db.GetCollection<DownBELRETIACloudFile>();
                    // The bool that Delete returns is ignored, so an absent Id still gives true.
                    col.Delete(id);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        

    }
    /// <summary>
    /// 已下载的知云通文件
    /// </summary>
    public class DownBELRETIACloudFile
    {
        /// <summary>
        /// Used as the document key by saving, lookup and deletion.
        /// </summary>
        public Guid Id { get; set; }
        /// <summary>
        /// 名称
        /// </summary>
        public string ObjectName { get; set; }
        /// <summary>
        /// 上传时间
        /// </summary>
        public DateTime UploadTime { get; set; }
        /// <summary>
        /// 文件大小
        /// </summary>
        public Int64 Size { get; set; }
        /// <summary>
        /// 保存地址
        /// </summary>
        public string FileSavePath { get; set; }
        public string DownUrl { get; set; }
        
    }
}
