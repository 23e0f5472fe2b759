/*
 * Runs a Windows service's background upkeep: it posts voice reminders, uploads the newest log
 * files, trims old ERP backup files and local logs, and pulls backup files from a remote server in
 * parts. Most public entry points start a Task and return at once, and each task catches and logs
 * its own exceptions. Remote sync is a queue of ServerFileInfo rows in LiteDB:
 * CreateServerBackUpRecords adds rows, and SynchServerBackUpFiles loops over them.
 * GetBackUpServerFileInfo moves a row from state 1 to 2, and GetServerFilePart appends parts until
 * state 4. A persisted sync flag in AutoBackConfig, set before the loop and cleared after it,
 * stops the hourly timer or new records from starting a second loop while one is marked running.
 */
using BRIVEVEL.Utility.Library;
using BRIVEVEL.Utility.WinForm.Library;
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceProcess;
using System.Management;
using BRIVEVEL.MSSQL.Library;
using BELRETIA.DB.Library;
using BELRETIA.WinService.Logics;
using BELRETIA.WinService.Properties;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using BELRETIA.Config.Library;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using BELRETIA.USB.Library;
using BELRETIA.USBPlus.Library;
using System.Security.Cryptography;


namespace BELRETIA.WinService
{
    internal partial class WinService : ServiceBase
    {
        /// <summary>
        /// 发送语音提醒
        /// </summary>
        /// <param name="voicetime"></param>
        /// <param name="code"></param>
        private void SendVoiceMessage(DateTime voicetime, Guid? code)
        {
            // With no auto-backup config nothing is sent; P9 must be both present and true before
            // a reminder goes out.
            var backinfo = AutoBackConfig.GetAutoBackConfig();
            if (backinfo != null)
            {
                //是否发送语音通知
                if (backinfo.P9.HasValue)
                {
                    if (backinfo.P9.Value)
                    {
                        // The post runs on its own task so the caller is not held by the 30-unit
                        // HTTP timeout; any failure is only logged.
                        var t = new Task(new Action(() =>
                        {
                            try
                            {
                                // The endpoint comes from settings, and the literal is used only
                                // when no setting is found.
                                var url = CommParams.Setting("VoiceApiUrl", "http://voice.example/OamApi/CreateWaitCall");
                                var param = new NameValueCollection();
                                // The serial is DES-encoded with a fixed key name before it is
                                // posted.
                                param.Add("zytsn", EncryptHelper.DESEncode(ZYTSN_Temp, "DES_KEY1"));
                                param.Add("category", "1");
                                param.Add("backuptime", voicetime.ToString("yyyy-MM-dd HH:mm:ss"));
                                // A missing code is sent as a null value rather than being left
                                // out of the form.
                                param.Add("code", code.HasValue ? code.Value.ToString() : null);
                                var result = HttpHelper.HttpPost(url, param, 30);
                                Log.WriteLog("发送语音提醒结果:" + result);
                            }
                            catch (Exception ex)
                            {
                                Log.WriteLog("发送语音提醒异常:" + ex.Message);
                            }
                        }));
                        t.Start();
                    }
                }

            }
        }

        /// <summary>
        /// 上传日志
        /// </summary>
        /// <param name="_category">为1时不判断日志上传日期,直接上传</param>
        public void UploadLogFile(int _category = 1)
        {
            // _category is passed as the task's state object and converted back inside, so the
            // task reads the value given at the call.
            var t = new Task((a) =>
            {
                try
                {
                    var category = Convert.ToInt32(_category);
                    var backinfo = AutoBackConfig.GetAutoBackConfig();
                    // Category 1 always uploads; any other value uploads only while LogUploadDate
                    // is set and still in the future, so 0 with a past date does nothing.
                    if (category == 1 || (backinfo != null && backinfo.LogUploadDate.HasValue && backinfo.LogUploadDate.Value > DateTime.Now))
                    {
                        var path = AppDomain.CurrentDomain.BaseDirectory + "Logs\\";
                        if (Directory.Exists(path))
                        {
                            WebClient wc = new WebClient();
                            // The serial is RSA-encrypted with the embedded public key and then
                            // DES-encoded, and the result goes into the query string of both
                            // uploads.
                            var validsn = RsaHelper.RSAEncrypt(Resources.RSAPublicKey, ZYTSN);
                            validsn = EncryptHelper.DESEncode(validsn, "DES_KEY2");

                            var di = new DirectoryInfo(path);
                            var files = di.GetFiles();
                            // Only the newest "Log-" file by last write time is sent; "RunLog-"
                            // names do not start with "Log-", so the two picks never overlap.
                            var logfile = files.Where(c => c.Name.StartsWith("Log-")).OrderBy(c => c.LastWriteTime).LastOrDefault();

                            if (logfile != null)
                            {
                                var rst = wc.UploadFile(CommParams.BELRETIAServiceHost + "UploadLogFileState?sn=" + validsn, "POST", logfile.FullName);//定位到绝对路径
                                var rstr = Encoding.UTF8.GetString(rst);
                                // Known reply codes become readable text; any other reply is
                                // logged raw first and then reported as a generic failure.
                                switch (rstr)
                                {
                                    case "1": rstr = "序列号为空"; break;
                                    case "2": rstr = "序列号格式不正确"; break;
                                    case "5": rstr = "日志文件未上传"; break;
                                    case "6": rstr = "上传成功"; break;
                                    case "7": rstr = "日志文件格式不正确"; break;
                                    default: Log.WriteLog("Log文件上传失败:" + rstr); rstr = "上传失败"; break;
                                }
                                Log.WriteLog("Log文件上传结果:" + rstr, true);
                            }
                            // The newest "RunLog-" file goes through the same upload and code
                            // mapping as the Log file, with the same WebClient and encoded serial.
                            var runlogfile = files.Where(c => c.Name.StartsWith("RunLog-")).OrderBy(c => c.LastWriteTime).LastOrDefault();
                            if (runlogfile != null)
                            {
                                var rst2 = wc.UploadFile(CommParams.BELRETIAServiceHost + "UploadLogFileState?sn=" + validsn, "POST", runlogfile.FullName);//定位到绝对路径
                                var rstr2 = Encoding.UTF8.GetString(rst2);
                                switch (rstr2)
                                {
                                    case "1": rstr2 = "序列号为空"; break;
                                    case "2": rstr2 = "序列号格式不正确"; break;
                                    case "5": rstr2 = "日志文件未上传"; break;
                                    case "6": rstr2 = "上传成功"; break;
                                    case "7": rstr2 = "日志文件格式不正确"; break;
                                    default: Log.WriteLog("RunLog文件上传失败:" + rstr2); rstr2 = "上传失败"; break;
                                }
                                Log.WriteLog("RunLog文件上传结果:" + rstr2, true);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // One catch covers both uploads, so an exception while sending the Log file
                    // also skips the RunLog upload.
                    Log.WriteLog("RunLog文件上传出错:" + ex.Message, true);
                }
            }, _category);
            t.Start();
        }

        /// <summary>
        /// 创建ERP清理日期字符串
        /// </summary>
        /// <returns></returns>
        public List<string> CreateERPClaerDateStrList()
        {
            var result = new List<string>();
            // Builds every hour stamp for the current year and the nine years before, so a file
            // name can be matched against the stamps by substring.
            var dt = DateTime.Today;//从当天遍历,往前10年,遍历月,日,小时,生成清理格式
            int i = 0;
            var y = dt.Year;
            for (; i < 10; i++)
            {
                for (int mm = 1; mm <= 12; mm++)
                {
                    // Days run 1 to 31 for every month, so stamps for dates that do not exist,
                    // such as the 31st of April, are also produced and simply never match.
                    for (int d = 1; d <= 31; d++)
                    {
                        for (int h = 0; h < 24; h++)
                        {
                            // Compact form, 10 characters: month 3, day 5, hour 7 gives the year
                            // followed by "030507".
                            var hourStamp = (y - i).ToString("0000") + mm.ToString("00") + d.ToString("00") + h.ToString("00");

                            result.Add(hourStamp);
                            // Dashed form, 14 characters: the same hour gives the year followed by
                            // "-03-05@07-".
                            var dashedHourStamp = (y - i).ToString("0000") + "-" + mm.ToString("00") + "-" + d.ToString("00") + "@" + h.ToString("00") + "-";
                            result.Add(dashedHourStamp);
                        }
                    }
                }
            }
            // The list holds 10 × 12 × 31 × 24 × 2 = 178,560 stamps, newest year first, with the
            // compact stamp before the dashed one for each hour.
            return result;
        }

        public void ClearERPBackUpDirectory()
        {
            var t = new Task(() =>
            {
                try
                {
                    var config = AutoBackConfig.GetAutoBackConfig();
                    // A null config throws here and lands in the outer catch; a missing directory
                    // or a retain count under 3 skips cleaning.
                    if (string.IsNullOrEmpty(config.ClearERPDirectory) || config.ERPBackUpFileRetainNum < 3)
                    {
                        //没有清理文件夹或清理文件保留个数少于3,则不清理
                        Log.WriteLog("参数未设置,本次不清理ERP备份文件夹");
                        return;
                    }
                    if (Directory.Exists(config.ClearERPDirectory))
                    {
                        var di = new DirectoryInfo(config.ClearERPDirectory);
                        var strlist = CreateERPClaerDateStrList();
                        //取文件夹下文件列表,筛选文件名中含有清理日期格式的文件
                        var files = di.GetFiles();
                        var clearfiles = new List<ERPClearFile>();
                        foreach (var file in files)
                        {
                            // This is a linear scan of the whole stamp list for each file, and the
                            // first stamp found inside the name wins.
                            var freq = strlist.FirstOrDefault(c => file.Name.Contains(c));
                            if (freq != null)
                            {
                                var temp = file.Name;
                                // The last occurrence splits the name into prefix and stamp; i > 0
                                // requires a prefix of at least one character.
                                var i = temp.LastIndexOf(freq);
                                if (i > 0)
                                {
                                    var firstname = temp.Substring(0, i);
                                    // The tail from the stamp on must be exactly 17 characters for
                                    // a compact stamp (10 + 7) or 22 for a dashed one (14 + 8);
                                    // this drops names where the stamp sits inside a longer run of
                                    // characters.
                                    if ((!freq.Contains("@") && temp.Length == firstname.Length + 17) || (freq.Contains("@") && temp.Length == firstname.Length + 22))
                                    {
                                        var item = new ERPClearFile();
                                        item.CreateTime = file.CreationTime;
                                        item.FileName = file.Name;
                                        item.FileFullName = file.FullName;
                                        item.FirstName = firstname;
                                        item.LastName = temp.Substring(i);
                                        clearfiles.Add(item);
                                    }
                                }
                            }
                        }
                        // Files sharing the text before the stamp form one group, so each backup
                        // series is trimmed separately.
                        var filegroup = clearfiles.OrderBy(c => c.CreateTime).GroupBy(c => c.FirstName);
                        // When no group has more files than the retain count, nothing is deleted
                        // and the task ends after logging.
                        if (filegroup.Count(c => c.Count() > config.ERPBackUpFileRetainNum) == 0)
                        {
                            //没有符合条件的,则直接返回
                            Log.WriteLog("文件剩余数量少于参数设置,本次不清理ERP备份文件夹");
                            return;
                        }
                        //对于有符合条件的,进行删除,每个分组只保留最近的config.ERPBackUpFileRetainNum,其余全部删除,对文件建立前置字符串分组,每个分组只保留最近的config.ERPBackUpFileRetainNum,其余全部删除
                        foreach (var item in filegroup)
                        {
                            if (item.Count() > config.ERPBackUpFileRetainNum)
                            {
                                // The oldest files by creation time are deleted down to the retain
                                // count; with retain 3 and a group of 5, the two oldest go.
                                foreach (var fe in item.OrderBy(c => c.CreateTime).Take(item.Count() - config.ERPBackUpFileRetainNum))
                                {
                                    try
                                    {
                                        // Each delete has its own try, so one locked file does not
                                        // stop the rest of the group.
                                        File.Delete(fe.FileFullName);
                                        Log.WriteLog("清理ERP文件-ok:" + fe.FileFullName);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.WriteLog("清理ERP文件异常:" + fe.FileName + ",msg:" + ex.Message);
                                    }
                                }
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLog("执行清理ERP文件发生异常:" + ex.Message);
                }
            });
            t.Start();
        }

        /// <summary>
        /// Keeps the 10 newest files in the Logs folder by creation time and deletes the rest; with
        /// 13 files, the 3 oldest go.
        /// </summary>
        private void ClearBELRETIALogs()
        {
            try
            {
                var path = AppDomain.CurrentDomain.BaseDirectory + "Logs\\";
                if (Directory.Exists(path))
                {
                    var di = new DirectoryInfo(path);
                    var files = di.GetFiles();
                    if (files.Length > 10)
                    {
                        var cl = files.Length - 10;
                        foreach (var file in files.OrderBy(c => c.CreationTime).Take(cl))
                        {
                            try
                            {
                                // A file that fails to delete is skipped silently and stays until
                                // a later run.
                                file.Delete();
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("清理账友通日志文件异常:" + ex.Message);
            }
        }



        #region 同步远程服务器上备份文件信息
        /// <summary>
        /// 设置TimerI同步的时间
        /// </summary>
        private void SetDownServerBackUpFileTimer()
        {
            // The timer fires on a pool thread every hour and starts a sync; overlapping fires end
            // early on the persisted running flag.
            DownServerBackUpFileTimer = new System.Timers.Timer();
            DownServerBackUpFileTimer.Interval = 1000 * 60 * 60;//每个小时跑一次
            DownServerBackUpFileTimer.Elapsed += new System.Timers.ElapsedEventHandler((a, b) =>
            {
                SynchServerBackUpFiles();
            });
            DownServerBackUpFileTimer.Start();
        }

        /// <summary>
        /// 生成远程备份记录
        /// </summary>
        /// <param name="id_list"></param>
        private void CreateServerBackUpRecords(List<Guid> id_list)
        {
            try
            {
                // Each id becomes one queue row built from the stored backup record, carrying over
                // its RemoteFileState and the current server host.
                var infolist = new List<ServerFileInfo>();
                var serverconfig = AutoBackConfig.GetServerConnConfig();
                foreach (var id in id_list)
                {
                    var record = LiteDBHelper.GetRecordById(id);
                    var item = new ServerFileInfo();
                    item.FileLength = 0;
                    // FileName is the backup name without its last extension: "db.bak" gives "db".
                    // A name with no dot makes Substring throw, which the outer catch logs, and no
                    // row of the batch is added.
                    var i = record.DbBackUpName.LastIndexOf('.');
                    item.FileName = record.DbBackUpName.Substring(0, i);
                    item.FullName = record.DbBackUpName;
                    item.id = Guid.NewGuid();
                    item.md5 = "";
                    item.PartCount = 0;
                    item.RecordId = record.Id;
                    item.State = record.RemoteFileState;
                    item.CreateTime = DateTime.Now;
                    item.ServerHost = serverconfig.ServerHost;
                    infolist.Add(item);
                }
                // Rows are stored and a sync is started only when at least one row was built.
                if (infolist.Count > 0)
                {
                    LiteDBHelper.AddServerFileInfo(infolist);
                    SynchServerBackUpFiles();
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("生成远程备份记录异常:" + ex.Message);
            }
        }

        public void SynchServerBackUpFiles()
        {
            // Nothing runs while the service state is false, and nothing starts while the stored
            // flag says a sync is already running.
            if (BELRETIAState == false)
            {
                return;
            }
            if (AutoBackConfig.GetServerFileSynchStatus())
            {
                return;
            }
            try
            {
                // The flag is set before the task starts, and both the success path and the catch
                // clear it again.
                AutoBackConfig.SaveServerFileSynchStatus(true);
                var t = new Task(new Action(() =>
                {
                    try
                    {
                        string lastFileNames = "";
                        int passCount = 0;
                        // The loop repeats while any queue row remains, since one pass may only
                        // move a row from state 1 to 2 and a later pass pulls its parts.
                        while (LiteDBHelper.GetServerFileInfoCount() > 0)
                        {
                            if (!Directory.Exists(@"C:\BELRETIATemps\SynchServerBackUp\"))
                            {
                                Directory.CreateDirectory(@"C:\BELRETIATemps\SynchServerBackUp\");
                            }

                            // Rows are handled in descending file-name order on each pass.
                            var filelist = LiteDBHelper.GetServerFileInfoList().OrderByDescending(c=>c.FileName).ToList();
                            var fileNames = string.Join(",", filelist.Select(c => c.FileName));
                            // If the queue's names are unchanged from the previous pass once five
                            // passes have run, the loop stops and leaves the rows for the next
                            // timer tick. At most five passes are made over an unchanged queue;
                            // the check at the start of pass six sees passCount 5.
                            if (fileNames == lastFileNames && passCount >= 5)
                            {
                                break;
                            }
                            lastFileNames = fileNames;
                            passCount++;
                            foreach (var item in filelist)
                            {
                                // State 1 rows are first checked against their server and then
                                // asked for size and part count; an exception skips just that row.
                                if (item.State == 1)
                                {
                                    //获取文件信息
                                    try
                                    {
                                        if (GetBackUpServerState(item.ServerHost))
                                        {
                                            GetBackUpServerFileInfo(item.id);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        continue;
                                    }
                                }
                                else if (item.State == 2)
                                {
                                    //继续获取分片
                                    GetServerFilePart(item.id);
                                }
                            }
                        }
                        AutoBackConfig.SaveServerFileSynchStatus(false);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLog("同步远程服务器文件异常:" + ex.Message);
                        AutoBackConfig.SaveServerFileSynchStatus(false);
                    }
                    finally
                    {
                        // Backup records are refreshed after every run, whether it ended normally,
                        // by the pass limit or by an exception.
                        RefereshBackUpRecords();
                    }
                }));
                t.Start();
            }
            catch (Exception ex)
            {
                Log.WriteLog("同步远程服务器文件线程开启异常:" + ex.Message);
            }
        }

        /// <summary>
        /// 远程服务器状态获取
        /// </summary>
        /// <returns></returns>
        bool GetBackUpServerState(string serverhost = "")
        {
            try
            {
                // An empty host falls back to the configured server host.
                if (string.IsNullOrEmpty(serverhost))
                {
                    var serverconfig = AutoBackConfig.GetServerConnConfig();
                    serverhost = serverconfig.ServerHost;
                }
                var result = HttpHelper.HttpGet($"http://{serverhost}:{CommParams.RemoteServerPort}/Api/?sign=GetTime", 1000 * 60);
                // The server counts as up only when its reply begins with the expected
                // current-time text; any other reply, or an exception, gives false.
                if (result.StartsWith("服务器当前时间"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("获取远程服务器状态异常:" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 获取远程备份文件信息
        /// </summary>
        bool GetBackUpServerFileInfo(Guid id)
        {
            // The row is loaded outside the try, so a failure here goes to the caller, whose catch
            // skips the row.
            var info = LiteDBHelper.GetServerFileInfoById(id);
            try
            {
                if (BELRETIAState == false)
                {
                    return false;
                }
                // The serial, a new timestamp and the DES-encoded file name are sent as query
                // parameters.
                var enSn = CommonHelper.EnCodeRequestParam(ZYTSN);
                var timestamp = CommonHelper.CreateTimestamp();
                var txt = CommonHelper.DesEncode(info.FileName);
                // A row with no host falls back to the configured one; the host is stored only
                // when the row is saved later.
                if (string.IsNullOrEmpty(info.ServerHost))
                {
                    var serverconfig = AutoBackConfig.GetServerConnConfig();
                    info.ServerHost = serverconfig.ServerHost;
                }
                var url = $"http://{info.ServerHost}:{CommParams.RemoteServerPort}/Api/?sign=GetBackUpFileInfo&timestamp={timestamp}&zytsn={enSn}&filename={txt}";
                var result = HttpHelper.HttpPost(url, 120);
                // The reply is read as a flat string dictionary; a missing "state" key throws and
                // takes the catch path below.
                var dict = JsonHelper.JsonToObject<Dictionary<string, string>>(result);

                var state = dict["state"];
                var msg = "";
                // State "0" means no info yet, and the message decides the outcome. "Deleted" ends
                // the row as -3. A split error retries up to 150 times. After that, or once the
                // row is over seven days old, the row ends as -6.
                if (state == "0")
                {
                    //备份文件未获取到状态,需对内容进行判断
                    msg = dict["msg"];
                    if (msg == "备份文件已被删除")
                    {
                        //远程备份文件已被删除
                        LiteDBHelper.UpdateRecord(info.RecordId, "RemoteFileState", -3);
                        LiteDBHelper.UpdateRecord(info.RecordId, "Remark", "备份文件已删除");
                        LiteDBHelper.UpdateRecord(info.RecordId, "IsWrited", true);
                        LiteDBHelper.DeleteServerFileInfo(info.id);
                    }
                    else if (msg.StartsWith("分割文件异常") && info.GetFileInfoTime < 150)
                    {
                        //此时有记录,则查看记录错误次数,若小于150则重试（到150次后按下面的同步失败处理）
                        info.GetFileInfoTime++;
                        LiteDBHelper.UpdateServerFileInfo(info);
                    }
                    else if (info.GetFileInfoTime >= 150 || (info.CreateTime.HasValue && info.CreateTime.Value.AddDays(7) < DateTime.Now))
                    {
                        //变更远程文件状态
                        LiteDBHelper.UpdateRecord(info.RecordId, "RemoteFileState", -6);
                        LiteDBHelper.UpdateRecord(info.RecordId, "Remark", "同步备份文件失败");
                        LiteDBHelper.UpdateRecord(info.RecordId, "IsWrited", true);
                        LiteDBHelper.DeleteServerFileInfo(info.id);
                    }
                    return false;
                }
                else if (state == "-1")
                {
                    msg = dict["msg"];
                    return false;
                }
                // Success stores length and part count and moves the row to state 2; PartCount
                // "12" makes GetServerFilePart fetch parts up to 12.
                info.FileLength = Convert.ToInt64(dict["FileLength"]);
                info.PartCount = Convert.ToInt32(dict["PartCount"]);
                info.State = 2;
                LiteDBHelper.UpdateServerFileInfo(info);
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLog("获取远程服务器文件信息异常:" + ex.Message);
                // Exceptions share GetFileInfoTime with split-error retries: each one adds one,
                // and once the count reaches 20 the next exception ends the row as -6.
                if (info.GetFileInfoTime >= 20)
                {
                    //变更远程文件状态
                    LiteDBHelper.UpdateRecord(info.RecordId, "RemoteFileState", -6);
                    LiteDBHelper.UpdateRecord(info.RecordId, "Remark", "同步备份文件失败");
                    LiteDBHelper.UpdateRecord(info.RecordId, "IsWrited", true);
                    LiteDBHelper.DeleteServerFileInfo(info.id);
                }
                else
                {
                    info.GetFileInfoTime++;
                    LiteDBHelper.UpdateServerFileInfo(info);
                }
                return false;
            }
        }

        /// <summary>
        /// 拉取远程服务器文件分片
        /// </summary>
        void GetServerFilePart(Guid id)
        {
            var info = LiteDBHelper.GetServerFileInfoById(id);
            var _fileName = info.FileName;
            var _fullName = info.FullName;

            if (string.IsNullOrEmpty(info.ServerHost))
            {
                var serverconfig = AutoBackConfig.GetServerConnConfig();
                info.ServerHost = serverconfig.ServerHost;
            }
            var _path = "";
            // Plus mode writes into the temp sync folder; otherwise parts go to the data folder
            // under the drive path.
            if (IsPlus)
            {
                _path = @"C:\BELRETIATemps\SynchServerBackUp\";
            }
            else
            {
                //data文件夹路径
                _path = BELRETIADrivePath + "data\\";
            }

            var isCompleted = false;
            // Downloads resume after the last saved part: PartNumber 3 with PartCount 8 fetches
            // parts 4 to 8.
            for (var i = info.PartNumber + 1; i <= info.PartCount; i++)
            {
                //获取文件分片
                try
                {
                    // A new timestamp and encoded parameters are made for each part request.
                    var enSn = CommonHelper.EnCodeRequestParam(ZYTSN);
                    var timestamp = CommonHelper.CreateTimestamp();
                    var txt = CommonHelper.DesEncode(_fileName);
                    var wc = new WebClient();
                    var bytes = wc.DownloadData($"http://{info.ServerHost}:{CommParams.RemoteServerPort}/Api/?sign=GetFilePart&timestamp={timestamp}&zytsn={enSn}&filename={txt}&PartNumber={i}");

                    // Response headers are DES-encoded; only state "1" carries a part to check and
                    // write.
                    var state = CommonHelper.DesDecode(wc.ResponseHeaders["state"]);
                    if (state == "1")
                    {
                        var md5 = CommonHelper.DesDecode(wc.ResponseHeaders["md5"]);
                        var stamp = CommonHelper.DesDecode(wc.ResponseHeaders["timestamp"]);
                        var partcount = CommonHelper.DesDecode(wc.ResponseHeaders["PartCount"]);
                        var partno = CommonHelper.DesDecode(wc.ResponseHeaders["PartNumber"]);
                        var partname = CommonHelper.DesDecode(wc.ResponseHeaders["PartName"]);
                        var sign = CommonHelper.DesDecode(wc.ResponseHeaders["sign"]);
                        // The signature covers the decoded part name, part count, part number, md5
                        // and timestamp, joined in that order.
                        if (CommonHelper.VerifySign(partname + partcount + partno + md5 + stamp, sign))
                        {
                            if (CommonHelper.VerifyTimestamp(CommonHelper.DesDecode(stamp)))
                            {
                                // The body's MD5 is formatted without dashes and must equal the
                                // header md5 exactly, including letter case.
                                var cmd5 = EncryptHelper.MD5(bytes).Replace("-", "");
                                if (md5 == cmd5)
                                {
                                    FileStream filestream = null;
                                    // An existing file is appended to, part 1 creates a new file,
                                    // and a later part with no file resets progress to 0 so the
                                    // next pass starts again from part 1.
                                    if (File.Exists(_path + _fullName))
                                    {
                                        filestream = File.OpenWrite(_path + _fullName);
                                    }
                                    else if (i == 1)
                                    {
                                        filestream = File.Create(_path + _fullName);
                                    }
                                    else
                                    {
                                        //已拉取的文件丢失,从头重新拉取
                                        Log.WriteLog("已拉取远程备份文件" + _fullName + "丢失,现进行重置", true);
                                        info.PartNumber = 0;
                                        info.GetFilePartTime = 0;
                                        LiteDBHelper.UpdateServerFileInfo(info);
                                        return;
                                    }
                                    try
                                    {
                                        // Seeking to the end makes each part an append, so parts
                                        // must arrive in order; this is why every failure below
                                        // stops the loop.
                                        filestream.Seek(filestream.Length, SeekOrigin.Begin);
                                        filestream.Write(bytes, 0, bytes.Length);
                                        filestream.Close();
                                        // Progress is saved after each part, so a later pass or
                                        // restart resumes from the next part.
                                        info.PartNumber = i;
                                        info.GetFilePartTime = 0;
                                        // Writing the final part marks the row complete, and the
                                        // steps after the loop use that.
                                        if (info.PartNumber == info.PartCount)
                                        {
                                            info.State = 4;
                                            isCompleted = true;
                                        }
                                        LiteDBHelper.UpdateServerFileInfo(info);
                                        Log.WriteLog($"写入远程备份文件{_fullName}第{i}片文件成功");
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.WriteLog($"写入远程备份文件{_fullName}第{i}片文件异常:{ex.Message}");
                                        if (filestream != null) filestream.Close();
                                        // A write failure is retried on later passes while fewer
                                        // than 150 have happened and the row is at most seven days
                                        // old. Otherwise the row is dropped, the record is set to
                                        // -7 and the partial file is deleted.
                                        if (info.GetFilePartTime < 150 && info.CreateTime.HasValue && info.CreateTime.Value.AddDays(7) >= DateTime.Now)
                                        {
                                            info.GetFilePartTime++;
                                            LiteDBHelper.UpdateServerFileInfo(info);
                                        }
                                        else
                                        {
                                            LiteDBHelper.DeleteServerFileInfo(info.id);

                                            LiteDBHelper.UpdateRecord(info.RecordId, "RemoteFileState", -7);
                                            LiteDBHelper.UpdateRecord(info.RecordId, "Remark", "同步备份文件失败");
                                            LiteDBHelper.UpdateRecord(info.RecordId, "IsWrited", true);
                                            //拉取不下来,就不必要拉取了,删除文件,删除记录
                                            try
                                            {
                                                GC.Collect();
                                                File.Delete(_path + _fullName);
                                            }
                                            catch (Exception ex2)
                                            {
                                                Log.WriteLog("删除不完整文件异常:" + ex2.Message);
                                            }
                                        }
                                        break;
                                    }
                                }
                                else
                                {
                                    // Signature, timestamp and md5 failures stop this run without
                                    // changing the counters, so the same part is tried on the next
                                    // pass.
                                    Log.WriteLog($"拉取远程备份文件{_fullName}第{i}片文件md5验证失败");
                                    break;
                                }
                            }
                            else
                            {
                                Log.WriteLog($"拉取远程备份文件{_fullName}第{i}片文件时间戳验证失败");
                                break;
                            }
                        }
                        else
                        {
                            Log.WriteLog($"拉取远程备份文件{_fullName}第{i}片文件验签失败");
                            break;
                        }
                    }
                    else if (state == "-1")
                    {
                        // State "-1" means the file is gone on the server: the row is dropped, the
                        // record is set to -7 and any partial local file is removed.
                        LiteDBHelper.DeleteServerFileInfo(info.id);
                        LiteDBHelper.UpdateRecord(info.RecordId, "RemoteFileState", -7);
                        LiteDBHelper.UpdateRecord(info.RecordId, "Remark", "同步备份文件失败");
                        LiteDBHelper.UpdateRecord(info.RecordId, "IsWrited", true);
                        try
                        {
                            File.Delete(_path + _fullName);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLog("远程文件不存在:" + ex.Message);
                        }
                        break;
                    }
                    else
                    {
                        // Any other state logs the server's msg header as is and stops, leaving
                        // progress unchanged.
                        Log.WriteLog($"拉取远程备份文件{_fullName}第{i}片文件返回信息:{wc.ResponseHeaders["msg"]}");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A part that is not had stops the pull, so no later part is appended before it.
                    Log.WriteLog($"拉取远程备份文件{_fullName}第{i}片文件异常:{ex.Message}");
                    break;
                }
            }
            // Follow-up steps run only after the final part is written. The record is marked 4,
            // Plus write records are made in Plus mode, then OSS records, and the list is
            // refreshed. Last, the server copy is deleted.
            if (isCompleted)
            {
                LiteDBHelper.UpdateRecord(info.RecordId, "RemoteFileState", 4);
                LiteDBHelper.UpdateRecord(info.RecordId, "IsWrited", true);


                if (IsPlus)
                {
                    CreatePlusWriteRecords(new List<Guid>() { info.RecordId }, _path);
                }
                CreateBackUpOSSRecords(new List<Guid>() { info.RecordId }, _path);
                RefereshBackUpRecords();
                DeleteServerFile(id, _fileName, info.ServerHost);
            }
        }

        #endregion
    }
}
