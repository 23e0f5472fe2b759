/*
 * Compresses queued backup files ahead of cloud upload and then starts the upload. It also sets
 * the system clock from the service host, prunes old records, clears leftover TempZip files, picks
 * the fixed drive with the most free space, and queues pending write records. ZipBackupFile stores
 * a busy flag through AutoBackConfig and returns early while that flag is set. The flag is cleared
 * in the worker's finally, and the upload continuation runs after the worker ends. When
 * compression fails, the output is moved to the drive chosen by GetMaxFreeSizeDrive, and
 * DeleteCloudZipFile later removes TempZip files that match no kept entry.
 */
using BRIVEVEL.Utility.Library;
using BRIVEVEL.Utility.WinForm.Library;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using BELRETIA.Config.Library;
using BELRETIA.DB.Library;
using BELRETIA.WinService.Logics;

namespace BELRETIA.WinService
{
    partial class WinService : ServiceBase
    {
        /// <summary>
        /// 执行压缩任务
        /// </summary>
        private void ZipBackupFile()
        {
            // The busy flag is set before the task starts and cleared only in the task's finally
            // block, so a pass that throws still releases it for the next call.
            if (AutoBackConfig.GetZipBackUpFileStatus()) return;
            AutoBackConfig.UpdateZipBackUpFileStatus(true);

            // The task is created here and started further down. The continuation has no
            // TaskContinuationOptions, so the upload runs whether this work completes or faults.
            Task task = new Task(() =>
            {
                try
                {
                    // Loads the cloud file entries filtered by the state list holding -2 and
                    // processes the newest CreateTime first; each entry is persisted through
                    // UpdateCloudFile once its outcome is known.
                    var list = LiteDBHelper.GetCloudFileList(0, new List<int> { -2 }).OrderByDescending(c => c.CreateTime).ToList();
                    foreach (var item in list)
                    {
                        // A future AgeinZipDate postpones the entry to a later pass, while a null
                        // date makes it eligible at once; success resets the date to null.
                        if (item.AgeinZipDate != null && item.AgeinZipDate > DateTime.Now) continue;

                        // An entry without a record id has no linked record.
                        var record = item.BackupRecordId.HasValue ? LiteDBHelper.GetRecordById(item.BackupRecordId.Value) : null;

                        // IsPlus entries are zipped from midFilePath. Other entries are zipped
                        // from the data folder under BELRETIADrivePath, and only while
                        // BELRETIAState is true; otherwise they stay untouched for a later pass.
                        if (item.IsPlus)
                        {
                            var midFilePath = @"C:\BELRETIATemps\NewBackUp\";
                            // FromPath is concatenated directly with BackupName, so it must end
                            // with a backslash just like the default folder.
                            if (!string.IsNullOrEmpty(item.FromPath)) midFilePath = item.FromPath;

                            // When the source file is gone, the entry is closed with state -1 and
                            // a completion time, which takes it out of the -2 list on later
                            // passes.
                            if (!File.Exists(midFilePath + item.BackupName))
                            {
                                item.State = -1;
                                item.ComplateTime = DateTime.Now; //上传完毕时间
                                LiteDBHelper.UpdateCloudFile(item);
                                continue;
                            }

                            //删除已存在的压缩文件，压缩前务必把上次未完成的压缩删除（有可能存在这个文件，但是由于断电等原因，导致没有被压缩完）
                            if (File.Exists(item.FilePath))
                            {
                                // A delete failure is ignored here; if the stale file remains,
                                // ZipHelper.Zip is left to deal with the existing target.
                                try
                                {
                                    File.Delete(item.FilePath);
                                }
                                catch { }
                            }
                            // The output folder can be a TempZip folder assigned after an earlier
                            // failure, so it may not exist yet.
                            if (!Directory.Exists(item.FileDirectory))
                                Directory.CreateDirectory(item.FileDirectory);

                            var zipRes = ZipHelper.Zip(midFilePath + item.BackupName, item.FilePath);
                            // Forced collection after each file keeps memory low while large
                            // archives are processed one after another.
                            GC.Collect();//及时清理一下内存
                            if (zipRes)
                            {
                                // State 0, UploadTime 0 and a cleared AgeinZipDate mark the
                                // archive as ready for the upload that runs after this pass.
                                item.State = 0;
                                item.UploadTime = 0;
                                item.AgeinZipDate = null;

                                // The plus source file is deleted only when BELRETIAState is true
                                // and the entry has a record id. It is removed if the record no
                                // longer exists, or if the record exists and IsWrited is true;
                                // otherwise it stays for a pending write.
                                if (BELRETIAState)
                                {
                                    if (item.BackupRecordId != null)
                                    {
                                        if (record == null)
                                        {
                                            try { File.Delete(midFilePath + item.BackupName); } catch (Exception ex) { Log.WriteLog("加强版压缩后删除文件失败2:" + ex.Message); }
                                        }
                                        else
                                        {
                                            if (record.IsWrited)
                                            {
                                                try { File.Delete(midFilePath + item.BackupName); } catch (Exception ex) { Log.WriteLog("加强版压缩后删除文件失败1:" + ex.Message); }
                                            }
                                        }
                                    }
                                }
                                LiteDBHelper.UpdateCloudFile(item);
                            }
                            else //压缩失败
                            {
                                // A partial archive left by the failed attempt is removed so the
                                // retry starts from nothing.
                                if (File.Exists(item.FilePath))
                                {
                                    try { File.Delete(item.FilePath); } catch { }
                                }

                                // Entries older than ten days give up with state -1. Example:
                                // created on the 1st, AddDays(10) gives the 11th, so a check on
                                // the 12th marks it -1.
                                if (item.CreateTime.AddDays(10) < DateTime.Now)
                                {
                                    item.State = -1;

                                    // The source is discarded only after its record has been
                                    // written; a failed archive never removes a source that still
                                    // waits to be written.
                                    if (record != null && record.IsWrited && File.Exists(midFilePath + item.BackupName))
                                    {
                                        try { File.Delete(midFilePath + item.BackupName); } catch (Exception ex) { Log.WriteLog("加强版压缩失败后删除文件异常3:" + ex.Message); }
                                    }
                                }
                                else
                                {
                                    // Younger entries keep their state and are retried on the next
                                    // pass into TempZip on the drive with the most free space. If
                                    // no drive qualifies, drivePath is empty and the path becomes
                                    // relative.
                                    var drivePath = GetMaxFreeSizeDrive();
                                    item.FilePath = drivePath + @"BELRETIATemps\TempZip\" + item.ObjectName;
                                    item.FileDirectory = drivePath + @"BELRETIATemps\TempZip\";
                                }
                                LiteDBHelper.UpdateCloudFile(item);
                            }
                        }
                        else
                        {
                            if (BELRETIAState)
                            {
                                // Same rule as the plus branch: a missing source closes the entry
                                // with state -1 and a completion time.
                                if (!File.Exists(BELRETIADrivePath + "data\\" + item.BackupName))
                                {
                                    item.State = -1;
                                    item.ComplateTime = DateTime.Now; //上传完毕时间
                                    LiteDBHelper.UpdateCloudFile(item);
                                    continue;
                                }

                                //删除已存在的压缩文件，压缩前务必把上次未完成的压缩删除（有可能存在这个文件，但是由于断电等原因，导致没有被压缩完）
                                if (File.Exists(item.FilePath))
                                {
                                    try
                                    {
                                        File.Delete(item.FilePath);
                                    }
                                    catch { }
                                }

                                if (!Directory.Exists(item.FileDirectory)) Directory.CreateDirectory(item.FileDirectory);
                                var zipRes = ZipHelper.Zip(BELRETIADrivePath + "data\\" + item.BackupName, item.FilePath);
                                GC.Collect();//及时清理一下内存
                                if (zipRes)
                                {
                                    item.State = 0;
                                    item.UploadTime = 0;
                                    item.AgeinZipDate = null;

                                    // Only entries linked to a record id clean up the data folder.
                                    // Entries without an id keep the source file beside the new
                                    // archive.
                                    if (item.BackupRecordId != null)
                                    {
                                        if (record == null)
                                        {
                                            //标准版记录已经不存在
                                            if (File.Exists(BELRETIADrivePath + "data\\" + item.BackupName))
                                            {
                                                try { File.Delete(BELRETIADrivePath + "data\\" + item.BackupName); } catch (Exception ex) { Log.WriteLog("标准版备份记录不存在, 压缩后删除文件异常:" + ex.Message); }
                                            }
                                        }
                                        else
                                        {
                                            //标准版记录存在
                                            if (record.IsCompressBackUpFile != null && record.IsCompressBackUpFile.Value && record.DbBackUpName != "" && !record.DbBackUpName.ToLower().EndsWith(".zip"))
                                            {
                                                //移动压缩文件到账友通
                                                try
                                                {
                                                    // Copies the archive into the data folder under
                                                    // ObjectName and overwrites any earlier copy;
                                                    // item.FilePath keeps its own copy for the upload.
                                                    File.Copy(item.FilePath, BELRETIADrivePath + "data\\" + item.ObjectName, true);

                                                    // 复制成功后再删备份文件：复制失败时账友通上仍保留备份文件
                                                    if (File.Exists(BELRETIADrivePath + "data\\" + item.BackupName))
                                                    {
                                                        try { File.Delete(BELRETIADrivePath + "data\\" + item.BackupName); } catch (Exception ex) { Log.WriteLog("标准版删除备份文件异常:" + ex.Message); }
                                                    }

                                                    // The record now names the .zip file, so the
                                                    // EndsWith(".zip") test above is false on later
                                                    // passes and blocks a second move.
                                                    record.DbBackUpName = item.ObjectName;
                                                    LiteDBHelper.UpdateRecord(record.Id, "DbBackUpName", item.ObjectName);

                                                    RefereshBELRETIASize();
                                                }
                                                catch (Exception ex)
                                                {
                                                    Log.WriteLog("标准版移动压缩文件至账友通异常:" + ex.Message);
                                                }
                                                finally
                                                {
                                                    // The size is refreshed in finally as well, so
                                                    // device usage is re-read even when the copy failed.
                                                    RefereshBELRETIASize();
                                                }

                                            }
                                        }
                                    }

                                    LiteDBHelper.UpdateCloudFile(item);
                                }
                                else //压缩失败
                                {
                                    if (File.Exists(item.FilePath))
                                    {
                                        try { File.Delete(item.FilePath); } catch { }
                                    }


                                    // Unlike the plus branch, the output path is moved to the
                                    // free-space drive even when the entry is closed with -1.
                                    if (item.CreateTime.AddDays(10) < DateTime.Now)
                                    {
                                        item.State = -1;
                                    }
                                    var drivePath = GetMaxFreeSizeDrive();
                                    item.FilePath = drivePath + @"BELRETIATemps\TempZip\" + item.ObjectName;
                                    item.FileDirectory = drivePath + @"BELRETIATemps\TempZip\";
                                    LiteDBHelper.UpdateCloudFile(item);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLog("执行压缩异常:" + ex.Message);
                }
                finally
                {
                    // Runs after any exception too, so a failed pass never leaves the busy flag
                    // set.
                    AutoBackConfig.UpdateZipBackUpFileStatus(false);
                }
            });
            task.Start();

            //直接执行上传
            task.ContinueWith(_task =>
            {
                // Called once per ZipBackupFile call, after the pass finishes, including after an
                // early exit from an exception.
                PutFileToOSS(null, null);
            });
        }

        /// <summary>
        /// 获取服务器时间，在线程中执行
        /// </summary>
        private void SyncServerTime()
        {
            // This try covers only creating and starting the task; failures inside it are logged
            // by the inner catch.
            try
            {
                System.Threading.Tasks.Task _task = new System.Threading.Tasks.Task(() =>
                {
                    try
                    {
                        // The response is handed to DateTime.Parse, so a non-date body throws and
                        // is logged; an empty body changes nothing.
                        var res = HttpHelper.HttpPost(CommParams.BELRETIAServiceHost + "GetServerTime", 60);
                        if (!string.IsNullOrEmpty(res))
                        {
                            Log.WriteLog("返回服务器时间:" + res);
                            var time = DateTime.Parse(res);
                            // Only date and time down to seconds are filled in; fields that are
                            // not set keep their default values.
                            WinServiceApiHelper.SetSystemTime(new SystemTime
                            {
                                vYear = (ushort)time.Year,
                                vMonth = (ushort)time.Month,
                                vDay = (ushort)time.Day,
                                vHour = (ushort)time.Hour,
                                vMinute = (ushort)time.Minute,
                                vSecond = (ushort)time.Second
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLog("上传云盘前获取服务器时间异常:" + ex);
                    }
                });
                _task.Start();
            }
            catch (Exception ex)
            {
                Log.WriteLog("开启同步服务器时间线程异常:" + ex);
            }
        }

        /// <summary>
        /// 执行删除云盘备份记录 & 删除备份记录
        /// </summary>
        public void DeleteBackupOSSRecord()
        {
            //删除过期的备份记录
            LiteDBHelper.DeleteClouFileOverDate(DateTime.Now.AddMonths(-1));
            // Cloud file entries are cut at one month before the current moment, while convention
            // records are cut at two months before today's midnight.
            LiteDBHelper.BackUpConventionRemoveByDate(DateTime.Today.AddMonths(-2));
        }

        /// <summary>
        /// 删除压缩文件
        /// </summary>
        public void DeleteCloudZipFile()
        {
            try
            {
                // Entries from GetCloudFileList(1) are matched to TempZip files by ObjectName,
                // because successful zips are written to that name.
                var successRecords = LiteDBHelper.GetCloudFileList(1);
                //遍历硬盘,查找Temp目录
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType == DriveType.Fixed)
                    {
                        // drive.Name ends with a backslash, so "C:\" gives
                        // "C:\BELRETIATemps\TempZip".
                        var drivePath = drive.Name + "BELRETIATemps" + @"\TempZip";
                        if (Directory.Exists(drivePath))
                        {
                            System.IO.DirectoryInfo root = new DirectoryInfo(drivePath);
                            var fileList = root.GetFiles();
                            if (fileList != null && fileList.Length > 0)
                            {
                                foreach (var f in fileList)
                                {
                                    var filePath = f.FullName;
                                    // Takes the text after the last backslash, which is the same
                                    // as f.Name.
                                    var fileName = filePath.Substring(filePath.LastIndexOf("\\") + 1);

                                    var curRecord = successRecords.FirstOrDefault(c => c.ObjectName == fileName);
                                    // A file is deleted when no entry matches or the entry state
                                    // is -2, -1, 20 or 30; entries in any other state keep their
                                    // archive.
                                    if (curRecord == null || curRecord.State == -2 || curRecord.State == -1 || curRecord.State == 20 || curRecord.State == 30)
                                    {
                                        try { File.Delete(filePath); } catch (Exception ex) { Log.WriteLog("服务启动删除备份压缩文件异常:" + filePath + "," + ex.Message); }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("服务启动删除备份压缩文件异常:" + ex.Message);
            }
        }


        /// <summary>
        /// Returns the name of the non-removable fixed drive with the most free space, or an empty
        /// string when none reports more than zero. Example: C: with 10 GB and D: with 50 GB gives
        /// "D:\"; on a tie the drive listed first wins, because the comparison is strict.
        /// </summary>
        public string GetMaxFreeSizeDrive()
        {
            var removableDisks = WinServiceApiHelper.GetRemovableDiskList();
            var drives = DriveInfo.GetDrives().Where(c => c.DriveType == DriveType.Fixed);
            long maxSize = 0;
            string freeDrive = "";
            foreach (var drive in drives)
            {
                // Drives are matched against the removable list by DriveInfo.Name, so entries in
                // that list must use the same form, such as "E:\".
                if (removableDisks.Contains(drive.Name)) continue;
                try
                {
                    // Reading free space can throw for a drive that is not ready; that drive is
                    // skipped and the search goes on.
                    var curSize = drive.AvailableFreeSpace;
                    if (curSize > maxSize)
                    {
                        maxSize = curSize;
                        freeDrive = drive.Name;
                    }
                }
                catch (Exception) { }
            }
            return freeDrive;
        }

        #region 加强版账套相关

        /// <summary>
        /// 生成加强版待写文件记录
        /// </summary>
        /// <param name="id_list">系统待写记录</param>
        private void CreatePlusWriteRecords(List<Guid> id_list, string path = "")
        {
            try
            {
                List<PlusWriteFileRecord> plusWriteFileRecords = new List<PlusWriteFileRecord>();
                foreach (var id in id_list)
                {
                    var record = LiteDBHelper.GetRecordById(id);
                    // Ids whose record no longer exists are skipped without a log entry.
                    if (record == null) continue;

                    // Each record gets a fresh Id and IsWrited set to false, and copies the
                    // record's current backup file name and NextBackupCode at this moment.
                    PlusWriteFileRecord plus = new PlusWriteFileRecord();
                    plus.Id = Guid.NewGuid();
                    plus.DbName = record.DbName;
                    plus.FileName = record.DbBackUpName;
                    plus.IsWrited = false;
                    plus.NextBackCode = record.NextBackupCode;
                    plus.RecordId = record.Id;
                    plus.CreateTime = DateTime.Now;
                    plus.Path = path;

                    plusWriteFileRecords.Add(plus);
                }

                // Records are inserted in a single batch, and the write is started only when at
                // least one record was built.
                if (plusWriteFileRecords.Count > 0)
                {
                    LiteDBHelper.InsertPlusData(plusWriteFileRecords);

                    //生产待写记录的同时，执行一下写入...
                    WriteFileToBELRETIAPlus();
                }
            }
            catch (Exception ex)
            {
                // Errors from lookup, insert or the write step all end here; records inserted
                // before the failure remain stored.
                Log.WriteLog("生成加强版待写记录异常:" + ex.Message);
            }
        }

        #endregion

    }
}
