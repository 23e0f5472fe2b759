/*
 * Keeps backup bookkeeping in three LiteDB files. Backup records, pending file-write records and
 * server file and part info go in a shared database under BELRETIAPath. Backup schedules,
 * last-backup times and conventions go in a password-protected database under the application base
 * directory, and cloud file info goes in a third one there. Each public method opens its own
 * connection through a private factory, does one job and disposes the connection in finally, so
 * nothing stays open between calls. Methods that change backup records then queue SaveDataToJson,
 * which rewrites JSON mirrors of the record list. LoadOldData reads those mirrors back into the
 * database, and GetRecords calls it first when a driver DLL is missing.
 */
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
using BRIVEVEL.Utility.Library;
using BELRETIA.USBPlus.Library;
using BELRETIA.USB.Library;
using BELRETIA.Config.Library;

namespace BELRETIA.DB.Library
{
	public class LiteDBHelper
	{
		/// <summary>
		/// Root prefix joined straight to "data\\" and "BELRETIAFiles\\..." with no separator
		/// added, so it must end with a path separator. DeleteRecordByOverDate also reads its first
		/// character as a drive identifier.
		/// </summary>
		public static string BELRETIAPath { get; set; }

		/// <summary>
		/// The record operations each start a SaveDataToJson task: one writes the JSON mirrors at a time.
		/// </summary>
		private static readonly object SaveJsonLock = new object();

		/// <summary>
		/// Opens BELRETIAPath + "data\\BELRETIABackUpDB.db", creating the folder first. Any
		/// exception is swallowed and null is returned, so callers either test for null or end up
		/// in their own catch.
		/// </summary>
		private static LiteDatabase GetDB()
		{
			try
			{
				if (!Directory.Exists(BELRETIAPath + "data\\"))
				{
					Directory.CreateDirectory(BELRETIAPath + "data\\");
				}
				var path = BELRETIAPath + "data\\" + "BELRETIABackUpDB.db";
				// LiteDB's Shared mode opens the file only for the length of each operation and
				// coordinates access with a mutex. Several short-lived connections from this class
				// and other processes can therefore use the same file.
				var connSrc = new ConnectionString { Connection = ConnectionType.Shared };
				connSrc.Filename = path;
				var db = new LiteDatabase(connSrc);
				return db;
			}
			catch (Exception ex)
			{
				return null;
			}
		}

		/// <summary>
		/// Opens the password-protected BackupDB.db under the application base directory, not under
		/// BELRETIAPath. LastBackUpTime, NextBackUpTime and BackUpConvention data live here, and
		/// like GetDB it returns null on any failure.
		/// </summary>
		private static LiteDatabase GetLocalhostDB()
		{
			try
			{
				var path = AppDomain.CurrentDomain.BaseDirectory + "data\\";
				if (!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}
				var connSrc = new ConnectionString { Connection = ConnectionType.Shared };
				connSrc.Password= "YOUR_LOCAL_DB_PASSWORD";
				connSrc.Filename = path + "BackupDB.db";
				var db = new LiteDatabase(connSrc);

				return db;
			}
			catch (Exception ex)
			{
				return null;
			}
		}

		/// <summary>
		/// 20240926之前版本使用独占打开数据库，20240926之后版本使用共享打开数据库，所以需要将数据从之前的数据库中读出来保存至非独占的数据库里
		/// </summary>
		public static void LoadOldData()
		{
			// Nothing is imported when the backup database can't be opened; otherwise the
			// connection is disposed in finally whatever happens below.
			var belretiaBackupDB = GetDB();//打开备份DB
			if (belretiaBackupDB == null)
			{
				return;
			}
			try
			{
				var localBackCollention = belretiaBackupDB.GetCollection<BackUpRecord>();

				// The first of two JSON sources, under BELRETIAPath. The second, under the
				// configured documents path, goes through the same steps further down.
				var jsonPath = BELRETIAPath + "BELRETIAFiles\\Data\\AutoBackUpDB.json";//自动备份文件

				//检查自动备份文件是否存在，不存在则创建一个；因为后面需要做文件更新所以必须确保这个文件存在
				if (!File.Exists(jsonPath))
				{
					try
					{
						// File.Create is closed right away so the file exists. The FileStream with
						// FileMode.Create then overwrites it with an empty BackUpDB whose
						// BackUpRecord list is empty. A failure here is ignored, and the
						// File.Exists check below decides whether reading goes ahead.
						File.Create(jsonPath).Close();
						var content = new BackUpDB();
						content.BackUpRecord = new List<BackUpRecord>();
						var json = JsonHelper.ObjectToJson(content);
						byte[] bytes = Encoding.UTF8.GetBytes(json);
						FileStream fs = new FileStream(jsonPath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
						fs.Write(bytes, 0, bytes.Length);
						fs.Close();
					}
					catch (Exception ex) { }
				}
				if (File.Exists(jsonPath))//如果自动备份文件存在
				{
					var resource = File.ReadAllText(jsonPath);
					if (!string.IsNullOrEmpty(resource))
					{
						var dto = JsonHelper.JsonToObject<BackUpDB>(resource);
						if (dto != null)
							foreach (var item in dto.BackUpRecord)
							{
								// Each imported timestamp is moved back eight hours before
								// matching, so a record stamped 10:00 in the JSON is compared and
								// stored as 02:00.
								item.BackUpTimer = item.BackUpTimer.AddHours(-8);
								// Imported records are flagged as already written.
								item.IsWrited = true;
								// A record is skipped when its Id already exists. Otherwise the
								// fallback match below decides.
								var model = localBackCollention.FindById(item.Id);
								if (model == null)
								{
									// Duplicate rule shared with InsertRecord: same DbName with
									// the same (shifted) BackUpTimer, or the same non-empty
									// DbBackUpName. An empty DbBackUpName never matches on the
									// name alone.
									var lmodel = localBackCollention.FindAll().FirstOrDefault(c => (c.DbName == item.DbName && c.BackUpTimer == item.BackUpTimer) || (!String.IsNullOrEmpty(item.DbBackUpName) && c.DbBackUpName == item.DbBackUpName));
									if (lmodel == null)
									{
										// The record is stored under a freshly generated Guid key
										// rather than item.Id. A second import of the same JSON
										// won't find it by Id, so the fallback match above is what
										// keeps records from being added twice.
										localBackCollention.Upsert(Guid.NewGuid(), item);
									}
								}
							}
					}	
				}
				// The documents path comes from the auto-backup configuration, and a missing file
				// there is created empty just like the first source.
				var tempdoumentPath = BELRETIA.Config.Library.AutoBackConfig.GetAutoBackConfig().MyDocumentsPath;
				var json2Path = tempdoumentPath + "\\BELRETIAFiles\\Data\\AutoBackUpDB.json";//自动备份文件
				if (!File.Exists(json2Path))
				{
					try
					{
						File.Create(json2Path).Close();
						var content = new BackUpDB();
						content.BackUpRecord = new List<BackUpRecord>();
						var json = JsonHelper.ObjectToJson(content);
						byte[] bytes = Encoding.UTF8.GetBytes(json);
						FileStream fs = new FileStream(tempdoumentPath + "\\BELRETIAFiles\\Data\\AutoBackUpDB.json", FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
						fs.Write(bytes, 0, bytes.Length);
						fs.Close();
					}
					catch (Exception ex) { }
				}
				if (File.Exists(tempdoumentPath + "\\BELRETIAFiles\\Data\\AutoBackUpDB.json"))//如果自动备份文件存在
				{
					// Read as UTF-8, matching how SaveDataToJson writes this file.
					var resource = File.ReadAllText(tempdoumentPath + "\\BELRETIAFiles\\Data\\AutoBackUpDB.json", Encoding.UTF8);
					if (!string.IsNullOrEmpty(resource))
					{
						var dto = JsonHelper.JsonToObject<BackUpDB>(resource);
						if (dto != null)
							foreach (var item in dto.BackUpRecord)
							{
								item.BackUpTimer = item.BackUpTimer.AddHours(-8);
								item.IsWrited = true;
								var model = localBackCollention.FindById(item.Id);
								if (model == null)
								{
									var lmodel = localBackCollention.FindAll().FirstOrDefault(c => (c.DbName == item.DbName && c.BackUpTimer == item.BackUpTimer) || (!String.IsNullOrEmpty(item.DbBackUpName) && c.DbBackUpName == item.DbBackUpName));
									if (lmodel == null)
									{
										localBackCollention.Upsert(Guid.NewGuid(), item);
									}
								}
							}	
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure from either source, such as an unreadable file or a null
				// BackUpRecord list, ends the whole import with a log entry. Records already
				// upserted stay in the database.
				Log.WriteLog("加载以前版本备份记录出错:" + ex.Message + ",StackTrace: " + ex.StackTrace);
			}
			finally
			{
				belretiaBackupDB.Dispose();
			}
		}

		/// <summary>
		/// Reads every backup record and discards them. Any error, including the one raised when
		/// GetDB returned null, is rethrown to the caller, so SaveDataToOldVersion uses it as a
		/// probe before its own read.
		/// </summary>
		public static void TestReadRecords()
		{
			var belretiaBackupDB = GetDB();
			try
			{
				var zytcol = belretiaBackupDB.GetCollection<BackUpRecord>();

				var locallist = zytcol.FindAll().ToList();
			}
			catch (Exception ex)
			{
				throw;
			}
			finally
			{
				belretiaBackupDB?.Dispose();
			}
		}

		/// <summary>
		/// Rewrites the JSON mirrors from the database. Successful records go to AutoBackUpDB.json
		/// under both BELRETIAPath and the documents path, and failed ones go to
		/// FailBackUpRecord.json in the documents path only.
		/// </summary>
		public static void SaveDataToJson()
		{
			var driver = USBSerialNumber.GetZYBDriverName();
			// A LiteDB.dll beside the USB driver path makes this a no-op, so no mirror is written
			// at all.
			if (File.Exists(driver + "LiteDB.dll"))
			{
				return;//过度过程，使用新阅读器程序，不再保存旧版本数据
			}

			var belretiaBackupDB = GetDB();
			if (belretiaBackupDB == null)
			{
				return;
			}
			// The lock is taken only after the null check. Every path past this point reaches the
			// finally that releases it, so moving the Enter above the early return would leave the
			// lock held.
			System.Threading.Monitor.Enter(SaveJsonLock);
			try
			{
				var jsonPath = BELRETIAPath + "BELRETIAFiles\\Data\\AutoBackUpDB.json";
				if (!Directory.Exists(BELRETIAPath + "BELRETIAFiles\\Data\\"))
				{
					Directory.CreateDirectory(BELRETIAPath + "BELRETIAFiles\\Data\\");
				}
				var localAutoBackUpList = new List<BackUpRecord>();
				var FailBackUpRecordList = new List<FailBackUpRecord>();
				var list = belretiaBackupDB.GetCollection<BackUpRecord>().FindAll().ToList();
				// A record with an empty DbBackUpName produced no backup file and counts as a
				// failure. For DbName "A" and Remark "x" the failure entry's display name becomes
				// "【A】备份失败 x", and its Id is Guid.Empty.
				var failedList = list.Where(c => String.IsNullOrEmpty(c.DbBackUpName)).ToList();
				foreach (var item in failedList)
				{
					var record = new FailBackUpRecord();
					record.BackUpCate = item.BackUpCate;
					record.BackUpTimer = item.BackUpTimer;
					record.BackUpType = item.BackUpType;
					record.DbBackUpName = "【" + item.DbName + "】备份失败 " + item.Remark;
					record.DbName = item.DbName;
					record.Remark = item.Remark;
					record.Id = Guid.Empty;
					FailBackUpRecordList.Add(record);
				}
				var data = new BackUpDB();
				// Only records with a DbBackUpName go into the AutoBackUpDB.json list, so the two
				// output files never share a record.
				localAutoBackUpList = list.Where(c => !String.IsNullOrEmpty(c.DbBackUpName)).ToList();
				data.BackUpRecord = localAutoBackUpList;
				var json = JsonHelper.ObjectToJson(data);
				byte[] recordBytes = Encoding.UTF8.GetBytes(json);
				// FileMode.Create truncates any existing file before the new bytes are written.
				// FileShare.ReadWrite lets other readers and writers keep the file open meanwhile.
				var fs = new FileStream(jsonPath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
				fs.Write(recordBytes, 0, recordBytes.Length);
				fs.Close();

				var doumentPath = BELRETIA.Config.Library.AutoBackConfig.GetAutoBackConfig().MyDocumentsPath;
				var doumentTempPath = doumentPath + "\\BELRETIAFiles\\Data\\";
				if (!Directory.Exists(doumentTempPath))
				{
					Directory.CreateDirectory(doumentTempPath);
				}

				// A fresh BackUpDB carries only the failure list, so FailBackUpRecord.json holds
				// no successful records.
				data = new BackUpDB();
				data.FailBackUpRecord = FailBackUpRecordList;
				var failedJson = JsonHelper.ObjectToJson(data);
				byte[] failedBytes = Encoding.UTF8.GetBytes(failedJson);
				FileStream failedFs = new FileStream(doumentTempPath+"FailBackUpRecord.json", FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
				failedFs.Write(failedBytes, 0, failedBytes.Length);
				failedFs.Close();

				// The documents copy of AutoBackUpDB.json gets exactly the bytes written to the
				// BELRETIAPath copy.
				FileStream documentFs = new FileStream(doumentTempPath+"AutoBackUpDB.json", FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
				documentFs.Write(recordBytes, 0, recordBytes.Length);
				documentFs.Close();
			}
			catch (Exception ex)
			{
				Log.WriteLog("保存备份信息至JSON出错:" + ex.Message + ",StackTrace:" + ex.StackTrace);
			}
			finally
			{
				belretiaBackupDB.Dispose();
				System.Threading.Monitor.Exit(SaveJsonLock);
			}
		}

		/// <summary>
		/// Writes AutoBackUpDB.json under BELRETIAPath and FailBackUpRecord.json under the
		/// documents path, splitting records the same way SaveDataToJson does. It does not take
		/// SaveJsonLock and writes no AutoBackUpDB.json copy to the documents path.
		/// </summary>
		public static void SaveDataToOldVersion()
		{
			var jsonPath = BELRETIAPath + "BELRETIAFiles\\Data\\AutoBackUpDB.json";
			// FileMode.Create empties the target as soon as the stream opens, before any record is
			// read. The catch below closes the stream on failure.
			FileStream fs = new FileStream(jsonPath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
			try
			{
				var localAutoBackUpList = new List<BackUpRecord>();
				var FailBackUpRecordList = new List<FailBackUpRecord>();

				// If the probe read throws, control jumps to the catch and nothing is written to
				// the stream.
				TestReadRecords();
				var belretiaBackupDB = GetDB();
				var list = belretiaBackupDB.GetCollection<BackUpRecord>().FindAll().ToList();
				// The connection is released as soon as the records are in memory, before any file
				// work starts.
				belretiaBackupDB.Dispose();
				var failedList = list.Where(c => String.IsNullOrEmpty(c.DbBackUpName)).ToList();
				foreach (var item in failedList)
				{
					var record = new FailBackUpRecord();
					record.BackUpCate = item.BackUpCate;
					record.BackUpTimer = item.BackUpTimer;
					record.BackUpType = item.BackUpType;
					record.DbBackUpName = "【" + item.DbName + "】备份失败 " + item.Remark;
					record.DbName = item.DbName;
					record.Remark = item.Remark;
					record.Id = Guid.Empty;
					FailBackUpRecordList.Add(record);
				}
				var data = new BackUpDB();
				localAutoBackUpList = list.Where(c => !String.IsNullOrEmpty(c.DbBackUpName)).ToList();
				data.BackUpRecord = localAutoBackUpList;
				var json = JsonHelper.ObjectToJson(data);
				byte[] recordBytes = Encoding.UTF8.GetBytes(json);
				fs.Write(recordBytes, 0, recordBytes.Length);
				fs.Close();

				var doumentPath = BELRETIA.Config.Library.AutoBackConfig.GetAutoBackConfig().MyDocumentsPath;
				var doumentTempPath = doumentPath + "\\BELRETIAFiles\\Data\\";
				if (!Directory.Exists(doumentTempPath))
				{
					Directory.CreateDirectory(doumentTempPath);
				}
				data = new BackUpDB();
				data.FailBackUpRecord = FailBackUpRecordList;
				var failedJson = JsonHelper.ObjectToJson(data);
				// File.WriteAllText replaces the failure file whole, with UTF-8 encoding.
				File.WriteAllText(doumentTempPath + "FailBackUpRecord.json", failedJson, Encoding.UTF8);
			}
			catch (Exception ex)
			{
				fs.Close();
				Log.WriteLog("保存数据到之前版本出错:" + ex.Message + ",StackTrace:" + ex.StackTrace);
			}
		}

		/// <summary>
		/// Returns every backup record, after first importing the old JSON history when needed.
		/// Categories are rewritten on the way: the stored and returned values can differ.
		/// </summary>
		public static List<BackUpRecord> GetRecords()
		{
			//如果使用的是旧版本的数据库，则需要先转换数据库，使用共享方式打开，否则在注销的时候无法获取到记录
			var driver = USBSerialNumber.GetZYBDriverName();
			// A missing BELRETIA.USB.Library.dll at the drive path is taken to mean the older
			// backup program is in use, so its JSON history is imported first.
			if (!File.Exists(driver + "BELRETIA.USB.Library.dll"))
			{
				//表示使用之前的备份程序
				LoadOldData();
			}

			// Failing to open the database gives an empty list rather than null.
			var db = GetDB();
			if (db == null)
			{
				return new List<BackUpRecord>();
			}
			try
			{
				var localCollention = db.GetCollection<BackUpRecord>();
				var idList = new List<Guid>();
				var list = localCollention.FindAll().ToList();
				// Records stored as BackUpCate.远程备份 are switched to 自动备份 and saved back, so after
				// this call none is stored as 远程备份.
				var remoteBackList = list.Where(c => c.BackUpCate == BackUpCate.远程备份).ToList();
				foreach (var item in remoteBackList)
				{
					item.BackUpCate = BackUpCate.自动备份;
				}

				localCollention.Update(remoteBackList);
				// Every record whose RemoteFileState isn't 回滚 is then marked 远程备份 in the returned
				// objects only, and this change is never saved. For example, a record stored as
				// 自动备份 with any other state is returned as 远程备份 but stays 自动备份 in the database.
				var backList = list.Where(c  => c.RemoteFileState != RemoteFileState.回滚).ToList();
				foreach (var item in backList)
				{
					item.BackUpCate = BackUpCate.远程备份;
				}
				return list;
			}
			catch (Exception ex)
			{
				Log.WriteLog("获取备份记录出错:" + ex.Message + ",StackTrace:" + ex.StackTrace);
				return new List<BackUpRecord>();
			}
			finally
			{
				db.Dispose();
			}

		}

		/// <summary>
		/// Returns only records whose Remark is exactly "已清理". When the database can't be opened,
		/// the failure lands in the catch and an empty list is returned.
		/// </summary>
		public static List<BackUpRecord> GetRecordsByCleard()
		{
			var belretiaBackupDB = GetDB();

			ILiteCollection<BackUpRecord> localBackCollention;
			List<BackUpRecord> records;
			try
			{
				localBackCollention = belretiaBackupDB.GetCollection<BackUpRecord>();
				records = localBackCollention.Find(c => c.Remark == "已清理", 0, int.MaxValue).ToList();
			}
			catch (Exception ex)
			{
				records = new List<BackUpRecord>();
			}
			belretiaBackupDB?.Dispose();

			return records;
		}

		/// <summary>
		/// Returns null when the database can't be opened, when no record has the Id, or on error.
		/// </summary>
		public static BackUpRecord GetRecordById(Guid id)
		{
			var db = GetDB();
			if (db == null)
			{
				return null;
			}
			try
			{
				var localCollention = db.GetCollection<BackUpRecord>();
				return localCollention.FindById(id);
			}
			catch (Exception ex)
			{
				Log.WriteLog("Record Id:" + id + ",Mssage:" + ex.Message);
				return null;
			}
			finally
			{
				db.Dispose();
			}
		}

		/// <summary>
		/// Unlike the single-Id overload's failure cases, this one gives null only when the
		/// database can't be opened and an empty list on a query error. Callers must handle both.
		/// </summary>
		public static List<BackUpRecord> GetRecordById(List<Guid> id)
		{
			var db = GetDB();
			if (db == null)
			{
				return null;
			}
			try
			{
				var localCollention = db.GetCollection<BackUpRecord>();
				// Skip 0 with limit int.MaxValue returns every match. Ids not found are left out,
				// so the result can be shorter than the input.
				return localCollention.Find(c => id.Contains(c.Id), 0, int.MaxValue).ToList();
			}
			catch (Exception ex)
			{
				Log.WriteLog("Record Id:" + id + ",Mssage:" + ex.Message);
				return new List<BackUpRecord>();
			}
			finally
			{
				db.Dispose();
			}
		}

		/// <summary>
		/// LiteDB's Delete returns false when no document had the Id.
		/// </summary>
		public static bool DeleteRecord(Guid id)
		{
			var db = GetDB();
			if (db == null) return false;
			try
			{
				var localCollention = db.GetCollection<BackUpRecord>("BackUpRecord");
				var flag = localCollention.Delete(id);
				return flag;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				db.Dispose();
				// The JSON refresh is queued from finally after the connection is disposed, so it
				// runs after success and failure alike. SaveDataToJson opens its own connection.
				// An early return on a null database skips it.
				Task.Factory.StartNew(() =>
				{
					SaveDataToJson();
				});
			}
		}

		public static int DeleteRecord(List<Guid> ids)
		{
			var db = GetDB();
			if (db == null) return 0;
			try
			{
				var localCollention = db.GetCollection<BackUpRecord>();
				// DeleteMany returns how many documents were removed, so Ids that aren't found
				// don't count.
				var count = localCollention.DeleteMany(c => ids.Contains(c.Id));
				return count;
			}
			catch (Exception)
			{
				return 0;
			}
			finally
			{
				db.Dispose();
				Task.Factory.StartNew(() =>
				{
					SaveDataToJson();
				});
			}
		}

		/// <summary>
		/// Deletes automatic-backup records at or before the date, then their backup files locally
		/// and through BELRETIAPlusHandler.
		/// </summary>
		public static int DeleteRecordByOverDate(DateTime date)
		{
			var db = GetDB();
			if (db == null) return 0;
			try
			{
				var localCollention = db.GetCollection<BackUpRecord>("BackUpRecord");
				// The matching records are read before deleting so their backup file names are
				// still known afterwards. The bound is inclusive: a record timed exactly at date
				// is removed. Only automatic-backup records qualify.
				var list = localCollention.FindAll().Where(c => c.BackUpTimer <= date && c.BackUpCate == BackUpCate.自动备份).ToList();
				var count = localCollention.DeleteMany(c => c.BackUpTimer <= date && c.BackUpCate == BackUpCate.自动备份);
				// Files are touched only when at least one record was removed.
				if (count > 0)
				{
					foreach (var item in list)
					{
						// Each file deletion has its own try, so one failure doesn't stop the
						// rest, and the returned count still reflects the database rows.
						try
						{
							// Failed backups have no DbBackUpName and so no file to remove.
							if (!String.IsNullOrEmpty(item.DbBackUpName))
							{
								// File.Delete raises no error when the file is already missing.
								File.Delete(BELRETIAPath + "data\\" + item.DbBackUpName);

								// The first character of BELRETIAPath is passed as the drive
								// identifier.
								BELRETIAPlusHandler.DeleteFile(BELRETIAPath.First().ToString(), item.DbBackUpName);
							}
						}
						catch { }
					}
				}
				return count;
			}
			catch (Exception)
			{
				return 0;
			}
			finally
			{
				db.Dispose();
				Task.Factory.StartNew(() =>
				{
					SaveDataToJson();
				});
			}
		}

		/// <summary>
		/// Upsert-like insert. An existing Id only syncs IsUploadCloud, returning Update's result
		/// or true when nothing changed. A new record matching the DbName-and-time or DbBackUpName
		/// rule is skipped but still reported as true.
		/// </summary>
		public static bool InsertRecord(BackUpRecord item)
		{

			var db = GetDB();
			if (db == null) return false;
			try
			{
				// The explicit name equals the type name that the parameterless
				// GetCollection<BackUpRecord>() uses, so both forms reach the same collection.
				var localCollention = db.GetCollection<BackUpRecord>("BackUpRecord");
				var record = localCollention.FindById(item.Id);
				if (record != null)
				{
					if (record.IsUploadCloud != item.IsUploadCloud)
					{
						record.IsUploadCloud = item.IsUploadCloud;
						var state = localCollention.Update(record);
						return state;
					}
					return true;
				}
				var localItem = localCollention.FindAll().FirstOrDefault(c => (c.DbName == item.DbName && c.BackUpTimer == item.BackUpTimer) || (!String.IsNullOrEmpty(item.DbBackUpName) && c.DbBackUpName == item.DbBackUpName));
				if (localItem == null)
				{
					localCollention.Insert(item);
					return true;
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				db.Dispose();
				Task.Factory.StartNew(() =>
				{
					SaveDataToJson();
				});
			}
		}

		public static int InsertRecord(List<BackUpRecord> data)
		{
			var db = GetDB();
			if (db == null) return 0;
			try
			{
				var localCollention = db.GetCollection<BackUpRecord>("BackUpRecord");
				// No duplicate check here, unlike the single-record overload. Any insert error
				// makes the method return 0.
				var count = localCollention.Insert(data);
				return count;
			}
			catch (Exception)
			{
				return 0;
			}
			finally
			{
				db.Dispose();
				Task.Factory.StartNew(() =>
				{
					SaveDataToJson();
				});
			}
		}

		/// <summary>
		/// Copies only the cloud-related fields (status, endpoint, file id, cloud name) and stamps
		/// UpdateTime. A missing Id changes nothing but still returns true.
		/// </summary>
		public static bool UpdateRecord(BackUpRecord data)
		{
			var db = GetDB();
			if (db == null) return false;
			try
			{
				var localCollention = db.GetCollection<BackUpRecord>("BackUpRecord");
				var model = localCollention.FindById(data.Id);
				if (model != null)
				{
					model.YunBackUpStatus = data.YunBackUpStatus;
					model.CloudEndpoint = data.CloudEndpoint;
					model.CloudFileId = data.CloudFileId;
					model.YunBackUpName = data.YunBackUpName;
					model.UpdateTime = DateTime.Now;
					localCollention.Update(model);
				}

				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				db.Dispose();
				Task.Factory.StartNew(() =>
				{
					SaveDataToJson();
				});
			}
		}

		/// <summary>
		/// Sets one property chosen by name through reflection. For example, key "Remark" with
		/// value "已清理" makes the record show up in GetRecordsByCleard. An unknown name changes
		/// nothing and returns true. A value of the wrong type makes SetValue throw, which returns
		/// false.
		/// </summary>
		public static bool UpdateRecord(Guid id, string key, object value)
		{
			var db = GetDB();
			if (db == null) return false;
			try
			{
				var localCollention = db.GetCollection<BackUpRecord>("BackUpRecord");
				var model = localCollention.FindById(id);
				if (model != null)
				{
					var pro = model.GetType().GetProperty(key);
					if (pro != null)
					{
						pro.SetValue(model, value, null);
						localCollention.Update(model);
					}
				}

				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				db.Dispose();
				Task.Factory.StartNew(() =>
				{
					SaveDataToJson();
				});
			}
		}

		/// <summary>
		/// Existing records get only YunBackUpStatus plus YunFinishTime and UpdateTime set to now.
		/// Records not found are inserted whole. An exception stops the loop, but records already
		/// written stay changed.
		/// </summary>
		public static bool UpdateRecord(List<BackUpRecord> data)
		{
			var db = GetDB();
			if (db == null) return false;
			try
			{
				var localCollention = db.GetCollection<BackUpRecord>("BackUpRecord");
				foreach (var item in data)
				{
					var model = localCollention.FindById(item.Id);
					if (model != null)
					{
						model.YunBackUpStatus = item.YunBackUpStatus;

						model.YunFinishTime = DateTime.Now;
						model.UpdateTime = DateTime.Now;
						localCollention.Update(model);
					}
					else
					{
						localCollention.Insert(item);
					}
				}

				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				db.Dispose();
				Task.Factory.StartNew(() =>
				{
					SaveDataToJson();
				});
			}
		}

		/// <summary>
		/// Copies only IsUploadCloud. A missing Id still returns true, and the JSON refresh runs
		/// either way.
		/// </summary>
		public static bool SetIsCloudState(BackUpRecord data)
		{
			var db = GetDB();
			if (db == null) return false;
			try
			{
				var localCollention = db.GetCollection<BackUpRecord>("BackUpRecord");
				var model = localCollention.FindById(data.Id);
				if (model != null)
				{
					model.IsUploadCloud = data.IsUploadCloud;
					localCollention.Update(model);
				}

				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				db.Dispose();
				Task.Factory.StartNew(() =>
				{
					SaveDataToJson();
				});
			}
		}

		/// <summary>
		/// 取日志数据
		/// </summary>
		/// <returns></returns>
		public static List<PlusWriteFileRecord> GetPlusData()
		{
			// The pending file-write records live in the same database file as the backup records.
			var db = GetDB();
			if (db == null) return new List<PlusWriteFileRecord>();
			try
			{
				var localCollent = db.GetCollection<PlusWriteFileRecord>();
				return localCollent.FindAll().ToList();
			}
			catch (Exception ex)
			{
				return new List<PlusWriteFileRecord>();
			}
			finally { db.Dispose(); }
		}
		/// <summary>
		/// 添加日志数据
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public static bool InsertPlusData(PlusWriteFileRecord data)
		{
			var db = GetDB();
			if (db == null) return false;
			try
			{
				var localCollent = db.GetCollection<PlusWriteFileRecord>();
				// FileName acts as the uniqueness key. The whole collection is loaded and counted
				// in memory on every call.
				var count = localCollent.FindAll().Count(c => c.FileName == data.FileName);
				if (count == 0)
				{
					return localCollent.Insert(data);
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{ db.Dispose(); }
		}

		/// <summary>
		/// 添加日志数据
		/// </summary>
		/// <returns></returns>
		public static bool InsertPlusData(List<PlusWriteFileRecord> data)
		{
			var db = GetDB();
			if (db == null) return false;
			try
			{
				var localCollent = db.GetCollection<PlusWriteFileRecord>("PlusWriteFileRecord");
				foreach (var item in data)
				{
					// Each item is checked after the previous one is inserted, so two items in one
					// list with the same FileName give one stored record.
					var local_item = localCollent.FindAll().Count(c => c.FileName == item.FileName);
					if (local_item == 0)
					{
						localCollent.Insert(item);
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				Log.WriteLog("保存待写文件出错:" + ex.Message);
				return false;
			}
			finally
			{ db.Dispose(); }
		}

		/// <summary>
		/// Copies FileName, IsWrited and RecordId onto the stored record. It returns false when the
		/// Id is missing or when the database couldn't be opened, since that failure lands in the
		/// catch.
		/// </summary>
		public static bool UpdatePlusData(PlusWriteFileRecord data)
		{
			var db = GetDB();
			try
			{
				var localCollent = db.GetCollection<PlusWriteFileRecord>();
				var item = localCollent.FindById(data.Id);
				if (item != null)
				{
					item.FileName = data.FileName;
					item.IsWrited = data.IsWrited;
					item.RecordId = data.RecordId;
					return localCollent.Update(item.Id, item);
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{ db?.Dispose(); }
		}

		public static bool UpdatePlusData(List<PlusWriteFileRecord> data)
		{
			var db = GetDB();
			try
			{
				var localCollent = db.GetCollection<PlusWriteFileRecord>();
				var state = false;
				foreach (var item in data)
				{
					var record = localCollent.FindById(item.Id);
					if (record != null)
					{
						record.FileName = item.FileName;
						record.IsWrited = item.IsWrited;
						record.RecordId = item.RecordId;
						state = localCollent.Update(record.Id, record);
					}
				}
				// The result is Update's return for the last record that was found, not for all of
				// them. It stays false when no Id matched.
				return state;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{ db?.Dispose(); }
		}

		/// <summary>
		/// Removes only the first record with that FileName. Returns true when nothing matched.
		/// </summary>
		public static bool RemovePlusData(string fileName)
		{
			var db = GetDB();
			if (db == null) return false;
			try
			{
				var localCollent = db.GetCollection<PlusWriteFileRecord>();
				var item = localCollent.FindAll().FirstOrDefault(c => c.FileName == fileName);
				if (item != null)
				{
					return localCollent.Delete(item.Id);
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{ db.Dispose(); }
		}
		public static bool RemovePlusData(Guid id)
		{
			var db = GetDB();
			if (db == null) return false;
			try
			{
				var localCollent = db.GetCollection<PlusWriteFileRecord>();
				// The count check means a missing Id returns true instead of Delete's false.
				var count = localCollent.FindAll().Count(c => c.Id == id);
				if (count > 0)
				{
					return localCollent.Delete(id);
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{ db.Dispose(); }
		}

		public static int GetPlusDataCount()
		{
			var db = GetDB();
			if (db == null) return 0;
			try
			{
				var localCollent = db.GetCollection<PlusWriteFileRecord>();
				var count = localCollent.FindAll().Count();
				return count;
			}
			catch (Exception)
			{
				return 0;
			}
			finally
			{ db.Dispose(); }
		}

		public static int GetPlusNoWritedCount()
		{
			var db = GetDB();
			if (db == null) return 0;
			try
			{
				var localCollent = db.GetCollection<PlusWriteFileRecord>();
				// IsWrited is nullable, and null counts as not yet written.
				var count = localCollent.FindAll().Count(c => c.IsWrited == null || c.IsWrited == false);
				return count;
			}
			catch (Exception)
			{
				return 0;
			}
			finally
			{ db.Dispose(); }
		}

		/// <summary>
		/// Last-backup time is kept as a single document in the local database, and the first one
		/// found is returned.
		/// </summary>
		public static LastBackUpTime GetLastBackUpTime()
		{
			var db = GetLocalhostDB();
			if (db == null) return null;
			try
			{
				var localCollent = db.GetCollection<LastBackUpTime>();
				var model = localCollent.FindAll().FirstOrDefault();
				return model;
			}
			catch (Exception)
			{
				return null;
			}
			finally { db.Dispose(); }
		}

		public static bool SaveLastBackUpTime(BackUpRule rule, DateTime time)
		{
			var db = GetLocalhostDB();
			if (db == null) return false;
			try
			{
				var localCollent = db.GetCollection<LastBackUpTime>();
				// Keeps the collection at one document: the first is updated in place, and a new
				// one with a fresh Guid is inserted only when the collection is empty.
				if (localCollent.Count() > 0)
				{
					var model = localCollent.FindAll().First();
					model.BackUpRule = rule;
					model.LastBackUpdateTime = time;
					return localCollent.Update(model);
				}
				else
				{
					var m = new LastBackUpTime();
					m.BackUpRule = rule;
					m.Id = Guid.NewGuid();
					m.LastBackUpdateTime = time;
					return localCollent.Insert(m);
				}
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{ db.Dispose(); }
		}

		public static bool DeleteLastBackTime()
		{
			var db = GetLocalhostDB();
			if (db == null) return false;
			try
			{
				var localCollent = db.GetCollection<LastBackUpTime>();
				if (localCollent.Count() > 0)
				{
					// Only the first document is removed, matching the single-document rule in
					// SaveLastBackUpTime.
					var model = localCollent.FindAll().First();
					return localCollent.Delete(model.Id);
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{ db.Dispose(); }
		}


		/// <summary>
		/// 获取最近创建的备份计划
		/// </summary>
		/// <returns></returns>
		public static NextBackUpTime GetNextBackUpTimeLastOne()
		{
			var db = GetLocalhostDB();
			if (db == null) return null;
			try
			{
				var localCollent = db.GetCollection<NextBackUpTime>();
				// Picks the newest plan by CreateTime whatever its State. A null CreateTime sorts
				// below any date, so such plans come last.
				var model = localCollent.FindAll().OrderByDescending(c => c.CreateTime).FirstOrDefault();
				
				return model;
			}
			catch (Exception)
			{
				return null;
			}
			finally { db.Dispose(); }
		}

		/// <summary>
		/// 获取指定code备份的缓存计划
		/// </summary>
		/// <returns></returns>
		public static NextBackUpTime GetNextBackUpTimeByCode(Guid code)
		{
			var db = GetLocalhostDB();
			if (db == null) return null;
			try
			{
				var localCollent = db.GetCollection<NextBackUpTime>();
				// Matches on Code, not on the document Id, and returns the first match.
				var model = localCollent.FindAll().FirstOrDefault(c => c.Code == code);
				return model;
			}
			catch (Exception)
			{
				return null;
			}
			finally { db.Dispose(); }
		}

		/// <summary>
		/// Saves through the private overload. On failure the whole NextBackUpTime collection is
		/// dropped and the save is tried once more, so every stored plan is lost in that case.
		/// </summary>
		public static bool SaveNextBackUpTime(NextBackUpTime data)
		{
			var db = GetLocalhostDB();
			if (db == null) return false;
			try
			{
				if (!SaveNextBackUpTime(db, data))
				{
					throw new Exception("保存NextBackUpTime失败");
				}
				return true;
			}
			catch (Exception ex)
			{
				//如果出错则删除此表(NextBackUpTime)，完成后再次存储
				try
				{
					db.DropCollection("NextBackUpTime");
					return SaveNextBackUpTime(db, data);
				}
				catch (Exception e) {
					// The logged message is the first failure, not the one from the retry.
					Log.WriteLog("保存NextBackUpTime出错:" + ex.Message + ",StackTrace" + ex.StackTrace);
					return false;
                }
              
			}
			finally { db.Dispose(); }
		}

		/// <summary>
		/// Every plan whose State is still null gets State -1 before the new plan is inserted. That
		/// leaves the newly inserted plan as the only one with a null State, if its own State is
		/// null. CreateTime is set here, so callers' values are overwritten.
		/// </summary>
		private static bool SaveNextBackUpTime(LiteDatabase db, NextBackUpTime data)
		{
			try
			{
				var localCollent = db.GetCollection<NextBackUpTime>("NextBackUpTime");
				if (localCollent.Count() > 0)
				{
					var model = localCollent.FindAll().Where(c => c.State == null).ToList();
					foreach (var item in model)
					{
						item.State =-1;
						localCollent.Update(item.Id, item);
					}
				}
				data.CreateTime = DateTime.Now;
				// Inserting an Id that already exists throws, which makes the method return false.
				localCollent.Insert(data.Id, data);
				return true;
			}
			catch (Exception ex)
			{
				Log.WriteLog("SaveNextBackUpTime异常:" + ex.Message);
				return false;
			}
		}

		public static bool UpdateNextBackUpTime(NextBackUpTime data)
		{
			var db = GetLocalhostDB();
			if (db == null) return false;
			try
			{
				var localCollent = db.GetCollection<NextBackUpTime>();
				// Replaces the whole stored document. LiteDB's Update returns false when the Id
				// isn't present.
				return localCollent.Update(data.Id, data);
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{ db.Dispose(); }
		}
		/// <summary>
		/// 更新之前版本中缺少的创建时间（低于5.5.8.4版）
		/// </summary>
		/// <returns></returns>
		public static bool UpdateNextBackUpTimeCreateTime()
		{
			// Fills a missing CreateTime with the current time, so these plans take part in
			// ordering and in the 35-day cleanup.
			var db = GetLocalhostDB();
			if (db == null) return false;
			try
			{
				var localCollent = db.GetCollection<NextBackUpTime>("NextBackUpTime");
				if (localCollent.Count() > 0)
				{
					var models = localCollent.FindAll().Where(c => c.CreateTime == null).ToList();
					foreach (var item in models)
					{
						if (!item.CreateTime.HasValue)
						{
							item.CreateTime = DateTime.Now;
							localCollent.Update(item.Id, item);
						}
					}
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{ db.Dispose(); }
		}

		public static bool DeleteNextBackTime()
		{
			var db = GetLocalhostDB();
			if (db == null) return false;
			try
			{
				var localCollent = db.GetCollection<NextBackUpTime>();
				// Retires only the newest plan whose State is null, setting it to -1 instead of
				// deleting it. Returns true even when no such plan exists.
				var model = localCollent.FindAll().Where(c => c.State == null).OrderByDescending(c => c.CreateTime).FirstOrDefault();
				if (model != null)
				{
					model.State = -1;
					localCollent.Update(model.Id, model);
				}
				return true;
			}
			catch (Exception ex)
			{
				Log.WriteLog("DeleteNextBackTime异常:" + ex.Message);
				return false;
			}
			finally
			{ db.Dispose(); }
		}

		public static void DeleteNextBackupTimeOverDate()
		{
			var db = GetLocalhostDB();
			if (db == null) return;
			try
			{
				var localCollent = db.GetCollection<NextBackUpTime>();
				// The cutoff is midnight 35 days before today. Plans created before that moment
				// are deleted, and errors are ignored.
				var date = DateTime.Today.AddDays(-35);
				localCollent.DeleteMany(c => c.CreateTime < date);
			}
			catch (Exception ex)
			{
			}
			finally { db.Dispose(); }
		}

		/// <summary>
		/// 将账户数据库中的备份计划和最后备份时间迁移到本地BackupDB数据库中（本地已存在的记录不覆盖）。
		/// </summary>
		/// <returns></returns>
		public static void UpdateLocalConfig()
		{
			// Moves NextBackUpTime and LastBackUpTime documents from the backup database into the
			// local one, inserting only Ids not already present locally. Each source collection is
			// then emptied, including documents that were skipped as already present.
			var localdb = GetLocalhostDB();
			if (localdb == null) return ;
			var accoundb = GetDB();
			if (accoundb == null) return;
			try
			{
				var localCollent = localdb.GetCollection<NextBackUpTime>();
				var list = accoundb.GetCollection<NextBackUpTime>().FindAll();

				foreach (var item in list)
				{
					var existing = localCollent.FindById(item.Id);
					if (existing == null)
					{
						localCollent.Insert(item.Id, item);
					}
				}

				// Guid.Empty Ids are excluded from the delete, so only documents with a real Id
				// are removed.
				accoundb.GetCollection<NextBackUpTime>().DeleteMany(c => c.Id != Guid.Empty);


				var lastBackupCollection = localdb.GetCollection<LastBackUpTime>();
				var accountLastBackUpTimes = accoundb.GetCollection<LastBackUpTime>().FindAll();
				foreach (var item in accountLastBackUpTimes)
				{
					var existing = lastBackupCollection.FindById(item.Id);
					if (existing == null)
					{
						lastBackupCollection.Insert(item.Id, item);
					}
				}
				accoundb.GetCollection<LastBackUpTime>().DeleteMany(c => c.Id != Guid.Empty);
			}
			catch (Exception ex)
			{ }
			finally
			{
				localdb.Dispose();
				accoundb.Dispose();
			}
		}



		#region 云端文件操作

		/// <summary>
		/// Opens the password-protected BELRETIACloud.db under the application base directory. Only
		/// the cloud-file methods below use it.
		/// </summary>
		private static LiteDatabase GetCloudDb()
		{
			try
			{
				var path = AppDomain.CurrentDomain.BaseDirectory + "data\\";
				if (!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}
				var connSrc = new ConnectionString { Connection = ConnectionType.Shared };
				connSrc.Filename = path + "BELRETIACloud.db";
				connSrc.Password = "YOUR_CLOUD_DB_PASSWORD";
				var db = new LiteDatabase(connSrc);
				return db;
			}
			catch (Exception ex)
			{
				return null;
			}
		}


		/// <summary>
		/// 插入新数据（已存在的数据不插入）
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public static bool InsertCloudFileInfo(List<CloudFileInfo> data)
		{
			var db = GetCloudDb();
			if (db == null) return false;
			try
			{
				var localCollent = db.GetCollection<CloudFileInfo>();
				var dataList = new List<CloudFileInfo>();
				foreach (var item in data)
				{
					// An item is skipped when its id exists or when a stored item already has the
					// same BackupRecordId. Items are checked only against stored data, so two new
					// items with the same BackupRecordId in one call are both inserted.
					if (localCollent.FindById(item.id) == null && localCollent.Count(c => c.BackupRecordId == item.BackupRecordId) == 0)
					{
						dataList.Add(item);
					}
				}
				if (dataList.Count > 0)
				{
					localCollent.Insert(dataList);
				}


				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally { db.Dispose(); }
		}

		/// <summary>
		/// 插入新数据（已存在的数据不插入）
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public static bool InsertCloudFileInfo(CloudFileInfo data)
		{
			var db = GetCloudDb();
			if (db == null) return false;
			try
			{
				var localCollent = db.GetCollection<CloudFileInfo>();
				// Only the id is checked here, not BackupRecordId as in the list overload.
				if (localCollent.FindById(data.id) == null)
				{
					localCollent.Insert(data.id, data);
				}

				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally { db.Dispose(); }
		}

		/// <summary>
		/// 获取指定类型的文件列表
		/// </summary>
		/// <param name="category"></param>
		/// <returns></returns>
		public static List<CloudFileInfo> GetCloudFileList(int category)
		{
			var db = GetCloudDb();
			try
			{
				var localCollent = db.GetCollection<CloudFileInfo>();
				// Category 0 means every category.
				if (category == 0)
				{
					return localCollent.FindAll().ToList();
				}
				else
				{
					return localCollent.Find(c => c.Category == category).ToList();
				}
			}
			catch (Exception)
			{
				return new List<CloudFileInfo>();
			}
			finally { db?.Dispose(); }
		}

		/// <summary>
		/// 获取指定类型的文件列表（category为0时，则表示所有文件类型）
		/// </summary>
		/// <param name="category"></param>
		/// <param name="state"></param>
		/// <returns></returns>
		public static List<CloudFileInfo> GetCloudFileList(int category, List<int> state)
		{
			var db = GetCloudDb();
			try
			{
				var localCollent = db.GetCollection<CloudFileInfo>();
				if (category == 0)
				{
					// Only items whose State is in the given list are returned. An empty list
					// matches nothing.
					return localCollent.Find(c => state.Contains(c.State)).ToList();
				}
				else
				{
					return localCollent.Find(c => c.Category == category && state.Contains(c.State)).ToList();
				}
			}
			catch (Exception)
			{
				return new List<CloudFileInfo>();
			}
			finally { db?.Dispose(); }
		}

		/// <summary>
		/// 获取指定类型的未同步文件列表（category为0时，则表示所有文件类型）
		/// </summary>
		/// <param name="category"></param>
		/// <returns></returns>
		public static List<CloudFileInfo> GetCloudUnSyncList(int category)
		{
			var db = GetCloudDb();
			try
			{
				var localCollent = db.GetCollection<CloudFileInfo>();
				if (category == 0)
				{
					// Unsynced means ServerState 0, or ServerState 1 with State -1, 20 or 30.
					return localCollent.Find(c => c.ServerState == 0 || (c.ServerState==1 && (c.State == -1 || c.State == 20 || c.State == 30))).ToList();
				}
				else
				{
					return localCollent.Find(c => c.Category == category && (c.ServerState == 0 || (c.ServerState == 1 && (c.State == -1 || c.State == 20 || c.State == 30)))).ToList();
				}
			}
			catch (Exception)
			{
				return new List<CloudFileInfo>();
			}
			finally { db?.Dispose(); }
		}

		/// <summary>
		/// 获取指定ID的文件详情
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public static CloudFileInfo GetCloudInfo(Guid id)
		{
			var db = GetCloudDb();
			try
			{
				var localCollent = db.GetCollection<CloudFileInfo>();
				var item = localCollent.FindById(id);
				return item;
			}
			catch (Exception)
			{
				return null;
			}
			finally { db?.Dispose(); }
		}

		/// <summary>
		/// 获取指定数据库备份名称的信息
		/// </summary>
		/// <param name="backupname"></param>
		/// <returns></returns>
		public static CloudFileInfo GetCloudInfo(string backupname)
		{
			var db = GetCloudDb();
			try
			{
				var localCollent = db.GetCollection<CloudFileInfo>();
				// Loads every item and returns the first whose BackupName matches exactly, or
				// null.
				var model = localCollent.FindAll().FirstOrDefault(c => c.BackupName == backupname);
				return model;
			}
			catch (Exception)
			{
				return null;
			}
			finally { db?.Dispose(); }
		}
		/// <summary>
		/// 获取指定记录ID的文件详情（云端上传记录ID）
		/// </summary>
		/// <param name="recordid"></param>
		/// <returns></returns>
		public static CloudFileInfo GetCloudInfoByRecordId(Guid recordid)
		{
			var db = GetCloudDb();
			try
			{
				var localCollent = db.GetCollection<CloudFileInfo>();
				// Items without a BackupRecordId never match.
				var model = localCollent.FindAll().FirstOrDefault(c => c.BackupRecordId.HasValue && c.BackupRecordId.Value == recordid);
				return model;
			}
			catch (Exception)
			{
				return null;
			}
			finally { db?.Dispose(); }
		}

		/// <summary>
		/// 获取指定记录ID的文件详情（备份数据ID）
		/// </summary>
		/// <param name="recordid"></param>
		/// <returns></returns>
		public static List<CloudFileInfo> GetCloudInfoByRecordId(List<Guid> recordid)
		{
			var db = GetCloudDb();
			try
			{
				var localCollent = db.GetCollection<CloudFileInfo>();
				var list = localCollent.Find(c => c.BackupRecordId.HasValue && recordid.Contains( c.BackupRecordId.Value)).ToList();
				return list;
			}
			catch (Exception)
			{
				return new List<CloudFileInfo>();
			}
			finally { db?.Dispose(); }
		}

		/// <summary>
		/// 统计指定类型的文件列表
		/// </summary>
		/// <param name="category"></param>
		/// <param name="state"></param>
		/// <returns></returns>
		public static int GetCloudFileCount(int category, int state)
		{
			var db = GetCloudDb();
			try
			{
				var localCollent = db.GetCollection<CloudFileInfo>();
				if (category == 0)
				{
					// Counts items in the given State across every category.
					var count = localCollent.Count(c => c.State == state);
					return count;
				}
				else
				{
					var count = localCollent.Count(c => c.Category == category && c.State == state);
					return count;
				}
			}
			catch (Exception)
			{
				return 0;
			}
			finally { db?.Dispose(); }
		}

		/// <summary>
		/// 统计指定类型的文件列表
		/// </summary>
		/// <param name="category"></param>
		/// <param name="state"></param>
		/// <returns></returns>
		public static int GetCloudFileCount(int category, List<int> state)
		{
			var db = GetCloudDb();
			try
			{
				var localCollent = db.GetCollection<CloudFileInfo>();
				int count = 0;
				if (category == 0)
				{
					// A null or empty state list means no State filter. Otherwise the per-state
					// counts are added up, so a repeated value such as [20, 20] counts those items
					// twice.
					if (state != null && state.Count > 0)
					{
						foreach (var item in state)
						{
							count += localCollent.Count(c => c.State == item);
						}
					}
					else
					{
						count = localCollent.Count();
					}
				}
				else
				{
					if (state != null && state.Count > 0)
					{
						foreach (var item in state)
						{
							count += localCollent.Count(c => c.Category == category && c.State == item);
						}
					}
					else
					{
						count = localCollent.Count(c => c.Category == category);
					}
				}
				return count;
			}
			catch (Exception)
			{
				return 0;
			}
			finally { db?.Dispose(); }
		}

		/// <summary>
		/// 更新指定ID的文件信息（存在时才更新）
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public static bool UpdateCloudFile(CloudFileInfo data)
		{
			var db = GetCloudDb();
			try
			{
				var localCollent = db.GetCollection<CloudFileInfo>();
				// The stored document is replaced whole, and only when the id already exists.
				var item = localCollent.FindById(data.id);
				if (item != null)
				{
					return localCollent.Update(data.id, data);
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
			finally { db?.Dispose(); }
		}

		/// <summary>
		/// 删除指定的文件
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public static bool DeleteClouFile(Guid id)
		{
			var db = GetCloudDb();
			try
			{
				var localCollent = db.GetCollection<CloudFileInfo>();
				// The first delete's result is ignored. A lookup follows and deletes again if the
				// item is still there, so the method returns true once the item is gone.
				localCollent.Delete(id);
				var item = localCollent.FindById(id);
				if (item != null)
				{
					return localCollent.Delete(id);
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally { db?.Dispose(); }
		}

		/// <summary>
		/// 删除指定数据库备份超过指定日期的数据
		/// </summary>
		/// <param name="date"></param>
		/// <returns></returns>
		public static bool DeleteClouFileOverDate(DateTime date)
		{
			var db = GetCloudDb();
			try
			{
				var localCollent = db.GetCollection<CloudFileInfo>();
				// Removes items created strictly before date whose State is -1, 20 or 30. Items in
				// other states are kept whatever their age.
				localCollent.DeleteMany(c => c.CreateTime < date && (c.State == -1 || c.State == 20 || c.State == 30));
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally { db?.Dispose(); }
		}
		#endregion

		#region 云端文件信息
		/// <summary>
		/// Server file info and its parts are stored in the backup-record database opened by GetDB,
		/// not in the cloud database.
		/// </summary>
		public static ServerFileInfo GetServerFileInfoById(Guid id)
		{
			var db = GetDB();
			try
			{
				var localCollent = db.GetCollection<ServerFileInfo>();
				var item = localCollent.FindById(id);
				return item;
			}
			catch (Exception)
			{
				return null;
			}
			finally { db?.Dispose(); }
		}
		public static ServerFileInfo GetServerFileInfoByRecordId(Guid reacodid)
		{
			var db = GetDB();
			try
			{
				var localCollent = db.GetCollection<ServerFileInfo>();
				var item = localCollent.FindOne(c => c.RecordId == reacodid);
				return item;
			}
			catch (Exception)
			{
				return null;
			}
			finally { db?.Dispose(); }
		}

		/// <summary>
		/// Returns null on failure, unlike the cloud list methods, which return an empty list.
		/// </summary>
		public static List<ServerFileInfo> GetServerFileInfoList()
		{
			var db = GetDB();
			try
			{
				var localCollent = db.GetCollection<ServerFileInfo>();
				var list = localCollent.FindAll().ToList();
				return list;
			}
			catch (Exception)
			{
				return null;
			}
			finally { db?.Dispose(); }
		}

		public static int GetServerFileInfoCount()
		{
			var db = GetDB();
			try
			{
				var localCollent = db.GetCollection<ServerFileInfo>();
				var count = localCollent.Count();
				return count;
			}
			catch (Exception)
			{
				return 0;
			}
			finally { db?.Dispose(); }
		}

		public static bool AddServerFileInfo(ServerFileInfo data)
		{
			var db = GetDB();
			try
			{
				var localCollent = db.GetCollection<ServerFileInfo>();
				localCollent.Insert(data);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally { db?.Dispose(); }
		}

		public static bool AddServerFileInfo(List<ServerFileInfo> data)
		{
			var db = GetDB();
			try
			{
				var localCollent = db.GetCollection<ServerFileInfo>();
				localCollent.Insert(data);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally { db?.Dispose(); }
		}

		public static bool UpdateServerFileInfo(ServerFileInfo data)
		{
			var db = GetDB();
			try
			{
				var localCollent = db.GetCollection<ServerFileInfo>();
				// Update with no Id argument matches on the entity's own Id and returns false when
				// it isn't stored.
				return localCollent.Update(data);
			}
			catch (Exception)
			{
				return false;
			}
			finally { db?.Dispose(); }
		}

		public static bool DeleteServerFileInfo(Guid id)
		{
			var db = GetDB();
			try
			{
				var localCollent = db.GetCollection<ServerFileInfo>();
				// Returns true even when no document had the Id.
				localCollent.Delete(id);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally { db?.Dispose(); }
		}

		public static bool DeleteServerFileInfoByRecordId(Guid recordid)
		{
			var db = GetDB();
			try
			{
				var localCollent = db.GetCollection<ServerFileInfo>();
				// Only the first file with this RecordId is removed, along with every part whose
				// FileId points to it.
				var fileInfo = localCollent.FindOne(c => c.RecordId == recordid);
				if (fileInfo != null)
				{
					localCollent.Delete(fileInfo.id);

					var partCollection = db.GetCollection<ServerFileInfoPartInfo>();
					partCollection.DeleteMany(c => c.FileId == fileInfo.id);
				}

				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally { db?.Dispose(); }
		}
		#endregion

		#region 云端文件分片信息

		public static ServerFileInfoPartInfo GetServerFileInfoPartInfo(string partname)
		{
			var db = GetDB();
			try
			{
				var localCollent = db.GetCollection<ServerFileInfoPartInfo>();
				// Returns the first part whose name matches exactly, or null.
				var item = localCollent.FindOne(c => c.PartName == partname);
				return item;
			}
			catch (Exception)
			{
				return null;
			}
			finally { db?.Dispose(); }
		}

		public static ServerFileInfoPartInfo GetServerFileInfoPartInfo(Guid serverfileid)
		{
			var db = GetDB();
			try
			{
				var localCollent = db.GetCollection<ServerFileInfoPartInfo>();
				// A file can have several parts, and this returns only the first one found.
				var item = localCollent.FindOne(c => c.FileId == serverfileid);
				return item;
			}
			catch (Exception)
			{
				return null;
			}
			finally { db?.Dispose(); }
		}
		public static bool AddServerFileInfoPartInfo(ServerFileInfoPartInfo data)
		{
			var db = GetDB();
			try
			{
				var localCollent = db.GetCollection<ServerFileInfoPartInfo>();
				localCollent.Insert(data);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally { db?.Dispose(); }
		}

		public static bool AddServerFileInfoPartInfo(List<ServerFileInfoPartInfo> data)
		{
			var db = GetDB();
			try
			{
				var localCollent = db.GetCollection<ServerFileInfoPartInfo>();
				localCollent.Insert(data);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally { db?.Dispose(); }
		}

		public static bool DeleteServerFileInfoPartInfo(Guid id)
		{
			var db = GetDB();
			try
			{
				var localCollent = db.GetCollection<ServerFileInfoPartInfo>();
				localCollent.Delete(id);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally { db?.Dispose(); }
		}

		public static bool DeleteServerFileInfoAllPartInfo(Guid serverFileId)
		{
			var db = GetDB();
			try
			{
				var localCollent = db.GetCollection<ServerFileInfoPartInfo>();
				// Removes every part of the given file. Returns true even when none existed.
				localCollent.DeleteMany(c => c.FileId == serverFileId);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally { db?.Dispose(); }
		}
		#endregion

		//以下代码为SCommAPI使用这版里备份端的接口，目的是快速查询备份窗口配置数据
		public static void BackUpConventionSave(BackUpConvention data)
		{
			// When GetLocalhostDB returns null, using skips Dispose but GetCollection throws. The
			// catch then ends the call silently with nothing saved.
			try
			{
				using (var db = GetLocalhostDB())
				{
					var localCollent = db.GetCollection<BackUpConvention>();
					// BackUpCode acts as the uniqueness key, so a convention whose code is already
					// stored is not replaced.
					if (localCollent.Count(c => c.BackUpCode == data.BackUpCode) == 0)
					{
						localCollent.Insert(data);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		public static BackUpConvention GetBackUpConvention(Guid BackUpCode)
		{
			BackUpConvention result;
			
			try
			{
				using (var db = GetLocalhostDB())
				{
					var localCollent = db.GetCollection<BackUpConvention>();
					// Null when no convention has the code or when the database couldn't be
					// opened.
					result = localCollent.FindOne(c => c.BackUpCode == BackUpCode);
				}
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		public static void BackUpConventionUpdate(BackUpConvention data)
		{
			try
			{
				using (var db = GetLocalhostDB())
				{
					var localCollent = db.GetCollection<BackUpConvention>();
					// Replaces the stored document matched by the entity's Id. Nothing happens
					// when it isn't present, and failures are ignored.
					localCollent.Update(data);
				}
			}
			catch (Exception)
			{
			}
		}

		public static void BackUpConventionRemoveByDate(DateTime over_date)
		{
			try
			{
				using (var db = GetLocalhostDB())
				{
					var localCollent = db.GetCollection<BackUpConvention>();
					// The bound is strict: conventions created exactly at over_date are kept.
					localCollent.DeleteMany(c => c.CreateTime<over_date);
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
