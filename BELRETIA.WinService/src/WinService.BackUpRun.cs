/*
 * Runs scheduled database backups from a timer tick and keeps retrying the messages that are
 * queued for the backup servers. BackUpTimer_Tick first checks the configured rule to see whether
 * this tick is due, using BELRETIABackTaskRunState to stop overlapping runs. It then reschedules
 * BackUpTimer, reloads the config, checks the connection and picks the databases to back up. It
 * can also fetch a remote backup folder and free local space before backing up each database in
 * turn. Each database gets a BackUpRecord and a success or failure notice, and the new record ids
 * are then passed to follow-up routines. ShrinkageDbLog shrinks a database log in the background
 * after each successful backup, and LoopResendMessage posts queued SendServerMessage entries on a
 * 5.5 s timer until each one has a final result.
 */
using BRIVEVEL.Utility.Library;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using BELRETIA.DB.Library;
using System.IO;
using BELRETIA.Config.Library;
using BRIVEVEL.MSSQL.Library;
using System.Management;
using BRIVEVEL.Utility.WinForm.Library;
using System.ServiceModel.Channels;
using BELRETIA.WinService.Logics;
using System.ServiceModel;
using BELRETIA.USBPlus.Library;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;

namespace BELRETIA.WinService
{
    /// <summary>
    /// 后台备份服务
    /// </summary>
    internal partial class WinService : ServiceBase
    {
        /// <summary>
        /// 执行数据库备份任务
        /// </summary>
        private void BackUpTimer_Tick(object sender, EventArgs e)
        {
            #region 判断是否该备份
            // Cached snapshot used only by the schedule check; the execution phase reloads it from
            // disk at 174 and writes it back to this field.
            AutoBackConfig config = BELRETIABackTaskRunBackConfig;
            var isNextTimeSaved = false;

            // Captured once per tick, before any sleep, so the saved last backup time, the
            // next-time calculation and the message timestamps all refer to the tick's time rather
            // than the time the work finished.
            DateTime now = DateTime.Now;
            try
            {
                // For rules M1 to M3 the timer ticks often and the minute check below decides
                // whether to run. BELRETIABackTaskRunState stops a second tick from starting a backup
                // while one is already running. For M4 the interval itself is the schedule, so
                // this guard is skipped.
                if (BELRETIABackUpRule != BackUpRule.间隔时间备份)
                {
                    if (BELRETIABackTaskRunState)
                    {
                        return;
                    }
                }

                //判定备份任务规则
                if (BELRETIABackUpRule == BackUpRule.按时间备份)
                {
                    // Daily rule: M1_1 is compared with the hour and M1_2 with the minute, so with
                    // M1_1 = 2 and M1_2 = 30 a tick at 02:30:15 runs and a tick at 02:31:00
                    // returns.
                    if (!(config.M1_1 == now.Hour && config.M1_2 == now.Minute))
                    {
                        // Reaching this line means the guard above saw the flag clear, so this
                        // only keeps it false on a tick that is not due.
                        BELRETIABackTaskRunState = false;
                        return;
                    }

                    // Set while still inside the decision try, so a tick that arrives during the
                    // rest of this method returns at the guard.
                    BELRETIABackTaskRunState = true;
                }
                else if (BELRETIABackUpRule == BackUpRule.按周备份)
                {
                    // The weekly branch reads the clock again, so the day, hour and minute below
                    // come from this read and not from the value captured at 39.
                    now = DateTime.Now;

                    //判断是否设定时间内
                    bool isRuleInDate = false;
                    // Each weekday maps to one flag, Monday to M2_1 through Sunday to M2_7; a day
                    // whose flag is false leaves isRuleInDate false.
                    switch (now.DayOfWeek)
                    {
                        case DayOfWeek.Monday:

                            if (config.M2_1)
                            {
                                isRuleInDate = true;
                            }
                            break;
                        case DayOfWeek.Tuesday:
                            if (config.M2_2)
                            {
                                isRuleInDate = true;
                            }
                            break;
                        case DayOfWeek.Wednesday:
                            if (config.M2_3)
                            {
                                isRuleInDate = true;
                            }
                            break;
                        case DayOfWeek.Thursday:
                            if (config.M2_4)
                            {
                                isRuleInDate = true;
                            }
                            break;
                        case DayOfWeek.Friday:
                            if (config.M2_5)
                            {
                                isRuleInDate = true;
                            }
                            break;
                        case DayOfWeek.Saturday:
                            if (config.M2_6)
                            {
                                isRuleInDate = true;
                            }
                            break;
                        case DayOfWeek.Sunday:
                            if (config.M2_7)
                            {
                                isRuleInDate = true;
                            }
                            break;
                    }

                    // Both the day flag and the time must match: with M2_3 true, M2_8 = 23 and
                    // M2_9 = 0, only Wednesday at 23:00 runs.
                    if (!isRuleInDate || !(config.M2_8 == now.Hour && config.M2_9 == now.Minute))
                    {
                        BELRETIABackTaskRunState = false;
                        return;
                    }

                    BELRETIABackTaskRunState = true;
                }
                else if (BELRETIABackUpRule == BackUpRule.按月备份)
                {
                    // Monthly rule on day M3_1 at M3_2:M3_3. With M3_1 = 31 the check can only
                    // pass in months that have a 31st day.
                    if (!(config.M3_1 == now.Day && config.M3_2 == now.Hour && config.M3_3 == now.Minute))
                    {
                        BELRETIABackTaskRunState = false;
                        return;
                    }

                    BELRETIABackTaskRunState = true;
                }
            }
            catch (Exception err)
            {
                // An error while checking the schedule clears the flag and returns before the
                // execution try, so its finally block (timer restart, icon, file cleanup) does not
                // run for this tick.
                BELRETIABackTaskRunState = false;
                Log.WriteLog("执行判断是否备份时间异常:" + err.Message, true);
                return;
            }
            #endregion

            #region 执行备份
            // From here on, every return and exception still passes through the finally below,
            // which resets the run flag and the tray icon.
            try
            {
                BELRETIABackTaskRunState = true;

                #region 重置时间触发器
                // Only reached when no timer exists; the new timer gets a 24 h interval and is
                // started below like an existing one.
                if (BackUpTimer == null)
                {
                    BackUpTimer = new System.Timers.Timer();
                    BackUpTimer.Interval = 1000 * 60 * 60 * 24;
                }

                // The timer is stopped while it is rescheduled so it cannot raise another tick in
                // the middle of the change.
                BackUpTimer.Stop();

                if (BELRETIABackUpRule != BackUpRule.间隔时间备份)
                {
                    // For the time-of-day rules the timer stays stopped for 61 s, so when it
                    // restarts the matching minute has passed and a later tick cannot match the
                    // same hour and minute again.
                    Thread.Sleep(61 * 1000);
                }
                else
                {
                    // Interval rule: M4_1 hours plus M4_2 minutes in milliseconds, e.g. M4_1 = 2
                    // and M4_2 = 30 gives (120 + 30) * 60 * 1000 = 9,000,000 ms, a run every 2.5
                    // h.
                    BackUpTimer.Interval = (config.M4_1 * 60 + config.M4_2) * 60 * 1000;
                }

                // The timer restarts before the backup itself begins, so the next scheduled tick
                // does not depend on how long this run takes; the run flag blocks it if it arrives
                // early.
                BackUpTimer.Start();

                // State 1 marks the task as running; the finally block switches the icon to state
                // 2.
                ShowBackUpTaskNotifyIcon(1, true);
                #endregion

                #region 重新获取账友通备份配置文件
                // Reloaded so that config changes made since the last tick apply to this run; the
                // field is updated too, so later schedule checks use the same values.
                config = AutoBackConfig.GetAutoBackConfig();
                BELRETIABackTaskRunBackConfig = config;
                #endregion

                #region 获取连接账友通的状态
                // Refreshes BELRETIAState, which is checked at 227 to decide whether the run can
                // continue.
                GetBELRETIAUnilState(true);
                #endregion

                #region 初始化数据库连接字符串
                // ReadyConnstring has to run before Connstring is read; the same
                // AutoBackConfig.Connstring is used later for the database list and size queries.
                AutoBackConfig.ReadyConnstring();

                DBConnString = AutoBackConfig.Connstring;
                #endregion

                Log.WriteLog("本次执行备份任务时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), true);
                // Stores the tick's time from 39, not the current time, as the last backup time
                // for the active rule.
                LiteDBHelper.SaveLastBackUpTime(BELRETIABackUpRule, now);

                #region 更新本次备份任务状态
                // Read before GetNextBackUpTime runs at 215, so it returns the pending record that
                // this run belongs to; its Code tags every message and record of this run.
                var uLastBackUpRecord = LiteDBHelper.GetNextBackUpTimeLastOne();

                if (uLastBackUpRecord != null)
                {
                    UpdateBackUpRecordTaskState(ZYTSN_Temp, uLastBackUpRecord.Code, 1);
                }
                else
                {
                    // No pending record: this run's messages carry an empty Code.
                    uLastBackUpRecord = new NextBackUpTime();
                }

                Thread.Sleep(5000);

                // The convention is changed only in memory here; it is written back through
                // BackUpConventionUpdate only in the early-exit branches that set a Result.
                var backUpConvention = LiteDBHelper.GetBackUpConvention(uLastBackUpRecord.Code);
                if (backUpConvention != null)
                {
                    backUpConvention.State = 1;
                    backUpConvention.UpdateTime = DateTime.Now;
                }
                #endregion

                #region 获取备份下次任务时间并且插入到数据库
                // Stores the next scheduled time before any database work, so a later failure
                // still leaves the next run recorded.
                GetNextBackUpTime(false, now, false);

                // The same lookup as at 192, now made after the insert, so it returns the newly
                // computed next time and is used only for the log line.
                var uNextBackUpRecord = LiteDBHelper.GetNextBackUpTimeLastOne();

                if (uNextBackUpRecord != null)
                {
                    Log.WriteLog("计算出下次备份时间:" + uNextBackUpRecord.NextBackUpdateTime.ToString("yyyy-MM-dd HH:mm:ss"), true);
                }
                // From here on the timer counts as already restarted, so the finally block does
                // not start it a second time.
                isNextTimeSaved = true;
                #endregion

                #region 检测账友通连接
                // Without the connection the run stops here: it persists the reason, sends a level
                // 2 (failure) notice, reports a fail result and plays the failure sound.
                if (!BELRETIAState)
                {
                    if (backUpConvention != null)
                    {
                        backUpConvention.Result = "账友通未连接,结束本次备份";
                        LiteDBHelper.BackUpConventionUpdate(backUpConvention);
                    }

                    Log.WriteLog("账友通未连接,结束本次备份", true);
                    // Level 2 is used for every failure notice in this method and level 1 for
                    // success notices.
                    SendWeixinMessage(uLastBackUpRecord.Code, 2, "您的账友通在" + now.ToString("yyyy-MM-dd HH:mm:ss") + "备份时检测到账友通未连接,无法进行数据备份", "", "账友通未连接");

                    if (uLastBackUpRecord != null)
                    {
                        SendBackUpResultMessage(uLastBackUpRecord.Code, "", "fail:账友通未连接");

                        SendVoiceMessage(DateTime.Now, uLastBackUpRecord.Code);
                    }

                    PlayBackUpFailSound();

                    return;
                }
                #endregion

                //删除所有账友通中的账套文件
                DeleteFileByCleard();

                #region 初始化备份账套集合并且判空
                // Only databases marked IsChecked in the saved selection are candidates.
                List<SelectedDataBase> bDbs = AutoBackConfig.GetSelectDB().Where(r => r.IsChecked).ToList();

                List<SelectedDataBase> dbs = new List<SelectedDataBase>();

                // If every checked entry has IsMakeOnline true, that list is used as it stands
                // (306). Otherwise every database on the server is listed, but only if at least
                // one checked entry has IsMakeOnline true. If all checked entries have
                // IsMakeOnline false, dbs stays empty and the loop below does nothing.
                if (bDbs.Count == 0 || bDbs.Count(r => r.IsMakeOnline == false) > 0)
                {
                    Boolean hasAccounts = true;
                    // The server-wide listing runs only when at least one checked entry has
                    // IsMakeOnline true; otherwise hasAccounts stays true.
                    if (bDbs.Count(r => r.IsMakeOnline == true) > 0)
                    {
                        // Each server database becomes a new SelectedDataBase with a fresh ID and
                        // its measured size.
                        var accounts = MSSQLHandler.GetMSDBList(AutoBackConfig.Connstring);

                        foreach (var item in accounts)
                        {
                            SelectedDataBase selDb = new SelectedDataBase();
                            selDb.DbName = item;
                            selDb.ID = Guid.NewGuid();
                            // Math.Round uses banker's rounding by default, so a size of 3.5 gives
                            // 3.5 + 1 = 4.5, which rounds to 4, while 2.2 gives 3.2, which rounds
                            // to 3.
                            int dbSize = (int)Math.Round(MSSQLHandler.GetDBSize(item, AutoBackConfig.Connstring, false) + 1, 0);
                            selDb.Size = dbSize;
                            dbs.Add(selDb);
                        }
                        // Removing WltSystemData here only affects the empty check at 280, because
                        // dbs has already been filled from the full list.
                        if (accounts.Contains("WltSystemData"))
                        {
                            accounts.Remove("WltSystemData");
                        }

                        if (accounts.Count == 0)
                        {
                            hasAccounts = false;
                        }
                    }

                    // An empty selection, or a server list with nothing but WltSystemData, ends
                    // the run with a persisted reason and a failure notice.
                    if (bDbs.Count == 0 || !hasAccounts)
                    {
                        if (backUpConvention != null)
                        {
                            backUpConvention.Result = "未选择备份账套,结束本次备份";
                            LiteDBHelper.BackUpConventionUpdate(backUpConvention);
                        }

                        Log.WriteLog("未选择备份账套,结束本次备份", true);
                        SendWeixinMessage(uLastBackUpRecord.Code, 2, "您的账友通在" + now.ToString("yyyy-MM-dd HH:mm:ss") + "备份时未指定备份账套,无法进行数据备份", "", "未指定备份账套");

                        SendBackUpResultMessage(uLastBackUpRecord.Code, "", "fail:未选择备份账套");

                        SendVoiceMessage(DateTime.Now, uLastBackUpRecord.Code);

                        return;
                    }
                }
                else
                {
                    // Copies the checked list as it stands; the server is not queried in this
                    // case.
                    dbs = bDbs.ToList();
                }
                #endregion

                #region 获取远程服务器备份目录
                // ConnType 2 backs up to a remote server. Before the loop, the server is asked for
                // its backup folder, which is saved into ServerConnConfig and read again for each
                // database at 498.
                if (config.ConnType == 2)
                {
                    ServerConnConfig Config = AutoBackConfig.GetServerConnConfig();

                    string paramcode = CommonHelper.EnCodeRequestParam(ZYTSN);

                    string timestamp = CommonHelper.CreateTimestamp();

                    // The serial is passed encoded, along with a fresh timestamp; 60000 is the
                    // timeout argument handed to HttpHelper.HttpGet.
                    var json = HttpHelper.HttpGet("http://" + Config.ServerHost + ":" + CommParams.RemoteServerPort + "/Api/?sign=GetBackUpPath&zytsn=" + paramcode + "&timestamp=" + timestamp, 60000);

                    Log.WriteLog("远程服务器返回结果:" + json, true);

                    // A null result (unparsable or empty response) goes to the else branch at 346.
                    Dictionary<string, string> model = JsonHelper.JsonToObject<Dictionary<string, string>>(json);

                    if (model != null)
                    {
                        try
                        {
                            // A response without a "state" or "path" key makes the indexer throw
                            // KeyNotFoundException, which the catch at 339 logs; the saved folder
                            // then stays unchanged.
                            if (model["state"] == "1")
                            {
                                // Replaces each doubled backslash with a single one, so the
                                // two-character sequence between "D:" and "Bak" in "D:\\Bak"
                                // becomes one backslash.
                                var ServerBackUpPath = model["path"].Replace(@"\\", @"\");

                                Config.ServerBackUpPath = ServerBackUpPath;
                                AutoBackConfig.SaveServerConnConfig(Config);

                                Log.WriteLog("更新服务器备份目录完成", false);
                            }
                        }
                        catch (Exception err)
                        {
                            Log.WriteLog(JsonHelper.ObjectToJson("远程信息解析异常:" + err.Message), false);
                        }
                    }
                    else
                    {
                        // A failed lookup is recorded on the convention and logged, but the run
                        // continues with whatever ServerBackUpPath was saved before.
                        if (backUpConvention != null)
                        {
                            backUpConvention.Result = "远程服务器连接失败";
                            LiteDBHelper.BackUpConventionUpdate(backUpConvention);
                        }

                        Log.WriteLog("远程服务器连接失败", false);
                    }
                }
                #endregion

                #region 清理账友通本地过期备份数据
                // With P5 on, records older than P5_1 days are marked 已清理 first, then
                // DeleteOverdueData runs; with P5_1 = 7, a record made at 10:00 is marked by any
                // run after 10:00 seven days later.
                if (config.P5 == true)
                {
                    Log.WriteLog("删除过期记录", true);

                    try
                    {
                        // Marking errors are logged and do not stop DeleteOverdueData from
                        // running.
                        var dldatas = LiteDBHelper.GetRecords().Where(r => r.BackUpTimer.AddDays(config.P5_1) < DateTime.Now).ToList();
                        foreach (var item in dldatas)
                        {
                            LiteDBHelper.UpdateRecord(item.Id, "Remark", "已清理");
                        }
                    }
                    catch (Exception)
                    {
                        Log.WriteLog("更新清理过期记录出错", true);
                    }

                    DeleteOverdueData();
                }
                #endregion

                #region 循环备份账套
                //检测账友通云是否存储值过大
                var isOfflineSpace = CheckBELRETIACloudStatus();
                // Called once before the loop, not once per database.
                ClearERPBackUpDirectory();

                // Collects this run's records so that, after the loop, their ids can be passed to
                // the follow-up routines.
                List<BackUpRecord> records = new List<BackUpRecord>();
                // Set by any database that fails or gives a suspiciously small file; it decides at
                // 664 whether the voice message is sent.
                var isSendFail = false;

                int onlinei = 0;
                Random onlinerandom = new Random();

                foreach (var item in dbs)
                {
                    try
                    {
                        // A 1-based counter shown in the notify text; the random wait that follows
                        // pauses 1000 to 10000 ms inclusive, since Random.Next excludes its upper
                        // bound 10001.
                        onlinei++;
                        ChangeNotifyShowText(onlinei);

                        // 随机等待1到10秒
                        Thread.Sleep(onlinerandom.Next(1000, 10000 + 1));

                        #region 备份本地账套
                        // An empty string means "no error yet"; the space check may set it so that
                        // the backup is skipped, and otherwise it holds the backup call's result,
                        // where only "ok" counts as success.
                        var OnLineMsg = "";
                        // A record is built for every database, whether it succeeds or fails, and
                        // is saved at 623.
                        BackUpRecord record = new BackUpRecord();
                        record.Id = Guid.NewGuid();
                        // Remote server backups are recorded as 远程备份. All other backups are
                        // recorded as 自动备份.
                        record.BackUpCate = (config.ConnType == 2 ? BackUpCate.远程备份 : BackUpCate.自动备份);
                        record.BackUpTimer = DateTime.Now;
                        record.BackUpType = BackUpType.自动备份;
                        record.DbBackUpName = "";
                        record.DbName = item.DbName;
                        record.IsSmallFile = false;
                        // Takes the cloud-space result from before the loop; a failed backup
                        // resets it to false at 566.
                        record.IsUploadCloud = isOfflineSpace;
                        record.YunBackUpStatus = false;
                        record.YunBackUpName = "";
                        record.IsWrited = true;
                        record.UpdateTime = DateTime.Now;
                        // Links the record to the pending schedule entry read at 192 (an empty
                        // Code if none existed).
                        record.NextBackupCode = uLastBackUpRecord.Code;
                        record.IsCompressBackUpFile = config.IsCompressBackUpFile;

                        // Space check only when P5_2 is set and true and the edition is not Plus;
                        // a null P5_2 skips it.
                        if (config.P5_2.HasValue)
                        {
                            if (config.P5_2.Value)
                            {
                                if (!IsPlus)
                                {
                                    Log.WriteLog("执行顺序清理", true);
                                    // Estimated size of the database about to be backed up; 52.3
                                    // becomes round(53.3) = 53.
                                    var nowDbSize = (int)Math.Round(MSSQLHandler.GetDBSize(item.DbName, AutoBackConfig.Connstring, false) + 1, 0);

                                    var freeSize = GetBELRETIAFreeSize();

                                    if (freeSize < nowDbSize)
                                    {
                                        // Candidates for deletion are records not yet marked 已清理,
                                        // oldest first.
                                        var ablerecords = LiteDBHelper.GetRecords().Where(r => r.Remark != "已清理").OrderBy(r => r.BackUpTimer).ToList();

                                        double delSize = 0;
                                        // This first pass only adds up what could be freed and
                                        // deletes nothing, so no files are removed when deleting
                                        // all of them would still not make enough room.
                                        foreach (var di in ablerecords)
                                        {
                                            FileInfo localInFo = new FileInfo(BELRETIADrivePath + @"data\" + di.DbBackUpName);
                                            if (File.Exists(BELRETIADrivePath + @"data\" + di.DbBackUpName))
                                            {
                                                // Each existing file counts as its size in MiB minus
                                                // 1; a 121 MiB file counts as 120.
                                                delSize += localInFo.Length / 1024d / 1024d - 1;
                                            }
                                        }

                                        if (freeSize + delSize >= nowDbSize)
                                        {
                                            delSize = 0;
                                            // Second pass deletes oldest files first and stops as
                                            // soon as enough is freed. Example: free 100, needed
                                            // 200, oldest files 81 and 121 MiB count as 80 and
                                            // 120; after the first deletion 180 < 200, after the
                                            // second 300 >= 200, so the loop breaks.
                                            foreach (var di in ablerecords)
                                            {
                                                FileInfo localInFo = new FileInfo(BELRETIADrivePath + @"data\" + di.DbBackUpName);
                                                if (File.Exists(BELRETIADrivePath + @"data\" + di.DbBackUpName))
                                                {
                                                    delSize += localInFo.Length / 1024d / 1024d - 1;

                                                    LiteDBHelper.UpdateRecord(di.Id, "Remark", "已清理");

                                                    File.Delete(BELRETIADrivePath + @"data\" + di.DbBackUpName);

                                                    if (freeSize + delSize >= nowDbSize)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // If deleting every candidate would still not make
                                            // enough room, nothing is deleted; this message skips
                                            // the backup and is handled at 580.
                                            OnLineMsg = "账友通空间不足";
                                        }
                                    }
                                }
                            }
                        }

                        // Stays empty when the backup is skipped, so a failed record keeps an
                        // empty DbBackUpName.
                        var backName = "";

                        if (OnLineMsg == "")
                        {
                            // Spaces become underscores and a timestamp accurate to the second is
                            // appended, so "A B" becomes "A_B" followed by yyyyMMddHHmmss and
                            // ".bak".
                            var newdbname = item.DbName.Replace(" ", "_");
                            backName = newdbname + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak";

                            // Three paths: Plus edition, standard backup into BELRETIADrivePath,
                            // or a remote backup into the server folder obtained at 311. All three
                            // return a message string, with "ok" meaning success.
                            if (config.ConnType != 2)
                            {
                                if (IsPlus)
                                {
                                    Log.WriteLog("执行加强版备份", true);
                                    OnLineMsg = MSSQLHelper.BackUpDBOfPlus(item.DbName, backName);
                                }
                                else
                                {
                                    Log.WriteLog("执行标准版备份", true);
                                    OnLineMsg = MSSQLHelper.BackUpDB(BELRETIADrivePath, item.DbName, backName);
                                }
                            }
                            else
                            {
                                Log.WriteLog("执行远程备份", false);
                                ServerConnConfig Config = AutoBackConfig.GetServerConnConfig();
                                // Reloads the saved config so it picks up the path updated at 334.
                                OnLineMsg = MSSQLHelper.BackUpServerDb(ZYTSN, item.DbName, backName, Config.ServerBackUpPath);
                            }
                        }

                        Log.WriteLog("账套:" + item.DbName + ",备份结果:" + OnLineMsg, true);

                        // Only an exact "ok" counts as success; any other text is handled as a
                        // failure below.
                        if (OnLineMsg == "ok")
                        {
                            // The file name is stored only on success.
                            record.DbBackUpName = backName;
                            if (config.ConnType == 2)
                            {
                                record.RemoteFileState = 1;
                            }

                            // Plus and remote backups are stored with IsWrited false, while
                            // standard local backups keep the true set at 415.
                            if (IsPlus || config.ConnType == 2)
                            { 
                                record.IsWrited = false;
                            }

                            #region 备份完成后进行备份记录统计/收缩日志,如果备份的文件大小不足20M那么可能备份失败
                            // Runs in the background and is not awaited, so the size check below
                            // can run while the log is still being shrunk.
                            ShrinkageDbLog(item.DbName);

                            // Optional size check. Plus backups are read from the fixed temp
                            // folder and all others from the data folder on the drive.
                            if (config.VerfyBackUpFileSize == true)
                            {
                                string tempPath = BELRETIADrivePath + @"data\" + record.DbBackUpName;

                                if (IsPlus)
                                {
                                    tempPath = @"C:\BELRETIATemps\NewBackUp" + @"\" + record.DbBackUpName;
                                }

                                FileInfo fileInfo = new FileInfo(tempPath);
                                // A missing file skips both the small-file flag and any notice, so
                                // no success or failure message is sent for that database.
                                if (fileInfo.Exists)
                                {
                                    // Integer division: 20,971,519 bytes gives 19 and is flagged,
                                    // while 20,971,520 bytes (20 MiB) gives 20 and passes.
                                    if (fileInfo.Length / 1024 / 1024 < 20)
                                    {
                                        record.IsSmallFile = true;
                                        record.Remark = "备份文件小于20M";
                                        SendWeixinMessage(uLastBackUpRecord.Code, 2, "您的账友通备份数据【" + item.DbName + "】成功，备份文件异常，请联系代理商", item.DbName, "备份文件异常");
                                        SendBackUpResultMessage(uLastBackUpRecord.Code, item.DbName, "fail:备份文件异常");
                                        isSendFail = true;
                                    }
                                    else
                                    {
                                        // Plus backups send no success notice from this method.
                                        if (!IsPlus)
                                        {
                                            SendWeixinMessage(uLastBackUpRecord.Code, 1, "您的账友通备份数据【" + item.DbName + "】成功", item.DbName, "");
                                            SendBackUpResultMessage(uLastBackUpRecord.Code, item.DbName, "ok");
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (!IsPlus)
                                {
                                    SendWeixinMessage(uLastBackUpRecord.Code, 1, "您的账友通备份数据【" + item.DbName + "】成功", item.DbName, "");
                                    SendBackUpResultMessage(uLastBackUpRecord.Code, item.DbName, "ok");
                                }
                            }

                            #endregion
                        }
                        else
                        {
                            // Any failure marks the run as failed, clears the cloud-upload flag
                            // and, for remote backups, sets RemoteFileState as success does.
                            isSendFail = true;

                            record.IsUploadCloud = false;

                            if (config.ConnType == 2)
                            {
                                record.RemoteFileState = 1;
                            }

                            // Known failure texts are stored in Remark and sent as they stand.
                            // Anything else is stored as 备份失败 and reported with a generic error
                            // text.
                            if (OnLineMsg == "账友通未连接")
                            {
                                SendWeixinMessage(uLastBackUpRecord.Code, 2, "您的账友通备份数据失败", item.DbName, OnLineMsg);
                                SendBackUpResultMessage(uLastBackUpRecord.Code, item.DbName, "fail:" + OnLineMsg);

                                record.Remark = OnLineMsg;
                            }
                            else if (OnLineMsg == "账友通空间不足" || OnLineMsg == "磁盘空间不足")
                            {
                                record.Remark = OnLineMsg;
                                SendWeixinMessage(uLastBackUpRecord.Code, 2, "您的账友通备份数据【" + item.DbName + "】失败", item.DbName, OnLineMsg);
                                SendBackUpResultMessage(uLastBackUpRecord.Code, item.DbName, "fail:" + OnLineMsg);
                            }
                            else if (OnLineMsg == "账套脱机")
                            {
                                record.Remark = OnLineMsg;
                                SendWeixinMessage(uLastBackUpRecord.Code, 2, "您的账友通备份数据【" + item.DbName + "】失败", item.DbName, OnLineMsg);
                                SendBackUpResultMessage(uLastBackUpRecord.Code, item.DbName, "fail:" + OnLineMsg);
                            }
                            else if (OnLineMsg == "账套不存在")
                            {
                                record.Remark = OnLineMsg;
                                SendWeixinMessage(uLastBackUpRecord.Code, 2, "您的账友通备份数据【" + item.DbName + "】失败", item.DbName, OnLineMsg);
                                SendBackUpResultMessage(uLastBackUpRecord.Code, item.DbName, "fail:" + OnLineMsg);
                            }
                            else if (OnLineMsg == "账套状态异常")
                            {
                                record.Remark = OnLineMsg;
                                SendWeixinMessage(uLastBackUpRecord.Code, 2, "您的账友通备份数据【" + item.DbName + "】失败", item.DbName, OnLineMsg);
                                SendBackUpResultMessage(uLastBackUpRecord.Code, item.DbName, "fail:" + OnLineMsg);
                            }
                            else if (OnLineMsg == "存储失败")
                            {
                                record.Remark = "存储失败";
                                SendWeixinMessage(uLastBackUpRecord.Code, 2, "您的账友通备份数据【" + item.DbName + "】失败", item.DbName, OnLineMsg);
                                SendBackUpResultMessage(uLastBackUpRecord.Code, item.DbName, "fail:" + OnLineMsg);
                            }
                            else
                            {
                                record.Remark = "备份失败";
                                SendWeixinMessage(uLastBackUpRecord.Code, 2, "您的账友通备份数据【" + item.DbName + "】失败", item.DbName, "备份时出现错误");
                                SendBackUpResultMessage(uLastBackUpRecord.Code, item.DbName, "fail:备份时出现错误");
                            }

                            // Plays once for each failed database, separately from the single
                            // voice message at the end of the run.
                            PlayBackUpFailSound();
                        }
                        #endregion

                        // An exception earlier in this iteration skips both the list and the
                        // insert, so that database leaves no record.
                        records.Add(record);

                        // Inserted one at a time so that records of earlier databases are kept
                        // even if a later one throws.
                        LiteDBHelper.InsertRecord(new List<BackUpRecord> { record });
                        RefereshBackUpRecords();
                    }
                    catch (Exception err)
                    {
                        // Logs and continues with the next database; a failure here does not set
                        // isSendFail.
                        Log.WriteLog("循环备份账套账套:" + item.DbName + " 异常:" + err.Message + "," + err.StackTrace, true);
                    }
                }

                // Logged only; the follow-up step below simply finds nothing to do.
                if (records.Count() <= 0)
                {
                    Log.WriteLog("本次备份没有产生备份记录", true);
                }

                // Only records whose BackUpState is 0 are passed on to the follow-up routines.
                if (records.Count(r => r.BackUpState == 0) > 0)
                {
                    List<Guid> RecordIds = new List<Guid>();
                    foreach (var item in records.Where(r => r.BackUpState == 0))
                    {
                        RecordIds.Add(item.Id);
                    }

                    if (RecordIds.Count > 0)
                    {
                        // Remote runs go to CreateServerBackUpRecords. Local runs always go to
                        // CreateBackUpOSSRecords, and Plus runs first go to CreatePlusWriteRecords
                        // as well.
                        if (config.ConnType == 2)
                        {
                            CreateServerBackUpRecords(RecordIds);
                        }
                        else {
                            if (IsPlus)
                            {
                                CreatePlusWriteRecords(RecordIds);
                            }

                            CreateBackUpOSSRecords(RecordIds);
                            Log.WriteLog("云盘记录源1", false);
                        }
                    }
                }

                Log.WriteLog("本次备份任务结束时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), true);
                // At most one voice message per run, tied to the schedule code and the tick time.
                if (isSendFail)
                {
                    Log.WriteLog("本次备份执行失败, 准备播放语音", true);
                    SendVoiceMessage(now, uLastBackUpRecord.Code);
                }
                else
                {
                    Log.WriteLog("本次备份执行成功, 不播放语音", true);
                }
                #endregion
            }
            catch (Exception err)
            {
                // Outer failure: refreshes the record view and sends a generic failure notice with
                // an empty Guid, since no schedule code is available here.
                RefereshBackUpRecords();
                SendWeixinMessage(Guid.Empty, 2, "您的账友通备份数据失败", "", "执行备份任务时出错");
                Log.WriteLog("备份数据库出错:" + err.Message + "," + err.StackTrace, false);
                SendVoiceMessage(now, null);
            }
            finally
            {
                //异常了,也要启动定时器
                if (!isNextTimeSaved)
                {
                    // Restarts the timer only if the run failed before 223. After that point it
                    // was already restarted at 168.
                    BackUpTimer.Start();
                }

                // Pairs with the state 1 icon set at 170.
                ShowBackUpTaskNotifyIcon(2, true);

                // Cleared on every exit from the execution phase, so the next due tick can start a
                // new run.
                BELRETIABackTaskRunState = false;

                // Runs the same deletion as the one done before database selection, this time
                // after the run has ended.
                DeleteFileByCleard();
            }
            #endregion   
        }

        /// <summary>
        /// 收缩账套数据库日志
        /// </summary>
        /// <param name="dbname"></param>
        public void ShrinkageDbLog(string dbname)
        {
            // The database name is passed as the task's state object and read back through
            // ToString. The method returns as soon as the task starts and does not report the
            // outcome to its caller.
            Task t = new Task((name) =>
            {
                try
                {
                    //收缩数据库日志
                    var result = MSSQLHelper.ShrinkageDataBase(name.ToString());

                    // Any result other than "ok" is logged twice: a short line with the second
                    // argument true, and the full result with false.
                    if (result == "ok")
                    {
                        Log.WriteLog("收缩数据库" + name + "成功", true);
                    }
                    else
                    {
                        Log.WriteLog("收缩数据库" + name + "失败", true);
                        Log.WriteLog("收缩数据库" + name + "失败:" + result, false);
                    }
                }
                catch (Exception err)
                {
                    Log.WriteLog("收缩数据库异常:" + err.Message, false);
                }
            }, dbname);

            // Fire-and-forget: exceptions are caught and logged inside the task, so none reach the
            // task object.
            t.Start();
        }

        /// <summary>
        /// 循环重发消息
        /// </summary>
        private void LoopResendMessage()
        {
            // The list is replaced each time this method runs. Queued messages are added by the
            // send tasks and read by the timer thread; the collection locks each of its calls.
            SendMessageList = new SynchronizedCollection<SendServerMessage>();

            // A new timer is created on each call; Enabled = true and the Start call below both
            // just start it.
            ReSendMsgTimer = new System.Timers.Timer();
            ReSendMsgTimer.Interval = 5500;
            ReSendMsgTimer.Enabled = true;
            // The handler stops the timer and restarts it only in finally, so two passes never
            // overlap even if one takes longer than 5.5 s.
            ReSendMsgTimer.Elapsed += (a, b) =>
            {
                // Stopped first so that a slow pass of posting tasks and removals cannot be
                // re-entered by the next Elapsed event.
                ReSendMsgTimer.Stop();

                try
                {
                    List<Guid> loseList = new List<Guid>();
                    List<Guid> delList = new List<Guid>();

                    // Each entry ends up in one of three groups: final ("true" or starting with
                    // "false") to remove, "lose" to notify and remove, or still empty and under 20
                    // tries to post again.
                    foreach (var item in SendMessageList)
                    {
                        if (!String.IsNullOrEmpty(item.Result))
                        {
                            // A Result that is not empty and not final, and not "lose", matches no
                            // branch, so the entry is neither retried nor removed.
                            if (item.Result == "true" || item.Result.StartsWith("false"))
                            {
                                delList.Add(item.Id);
                                continue;
                            }
                        }

                        if (item.Result == "lose")
                        {
                            loseList.Add(item.Id);
                        }
                        else
                        {
                            // Count is raised on this timer thread after the posting task starts,
                            // so each entry gets at most 20 posting attempts, spaced about one
                            // pass (5.5 s) apart.
                            if (item.Count < 20 && String.IsNullOrEmpty(item.Result))
                            {
                                // The entry's Id is passed as state, and the task looks the entry
                                // up again in case it was removed in the meantime.
                                Task t = new Task((id) =>
                                {
                                    try
                                    {
                                        Guid p_id = (Guid)id;

                                        // Returns null if the entry was removed after the task was
                                        // queued, in which case nothing is posted.
                                        SendServerMessage sendItem = SendMessageList.FirstOrDefault(c => c.Id == p_id);

                                        if (sendItem != null)
                                        {
                                            // Skips the post if another task has already given
                                            // this entry a result.
                                            if (String.IsNullOrEmpty(sendItem.Result))
                                            {
                                                String hostUrl = "";

                                                // Maps the method name to a server host. Names that
                                                // are not listed leave hostUrl empty.
                                                if (item.Method == "UpdateBackUpRecordTaskState")
                                                {
                                                    hostUrl = CommParams.BELRETIABackUpServerHost;
                                                }

                                                if (item.Method == "SaveNextBackUpTime")
                                                {
                                                    hostUrl = CommParams.BELRETIABackUpServerHost;
                                                }
                                                else if (item.Method == "SendBELRETIAOnlineState")
                                                {
                                                    hostUrl = CommParams.BELRETIAServiceHost;
                                                }
                                                else if (item.Method == "SendBELRETIABackUpOkMessage")
                                                {
                                                    hostUrl = CommParams.BELRETIAServiceHost;
                                                }
                                                else if (item.Method == "SendBELRETIABackUpFailMessage")
                                                {
                                                    hostUrl = CommParams.BELRETIAServiceHost;
                                                }
                                                else if (item.Method == "UpdateBackUpResult")
                                                {
                                                    hostUrl = CommParams.BELRETIABackUpServerHost2;
                                                }
                                                else if (item.Method == "UpdateNextBackUpTime")
                                                {
                                                    hostUrl = CommParams.BELRETIABackUpServerHost2;
                                                }

                                                // The method name is appended to the host to form
                                                // the URL; nv is sent as the body and 30 is the
                                                // timeout argument.
                                                String result = HttpHelper.HttpPost(hostUrl + item.Method, item.nv, 30);

                                                // Only "true" or a reply starting with "false"
                                                // counts as a final answer; anything else leaves the
                                                // Result empty so the entry is retried.
                                                if (result == "true" || result.StartsWith("false"))
                                                {
                                                    sendItem.Result = result;
                                                }
                                                else
                                                {
                                                    // A failed post marks the entry "lose" only once its
                                                    // Count has reached 20. Before that the empty Result
                                                    // leads to another attempt on a later pass.
                                                    if (sendItem.Count == 20 && String.IsNullOrEmpty(item.Result))
                                                    {
                                                        sendItem.Result = "lose";
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }, item.Id);

                                t.Start();

                                // Incremented whether or not the post succeeds, since the task
                                // result is not awaited.
                                item.Count += 1;
                            }
                        }
                    }

                    // Removals wait until the scan is over, because changing the collection while
                    // it is being enumerated would invalidate the enumerator.
                    foreach (var item in delList)
                    {
                        var delItem = SendMessageList.FirstOrDefault(r => r.Id == item);

                        if (delItem != null)
                        {
                            SendMessageList.Remove(delItem);
                        }
                    }

                    // Each lost entry raises a tray notification chosen by its method name and is
                    // then removed. Names that are not listed are removed without a notification.
                    foreach (var item in loseList)
                    {
                        var delItem = SendMessageList.FirstOrDefault(r => r.Id == item);

                        if (delItem != null)
                        {
                            // SendBELRETIABackUpOkMessage is checked in an if of its own, outside the
                            // else-if chain that follows. Once a message is lost it raises its
                            // notification and is removed from the list.
                            if (delItem.Method == "SendBELRETIABackUpOkMessage")
                            {
                                WeixinMsgSendFailkNotifyIcon();
                            }
                            if (delItem.Method == "SendBELRETIABackUpFailMessage")
                            {
                                ServerLinkFailNotifyIcon();
                            }
                            else if (delItem.Method == "SendBELRETIAOnlineState")
                            {
                                ServerLinkFailNotifyIcon();
                            }
                            else if (delItem.Method == "SaveNextBackUpTime")
                            {
                                ServerLinkFailNotifyIcon();
                            }
                            else if (delItem.Method == "UpdateNextBackUpTime")
                            {
                                ServerLinkFailNotifyIcon();
                            }
                            else if (delItem.Method == "UpdateBackUpResult")
                            {
                                ServerLinkFailNotifyIcon();
                            }

                            // Removed after its notification, so each lost message notifies only
                            // once.
                            SendMessageList.Remove(delItem);
                        }
                    }
                }
                catch (Exception err)
                {
                    Log.WriteLog("循环重发消息任务异常:" + err.Message, false);
                }
                finally
                {
                    // Restarts the timer even after an exception, so retrying continues for as
                    // long as the service runs.
                    ReSendMsgTimer.Start();
                }
            };

            // Starts the first pass 5.5 s from now; later passes are restarted from the handler's
            // finally block.
            ReSendMsgTimer.Start();
        }
    }
}
