/*
 * Stores the backup tool's settings in a LiteDB file named ConfigDB.db under a data folder, with a
 * few plain text files kept beside it, all through static methods of AutoBackConfig. The methods
 * that work on a collection open their own LiteDatabase through GetDB and dispose it in a finally
 * or using block, so no connection stays open between calls. The single settings record, the
 * selected databases, the server connection record, the cloud file records and several
 * presence-only status flags each live in their own collection. The connection string is cached in
 * a static field and rebuilt either from the server record or from pz.txt. AutoBackParamsConfig
 * reads an older JSON settings file, and LoadOldConfig copies that file into the database property
 * by property.
 */
using LiteDB;
using BRIVEVEL.Utility.Library;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace BELRETIA.Config.Library
{
    /// <summary>
    /// 工具参数配置
    /// </summary>
    public class AutoBackConfig
    {
        /// <summary>
        /// 安装路径
        /// </summary>
        public static string BELRETIAPath;

        /// <summary>
        /// ID
        /// </summary>
        public Guid ID { get; set; }

        /// <summary>
        /// 计划任务运行条件
        /// </summary>
        public bool? RunState { get; set; }

        /// <summary>
        /// 绑定码，系统启动时是否执行自动备份
        /// </summary>
        public string BindCode { get; set; }

        /// <summary>
        /// 约定备份存储位置
        /// </summary>
        public bool M1 { get; set; }

        /// <summary>
        /// 约定存放路径（单点登录备份）
        /// </summary>
        public int M1_1 { get; set; }

        /// <summary>
        /// 约定存放路径（网页版备份）
        /// </summary>
        public int M1_2 { get; set; }

        /// <summary>
        /// 指定文件存放路径勾选
        /// </summary>
        public bool M2 { get; set; }

        public bool M2_1 { get; set; }

        public bool M2_2 { get; set; }

        public bool M2_3 { get; set; }

        public bool M2_4 { get; set; }

        public bool M2_5 { get; set; }

        public bool M2_6 { get; set; }

        public bool M2_7 { get; set; }

        public int M2_8 { get; set; }

        public int M2_9 { get; set; }

        public bool M3 { get; set; }

        public int M3_1 { get; set; }

        public int M3_2 { get; set; }

        public int M3_3 { get; set; }

        /// <summary>
        /// 备份位置勾选（用户输入的备份物理地址也应该存储在配置环境中~）
        /// </summary>
        public bool M4 { get; set; }

        public int M4_1 { get; set; }

        /// <summary>
        /// 磁盘卷标
        /// </summary>
        public int M4_2 { get; set; }

        public bool P5 { get; set; }

        public int P5_1 { get; set; }

        /// <summary>
        /// 备份成功后以邮件的方式通知用户
        /// </summary>
        public bool? P5_2 { get; set; }

        /// <summary>
        /// 每周/月（备份盘只保留最近
        /// </summary>
        public bool P6 { get; set; }

        /// <summary>
        /// 备份工具关机后继续备份
        /// </summary>
        public bool P7 { get; set; }

        /// <summary>
        /// 计划任务启用
        /// </summary>
        public bool? P8 { get; set; }

        /// <summary>
        /// 计划任务启用时间,tag 0 周 1 月
        /// </summary>
        public bool? P9 { get; set; }

        /// <summary>
        /// 计划任务启用时间0 周 1 月,对应W
        /// </summary>
        public int? P9_1 { get; set; }

        /// <summary>
        /// 周天数 0 月的日期
        /// </summary>
        public int? P9_2 { get; set; }

        /// <summary>
        /// 时
        /// </summary>
        public int? P9_3 { get; set; }

        /// <summary>
        /// 分
        /// </summary>
        public int? P9_4 { get; set; }

        /// <summary>
        /// 自动执行备份(订单中心导出)
        /// </summary>
        public bool AutoRunBackUp { get; set; }

        /// <summary>
        /// 验证备份文件大小(单位MB)
        /// </summary>
        public bool? VerfyBackUpFileSize { get; set; }

        /// <summary>
        /// 备份工具版本号
        /// </summary>
        public string SoftVersion { get; set; }

        /// <summary>
        /// 软件启动时是否检查备份工具版本更新
        /// </summary>
        public bool UpdateVersion { get; set; }

        /// <summary>
        /// 记住用户名和密码
        /// </summary>
        public bool CloudU_Remember { get; set; }

        /// <summary>
        /// 用户账号
        /// </summary>
        public string CloudU_N { get; set; }

        /// <summary>
        /// 用户密码
        /// </summary>
        public string CloudU_P { get; set; }

        /// <summary>
        /// 日志上传位置
        /// </summary>
        public string MyDocumentsPath { get; set; }

        /// <summary>
        /// 存储日志上传时间
        /// </summary>
        public DateTime? LogUploadDate { get; set; }

        /// <summary>
        /// ERP压缩备份文件保存路径
        /// </summary>
        public string ClearERPDirectory { get; set; }

        /// <summary>
        /// ERP压缩备份文件保存数量
        /// </summary>
        public int ERPBackUpFileRetainNum { get; set; }

        /// <summary>
        /// 压缩备份卡存储数量
        /// </summary>
        public bool? IsCompressBackUpFile { get; set; }

        /// <summary>
        /// 获得数据库连接方式 0 本地 1 远程
        /// </summary>
        public int ConnType { get; set; }

        /// <summary>
        /// Cache behind Connstring. An empty value means either that it has not been built yet or
        /// that the last build failed, and in both cases the next read of Connstring calls
        /// ReadyConnstring again.
        /// </summary>
        static string _Connstring="";

        /// <summary>
        /// 返回数据库连接字符串
        /// </summary>
        public static string Connstring
        {
            get
            {
                if (string.IsNullOrEmpty(_Connstring))
                {
                    // ReadyConnstring reads the settings record through GetAutoBackConfig, so the
                    // first access to Connstring may also insert the default settings record.
                    ReadyConnstring();
                }
                return _Connstring;
            }
        }

        /// <summary>
        /// Opens ConfigDB.db in BELRETIAPath's data folder and creates the folder if needed. Before
        /// the database file exists, it first runs the legacy JSON migration if the old file is
        /// present. It returns null on any failure, and the caller owns the returned database and
        /// must dispose it.
        /// </summary>
        static LiteDatabase GetBELRETIAPathDB()
        {
            try
            {
                // BELRETIAPath is joined to "data\\" with no separator added, so it must end with
                // one. For example, "D:\\Tool\\" gives "D:\\Tool\\data\\", while "D:\\Tool" would
                // give "D:\\Tooldata\\".
                if (!System.IO.Directory.Exists(BELRETIAPath + "data\\"))
                {
                    System.IO.Directory.CreateDirectory(BELRETIAPath + "data\\");
                }
                var databasePath = BELRETIAPath + "data\\ConfigDB.db";

                // This check must come before LiteDatabase is constructed, because opening the
                // database creates the file. Later calls skip the branch while the file exists, so
                // the migration is attempted only when the database file is new.
                if (!System.IO.File.Exists(databasePath))
                {
                    var oldConfigPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\BELRETIAFiles\\Config\\AutoBackParamsConfig.json";
                    if (System.IO.File.Exists(oldConfigPath))
                    {
                        // LoadOldConfig writes through UpdateAutoBackConfig and InserSelectDB, and
                        // both of those use GetDB. The migrated values therefore go into the
                        // ConfigDB.db under the application base directory.
                        LoadOldConfig();
                    }
                }

                // This opens the file under BELRETIAPath, while GetDB opens the one under the
                // application base directory. The two only meet when BELRETIAPath equals that base
                // directory.
                ConnectionString cs = new ConnectionString { Connection = ConnectionType.Shared };
                cs.Filename = databasePath;
                var dbObj = new LiteDatabase(cs);

                return dbObj;
            }
            catch (Exception ex)
            {
                // Any IO or LiteDB error while creating the folder, migrating or opening the file
                // is swallowed and becomes a null return.
                return null;
            }
        }

        /// <summary>
        /// Opens data\\ConfigDB.db under the application base directory and creates the folder
        /// first. Almost every collection method in this class goes through here. A null return
        /// makes those methods give their fallback value (false, an empty list, a fresh object)
        /// instead of throwing.
        /// </summary>
        static LiteDatabase GetDB()
        {
            try
            {
                var dataPath = AppDomain.CurrentDomain.BaseDirectory + "data\\";
                if (!System.IO.Directory.Exists(dataPath))
                {
                    System.IO.Directory.CreateDirectory(dataPath);
                }


                // In LiteDB's Shared mode the file is opened and closed around each operation so
                // that other processes can use the same file. The caller still disposes the
                // LiteDatabase object.
                ConnectionString cs = new ConnectionString { Connection = ConnectionType.Shared };
                cs.Filename = dataPath + "ConfigDB.db";
                var dbObj = new LiteDatabase(cs);

                return dbObj;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Public overload that opens any LiteDB file in Shared mode. Unlike the private overload
        /// it creates no folder. It returns null on failure, and the caller must dispose the
        /// result.
        /// </summary>
        public static LiteDatabase GetDB(string filePath)
        {
            try
            {
                ConnectionString cs = new ConnectionString { Connection = ConnectionType.Shared };
                cs.Filename = filePath;
                var dbObj = new LiteDatabase(cs);

                return dbObj;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the legacy JSON settings into the database. Every public property except DbList
        /// is passed by name to UpdateAutoBackConfig, which opens and closes the database once per
        /// property. Each name in DbList then becomes a SelectedDataBase row through InserSelectDB,
        /// with no category.
        /// </summary>
        static void LoadOldConfig()
        {
            try
            {
                // ReadyConfig returns null when the file is missing, empty or unparsable. In that
                // case GetType throws, and the empty catch ends the migration with nothing copied.
                var oldconfig = AutoBackParamsConfig.ReadyConfig();
                Type t = oldconfig.GetType();
                // DbList has no matching property on AutoBackConfig and is handled below as
                // separate rows. Every other public property here has a same-named property on
                // AutoBackConfig; a name without a match would just be skipped by
                // UpdateAutoBackConfig.
                var ps = t.GetProperties().Where(c => c.Name != "DbList").ToList();
                foreach (var p in ps)
                {
                    var key = p.Name;
                    var v = p.GetValue(oldconfig, null);
                    // Each value is boxed as its declared type, and that type is the same on
                    // AutoBackConfig, so SetValue accepts it; for example, M1_1 arrives as an int.
                    // The bool result is ignored, so a property that fails keeps its previous
                    // value.
                    UpdateAutoBackConfig(key, v);
                }

                var DbList = t.GetProperty("DbList").GetValue(oldconfig, null) as List<string>;
                if (DbList != null)
                {
                    foreach (var dbname in DbList)
                    {
                        // InserSelectDB does not add a second row for a name it already holds, so
                        // a name repeated in the JSON list ends up as a single row.
                        InserSelectDB(dbname);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Writes the current settings record back over the legacy JSON file, but only if that file
        /// already exists; it does not create the file. A missing database, an empty collection or
        /// a write error all end without any message.
        /// </summary>
        static void SaveOldConfig()
        {
            var oldConfigPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\BELRETIAFiles\\Config\\AutoBackParamsConfig.json";
            if (!System.IO.File.Exists(oldConfigPath)) return;

            var db = GetDB();
            if (db == null) return;

            try
            {
                var colect = db.GetCollection<AutoBackConfig>("AutoBackConfig");
                var data = colect.FindAll().FirstOrDefault();
                if (data != null)
                {
                    // The JSON is built from an AutoBackConfig, so it carries fields that
                    // AutoBackParamsConfig does not declare, such as ConnType and the P9 schedule
                    // values, and it has no DbList.
                    string oldContent = JsonHelper.ObjectToJson(data);
                    System.IO.File.WriteAllText(oldConfigPath, oldContent, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 获得配置参数
        /// </summary>
        /// <returns></returns>
        public static AutoBackConfig GetAutoBackConfig()
        {
            var db = GetDB();
            // Without a database the caller gets a blank object whose value-type settings are zero
            // or false. That object is not stored and does not use the defaults below.
            if (db == null) return new AutoBackConfig();

            try
            {
                var colect = db.GetCollection<AutoBackConfig>("AutoBackConfig");
                // Only the first document is read, because the collection is treated as holding a
                // single settings record.
                var data = colect.FindAll().FirstOrDefault();
                if (data == null)
                {
                    // Fixed id for the single settings record. UpdateAutoBackConfig creates its
                    // default under the same id, so whichever method runs first inserts the record
                    // and the other then finds it.
                    Guid id = new Guid("00000000-0000-0000-0000-000000000030");
                    // Defaults for a new install. For example, P9_3 = 20 and P9_4 = 0 set the hour
                    // and minute described in their field comments. ConnType is not set here, so
                    // it stays 0 and ReadyConnstring takes the pz.txt branch.
                    data = new AutoBackConfig
                    {
                        ID = id,
                        BindCode = "",
                        RunState = false,
                        M1 = true,
                        M1_1 = 12,
                        M1_2 = 0,
                        M4_1 = 6,
                        M4_2 = 0,
                        P5 = false,
                        P5_1 = 1,
                        P5_2 = true,
                        P9_1 = 9,
                        P9_2 = 0,
                        P9_3 = 20,
                        P9_4 = 0,
                        AutoRunBackUp = true,
                        UpdateVersion = true,
                        ClearERPDirectory = "",
                        ERPBackUpFileRetainNum = 3,
                        IsCompressBackUpFile = false
                    };
                    // The record is inserted under the fixed id and returned at once, so the
                    // caller sees the defaults without a second read.
                    colect.Insert(id, data);
                }
                return data;
            }
            catch (Exception ex)
            {
                db.Dispose();

                // The error is logged and then rethrown to the caller. ReadyConnstring catches it
                // and leaves the connection string empty.
                Log.WriteLog("获取配置参数出错:" + ex.Message + ", " + ex.StackTrace, false);
                throw ex;
            }
            finally
            {
                db.Dispose();
            }
        }

        /// <summary>
        /// 更新配置参数（所有Key必须与AutoBackConfig的属性名称匹配方可更新）
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool UpdateAutoBackConfig(string key, object value)
        {
            var db = GetDB();
            if (db == null) return false;

            try
            {
                // Sets one property of the single settings record by reflection and saves the
                // whole record. If the collection is empty, a default record is created first.
                var colect = db.GetCollection<AutoBackConfig>("AutoBackConfig");
                var data = colect.FindAll().FirstOrDefault();

                if (data == null)
                {
                    Guid id = new Guid("00000000-0000-0000-0000-000000000030");
                    // This default is not the same as GetAutoBackConfig's. If the record is first
                    // created here, ClearERPDirectory, ERPBackUpFileRetainNum and
                    // IsCompressBackUpFile keep their type defaults of null, 0 and null instead of
                    // "", 3 and false.
                    data = new AutoBackConfig
                    {
                        ID = id,
                        BindCode = "",
                        RunState = false,
                        M1 = true,
                        M1_1 = 12,
                        M1_2 = 0,
                        M4_1 = 6,
                        M4_2 = 0,
                        P5 = false,
                        P5_1 = 1,
                        P5_2 = true,
                        P9_1 = 9,
                        P9_2 = 0,
                        P9_3 = 20,
                        P9_4 = 0,
                        AutoRunBackUp = true,
                        UpdateVersion = true
                    };
                    colect.Insert(id, data);
                }

                Type t = data.GetType();
                // GetProperty matches the exact, case-sensitive name of a public property, so a
                // key such as "p9_3" or an unknown name finds nothing.
                var func = t.GetProperty(key);
                if (func != null)
                {
                    // SetValue needs a value of the property's type. UpdateAutoBackConfig("P9_3",
                    // 21) stores 21 into the int? property, but passing 21L (a long) throws
                    // ArgumentException, which the catch logs and turns into false. Null is
                    // accepted for nullable and reference-type properties.
                    func.SetValue(data, value, null);
                    // Update replaces the stored document that has the same ID, and it returns
                    // false if no such document exists.
                    var result = colect.Update(data);
                    return result;
                }

                // An unknown key returns true without changing anything, so a true result does not
                // prove the key existed. The default record may still have been inserted above.
                return true;
            }
            catch (Exception ex)
            {
                // For the CloudU_P key the value is written to the log as ***, while every other
                // key's value is written as it is.
                Log.WriteLog("更新配置信息出现错误,属性" + key + ",值" + (key == "CloudU_P" ? "***" : value) + ":" + ex.Message + ",StackTrace: " + ex.StackTrace, false);
                return false;
            }
            finally
            {
                db.Dispose();
            }
        }

        /// <summary>
        /// 获取选择的数据库
        /// </summary>
        /// <returns></returns>
        public static List<SelectedDataBase> GetSelectDB()
        {
            var db = GetDB();
            if (db == null) return new List<SelectedDataBase>();

            try
            {
                var colect = db.GetCollection<SelectedDataBase>("SelectedDataBase");
                // Returns every stored row, including rows whose IsChecked is false. A read error
                // also gives an empty list, which looks the same as having no selection.
                var datalist = colect.FindAll().ToList();
                return datalist;
            }
            catch (Exception ex)
            {
                return new List<SelectedDataBase>();
            }
            finally
            {
                db.Dispose();
            }
        }

        /// <summary>
        /// 插入选择的数据库
        /// </summary>
        /// <param name="dbName"></param>
        /// <returns></returns>
        public static bool InserSelectDB(string dbName, int? category = null)
        {
            var db = GetDB();
            if (db == null) return false;

            try
            {
                var colect = db.GetCollection<SelectedDataBase>("SelectedDataBase");
                // Works as an upsert keyed on exact DbName equality, so "Sales" and "sales" become
                // two separate rows.
                var count = colect.Count(c => c.DbName == dbName);

                if (count == 0)
                {
                    // A new row gets a fresh Guid and keeps SelectedDataBase's defaults: IsChecked
                    // and IsMakeOnline are both true, and Size stays null.
                    var data = new SelectedDataBase();
                    data.ID = Guid.NewGuid();
                    data.DbName = dbName;
                    data.Category = category;

                    colect.Insert(data);
                }
                else
                {
                    // For an existing name only Category is overwritten, and it becomes null when
                    // the argument is left out. Size, IsChecked and IsMakeOnline stay as stored.
                    // If several rows share the name, FindOne updates just one of them.
                    var data = colect.FindOne(c => c.DbName == dbName);
                    data.Category = category;
                    colect.Update(data.ID, data);
                }

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                db.Dispose();
            }
        }

        /// <summary>
        /// 删除选择的数据库配置
        /// </summary>
        /// <param name="dbName"></param>
        /// <returns></returns>
        public static bool RemoveSelectDB(string dbName)
        {
            var db = GetDB();
            if (db == null) return false;

            try
            {
                var colect = db.GetCollection<SelectedDataBase>("SelectedDataBase");
                // Only the first row with this name is deleted. The method returns false when no
                // row matches or when the row's ID is Guid.Empty; otherwise it returns whatever
                // Delete reports.
                var dbInfo = colect.Find(c => c.DbName == dbName).FirstOrDefault();
                if (dbInfo != null && dbInfo.ID != Guid.Empty)
                {
                    return colect.Delete(dbInfo.ID);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                db.Dispose();
            }
        }

        /// <summary>
        /// 删除选择的数据库
        /// </summary>
        /// <returns></returns>
        public static bool RemoveAllSelectDB()
        {
            var db = GetDB();
            if (db == null) return false;

            try
            {
                var colect = db.GetCollection<SelectedDataBase>("SelectedDataBase");
                // The predicate is true for every document, so DeleteMany clears the whole
                // collection. The method returns true whether or not any rows existed.
                colect.DeleteMany(c => c.ID != null || c.ID == null);

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                db.Dispose();
            }
        }

        /// <summary>
        /// 更新选择的数据库
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool UpdateSelectDB(SelectedDataBase data)
        {
            var db = GetDB();
            if (db == null) return false;
            try
            {
                var colect = db.GetCollection<SelectedDataBase>("SelectedDataBase");
                // The lookup uses data.ID, not the name, so this method can rename a row. DbName,
                // Size and Category are copied from data, while the stored IsChecked and
                // IsMakeOnline are kept. An unknown ID returns false.
                var dbInfo = colect.FindById(data.ID);
                if (dbInfo != null && dbInfo.ID != Guid.Empty)
                {
                    dbInfo.DbName = data.DbName;
                    dbInfo.Size = data.Size;
                    dbInfo.Category = data.Category;
                    return colect.Update(dbInfo.ID, dbInfo);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                db.Dispose();
            }
        }

        /// <summary>
        /// 准备数据库连接字符串
        /// </summary>
        public static void ReadyConnstring()
        {
            try
            {
                // The data folder is created here so that the pz.txt write further down has a
                // folder to go into.
                if (!System.IO.Directory.Exists(BELRETIAPath + "data\\"))
                {
                    System.IO.Directory.CreateDirectory(BELRETIAPath + "data\\");
                }

                AutoBackConfig ac = GetAutoBackConfig();
                // ConnType 2 builds the string from the server record. Any other value, including
                // the default 0, uses pz.txt.
                if (ac.ConnType == 2)
                {
                    var userConfig = GetServerConnConfig();
                    // A record just created by GetServerConnConfig has a null ServerDbHost and an
                    // empty Uid and Password. Null concatenates as empty, so the result is "Data
                    // Source=;User Id=;PassWord=;". If GetServerConnConfig returns null, reading
                    // its fields throws and the catch empties the cache.
                    _Connstring = "Data Source=" + userConfig.ServerDbHost + ";User Id=" + userConfig.Uid + ";PassWord=" + userConfig.Password + ";";
                }
                else
                {
                    var connstringPath = BELRETIAPath + "data\\pz.txt";
                    if (!System.IO.File.Exists(connstringPath))
                    {
                        // When pz.txt is missing it is created with this default string, so later
                        // reads and manual edits find a file. The default is also used right away.
                        var defaultstr = "Data Source=.;Integrated Security=True;";
                        _Connstring = defaultstr;
                        System.IO.File.WriteAllText(connstringPath, defaultstr, Encoding.UTF8);
                    }
                    else
                    {
                        // The whole text of the file becomes the connection string, including any
                        // trailing newline or spaces.
                        _Connstring = System.IO.File.ReadAllText(connstringPath, Encoding.UTF8);
                    }
                }
            }
            catch (Exception ex)
            {
                // After a failure the cache is empty, so the next read of Connstring runs this
                // method again.
                _Connstring = "";
            }
        }

        /// <summary>
        /// 保存数据库连接字符串到文件
        /// </summary>
        /// <param name="connstring"></param>
        public static void SaveConnstring(string connstring)
        {
            try
            {
                // The file is written before the cache is set, so a failed write leaves both
                // unchanged. This method does not create the data folder, so the folder must
                // already exist. With ConnType 2 the saved text is used until ReadyConnstring
                // rebuilds the string from the server record.
                System.IO.File.WriteAllText(BELRETIAPath + "data\\pz.txt", connstring, Encoding.UTF8);
                _Connstring = connstring;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 获取绑定码
        /// </summary>
        /// <returns></returns>
        public static string GetBindCode()
        {
            try
            {
                if (!System.IO.Directory.Exists(BELRETIAPath + "data\\"))
                {
                    System.IO.Directory.CreateDirectory(BELRETIAPath + "data\\");
                }
                // The first call creates an empty file and returns "". Later calls read "" until
                // SaveBindCode stores a value.
                if (!System.IO.File.Exists(BELRETIAPath + "data\\zybbindcode.txt"))
                {
                    System.IO.File.AppendAllText(BELRETIAPath + "data\\zybbindcode.txt", "", Encoding.UTF8);
                    return "";
                }
                else
                {
                    // The whole file text is returned unchanged, with no trimming.
                    return System.IO.File.ReadAllText(BELRETIAPath + "data\\zybbindcode.txt", Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// 保存绑定码
        /// </summary>
        /// <param name="bindcode"></param>
        public static void SaveBindCode(string bindcode)
        {
            try
            {
                if (!System.IO.Directory.Exists(BELRETIAPath + "data\\zybbindcode.txt"))
                {
                    System.IO.Directory.CreateDirectory(BELRETIAPath + "data\\");
                }
                // The file is overwritten completely, so GetBindCode returns exactly this text
                // afterwards.
                System.IO.File.WriteAllText(BELRETIAPath + "data\\zybbindcode.txt", bindcode, Encoding.UTF8);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 获取是否保存备份配置
        /// </summary>
        /// <returns></returns>
        public static bool GetPlusWriteStatus()
        {
            var db = GetDB();
            if (db == null) return false;
            try
            {
                // The flag is just whether any PlusWiteStatus document exists; the document's Id
                // carries no meaning.
                var colect = db.GetCollection<PlusWiteStatus>();
                var status = colect.Count();
                if (status > 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                db.Dispose();
            }
        }

        /// <summary>
        /// 保存备份配置
        /// </summary>
        /// <returns></returns>
        public static bool UpdatePlusWriteStatus(bool status)
        {
            var db = GetDB();
            if (db == null) return false;
            try
            {
                var colect = db.GetCollection<PlusWiteStatus>();
                // When the flag is set, a document is inserted only if the collection is empty, so
                // repeated calls keep one document. When it is cleared, all documents are deleted.
                if (status)
                {
                    if (colect.Count() == 0)
                    {
                        var data = new PlusWiteStatus();
                        data.Id = Guid.NewGuid();
                        colect.Insert(data.Id, data);
                    }
                    return true;
                }
                else
                {
                    if (colect.Count() > 0)
                    {
                        // c.Id != null is true for every Guid, so every document is removed. False
                        // is returned only when the count was positive but nothing was deleted.
                        var result = colect.DeleteMany(c => c.Id != null);
                        if (result > 0) return true;
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                db.Dispose();
            }
        }

        public static ServerConnConfig GetServerConnConfig()
        {
            // There is no null check here. If GetDB fails, GetCollection throws inside the try,
            // and the call returns null through the catch.
            var db = GetDB();

            try
            {
                var colect = db.GetCollection<ServerConnConfig>();
                // Returns the first record with a non-empty id. If there is none, a record is
                // inserted with an empty Uid, Password and ServerHost, while ServerDbHost and
                // ServerBackUpPath stay null. So a read can write, and callers get a stored record
                // unless an error occurs.
                var data = colect.FindOne(c => c.id != Guid.Empty);
                if (data == null)
                {
                    data = new ServerConnConfig();
                    data.id = Guid.NewGuid();
                    data.Password = string.Empty;
                    data.ServerHost = string.Empty;
                    data.Uid = string.Empty;

                    colect.Insert(data);
                }
                return data;
            }
            catch
            {
                return null;
            }
            finally
            {
                db?.Dispose();
            }
        }

        public static bool SaveServerConnConfig(ServerConnConfig config)
        {
            var db = GetDB();

            try
            {
                var colect = db.GetCollection<ServerConnConfig>();
                // Update saves every field of config over the matching stored document. If no
                // document matches, it returns false and nothing is inserted.
                var result = colect.Update(config);
                if (result)
                {
                    // The cached connection string is rebuilt only after a successful save, so a
                    // ConnType 2 setup picks up the new host and credentials at once.
                    ReadyConnstring();
                }
                return result;
            }
            catch
            {
                return false;
            }
            finally
            {
                db?.Dispose();
            }
        }

        /// <summary>
        /// 获取本地备份是否上传备份至OSS
        /// </summary>
        /// <returns></returns>
        public static bool GetBackUpOSSStatus()
        {
            var db = GetDB();
            if (db == null) return false;

            try
            {
                var colect = db.GetCollection<BackUpOssStatus>();
                // Uses the same presence flag as GetPlusWriteStatus: any BackUpOssStatus document
                // means true.
                var status = colect.Count();
                if (status > 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                db.Dispose();
            }
        }

        /// <summary>
        /// 记录本地备份上传备份文件日志
        /// </summary>
        /// <returns></returns>
        public static bool UpdateBackUpOSSStatus(bool status)
        {
            var db = GetDB();
            if (db == null) return false;
            try
            {
                // Uses the same pattern as UpdatePlusWriteStatus: setting the flag keeps at most
                // one document when starting empty, and clearing it removes all of them.
                var colect = db.GetCollection<BackUpOssStatus>();
                if (status)
                {
                    if (colect.Count() == 0)
                    {
                        var data = new BackUpOssStatus();
                        data.Id = Guid.NewGuid();
                        colect.Insert(data.Id, data);
                    }
                    return true;
                }
                else
                {
                    if (colect.Count() > 0)
                    {
                        // The predicate matches every document, so clearing the flag always
                        // empties the collection.
                        var result = colect.DeleteMany(c => c.Id != null);
                        if (result > 0) return true;
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                db.Dispose();
            }
        }

        public static bool GetServerFileSynchStatus()
        {
            // Unlike the other status readers, there is no null check. A failed open reaches the
            // catch and returns false.
            var db = GetDB();
            try
            {
                var colect = db.GetCollection<ServerFileSynchStatus>();
                // Any ServerFileSynchStatus document counts as true.
                var status = colect.Count();
                if (status > 0)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                db?.Dispose();
            }
        }

        /// <param name="status"></param>
        /// <returns></returns>
        public static bool SaveServerFileSynchStatus(bool status)
        {
            var db = GetDB();
            if (db == null) return false;
            try
            {
                // Uses the same set/clear pattern as the other status flags, with the record's
                // Guid stored in the lowercase id property.
                var colect = db.GetCollection<ServerFileSynchStatus>();
                if (status)
                {
                    if (colect.Count() == 0)
                    {
                        var data = new ServerFileSynchStatus();
                        data.id = Guid.NewGuid();
                        colect.Insert(data.id, data);
                    }
                    return true;
                }
                else
                {
                    if (colect.Count() > 0)
                    {
                        var result = colect.DeleteMany(c => c.id != null);
                        if (result > 0) return true;
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                db.Dispose();
            }
        }

        /// <summary>
        /// 获取备份压缩文件日志
        /// </summary>
        /// <returns></returns>
        public static bool GetZipBackUpFileStatus()
        {
            var db = GetDB();
            if (db == null) return false;

            try
            {
                var colect = db.GetCollection<ZipBackUpFileStatus>();
                // Any ZipBackUpFileStatus document counts as true.
                var status = colect.Count();
                if (status > 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                db.Dispose();
            }
        }

        /// <summary>
        /// 记录备份压缩文件日志
        /// </summary>
        /// <returns></returns>
        public static bool UpdateZipBackUpFileStatus(bool status)
        {
            var db = GetDB();
            if (db == null) return false;
            try
            {
                // Setting the flag inserts a single document only when none exists, and clearing
                // it deletes every document. Clearing an already empty collection returns true.
                var colect = db.GetCollection<ZipBackUpFileStatus>();
                if (status)
                {
                    if (colect.Count() == 0)
                    {
                        var data = new ZipBackUpFileStatus();
                        data.Id = Guid.NewGuid();
                        colect.Insert(data.Id, data);
                    }
                    return true;
                }
                else
                {
                    if (colect.Count() > 0)
                    {
                        var result = colect.DeleteMany(c => c.Id != null);
                        if (result > 0) return true;
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                db.Dispose();
            }
        }

        /// <summary>
        /// 存储登陆信息
        /// </summary>
        public static void SaveBELRETIACloudInfo(BELRETIACloudInfo data)
        {
            try
            {
                // If GetDB returned null, the NullReferenceException is swallowed by the catch and
                // nothing is saved.
                using (var db = GetDB())
                {
                    var col = db.GetCollection<BELRETIACloudInfo>();
                    // Upserts by data.Id: an existing record is replaced as a whole, and otherwise
                    // the record is inserted under that id.
                    var oldData = col.FindById(data.Id);
                    {
                        if (oldData != null)
                            col.Update(data.Id, data);
                        else
                            col.Insert(data.Id, data);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns null when the lookup throws. Also returns null when no record has this UserId.
        /// </summary>
        public static BELRETIACloudInfo GetBELRETIACloudInfo(string sn)
        {
            try
            {
                using (var db = GetDB())
                {
                    var col = db.GetCollection<BELRETIACloudInfo>();
                    // sn is compared with UserId by exact equality. If several records share that
                    // UserId, FindOne returns only one of them.
                    var data = col.FindOne(c => c.UserId == sn);
                    return data;
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// 存储云文件下载信息
        /// </summary>
        public static void SaveDownCloudFileInfo(DownBELRETIACloudFile data)
        {
            try
            {
                // Any failure, including a null database, is swallowed and the record is silently
                // not stored.
                using (var db = GetDB())
                {
                    var col = db.GetCollection<DownBELRETIACloudFile>();
                    // Upserts by Id in the same way as SaveBELRETIACloudInfo, replacing every
                    // field of a record that is already stored.
                    var oldData = col.FindById(data.Id);
                    {
                        if (oldData != null)
                            col.Update(data.Id, data);
                        else
                            col.Insert(data.Id, data);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        public static DownBELRETIACloudFile GetDownCloudFileInfo(Guid id)
        {
            try
            {
                // A missing id or any failure yields null.
                using (var db = GetDB())
                {
                    var col = db.GetCollection<DownBELRETIACloudFile>();
                    var data = col.FindById(id);
                    return data;
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public static void DelDownCloudFileInfo(Guid id)
        {
            try
            {
                // Deleting an id that is not stored is swallowed the same way as any other failure.
                using (var db = GetDB())
                {
                    var col = db.GetCollection<DownBELRETIACloudFile>();
                    // Delete returns false for an id that is not stored. That result is dropped,
                    // so callers cannot tell a removal from a no-op.
                    col.Delete(id);
                }
            }
            catch (Exception ex)
            {
            }
        }
    }

    /// <summary>
    /// 已经选择的数据库
    /// </summary>
    public class SelectedDataBase
    {
        /// <summary>
        /// Set to a fresh Guid by InserSelectDB. RemoveSelectDB and UpdateSelectDB treat Guid.Empty
        /// as meaning no row.
        /// </summary>
        public Guid ID { get; set; }

        /// <summary>
        /// The key that InserSelectDB and RemoveSelectDB look up by exact equality. UpdateSelectDB
        /// can change it, because that method looks rows up by ID.
        /// </summary>
        public string DbName { get; set; }

        /// <summary>
        /// 备份文件大小
        /// </summary>
        public int? Size { get; set; }

        /// <summary>
        /// 备份分类（0总中心数据库，1自定义-总中心，2ERP）
        /// </summary>
        public int? Category { get; set; }

        /// <summary>
        /// 是否勾选备份：备份任务只备份勾选的账套，已经选择（InserSelectDB）的账套即为勾选
        /// </summary>
        public bool IsChecked { get; set; } = true;

        /// <summary>
        /// 是否按所选账套备份：勾选的账套全为true时按所选列表备份；有为false的，只要有一个为true，改为备份服务器上的全部数据库
        /// </summary>
        public bool IsMakeOnline { get; set; } = true;
    }

    /// <summary>
    /// 上传服务器文件日志
    /// </summary>
    public class ServerFileSynchStatus
    {
        /// <summary>
        /// Only whether a document exists matters; SaveServerFileSynchStatus fills this with a new
        /// Guid.
        /// </summary>
        public Guid id { get; set; }
    }

    /// <summary>
    /// 是否保存备份文件者份配置文件
    /// </summary>
    public class PlusWiteStatus
    {
        /// <summary>
        /// Only whether a document exists matters to GetPlusWriteStatus.
        /// </summary>
        public Guid Id { get; set; }
    }

    /// <summary>
    /// 本地备份自动上传备份文件值日志
    /// </summary>
    public class BackUpOssStatus
    {
        /// <summary>
        /// Only whether a document exists matters to GetBackUpOSSStatus.
        /// </summary>
        public Guid Id { get; set; }
    }

    /// <summary>
    /// 本地备份自动压缩备份文件值日志
    /// </summary>
    public class ZipBackUpFileStatus
    {
        /// <summary>
        /// Only whether a document exists matters to GetZipBackUpFileStatus.
        /// </summary>
        public Guid Id { get; set; }
    }

    /// <summary>
    /// 备份服务器连接配置
    /// </summary>
    public class ServerConnConfig
    {
        /// <summary>
        /// GetServerConnConfig picks the first record whose id is not Guid.Empty and gives a new
        /// record a fresh Guid.
        /// </summary>
        public Guid id { get; set; }

        /// <summary>
        /// 备份服务器数据库地址（从订单中心复制）
        /// </summary>
        public string ServerDbHost { get; set; }

        /// <summary>
        /// 备份服务器主机名称(本地主机ip也可)
        /// </summary>
        public string ServerHost { get; set; }

        /// <summary>
        /// 备份文件备份存储位置
        /// </summary>
        public string ServerBackUpPath { get; set; }

        /// <summary>
        /// 备份服务器数据库账号
        /// </summary>
        public string Uid { get; set; }

        /// <summary>
        /// 备份服务器数据库密码
        /// </summary>
        public string Password { get; set; }
    }

    /// <summary>
    /// 工具备份参数
    /// </summary>
    public class AutoBackParamsConfig
    {
        /// <summary>
        /// 配置文件路径
        /// </summary>
        private static string _configdirectorypath;

        /// <summary>
        /// 工具配置文件统一存储路径
        /// </summary>
        private static string ConfigDirectoryPath
        {
            get
            {
                // The path is computed on first use from the user's Personal (Documents) folder
                // and then reused. It is the same folder that GetBELRETIAPathDB and SaveOldConfig
                // check for the legacy JSON file.
                if (string.IsNullOrEmpty(_configdirectorypath))
                {
                    _configdirectorypath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\BELRETIAFiles" + "\\Config";
                }
                return _configdirectorypath;
            }
        }

        /// <summary>
        /// 计划任务运行条件
        /// </summary>
        public bool? RunState { get; set; }

        /// <summary>
        /// 绑定码，系统启动时是否执行自动备份
        /// </summary>
        public string BindCode { get; set; }

        /// <summary>
        /// 约定备份存储位置
        /// </summary>
        public bool M1 { get; set; }

        /// <summary>
        /// 约定存放路径（单点登录备份）
        /// </summary>
        public int M1_1 { get; set; }

        /// <summary>
        /// 约定存放路径（网页版备份）
        /// </summary>
        public int M1_2 { get; set; }

        /// <summary>
        /// 指定文件存放路径勾选
        /// </summary>
        public bool M2 { get; set; }

        public bool M2_1 { get; set; }

        public bool M2_2 { get; set; }

        public bool M2_3 { get; set; }

        public bool M2_4 { get; set; }

        public bool M2_5 { get; set; }

        public bool M2_6 { get; set; }

        public bool M2_7 { get; set; }

        public int M2_8 { get; set; }

        public int M2_9 { get; set; }

        public bool M3 { get; set; }

        public int M3_1 { get; set; }

        public int M3_2 { get; set; }

        public int M3_3 { get; set; }

        /// <summary>
        /// 备份位置勾选（用户输入的备份物理地址也应该存储在配置环境中~）
        /// </summary>
        public bool M4 { get; set; }

        public int M4_1 { get; set; }

        /// <summary>
        /// 磁盘卷标
        /// </summary>
        public int M4_2 { get; set; }

        public bool P5 { get; set; }

        public int P5_1 { get; set; }

        /// <summary>
        /// 每周/月（备份盘只保留最近
        /// </summary>
        public bool P6 { get; set; }

        /// <summary>
        /// 备份工具关机后继续备份
        /// </summary>
        public bool P7 { get; set; }

        /// <summary>
        /// 自动执行备份(订单中心导出)
        /// </summary>
        public bool AutoRunBackUp { get; set; }

        /// <summary>
        /// 备份工具版本号
        /// </summary>
        public string SoftVersion { get; set; }

        /// <summary>
        /// 软件启动时是否检查备份工具版本更新
        /// </summary>
        public bool UpdateVersion { get; set; }

        /// <summary>
        /// 记住用户名和密码
        /// </summary>
        public bool CloudU_Remember { get; set; }

        /// <summary>
        /// 用户账号
        /// </summary>
        public string CloudU_N { get; set; }

        /// <summary>
        /// 用户密码
        /// </summary>
        public string CloudU_P { get; set; }

        /// <summary>
        /// 选中的数据库名称，根据前台数据库选中情况实时变动
        /// </summary>
        public List<string> DbList { get; set; }

        /// <summary>
        /// 读取配置信息
        /// </summary>
        /// <returns></returns>
        public static AutoBackParamsConfig ReadyConfig()
        {
            // Returns null for a missing file, empty text or content that JsonHelper cannot parse.
            // ReadAllText is outside the try, so an IO error goes up to the caller, and
            // LoadOldConfig swallows it.
            var path = ConfigDirectoryPath + "\\AutoBackParamsConfig.json";
            if (!System.IO.File.Exists(path))
            {
                return null;
            }
            else
            {
                var str = System.IO.File.ReadAllText(path);
                if (!string.IsNullOrEmpty(str))
                {
                    try
                    {
                        var config = JsonHelper.JsonToObject<AutoBackParamsConfig>(str);
                        return config;
                    }
                    catch (Exception ex)
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// Record of a cloud file download. It is stored in LiteDB keyed by Id through
    /// SaveDownCloudFileInfo, read back with GetDownCloudFileInfo and removed with
    /// DelDownCloudFileInfo.
    /// </summary>
    public class DownBELRETIACloudFile
    {
        /// <summary>
        /// 文件编号
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// 文件名称
        /// </summary>
        public string ObjectName { get; set; }

        /// <summary>
        /// 上传日期
        /// </summary>
        public DateTime UploadTime { get; set; }

        /// <summary>
        /// 文件大小
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// 下载后的保存路径
        /// </summary>
        public string FileSavePath { get; set; }

        /// <summary>
        /// 文件下载链接
        /// </summary>
        public string DownUrl { get; set; }
    }
}
