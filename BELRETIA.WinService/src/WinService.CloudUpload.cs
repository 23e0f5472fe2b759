/*
 * Turns finished database backups into zip records, uploads the zips to cloud object storage and
 * reports each record to a web service. CreateBackUpOSSRecords picks a temp folder on the fixed
 * drive with the most free space, saves one CloudFileInfo row per backup through LiteDBHelper and
 * then calls ZipBackupFile. An hourly timer runs PutFileToOSS, which a status flag in
 * AutoBackConfig keeps to one run at a time. Each pass of its loop first posts new or changed rows
 * to the server, then starts a background upload for each eligible zip, tracked by id in
 * UploadBackupCloudId. A finished upload, whether it succeeded or gave up, hands its id to
 * UpdateBackUpOSSServerStatus, which posts the final state; ServerState moves from 0 (not posted)
 * to 1 (added) to 3 (update posted).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Collections.Specialized;
using BELRETIA.Config.Library;
using BELRETIA.DB.Library;
using BRIVEVEL.Utility.Library;
using System.IO;
using BRIVEVEL.MSSQL.Library;
using BRIVEVEL.Utility.WinForm.Library;
using System.Net.NetworkInformation;
using BELRETIA.WinService.Logics;
using BELRETIA.OSS.Libaray;
using System.ServiceModel;
using BELRETIA.USBPlus.Library;
using BELRETIA.USB.Library;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Threading;
using System.Timers;

namespace BELRETIA.WinService
{
    internal partial class WinService : ServiceBase
    {
        #region 备份云盘

        /// <summary>
        /// 生成账友通云盘记录
        /// </summary>
        /// <param name="id_list">备份文件的id列表</param>
        private void CreateBackUpOSSRecords(List<Guid> id_list, String path = "")
        {
            // Any failure in this method is logged and swallowed, so the caller cannot tell
            // whether rows were created. A throw anywhere in the record loop also skips the insert
            // for the whole batch.
            try
            {
                // Stays empty when the query fails, and the rows are then saved with an empty
                // SqlVersion.
                string sqlVersion = "";
                String ver_str = @"select @@VERSION";
                try
                {
                    // Spaces are removed and only the first 22 characters are kept. A shorter
                    // result makes Substring throw, which the empty catch absorbs, leaving
                    // sqlVersion empty.
                    sqlVersion = MSSQLHandler.GetScalar(ver_str, DBConnString).ToString().Replace(" ", "").Substring(0, 22);
                }
                catch { }

                // These names are matched against DriveInfo.Name below, so a drive is left out
                // only if its entry uses exactly the same form.
                List<String> removableDisks = WinServiceApiHelper.GetRemovableDiskList();

                // Only fixed drives not listed by GetRemovableDiskList are candidates. The one with the
                // most free space holds the temporary zip folder.
                IEnumerable<DriveInfo> fixedDrives = DriveInfo.GetDrives().Where(c => c.DriveType == DriveType.Fixed);

                // The running maximum starts at zero, so only a drive that reports more than 0
                // bytes free can be chosen.
                Int64 TempAvaliablefreeSpace = 0;
                // Remains empty when no drive qualifies, and the temp path then becomes the
                // relative "BELRETIATemps\\TempZip\\", resolved against the process's current
                // directory.
                string TempDisk = "";
                foreach (var item in fixedDrives)
                {
                    if (!removableDisks.Contains(item.Name))
                    {
                        try
                        {
                            // Reading free space can throw for a drive that is not ready; the
                            // catch just skips that drive.
                            Int64 availablefreeSpace = item.AvailableFreeSpace;
                            // The comparison is strict, so on a tie the drive enumerated first is
                            // kept. For example, C: and D: both with 50 GB free leave C: as
                            // TempDisk.
                            if (availablefreeSpace > TempAvaliablefreeSpace)
                            {
                                TempAvaliablefreeSpace = availablefreeSpace;
                                TempDisk = item.Name;
                            }
                        }
                        catch { }
                    }
                }
                // One shared folder is created on first use; every zip in this batch gets a
                // FilePath inside it.
                if (!Directory.Exists(TempDisk + "BELRETIATemps\\TempZip\\"))
                {
                    Directory.CreateDirectory(TempDisk + "BELRETIATemps\\TempZip\\");
                }

                // Checked once per batch. Every row created below gets Category 2 when this
                // returns true, or 1 otherwise, and that decides the bucket and credentials used
                // later for its upload.
                bool isCreateCloud = CheckBELRETIACloudStatus();

                // Only records among id_list that have a DbBackUpName become cloud rows; the rest
                // are silently skipped.
                var CreRecords = LiteDBHelper.GetRecordById(id_list);
                List<CloudFileInfo> cloudfile = new List<CloudFileInfo>();
                foreach (var item in CreRecords)
                {
                    if (!String.IsNullOrEmpty(item.DbBackUpName))
                    {
                        CloudFileInfo cf = new CloudFileInfo();
                        cf.BackupName = item.DbBackUpName;
                        cf.BackupRecordId = item.Id;
                        cf.NextBackUpCode = item.NextBackupCode;
                        // Category 2 rows go to the serial's own cloud folder; Category 1 rows go
                        // to the shared bucket under ObjectName.
                        cf.Category = isCreateCloud ? 2 : 1;
                        cf.CreateTime = DateTime.Now;
                        cf.DbName = item.DbName;
                        cf.IsPlus = IsPlus;
                        // The last four characters of BackupName are dropped before ".zip" is
                        // added. For example, with ZYTSN_Temp "S", DbName "Db1" and BackupName
                        // "b.bak" this gives "S_Db1_b.zip". A BackupName shorter than four
                        // characters makes Substring throw, which ends the whole batch through the
                        // outer catch.
                        cf.ObjectName = ZYTSN_Temp + "_" + item.DbName + "_" + cf.BackupName.Substring(0, cf.BackupName.Length - 4) + ".zip";
                        cf.FromPath = path;
                        // FilePath is what the upload loop tests with File.Exists and what every
                        // delete step removes, so it must stay in step with where ZipBackupFile
                        // writes the zip.
                        cf.FilePath = TempDisk + "BELRETIATemps\\TempZip\\" + cf.ObjectName;
                        cf.FileDirectory = TempDisk + "BELRETIATemps\\TempZip\\";
                        // This fresh id is the key used by UploadBackupCloudId and by
                        // UpdateBackUpOSSServerStatus, not the backup record id.
                        cf.id = Guid.NewGuid();
                        // ServerState 0 makes the next PutFileToOSS pass post the whole row to the
                        // server.
                        cf.ServerState = 0;
                        cf.SqlVersion = sqlVersion;
                        // Starting in the compressed-ok state matters: if the upload loop finds
                        // the zip missing in this state, it counts retries instead of marking the
                        // row lost right away.
                        cf.State = (int)CloudFileInfoState.YaSuoBackUpMsgOk;
                        // UploadTime counts upload attempts (the row gives up at 10) and, offset
                        // to 200 and up, passes that find the zip missing.
                        cf.UploadTime = 0;
                        cf.ZYTSN = ZYTSN_Temp;
                        cf.BELRETIAVersion = CommParams.ClientSoftVersion;
                        cloudfile.Add(cf);
                    }
                }
                // All rows for the batch are inserted in one call after the loop.
                LiteDBHelper.InsertCloudFileInfo(cloudfile);

                //开启压缩进程
                ZipBackupFile();

                return;
            }
            catch (Exception ex)
            {
                Log.WriteLog("生成备份云盘记录异常:" + ex.Message, false);
                return;
            }
        }
        /// <summary>
        /// 上传备份云盘进程，每一个小时执行一次
        /// </summary>
        public void SetUploadBackupCloudSyncTimer()
        {
            // A new Timer is built on each call and stored in the field.
            this.UploadBackupCloudSyncTimer = new System.Timers.Timer();
            // 60 × 60 × 1000 = 3,600,000 ms, one hour. The first tick comes an hour after Start,
            // not at once.
            this.UploadBackupCloudSyncTimer.Interval = 60 * 60 * 1000;
            // Elapsed runs on a thread-pool thread, so ticks can overlap; PutFileToOSS relies on
            // the stored upload status flag to turn away a second run.
            this.UploadBackupCloudSyncTimer.Elapsed += new System.Timers.ElapsedEventHandler(PutFileToOSS);
            this.UploadBackupCloudSyncTimer.Start();
        }

        /// <summary>
        /// 上传备份文件进程-的主要同步方法
        /// </summary>
        private void PutFileToOSS(object send, ElapsedEventArgs e)
        {
            // The flag stays true from the set below until the task's finally block clears it, so
            // a tick during a long run returns at once.
            if (AutoBackConfig.GetBackUpOSSStatus()) //正在上传
            {
                return;
            }
            AutoBackConfig.UpdateBackUpOSSStatus(true);//备份上传进程正在执行

            // The task is created here and started only after its body is defined, so the timer
            // callback returns quickly while the loop runs in the background.
            Task task_send = new Task(() =>
                {
                    try
                    {
                        // Uses the same arguments as the GetCloudFileList call further down, so
                        // the loop keeps going while that query would still return rows. Each pass
                        // ends with a five-second sleep, and the task ends only when the count
                        // reaches zero.
                        while (LiteDBHelper.GetCloudFileCount(0, new List<int>() { 0, 1 }) > 0)
                        {
                            string ak = RsaHelper.RSADecrypt(Properties.Resources.RSAPrivateKey, Properties.Resources.OSKeyId);
                            string sec = RsaHelper.RSADecrypt(Properties.Resources.RSAPrivateKey, Properties.Resources.OSSecret);
                            // The property list is read by reflection once per pass and used to
                            // turn every public CloudFileInfo property into a form field.
                            System.Reflection.PropertyInfo[] pros = typeof(CloudFileInfo).GetProperties();
                            //取Status为0，未同步到服务器记录的文件列表
                            var ups = LiteDBHelper.GetCloudUnSyncList(0);
                            // The first phase of each pass syncs records with the server; the
                            // upload phase follows.
                            foreach (var item in ups)
                            {
                                if (item.ServerState == 0) //文件变动后，把记录上传到服务器-一求新增
                                {
                                    // The field names are the property names exactly, so renaming
                                    // a CloudFileInfo property changes what the server receives.
                                    NameValueCollection nvc = new NameValueCollection();
                                    foreach (var pro in pros)
                                    {
                                        var val = pro.GetValue(item, null);

                                        if (val != null)
                                        {
                                            // These four properties are sent as "yyyy-MM-dd
                                            // HH:mm:ss". The cast to DateTime? works because a
                                            // boxed DateTime unboxes to the nullable type.
                                            if (pro.Name == "CreateTime" || pro.Name == "StartUploadTime" || pro.Name == "ComplateTime" || pro.Name == "NextBackUpTime")
                                            {
                                                nvc.Add(pro.Name, ((DateTime?)val).Value.ToString("yyyy-MM-dd HH:mm:ss"));
                                            }
                                            else
                                            {
                                                // All other values use their default ToString, so
                                                // Guids, ints and bools go in their usual text form.
                                                nvc.Add(pro.Name, val.ToString());
                                            }
                                        }
                                        else
                                        {
                                            // A null property is still added as a key with a null
                                            // value, so every property name is present in the
                                            // collection.
                                            nvc.Add(pro.Name, null);
                                        }
                                    }

                                    //上传记录
                                    string add_res = HttpHelper.HttpPost(CommParams.BELRETIAServiceHost + "AddOSSBackupInfo", nvc, 120);
                                    // Only the exact reply "true" counts as success. Anything else
                                    // leaves ServerState at 0, so the full row is posted again on
                                    // the next pass.
                                    if (add_res == "true")
                                    {
                                        // Once saved as 1, the row takes the update branch on a
                                        // later pass if GetCloudUnSyncList returns it again.
                                        item.ServerState = 1;
                                        LiteDBHelper.UpdateCloudFile(item);
                                    }
                                    else
                                    {
                                        Log.WriteLog("上传备份云盘记录:" + add_res, false);
                                    }

                                }
                                else if (item.ServerState == 1) //修改记录-二求修改
                                {
                                    //这里先删除压缩文件
                                    if (File.Exists(item.FilePath))
                                    {
                                        // A failed delete is only logged; the update is still
                                        // posted.
                                        try
                                        {
                                            File.Delete(item.FilePath);
                                        }
                                        catch (Exception err)
                                        {
                                            Log.WriteLog("OSS更新前删除压缩文件失败:" + item.ObjectName + "," + err.Message, false);
                                        }
                                    }

                                    NameValueCollection nvc = new NameValueCollection();

                                    // The update sends only these eight fields, keyed by the row
                                    // id; the dates use the same format as the add, and null is
                                    // sent when a date is absent.
                                    nvc.Add("id", item.id.ToString());
                                    nvc.Add("StartUploadTime", item.StartUploadTime.HasValue ? item.StartUploadTime.Value.ToString("yyyy-MM-dd HH:mm:ss") : null);
                                    nvc.Add("ComplateTime", item.ComplateTime.HasValue ? item.ComplateTime.Value.ToString("yyyy-MM-dd HH:mm:ss") : null);
                                    nvc.Add("UploadTime", item.UploadTime.ToString());
                                    nvc.Add("State", item.State.ToString());
                                    nvc.Add("CloudETag", item.CloudETag);
                                    nvc.Add("ErrorMessage", item.ErrorMessage);
                                    nvc.Add("Remark", item.Remark);

                                    string up_res = HttpHelper.HttpPost(CommParams.BELRETIAServiceHost + "UpdateOSSBackupInfo", nvc, 120);

                                    // ServerState 3 is the value UpdateBackUpOSSServerStatus
                                    // checks to skip a row that has already been posted.
                                    if (up_res == "true")
                                    {
                                        item.ServerState = 3;
                                        LiteDBHelper.UpdateCloudFile(item);
                                    }
                                    else
                                    {
                                        Log.WriteLog("更新备份云盘记录:" + up_res, false);
                                    }//更新记录完成
                                }//修改记录完成
                            }

                            //开始上传过程
                            var syncList = LiteDBHelper.GetCloudFileList(0, new List<int>() { 0, 1 });//0:标示未同步上传，1：账友通云盘  
                            // Newest rows come first by CreateTime, so recent backups start
                            // uploading ahead of older ones.
                            foreach (var cloud in syncList.OrderByDescending(c => c.CreateTime).ToList())
                            {
                                // A row is skipped if its upload task is still running, or if it
                                // is in one of the end states this method sets: -1 (zip lost), 20
                                // (uploaded) or 30 (failed and deleted).
                                if (!UploadBackupCloudId.Contains(cloud.id) && cloud.State != -1 && cloud.State != 20 && cloud.State != 30)
                                {
                                    // Only a zip that exists on disk is uploaded; a missing one
                                    // goes to the recompress-or-lose branch below.
                                    if (File.Exists(cloud.FilePath))
                                    {
                                        //修改状态为开始上传文件
                                        cloud.State = (int)CloudFileInfoState.YunPanStartUploadMsg;// 1;
                                        // The start state and time are saved before the task
                                        // starts, so the record shows the upload even while the
                                        // task runs.
                                        cloud.StartUploadTime = DateTime.Now;
                                        LiteDBHelper.UpdateCloudFile(cloud);

                                        // The id is added before StartNew, so a second loop pass
                                        // cannot pick the same record before the task starts.
                                        UploadBackupCloudId.Add(cloud.id); //这里用一个列表来控制同时刻一个文件的异步上传

                                        //开始上传文件
                                        System.Threading.Tasks.Task.Factory.StartNew((obj) =>
                                        {
                                            // The row comes in through the state argument, so each
                                            // task works on its own CloudFileInfo and saves it
                                            // with UpdateCloudFile when it is done.
                                            CloudFileInfo cfi = (CloudFileInfo)obj;
                                            try
                                            {
                                                //这里获取最新的机型对应账号信息(记录已创建状态但不出现确切的账号信息，则采用公网账号上传)
                                                string bucketName = "";
                                                string publicID = "";
                                                string publicKey = "";
                                                string fileName = "";

                                                // Category 1 uses the shared bucket with built-in
                                                // credentials and ObjectName as the key. Any other
                                                // category uses the serial's bucket and its stored
                                                // credentials, with the key placed under ZYTSN_Temp
                                                // + "/".
                                                if (cfi.Category == 1)//live账号 
                                                {
                                                    bucketName = "gjpzytback";
                                                    publicID = RsaHelper.RSADecrypt(Properties.Resources.RSAPrivateKey, Properties.Resources.OSKeyId2);
                                                    publicKey = RsaHelper.RSADecrypt(Properties.Resources.RSAPrivateKey, Properties.Resources.OSSecert2);
                                                    fileName = cfi.ObjectName;
                                                }
                                                else
                                                {
                                                    bucketName = "zytyp";
                                                    publicID = RsaHelper.RSADecrypt(Properties.Resources.RSAPrivateKey, BELRETIACloudId);
                                                    publicKey = RsaHelper.RSADecrypt(Properties.Resources.RSAPrivateKey, BELRETIACloudKey);
                                                    // The key is built from BackupName, not ObjectName.
                                                    // For example, with ZYTSN_Temp "S", DbName "Db1" and
                                                    // BackupName "b.bak": the last four characters are
                                                    // dropped to give "b", the two Replace calls leave
                                                    // "b", and the result is "S/b.zip".
                                                    if (cfi.ObjectName.EndsWith(".zip"))
                                                        fileName = ZYTSN_Temp + "/" + cfi.BackupName.Substring(0, cfi.BackupName.Length - 4).Replace(ZYTSN_Temp, "").Replace("_" + cfi.DbName + "_", "") + ".zip";
                                                    else
                                                        fileName = ZYTSN_Temp + "/" + cfi.BackupName;

                                                    //判断云盘剩余容量--start
                                                    FileInfo fileinfo = new FileInfo(cfi.FilePath);
                                                    // Size is in whole megabytes rounded up by one, so
                                                    // it can be compared with the free-space figure from
                                                    // GetBELRETIACloudFreeSize. For example, a
                                                    // 5,242,880-byte file gives 5 + 1 = 6.
                                                    Int64 fileSize = fileinfo.Length / 1048576 + 1;
                                                    // A negative value is an error code from
                                                    // GetBELRETIACloudFreeSize: -1 means no matching
                                                    // cloud info, -2 a capacity below 8, and -10 an
                                                    // exception. Any of these sends the file to the
                                                    // shared bucket instead.
                                                    Int64 cloudFreeSize = GetBELRETIACloudFreeSize();
                                                    // Zero counts as valid here, and because fileSize is
                                                    // at least 1, a free size of 0 always starts the
                                                    // cleanup of old objects.
                                                    if (cloudFreeSize >= 0)
                                                    {
                                                        //存在云台容量不够的情况，应该删除云台上最早的几个备份文件
                                                        if (cloudFreeSize < fileSize)
                                                        {
                                                            // Objects under the serial's folder are listed
                                                            // oldest UploadTime first, so the oldest backups are
                                                            // deleted first.
                                                            var allObjects = OSSHelper.GetOSSFiles("oss-cn-hangzhou.aliyuncs.com", bucketName, publicID, publicKey, ZYTSN_Temp + "/", "", 1000, true, true).OrderBy(c => c.UploadTime);//注意这是相对路径
                                                            // Objects are deleted one at a time, re-reading free
                                                            // space after each, until the file fits. For
                                                            // example, a 6 MB file with 2 free: deleting 3 gives
                                                            // 5, still short, and deleting 2 more gives 7, so
                                                            // the loop stops. If the list runs out, the upload
                                                            // still goes ahead.
                                                            foreach (var ossObject in allObjects)
                                                            {
                                                                bool isDel = DelBELRETIACloudFile(ossObject.ObjectKey, null);//有可能存在文件夹的情况，OSS不能处理文件夹
                                                                Log.WriteLog("Delete Result:" + isDel.ToString(), false);
                                                                // Free space is recomputed from a fresh listing
                                                                // rather than by subtracting the deleted object's
                                                                // size.
                                                                cloudFreeSize = GetBELRETIACloudFreeSize();
                                                                if (cloudFreeSize >= fileSize)
                                                                {
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                        if (cfi.Category == 2)//zyt账号
                                                        {
                                                            if (cfi.BackupRecordId.HasValue)
                                                            {
                                                                // The linked backup record gets the cloud key and
                                                                // time only while its IsUploadCloud is true; a
                                                                // missing record is skipped.
                                                                BackUpRecord br = LiteDBHelper.GetRecordById(cfi.BackupRecordId.Value);

                                                                if (br != null && br.IsUploadCloud)
                                                                {
                                                                    br.YunBackUpName = fileName;
                                                                    br.YunCreateTime = DateTime.Now;
                                                                    LiteDBHelper.UpdateRecord(br);
                                                                }
                                                            }
                                                        }

                                                    }
                                                    else
                                                    {
                                                        if (cfi.Category == 2)//zyt账号
                                                        {
                                                            if (cfi.BackupRecordId.HasValue)
                                                            {
                                                                BackUpRecord br = LiteDBHelper.GetRecordById(cfi.BackupRecordId.Value);
                                                                if (br != null && br.IsUploadCloud)
                                                                {
                                                                    // Clearing IsUploadCloud also keeps the success
                                                                    // branch below from marking this record as uploaded,
                                                                    // since that branch checks the same flag.
                                                                    br.IsUploadCloud = false;
                                                                    LiteDBHelper.UpdateRecord(br);
                                                                    Log.WriteLog("获取不到云盘信息或云盘信息与设备不符:代码" + cloudFreeSize, false);

                                                                }
                                                            }
                                                        }
                                                        // The fallback to the shared bucket means the file
                                                        // is still uploaded, under ObjectName, when the
                                                        // serial's cloud cannot be used.
                                                        bucketName = "gjpzytback";
                                                        publicID = RsaHelper.RSADecrypt(Properties.Resources.RSAPrivateKey, Properties.Resources.OSKeyId2);
                                                        publicKey = RsaHelper.RSADecrypt(Properties.Resources.RSAPrivateKey, Properties.Resources.OSSecert2);
                                                        fileName = cfi.ObjectName;
                                                    }
                                                }

                                                // The result is a status string. A success starts
                                                // with "ok", and Substring(3) below drops its first
                                                // three characters to keep the ETag.
                                                string uploadResult = OSSHelper.ResumableUpload("oss-cn-hangzhou.aliyuncs.com", bucketName, publicID, publicKey, cfi.FilePath, fileName);
                                                GC.Collect();
                                                // Counted on every attempt, success or failure; the
                                                // failure branch compares it with 10.
                                                cfi.UploadTime += 1;
                                                if (uploadResult.StartsWith("ok"))//返回的是etag
                                                {
                                                    if (cfi.Category == 2)//zyt账号
                                                    {
                                                        if (cfi.BackupRecordId.HasValue)
                                                        {
                                                            BackUpRecord br = LiteDBHelper.GetRecordById(cfi.BackupRecordId.Value);

                                                            if (br != null && br.IsUploadCloud)
                                                            {
                                                                // The record is marked uploaded and
                                                                // RefereshBackUpRecords is called, only when the
                                                                // record still allows cloud upload.
                                                                br.YunBackUpStatus = true;
                                                                br.YunFinishTime = DateTime.Now;
                                                                LiteDBHelper.UpdateRecord(br);
                                                                RefereshBackUpRecords();
                                                            }
                                                        }
                                                    }

                                                    Log.WriteLog("ResumableUploadComplate:DbName:" + cfi.DbName + ", FileName:" + cfi.BackupName, false);


                                                    //上传成功后，删除压缩副本
                                                    //这里是一个备份文件全部上传成功
                                                    cfi.CloudETag = uploadResult.Substring(3);
                                                    // State 20 removes the row from later upload passes
                                                    // through the check above.
                                                    cfi.State = (int)CloudFileInfoState.YunPanUploadedMsg;//状态改成：20表示为备份完成并上传
                                                    cfi.ComplateTime = DateTime.Now;

                                                    //删除压缩文件
                                                    try
                                                    {
                                                        // A failed delete is logged and the row is still
                                                        // saved as uploaded, so the zip can stay on disk.
                                                        File.Delete(cfi.FilePath);
                                                    }
                                                    catch (Exception err)
                                                    {
                                                        Log.WriteLog("OSS完成后删除压缩文件失败:" + cfi.ObjectName + "," + err.Message, false);
                                                    }

                                                    LiteDBHelper.UpdateCloudFile(cfi);
                                                }
                                                else
                                                {
                                                    Log.WriteLog("本次写入备份云盘失败:DbName:" + cfi.DbName + ", FileName:" + cfi.BackupName + ",Result:" + uploadResult, false);

                                                    // HttpStatusCode and unknown results are stored
                                                    // whole; an Exception result has its first 11
                                                    // characters removed. Any other text leaves
                                                    // ErrorMessage as it was.
                                                    if (uploadResult.StartsWith("HttpStatusCode")) { cfi.ErrorMessage = uploadResult; }
                                                    else if (uploadResult.StartsWith("Exception")) { cfi.ErrorMessage = uploadResult.Substring(11); }
                                                    else if (uploadResult.StartsWith("unknown")) { cfi.ErrorMessage = uploadResult; }

                                                    //10次后停止上传，会删除压缩文件
                                                    if (cfi.UploadTime >= 10)
                                                    {
                                                        // Reached on the tenth failed attempt, since
                                                        // UploadTime counts every attempt. State 30 takes
                                                        // the row out of later passes, and its zip is
                                                        // deleted.
                                                        Log.WriteLog("写入备份云盘失败超过5次,将会删除文件:DbName:" + cfi.DbName + ", FileName:" + cfi.BackupName, false);

                                                        cfi.State = (int)CloudFileInfoState.YunPanUploadMsgFailedAndDeleteBackUp;//30;
                                                        cfi.ComplateTime = DateTime.Now;
                                                        try
                                                        {
                                                            File.Delete(cfi.FilePath);
                                                        }
                                                        catch (Exception err)
                                                        {
                                                            Log.WriteLog("OSS失败后删除压缩文件失败:" + cfi.ObjectName + "," + err.Message, false);
                                                        }
                                                        LiteDBHelper.UpdateCloudFile(cfi);
                                                    }
                                                    else
                                                    {
                                                        // Below ten failures the state stays at
                                                        // start-upload, so once the id leaves
                                                        // UploadBackupCloudId a later pass tries the row
                                                        // again.
                                                        LiteDBHelper.UpdateCloudFile(cfi);
                                                    }
                                                }
                                                // The final state (20 or 30) is pushed to the server
                                                // in a separate task. It only posts while ServerState
                                                // is not 3. A failed attempt that is retried keeps
                                                // its zip and pushes nothing.
                                                if (cfi.State != (int)CloudFileInfoState.YunPanStartUploadMsg)
                                                {
                                                    // Only rows that reached 20 or 30 get here; the push
                                                    // runs in its own task and does not hold up this
                                                    // upload task.
                                                    UpdateBackUpOSSServerStatus(cfi.id);
                                                }
                                                // The id is freed so the loop's check no longer
                                                // treats the row as busy.
                                                UploadBackupCloudId.Remove(cfi.id);
                                            }
                                            catch (Exception ex)
                                            {
                                                // On an exception the id is still freed so the row
                                                // is not blocked for good, but changes made to cfi
                                                // since the last UpdateCloudFile are not saved.
                                                GC.Collect();
                                                Log.WriteLog("上传云线程异常:" + ex.Message,false);
                                                UploadBackupCloudId.Remove(cfi.id);
                                            }
                                        }, cloud);
                                    }
                                    else
                                    {
                                        //文件不存在，且状态位压缩完成，重新压缩，否则是取消
                                        if (cloud.State == (int)CloudFileInfoState.YaSuoBackUpMsgOk)//-2)//自动创建并且压缩完成了的
                                        {
                                            // Missing-zip passes are counted from 200. The first
                                            // pass moves 0 to 200 and then 201, and later passes
                                            // reach 249. The pass after that finds it above 248,
                                            // sets 250 and marks the row lost, after 50 passes in
                                            // all.
                                            if (cloud.UploadTime < 200)
                                                cloud.UploadTime = 200;
                                            if (cloud.UploadTime > 248)
                                            {
                                                cloud.UploadTime = 250;
                                                cloud.State = (int)CloudFileInfoState.YaSuoBackUpLostMsg;//-1;
                                                cloud.ComplateTime = DateTime.Now;
                                                LiteDBHelper.UpdateCloudFile(cloud);//压缩文件记录保存
                                            }
                                            else
                                            {
                                                //每一次增长计数器
                                                cloud.UploadTime += 1;
                                                // The retry time is set an hour ahead and logged;
                                                // nothing in this method reads it.
                                                cloud.AgeinZipDate = DateTime.Now.AddHours(1);

                                                Log.WriteLog("下次压缩时间" + cloud.AgeinZipDate.Value.ToString("HH:mm:ss"), false);
                                                LiteDBHelper.UpdateCloudFile(cloud);//压缩文件记录保存
                                            }
                                        }
                                        else
                                        {
                                            // A missing zip in any other state, such as one whose
                                            // upload had started, is marked lost at once.
                                            cloud.State = (int)CloudFileInfoState.YaSuoBackUpLostMsg;//-1;
                                            cloud.ComplateTime = DateTime.Now;
                                            LiteDBHelper.UpdateCloudFile(cloud);
                                        }

                                    }
                                }

                            }

                            // Each pass waits before the next, so uploads still running are not polled without pause.
                            System.Threading.Thread.Sleep(5000);
                        }
                        // Reached only when no matching rows remain; the finally block then clears
                        // the running flag.
                        return;
                    }
                    catch (Exception e1)
                    {
                        Log.WriteLog("写入备份云盘异常: " + e1.Message + "," + e1.StackTrace, false);
                        return;
                    }
                    finally
                    {
                        // Clearing the flag in finally lets the next timer tick start a new run
                        // even after an exception.
                        AutoBackConfig.UpdateBackUpOSSStatus(false);
                    }
                });
            task_send.Start();
        }

        /// <summary>
        /// 删除账友通OSS文件操作
        /// </summary>
        public bool DelBELRETIACloudFile(string key, List<string> keys)
        {
            // The caller in this file passes one key and a null list; exceptions from either path
            // are logged and turned into false.
            try
            {
                // This always uses the serial's own credentials and bucket, which matches the
                // bucket chosen for that branch of the upload task.
                string ak = RsaHelper.RSADecrypt(Properties.Resources.RSAPrivateKey, BELRETIACloudId);//_id
                string sec = RsaHelper.RSADecrypt(Properties.Resources.RSAPrivateKey, BELRETIACloudKey);//_key

                if (!String.IsNullOrEmpty(key))
                {
                    // A non-empty key takes priority, and the result of DeleteObject is returned
                    // as it is.
                    return OSSHelper.DeleteObject("oss-cn-hangzhou.aliyuncs.com", "zytyp", ak, sec, key);
                }
                else
                {
                    // With no key, the list is deleted and true is returned without checking any
                    // result from DeleteListObject.
                    OSSHelper.DeleteListObject("oss-cn-hangzhou.aliyuncs.com", "zytyp", ak, sec, keys);
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.WriteLog("删除账友通云盘文件异常:" + e.Message, false);
                return false;
            }
        }

        /// <summary>
        /// 获取剩余容量，M
        /// </summary>
        public Int64 GetBELRETIACloudFreeSize()
        {
            try
            {
                // The capacity is read from two characters starting at index 5 of the serial. For
                // example, a serial "ABCDE16XY" gives 16. A shorter serial or non-digits throw,
                // and the method then returns -10.
                int size = Convert.ToInt32(ZYTSN_Temp.Substring(5, 2));//8,16,128，还有一个2会出现空间不足的情况
                // A capacity below 8 returns -2, which makes the caller fall back to the shared
                // bucket.
                if (size >= 8)
                {
                    //返回-1的主要情况：
                    //1.BELRETIACloudInfo记录丢失的情况
                    //2.记录的容量与序列号不符

                    BELRETIACloudInfo info = AutoBackConfig.GetBELRETIACloudInfo(ZYTSN_Temp);
                    // The stored cloud info must exist and its Size must equal the value read from
                    // the serial; otherwise -1 is returned.
                    if (info != null && info.Size == size)
                    {
                        string accessKeyId = RsaHelper.RSADecrypt(Properties.Resources.RSAPrivateKey, BELRETIACloudId);
                        string accessKeySecret = RsaHelper.RSADecrypt(Properties.Resources.RSAPrivateKey, BELRETIACloudKey);
                        Int64 haveUsedSize = OSSHelper.GetOSSObjectsAllSize("oss-cn-hangzhou.aliyuncs.com", "zytyp", accessKeyId, accessKeySecret, ZYTSN_Temp + "/", "", 1000, true);
                        // Capacity × 1024 minus used size minus 1. For example, 16 × 1024 − 10,000
                        // − 1 = 6,383.
                        Int64 fsize = size * 1024 - haveUsedSize - 1;
                        // A negative result is clamped to 0 so it is not mistaken for one of the
                        // negative error codes.
                        if (fsize < 0)
                        {
                            fsize = 0;//如果数据不一致，则以0计算的空间都不足，不存储
                        }
                        return fsize;
                    }
                    else//-1
                    {
                        return -1;
                    }
                }
                else//2
                {
                    return -2;
                }
            }
            catch (Exception)
            {
                Log.WriteLog("获取账友通云盘剩余空间异常", false);
                return -10;
            }
        }

        /// <summary>
        /// 检查zytsn是否开启了云空间功能
        /// </summary>
        public bool CheckBELRETIACloudStatus()
        {
            try
            {
                // The serial is DES-encoded with the resource key and sent as the sn query value.
                string enSN = EncryptHelper.DESEncode(ZYTSN_Temp, Properties.Resources.DesKey);
                // Only the exact reply "ok" turns the cloud on; any other reply or exception gives
                // false, and the new rows get Category 1.
                if (HttpHelper.HttpGet(CommParams.BELRETIACloudServerHost + "CheckUserBELRETIACloud?sn=" + enSN, 60000) == "ok")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.WriteLog("检查账友通云盘状态异常:" + e.Message, false);
                return false;
            }
        }

        /// <summary>
        /// 更新同步中压缩文件记录状态
        /// </summary>
        public void UpdateBackUpOSSServerStatus(Guid _id)
        {
            // The id goes in as the task state and is parsed back from its string form. The row is
            // re-read so the latest saved State and times are posted.
            Task task_send = new Task(obj =>
            {
                var item = LiteDBHelper.GetCloudInfo(Guid.Parse(obj.ToString()));
                // A row that no longer exists is ignored without logging.
                if (item == null)
                {
                    return;
                }
                try
                {
                    // A row already posted with ServerState 3 is not sent again, so repeated calls
                    // for the same id post only once after a success.
                    if (item.ServerState == 3)
                    {
                        return;
                    }
                    //这里先删除压缩文件
                    if (File.Exists(item.FilePath))
                    {
                        // For states 20 and 30 the zip is normally gone already; any remaining
                        // copy is removed before posting, and a failed delete is only logged.
                        try
                        {
                            File.Delete(item.FilePath);
                        }
                        catch (Exception err)
                        {
                            Log.WriteLog("OSS更新前删除压缩文件失败:" + item.ObjectName + "," + err.Message, false);
                        }
                    }

                    // These are the same eight fields the update branch in PutFileToOSS sends, so
                    // the server gets one form for both paths.
                    var nvc = new NameValueCollection();
                    nvc.Add("id", item.id.ToString());
                    nvc.Add("StartUploadTime", item.StartUploadTime.HasValue ? item.StartUploadTime.Value.ToString("yyyy-MM-dd HH:mm:ss") : null);
                    nvc.Add("ComplateTime", item.ComplateTime.HasValue ? item.ComplateTime.Value.ToString("yyyy-MM-dd HH:mm:ss") : null);
                    nvc.Add("UploadTime", item.UploadTime.ToString());
                    nvc.Add("State", item.State.ToString());
                    nvc.Add("CloudETag", item.CloudETag);
                    nvc.Add("ErrorMessage", item.ErrorMessage);
                    nvc.Add("Remark", item.Remark);
                    string up_res = HttpHelper.HttpPost(CommParams.BELRETIAServiceHost + "UpdateOSSBackupInfo", nvc, 120);
                    // Only the exact reply "true" moves the row to ServerState 3; any other reply
                    // leaves it unposted and only logs it.
                    if (up_res == "true")
                    {
                        item.ServerState = 3;
                        LiteDBHelper.UpdateCloudFile(item);
                    }
                    else
                    {
                        Log.WriteLog("更新备份云盘记录:" + up_res, false);
                    }
                }
                catch (Exception e)
                {
                    // item is non-null here because the null case returned before the try.
                    Log.WriteLog("更新服务器云备份状态异常:" + item.BackupName + "," + e.Message, false);
                }
            }, _id);
            task_send.Start();
        }
        #endregion

    }
}
