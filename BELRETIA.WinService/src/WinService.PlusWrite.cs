/*
 * Writes pending backup files onto the drive named by BELRETIADriveName through
 * BELRETIAPlusHandler, zipping them first when their record asks for it, then reports success or
 * failure to the local database, a notification service and a backup server.
 * WriteFileToBELRETIAPlus checks and sets a persisted busy flag, starts a watchdog timer through
 * SetPlusWriteFileTime, and runs one background task that works through the unwritten rows from
 * LiteDBHelper pass after pass. The watchdog and the task share PlusWriteMinute, PlusWriteTimer,
 * PlusWriteThread and its token source, and either one can clear the busy flag. The reporting
 * methods each post on their own task and put any reply that is neither "true" nor starts with
 * "false" into SendMessageList. A separate timer polls the local client over HTTP and relaunches
 * it when the check fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using BRIVEVEL.Utility.Library;
using BRIVEVEL.Utility.WinForm.Library;
using BELRETIA.Config.Library;
using BELRETIA.DB.Library;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using BELRETIA.USBPlus.Library;
using BELRETIA.WinService.Logics;
using System.Collections.Specialized;
using BELRETIA.USB.Library;
using BELRETIA.OSS.Libaray;

namespace BELRETIA.WinService
{
    partial class WinService : ServiceBase
    {
        #region  写文件到加强版

        /// <summary>
        /// 写文件到加强版
        /// </summary>
        private void WriteFileToBELRETIAPlus()
        {
            // The persisted flag works as a lock across calls: while a run is marked active, a new
            // call returns at once and starts neither a timer nor a task.
            if (AutoBackConfig.GetPlusWriteStatus())
                return;
            // The flag is set before the task is built, so a call that arrives meanwhile sees the
            // run as active. The task body clears it again on its empty-queue return, on normal
            // completion and in its catch.
            AutoBackConfig.UpdatePlusWriteStatus(true);

            // Starts or restarts the watchdog. It runs alongside the task, not inside it, and can
            // end the run from outside once its tick limit is reached.
            SetPlusWriteFileTime();

            // The body never reads this token, so cancelling it stops the task only if it has not
            // started yet. SetPlusWriteFileTime's tick is the only code here that calls Cancel.
            PlusWriteThreadTokenSource = new CancellationTokenSource();
            // The task is created cold and started at the end, so PlusWriteThread is assigned
            // before the body can run. The watchdog reads its Status to decide whether to cancel.
            PlusWriteThread = new Task(() =>
            {
                try
                {
                    // With nothing pending, the flag is cleared and the body returns. The watchdog
                    // started above is left running and stops itself when it reaches its limit.
                    if (LiteDBHelper.GetPlusNoWritedCount() == 0)
                    {
                        AutoBackConfig.UpdatePlusWriteStatus(false);
                        return;
                    }

                    Log.WriteLog("准备写文件至加强版", true);

                    //发送消息到客户端
                    try
                    {
                        // Tells the local client that a write run has begun with category=1.
                        // category=0 is sent when the run ends. Any failure is swallowed, so a
                        // client that is not answering does not stop the write.
                        HttpHelper.HttpGet(CommParams.ClientHttpHost + "sign=ShowPlusTaskNotifyIcon&category=1", 60000);
                    }
                    catch (Exception)
                    {

                    }

                    // The config is read once per run, so a change to the cleanup option P5_2
                    // during the run is only seen by the next run.
                    var config = AutoBackConfig.GetAutoBackConfig();
                    var passCount = 0;
                    // Each pass takes a fresh snapshot of the unwritten rows. passCount
                    // counts passes, not items. A row skipped with continue stays unwritten, so a
                    // later pass picks it up again.
                    while (LiteDBHelper.GetPlusNoWritedCount() > 0)
                    {
                        passCount++;
                        // Takes rows with IsWrited null or false, newest CreateTime first. ToList
                        // fixes the set for this pass, so rows removed or updated inside the loop
                        // do not disturb the enumeration. Rows added meanwhile wait for the next
                        // pass.
                        foreach (var item in LiteDBHelper.GetPlusData().Where(c => c.IsWrited == null || c.IsWrited.Value == false).ToList().OrderByDescending(c => c.CreateTime))
                        {

                            // This is the default source folder for rows without a Path. A
                            // non-empty Path replaces it, and it must end with a separator because
                            // file names are appended to it directly.
                            var frompath = @"C:\BELRETIATemps\NewBackUp\";
                            if (!string.IsNullOrEmpty(item.Path))
                            {
                                frompath = item.Path;
                            }

                            // sourcePath keeps the original folder, while frompath may be switched
                            // to the zip folder further down. The source cleanup after each
                            // outcome always builds its paths from sourcePath.
                            var sourcePath = frompath;

                            // An empty value means no zip was made for this row. Every cleanup
                            // step tests it before deleting.
                            var tempzipfile = "";

                            // Compression applies only when the linked record exists and its
                            // IsCompressBackUpFile is true. Otherwise the file is written as it
                            // is.
                            var record = LiteDBHelper.GetRecordById(item.RecordId);
                            if (record != null && record.IsCompressBackUpFile == true)
                            {
                                //如果循环次数已经达到51次，则放弃压缩，避免压缩过多导致内存溢出
                                if (passCount >= 51)
                                {
                                    // Example: a row whose zip keeps failing is skipped on passes
                                    // 1 to 50 and reaches this branch on pass 51. A compressed row
                                    // first reached on pass 51 or later also lands here without
                                    // any zip attempt. Marking the row written first keeps it out
                                    // of later snapshots.
                                    item.IsWrited = true;
                                    LiteDBHelper.UpdatePlusData(item);
                                    var model = LiteDBHelper.GetRecordById(item.RecordId);
                                    var msg = "您的加强版账友通压缩备份文件失败，账套【" + model.DbName + "】，备份文件【" + item.FileName + "】，请及时处理.";
                                    Log.WriteLog("加强版压缩失败: " + item.FileName, true);
                                    // Category 2 selects the failure message, with the cause text
                                    // passed separately. A row without NextBackCode passes
                                    // Guid.Empty.
                                    SendWeixinMessage(item.NextBackCode.HasValue ? item.NextBackCode.Value : Guid.Empty, 2, msg, model.DbName, "压缩失败");

                                    SendVoiceMessage(item.CreateTime,item.NextBackCode);

                                    if (item.NextBackCode.HasValue)
                                    {
                                        // The server result is sent only for a real code. A
                                        // missing code and an empty code both skip it.
                                        if (item.NextBackCode.Value != Guid.Empty)
                                        {
                                            SendBackUpResultMessage(item.NextBackCode.Value, item.DbName, "fail:压缩失败");
                                        }
                                    }

                                    //账友通清理版本删除处理
                                    LiteDBHelper.RemovePlusData(item.Id);
                                    // The plus row is gone. Its record is closed with no backup
                                    // name, a failure remark and IsWrited true, so neither table
                                    // offers it for writing again.
                                    LiteDBHelper.UpdateRecord(item.RecordId, "DbBackUpName", "");
                                    LiteDBHelper.UpdateRecord(item.RecordId, "Remark", "压缩失败");
                                    LiteDBHelper.UpdateRecord(item.RecordId, "IsWrited", true);

                                    //删除昨天生成的压缩包
                                    if (!string.IsNullOrEmpty(tempzipfile) && File.Exists(tempzipfile))
                                    {
                                        File.Delete(tempzipfile);
                                    }

                                    // The source cleanup is repeated after every outcome of a
                                    // found row. A cloud entry whose State is not -2 has its
                                    // BackupName deleted from sourcePath. State -2 leaves the
                                    // folder as it is. Without a cloud entry, the row's own file
                                    // is deleted. A delete error is only logged and does not stop
                                    // the pass.
                                    var cloudInfo = LiteDBHelper.GetCloudInfoByRecordId(item.RecordId);
                                    if (cloudInfo != null)
                                    {
                                        if (cloudInfo.State != -2)
                                        {
                                            if (File.Exists(sourcePath + cloudInfo.BackupName))
                                            {
                                                try
                                                {
                                                    File.Delete(sourcePath + cloudInfo.BackupName);
                                                }
                                                catch (Exception ex)
                                                {
                                                    Log.WriteLog("加强版存储失败删除文件失败1:" + ex.Message, false);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            File.Delete(sourcePath + item.FileName);
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.WriteLog("加强版存储失败删除文件失败2:" + ex.Message, false);
                                        }
                                    }
                                }
                                else
                                {
                                    //压缩文件
                                    tempzipfile = CompressBackUpFile(frompath + item.FileName, item.FileName.Substring(0, item.FileName.Length - 4) + ".zip");
                                    // An empty result means the zip failed. The row is skipped
                                    // with its IsWrited unchanged, so the next pass retries the
                                    // compression until the pass limit above is reached.
                                    if (tempzipfile != "")
                                    {
                                        // Example: "D:\BELRETIATemps\TempZip\sales.zip" gives
                                        // frompath "D:\BELRETIATemps\TempZip\", so the existence
                                        // check and the write below use the zip and not the
                                        // source.
                                        var index = tempzipfile.LastIndexOf(@"\");
                                        frompath = tempzipfile.Substring(0, index) + @"\";
                                        // The same four-character cut builds the zip name passed
                                        // above, so "sales.bak" becomes "sales.zip". A name
                                        // shorter than four characters throws in that call, and
                                        // the outer catch then ends the whole run.
                                        item.FileName = item.FileName.Substring(0, item.FileName.Length - 4) + ".zip";
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                            }

                            // A row whose file no longer exists goes to the lost-file branch at
                            // the end, and no write is tried.
                            if (File.Exists(frompath + item.FileName))
                            {
                                //处理清理
                                if (config.P5_2 != null && config.P5_2.Value == true)
                                {
                                    // With P5_2 on, older manual backups already on the drive may
                                    // be deleted to make room before this file is written.
                                    var belretiaSpace = GetBELRETIAFreeSize();
                                    var fi = new FileInfo(frompath + item.FileName);
                                    // The size is taken in megabytes plus one as a margin. For
                                    // example, 10,485,760 bytes gives 10 + 1 = 11.
                                    var filesize = fi.Length / 1024.0 / 1024.0 + 1;
                                    if (belretiaSpace < filesize)
                                    {
                                        //账友通空间 + 备份文件大小 > 需要存储的文件大小
                                        var list = LiteDBHelper.GetRecords().Where(c => c.BackUpType == BackUpType.手动备份 && !string.IsNullOrEmpty(c.DbBackUpName)).OrderBy(c => c.BackUpTimer).ToList();
                                        // The candidates are manual backups that still have a
                                        // backup name, oldest BackUpTimer first, matched by name
                                        // against the drive's file list. The first sum is all the
                                        // space they could free.
                                        var plusfiles = BELRETIAPlusHandler.获取隐藏区文件信息列表(BELRETIADriveName);
                                        double zipsize = 0;
                                        foreach (var manualRecord in list)
                                        {
                                            zipsize += plusfiles.Where(c => c.Name == manualRecord.DbBackUpName).Sum(c => c.Size);
                                        }
                                        // If even deleting all of them would not be enough,
                                        // nothing is deleted and the row fails as out of space in
                                        // the else branch.
                                        if (belretiaSpace + zipsize >= filesize)
                                        {
                                            zipsize = 0;
                                            foreach (var manualRecord in list)
                                            {
                                                var plusfile = plusfiles.FirstOrDefault(c => c.Name == manualRecord.DbBackUpName);
                                                if (plusfile != null)
                                                {

                                                    // Each deleted file counts one unit less than its
                                                    // Size. Example: free 5, need 11, matching files 3,
                                                    // 6 and 4 in age order, total 13, so 18 ≥ 11 allows
                                                    // cleanup. After the first file, 5 + 2 = 7. After
                                                    // the second, 5 + 7 = 12 ≥ 11, so the loop stops
                                                    // with two files deleted.
                                                    zipsize += plusfile.Size - 1;
                                                    // The deleted backup's record only gets its Remark
                                                    // changed. Its DbBackUpName keeps the old name.
                                                    LiteDBHelper.UpdateRecord(manualRecord.Id, "Remark", "已清理");
                                                    BELRETIAPlusHandler.DeleteFile(BELRETIADriveName, plusfile.Name);

                                                    if (belretiaSpace + zipsize >= filesize)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            //账友通清理版本删除处理
                                            LiteDBHelper.RemovePlusData(item.Id);
                                            // This is the out-of-space failure. The row is dropped
                                            // and its record closed the same way as the other
                                            // failures.
                                            LiteDBHelper.UpdateRecord(item.RecordId, "IsWrited", true);
                                            LiteDBHelper.UpdateRecord(item.RecordId, "DbBackUpName", "");
                                            LiteDBHelper.UpdateRecord(item.RecordId, "Remark", "空间不足");

                                            // Unlike the other failure paths, this message takes
                                            // the name from item.DbName and does not look the
                                            // record up.
                                            SendWeixinMessage(item.NextBackCode.HasValue ? item.NextBackCode.Value : Guid.Empty, 2, "您的账友通备份数据【" + item.DbName + "】失败", item.DbName, "账友通剩余空间不足");

                                            SendVoiceMessage(item.CreateTime, item.NextBackCode);

                                            if (item.NextBackCode.HasValue)
                                            {
                                                if (item.NextBackCode.Value != Guid.Empty)
                                                {
                                                    SendBackUpResultMessage(item.NextBackCode.Value, item.DbName, "fail:空间不足");
                                                }
                                            }

                                            //删除昨天生成的压缩包
                                            if (!string.IsNullOrEmpty(tempzipfile) && File.Exists(tempzipfile))
                                            {
                                                File.Delete(tempzipfile);
                                            }

                                            var cloudInfo = LiteDBHelper.GetCloudInfoByRecordId(item.RecordId);
                                            if (cloudInfo != null)
                                            {
                                                if (cloudInfo.State != -2)
                                                {
                                                    if (File.Exists(sourcePath + cloudInfo.BackupName))
                                                    {
                                                        try
                                                        {
                                                            File.Delete(sourcePath + cloudInfo.BackupName);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            Log.WriteLog("加强版清理删除文件失败1:" + ex.Message, false);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                try
                                                {
                                                    File.Delete(sourcePath + item.FileName);
                                                }
                                                catch (Exception ex)
                                                {
                                                    Log.WriteLog("加强版清理删除文件失败2:" + ex.Message, false);
                                                }
                                            }

                                            // Skips the write for this row. Its plus row is
                                            // already removed, so later passes never see it.
                                            continue;
                                        }
                                    }

                                    RefereshBELRETIASize();
                                }

                                // The boolean result alone decides between success and storage
                                // failure. An exception from this call is not caught per row, so
                                // it ends the whole run through the outer catch.
                                if (BELRETIAPlusHandler.WriteFile(BELRETIADriveName, frompath + item.FileName))
                                {
                                    Log.WriteLog("加强版存储成功: " + item.FileName, true);
                                    // The record keeps the name that was actually written, which
                                    // is the .zip name when the file was compressed.
                                    LiteDBHelper.UpdateRecord(item.RecordId, "IsWrited", true);
                                    LiteDBHelper.UpdateRecord(item.RecordId, "DbBackUpName", item.FileName);
                                    LiteDBHelper.RemovePlusData(item.Id);
                                    item.IsWrited = true;
                                    LiteDBHelper.UpdatePlusData(item);

                                    // Category 1 selects the success message, and failcause is
                                    // empty.
                                    SendWeixinMessage(item.NextBackCode.HasValue ? item.NextBackCode.Value : Guid.Empty, 1, "您的账友通备份数据【" + item.DbName + "】成功", item.DbName, "");

                                    if (item.NextBackCode.HasValue)
                                    {
                                        if (item.NextBackCode.Value != Guid.Empty)
                                        {
                                            SendBackUpResultMessage(item.NextBackCode.Value, item.DbName, "ok");
                                        }
                                    }

                                    //删除昨天生成的压缩包
                                    if (!string.IsNullOrEmpty(tempzipfile) && File.Exists(tempzipfile))
                                    {
                                        File.Delete(tempzipfile);
                                    }

                                    // This is the same source cleanup as in the failure branches,
                                    // and it runs only after the record and notifications are
                                    // updated.
                                    var cloudInfo = LiteDBHelper.GetCloudInfoByRecordId(item.RecordId);
                                    if (cloudInfo != null)
                                    {
                                        if (cloudInfo.State != -2)
                                        {
                                            if (File.Exists(sourcePath + cloudInfo.BackupName))
                                            {
                                                try
                                                {
                                                    File.Delete(sourcePath + cloudInfo.BackupName);
                                                }
                                                catch (Exception ex)
                                                {
                                                    Log.WriteLog("加强版存储成功删除文件失败1:" + ex.Message, false);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            File.Delete(sourcePath + item.FileName);
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.WriteLog("加强版存储成功删除文件失败2:" + ex.Message, false);
                                        }
                                    }

                                    RefereshBELRETIASize();
                                }
                                else
                                {
                                    // Storage failure: the row is marked written so it is not
                                    // retried, then reported and closed with an empty backup name
                                    // and a failure remark.
                                    item.IsWrited = true;
                                    LiteDBHelper.UpdatePlusData(item);
                                    var model = LiteDBHelper.GetRecordById(item.RecordId);
                                    var msg = "您的加强版账友通存储备份文件失败，账套【" + model.DbName + "】，备份文件【" + item.FileName + "】，请及时处理.";
                                    Log.WriteLog("加强版存储失败: " + item.FileName, true);
                                    SendWeixinMessage(item.NextBackCode.HasValue ? item.NextBackCode.Value : Guid.Empty, 2, msg, model.DbName, "存储失败");

                                    SendVoiceMessage(item.CreateTime, item.NextBackCode);

                                    if (item.NextBackCode.HasValue)
                                    {
                                        if (item.NextBackCode.Value != Guid.Empty)
                                        {
                                            SendBackUpResultMessage(item.NextBackCode.Value, item.DbName, "fail:存储失败");
                                        }
                                    }

                                    //账友通清理版本删除处理
                                    LiteDBHelper.RemovePlusData(item.Id);
                                    LiteDBHelper.UpdateRecord(item.RecordId, "DbBackUpName", "");
                                    LiteDBHelper.UpdateRecord(item.RecordId, "Remark", "存储失败");
                                    LiteDBHelper.UpdateRecord(item.RecordId, "IsWrited", true);
                                    //删除昨天生成的压缩包
                                    if (!string.IsNullOrEmpty(tempzipfile) && File.Exists(tempzipfile))
                                    {
                                        File.Delete(tempzipfile);
                                    }

                                    var cloudInfo = LiteDBHelper.GetCloudInfoByRecordId(item.RecordId);
                                    if (cloudInfo != null)
                                    {
                                        if (cloudInfo.State != -2)
                                        {
                                            if (File.Exists(sourcePath + cloudInfo.BackupName))
                                            {
                                                try
                                                {
                                                    File.Delete(sourcePath + cloudInfo.BackupName);
                                                }
                                                catch (Exception ex)
                                                {
                                                    Log.WriteLog("加强版存储失败删除文件失败1:" + ex.Message, false);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            File.Delete(sourcePath + item.FileName);
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.WriteLog("加强版存储失败删除文件失败2:" + ex.Message, false);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                //账友通清理版本删除处理
                                LiteDBHelper.RemovePlusData(item.Id);
                                // The record is read before it is updated so its DbName can go
                                // into the message. This branch deletes no files and leaves
                                // DbBackUpName as it was.
                                var lostRecord = LiteDBHelper.GetRecordById(item.RecordId);
                                LiteDBHelper.UpdateRecord(item.RecordId, "IsWrited", true);
                                LiteDBHelper.UpdateRecord(item.RecordId, "Remark", "备份文件丢失");
                                var msg = "您的加强版账友通存储备份文件时, 账套【" + lostRecord.DbName + "】的备份文件【" + item.FileName + "】丢失, 请及时处理.";
                                Log.WriteLog("加强版存储文件丢失: " + item.FileName, true);

                                SendWeixinMessage(item.NextBackCode.HasValue ? item.NextBackCode.Value : Guid.Empty, 2, msg, lostRecord.DbName, "备份文件丢失");

                                SendVoiceMessage(item.CreateTime,item.NextBackCode);

                                if (item.NextBackCode.HasValue)
                                {
                                    if (item.NextBackCode.Value != Guid.Empty)
                                    {
                                        SendBackUpResultMessage(item.NextBackCode.Value, item.DbName, "fail:备份文件丢失");
                                    }
                                }
                            }
                        }
                    }

                    // Reached only when no unwritten rows remain. The watchdog is stopped, the
                    // flag cleared and the client told that the run is over.
                    PlusWriteMinute = 0;
                    PlusWriteTimer.Stop();
                    PlusWriteTimer.Dispose();
                    AutoBackConfig.UpdatePlusWriteStatus(false);

                    try
                    {
                        HttpHelper.HttpGet(CommParams.ClientHttpHost + "sign=ShowPlusTaskNotifyIcon&category=0", 60000);
                    }
                    catch (Exception)
                    {

                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the whole run, including the remaining rows. Only the
                    // flag is cleared here, so the watchdog keeps ticking until its limit and
                    // sends the end notice then.
                    AutoBackConfig.UpdatePlusWriteStatus(false);
                    Log.WriteLog("加强版写文件出错:" + ex.Message + ",StackTrace: " + ex.StackTrace, false);
                }
            }, PlusWriteThreadTokenSource.Token);
            // The method returns as soon as the task starts. The caller does not wait for the
            // write.
            PlusWriteThread.Start();
        }

        /// <summary>
        /// 将文件压缩至临时目录，防止USB虚拟化
        /// </summary>
        /// <returns></returns>
        private string CompressBackUpFile(string frompath, string filename)
        {
            try
            {
                // Chooses the fixed drive with the most free space that is not in the
                // removable-disk list. A drive whose free space cannot be read is skipped
                // silently.
                var removableDisks = WinServiceApiHelper.GetRemovableDiskList();
                var drives = DriveInfo.GetDrives().Where(c => c.DriveType == DriveType.Fixed);

                long freesize = 0;
                string drivename = "";
                foreach (var item in drives)
                {
                    if (!removableDisks.Contains(item.Name))
                    {
                        try
                        {
                            var available = item.AvailableFreeSpace;
                            // The comparison is strictly greater, so on a tie the drive listed
                            // first wins, and a drive with zero free space is never chosen.
                            if (available > freesize)
                            {
                                freesize = available;
                                drivename = item.Name;
                            }
                        }
                        catch
                        {

                        }
                    }
                }

                // If no drive qualified, drivename stays empty and this becomes a relative path,
                // resolved against the process's current directory.
                var tempdir = drivename + @"BELRETIATemps\TempZip\";
                //确保临时目录存在
                if (!Directory.Exists(tempdir))
                {
                    Directory.CreateDirectory(tempdir);
                }

                //如果压缩文件已经存在，先删除压缩文件
                if (File.Exists(tempdir + filename))
                {
                    File.Delete(tempdir + filename);
                }

                // frompath here is the full source file path, not a folder. The method returns the
                // full zip path on success and an empty string on a failed zip or on any
                // exception, which the caller treats as a failure to retry on a later pass.
                var success = ZipHelper.Zip(frompath, tempdir + filename);

                //释放内存
                GC.Collect();

                if (success)
                {
                    return tempdir + filename;
                }
                else
                {
                    return "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 设置写文件到加强版计时器
        /// </summary>
        private void SetPlusWriteFileTime()
        {
            // A running timer from an earlier run is stopped and disposed before it is replaced. A
            // timer that is not running is simply replaced.
            if (PlusWriteTimer != null && PlusWriteTimer.IsRunning)
            {
                PlusWriteTimer.Stop();
                PlusWriteTimer.Dispose();
            }

            this.PlusWriteTimer = new MillisecondTimer();
            // Each tick adds one to PlusWriteMinute, so the limit of 60 below means 60 ticks of
            // this interval.
            PlusWriteTimer.Interval = 60000;

            //计数清零
            PlusWriteMinute = 0;

            // Tick n sees the count n - 1 before adding one, so the limit first fires on tick 61.
            // It resets the count to 0, and the increment after it leaves the count at 1.
            PlusWriteTimer.Tick += (a, b) =>
            {
                try
                {
                    // The timeout clears the busy flag even while the write task may still be
                    // running. A new WriteFileToBELRETIAPlus call can then start a second run.
                    if (PlusWriteMinute >= 60)
                    {
                        //取消备份任务
                        if (PlusWriteThread != null && PlusWriteThread.Status == TaskStatus.Running)
                        {
                            // Cancel is only called while the task reports Running. A finished or
                            // faulted task is left alone.
                            PlusWriteThreadTokenSource.Cancel();
                        }

                        AutoBackConfig.UpdatePlusWriteStatus(false);
                        PlusWriteMinute = 0;
                        PlusWriteTimer.Stop();
                        PlusWriteTimer.Dispose();
                        // This notice has no try of its own, so if it throws, the catch below logs
                        // it. The flag and the timer have already been reset by then.
                        HttpHelper.HttpGet(CommParams.ClientHttpHost + "sign=ShowPlusTaskNotifyIcon&category=0", 60000);
                    }

                    PlusWriteMinute++;
                }
                catch (Exception ex)
                {
                    Log.WriteLog("加强版写文件计时器执行异常:" + ex.Message, false);
                }

                return;
            };

            PlusWriteTimer.Start();
        }
        #endregion

        #region 系统处理

        /// <summary>
        /// 循环检查客户端状态，如果已经退出则重新启动
        /// </summary>
        private void LoopCheckClientState()
        {
            // Any earlier timer is stopped and disposed, so repeated calls leave a single polling
            // timer.
            if (ClientStateTimer != null)
            {
                ClientStateTimer.Stop();
                ClientStateTimer.Dispose();
            }

            ClientStateTimer = new MillisecondTimer();
            // The first check comes after 2000, and the tick then raises the interval to 3000 for
            // every later check.
            ClientStateTimer.Interval = 2000;
            ClientStateTimer.Tick += ClientStateTimer_Tick;
            ClientStateTimer.Start();
        }

        /// <summary>
        /// 客户端状态监测
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ClientStateTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped during the check so a slow request, up to its 10000 timeout,
            // cannot overlap the next tick. finally restarts it on every path.
            ClientStateTimer.Stop();
            if (ClientStateTimer.Interval != 3000)
            {
                ClientStateTimer.Interval = 3000;
            }

            try
            {
                // Any reply other than "ok" is turned into an exception so it takes the same path
                // as a failed request.
                var rsp = HttpHelper.HttpGet(CommParams.ClientHttpHost + "sign=CheckClientState", 10000);
                if (rsp != "ok")
                {
                    throw new Exception(rsp);
                }
            }
            catch (Exception)
            {
                // The client is relaunched only when IsStopShowClient is true, the current Windows
                // identity has a user SID and at least one explorer process is running.
                var userid = "";
                var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                if (id != null)
                {
                    userid = id.User.Value;
                }
                var explorerProcess = Process.GetProcessesByName("explorer");

                if (IsStopShowClient == true && !string.IsNullOrEmpty(userid) && explorerProcess.Length > 0)
                {
                    OpenBELRETIAClient();
                }
            }
            finally
            {
                ClientStateTimer.Start();
            }
        }

        #endregion

        #region 发送微信消息
        /// <summary>
        /// 修改服务器备份任务执行状态
        /// </summary>
        /// <param name="SN"></param>
        /// <param name="backupcode"></param>
        /// <param name="state"></param>
        private void UpdateBackUpRecordTaskState(string SN, Guid backupcode, int state)
        {
            // Runs in the background. The caller returns at once, and errors are only logged.
            var task = new Task(() =>
            {
                try
                {
                    var encryptResult = EncryptHelper.DESEncode(ZYTSN_Temp, Properties.Resources.DesKey);

                    var nv = new NameValueCollection();
                    // Each call gets a fresh mothedsignid. When the request is queued below, the
                    // same collection, with this id, is kept for the resend.
                    nv.Add("mothedsignid", Guid.NewGuid().ToString());
                    nv.Add("sn", SN);
                    nv.Add("code", backupcode.ToString());
                    nv.Add("state", state.ToString());
                    var result = HttpHelper.HttpPost(CommParams.BELRETIABackUpServerHost + "UpdateBackUpRecordTaskState", nv, 30);
                    // Replies are handled the same way in every sender here. Text starting with
                    // "false" and exactly "true" are only logged. Anything else queues a
                    // SendServerMessage with the method name and the form values in
                    // SendMessageList.
                    if (result.StartsWith("false"))
                    {
                        Log.WriteLog("更新备份任务执行状态:" + result, true);
                    }
                    else if (result == "true")
                    {
                        Log.WriteLog("更新备份任务执行状态:true", true);
                    }
                    else
                    {
                        var sendserverarg = new SendServerMessage();
                        sendserverarg.ErrorMsg = "更新备份任务执行状态时服务器连接失败";
                        sendserverarg.Id = Guid.NewGuid();
                        sendserverarg.Method = "UpdateBackUpRecordTaskState";
                        sendserverarg.nv = nv;
                        this.SendMessageList.Add(sendserverarg);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLog("更新备份任务执行状态出错:" + ex.Message + ",StackTrace:" + ex.StackTrace, false);
                }
            });
            task.Start();
        }

        /// <summary>
        /// 发送微信消息
        /// </summary>
        /// <param name="nextbackupcode"></param>
        /// <param name="category"></param>
        /// <param name="msg"></param>
        /// <param name="dbname"></param>
        /// <param name="failcause"></param>
        private void SendWeixinMessage(Guid nextbackupcode, int category, string msg, string dbname, string failcause)
        {
            var config = AutoBackConfig.GetAutoBackConfig();
            // P7 is checked on the calling thread. When it is off, the method logs and returns
            // without starting a task.
            if (!config.P7)
            {
                Log.WriteLog("微信提醒未启用,本次不发送", false);
                return;
            }

            var task = new Task(() =>
            {
                try
                {
                    // The code is used to look up the next backup time. When nothing is found,
                    // including for Guid.Empty, lastbacktime is sent as null.
                    var nextBackUpTimeModel = LiteDBHelper.GetNextBackUpTimeByCode(nextbackupcode);
                    //sn加密传输
                    string encryptResult = EncryptHelper.DESEncode(ZYTSN_Temp, Properties.Resources.DesKey);

                    var nv = new NameValueCollection();
                    // Category 1 posts to the success endpoint with a fixed state. Category 2
                    // posts to the failure endpoint with failcause. Any other value builds no
                    // request and sends nothing.
                    if (category == 1)
                    {
                        nv.Add("mothedsignid", Guid.NewGuid().ToString());
                        nv.Add("nextbackupcode", nextbackupcode.ToString());
                        nv.Add("msg", msg);
                        nv.Add("sn", encryptResult);
                        nv.Add("dbname", dbname);
                        nv.Add("state", "备份成功");
                        // HH gives a 24-hour clock, so 2 PM is written as 14:00:00.
                        nv.Add("lastbacktime", nextBackUpTimeModel != null ? nextBackUpTimeModel.NextBackUpdateTime.ToString("yyyy-MM-dd HH:mm:ss") : null);
                        var result = HttpHelper.HttpPost(CommParams.BELRETIAServiceHost + "SendBELRETIABackUpOkMessage", nv, 30);
                        if (result.StartsWith("false"))
                        {
                            Log.WriteLog("微信成功提醒发送结果:false", true);
                            Log.WriteLog("微信提醒发送失败:" + result, false);
                        }
                        else if (result == "true")
                        {
                            Log.WriteLog("微信成功提醒发送结果:true", true);
                        }
                        else
                        {
                            // The request is queued for a later resend with the same form values.
                            // The queued error text includes the unexpected reply.
                            var sendserverarg = new SendServerMessage();
                            sendserverarg.ErrorMsg = "发送微信成功提醒信息时服务器连接失败," + result;
                            sendserverarg.Id = Guid.NewGuid();
                            sendserverarg.Method = "SendBELRETIABackUpOkMessage";
                            sendserverarg.nv = nv;
                            this.SendMessageList.Add(sendserverarg);
                        }
                    }
                    else if (category == 2)
                    {
                        nv.Add("mothedsignid", Guid.NewGuid().ToString());
                        nv.Add("nextbackupcode", nextbackupcode.ToString());
                        nv.Add("msg", msg);
                        nv.Add("sn", encryptResult);
                        nv.Add("dbname", dbname);
                        nv.Add("failcause", failcause);
                        nv.Add("lastbacktime", nextBackUpTimeModel != null ? nextBackUpTimeModel.NextBackUpdateTime.ToString("yyyy-MM-dd HH:mm:ss") : null);
                        var result = HttpHelper.HttpPost(CommParams.BELRETIAServiceHost + "SendBELRETIABackUpFailMessage", nv, 30);
                        if (result.StartsWith("false"))
                        {
                            Log.WriteLog("微信失败提醒发送结果:false", true);
                            Log.WriteLog("微信提醒发送失败:" + result, false);
                        }
                        else if (result == "true")
                        {
                            Log.WriteLog("微信失败提醒发送结果:true", true);
                        }
                        else
                        {
                            var sendserverarg = new SendServerMessage();
                            sendserverarg.ErrorMsg = "发送备份失败微信提醒信息时服务器连接失败," + result;
                            sendserverarg.Id = Guid.NewGuid();
                            sendserverarg.Method = "SendBELRETIABackUpFailMessage";
                            sendserverarg.nv = nv;
                            this.SendMessageList.Add(sendserverarg);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLog("微信提醒发送失败:" + ex.Message, false);
                }
            });
            task.Start();
        }

        /// <summary>
        /// 发送备份结果
        /// </summary>
        /// <param name="_code"></param>
        /// <param name="_dbname"></param>
        /// <param name="_result"></param>
        private void SendBackUpResultMessage(Guid _code, string _dbname, string _result)
        {


            // The arguments reach the task as its state object, packed in this dictionary and read
            // back inside.
            var sendparam = new Dictionary<String, Object>();
            sendparam.Add("code", _code);
            sendparam.Add("dbname", _dbname);
            sendparam.Add("result", _result);

            var task = new Task((a) =>
            {
                try
                {
                    // Thread.Sleep blocks the pool thread for 10 seconds, so the report goes out
                    // at least that long after the call.
                    Thread.Sleep(10000);
                    var param = a as Dictionary<string, object>;
                    // code is stored as a Guid and read back through ToString and Guid.Parse,
                    // which gives the same value.
                    var _code2 = Guid.Parse(param["code"].ToString());
                    var _dbname2 = param["dbname"].ToString();
                    var _result2 = param["result"].ToString();
                    var nextBackUpTimeModel = LiteDBHelper.GetNextBackUpTimeByCode(_code2);
                    var nv = new NameValueCollection();
                    //sn加密传输
                    string encryptResult = EncryptHelper.DESEncode(ZYTSN_Temp, Properties.Resources.DesKey);
                    nv.Add("mothedsignid", Guid.NewGuid().ToString());
                    nv.Add("code", _code2.ToString());
                    nv.Add("sn", encryptResult);
                    nv.Add("result", _result2);
                    nv.Add("dbname", _dbname2);
                    nv.Add("lastbacktime", nextBackUpTimeModel != null ? nextBackUpTimeModel.NextBackUpdateTime.ToString("yyyy-MM-dd HH:mm:ss") : null);
                    // Posts to BELRETIABackUpServerHost2, a different host from the one
                    // UpdateBackUpRecordTaskState uses.
                    var result = HttpHelper.HttpPost(CommParams.BELRETIABackUpServerHost2 + "UpdateBackUpResult", nv, 30);
                    if (result.StartsWith("false"))
                    {
                        Log.WriteLog("更新备份结果:false", true);
                    }
                    else if (result == "true")
                    {
                        Log.WriteLog("更新备份结果:true", true);
                    }
                    else
                    {
                        Log.WriteLog("更新备份结果异常:" + _result2, false);
                        var sendserverarg = new SendServerMessage();
                        sendserverarg.ErrorMsg = "发送备份备份结果信息时服务器连接失败," + _result2;
                        sendserverarg.Id = Guid.NewGuid();
                        sendserverarg.Method = "UpdateBackUpResult";
                        sendserverarg.nv = nv;
                        this.SendMessageList.Add(sendserverarg);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLog("更新备份结果异常:" + ex.Message, false);
                }
            }, sendparam);
            task.Start();
        }
        #endregion

    }
}
