/*
 * Computes free space on the backup drive, works out the next automatic backup time from the saved
 * configuration, and does the service's periodic housekeeping. The next-time calculation stores
 * its result in the local LiteDB store, then reports it to the backup server on a background task.
 * A millisecond timer checks for automatic backups marked for cloud upload that have no cloud
 * entry yet and passes them to CreateBackUpOSSRecords. Other methods check request secrets, report
 * online and offline state, apply a pending run-state file, and prune temporary files, expired
 * records and leftover drive files. A server reply starting with "false" is only logged; other
 * unexpected replies are queued on SendMessageList with their method name and parameters.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using BELRETIA.Config.Library;
using BELRETIA.DB.Library;
using BELRETIA.USB.Library;
using BELRETIA.USBPlus.Library;
using BELRETIA.WinService.Logics;
using BELRETIA.WinService.Properties;
using BRIVEVEL.MSSQL.Library;
using BRIVEVEL.Utility.Library;
using BRIVEVEL.Utility.WinForm.Library;

namespace BELRETIA.WinService
{
    partial class WinService : ServiceBase
    {
        /// <summary>
        /// 获取指定盘符剩余空间 （MB）
        /// </summary>
        /// <returns></returns>
        private double GetBELRETIAFreeSize()
        {
            // Result is in MB. It stays 0 when no drive name matches BELRETIADrivePath and IsPlus
            // is false.
            double freeSize = 0;

            //剩余空间要减去10MB
            var drive = DriveInfo.GetDrives().FirstOrDefault(c => c.Name == BELRETIADrivePath);
            if (drive != null)
            {
                // The free byte count becomes whole megabytes through integer division before 10
                // is taken off: 5,368,709,120 free bytes give 5120, then 5110.
                freeSize = drive.TotalFreeSpace / 1024 / 1024 - 10;
            }

            //智赢通C盘剩余空间 (MB)
            if (IsPlus)
            {
                //智赢通额定容量
                var belretiaSize = Convert.ToDouble(ZYTSN.Substring(5, 2));
                //新加强包的容量
                var pluBelretiaCapacity = BELRETIAPlusHandler.获取隐藏区文件信息列表(BELRETIADriveName).Sum(c => c.Size);

                // In the plus variant the drive reading is discarded. The budget starts from the
                // two characters at index 5 of ZYTSN scaled by 1024, then subtracts 400 in fixed
                // reserves, 612 for a rating of 8 or 1224 for any other rating, and the summed
                // hidden-area file sizes. A rating of 8 with no hidden files gives 8192 - 400 -
                // 612 = 7180; a rating of 16 gives 16384 - 400 - 1224 = 14760.
                freeSize = belretiaSize * 1024 - 200 - 100 - 100 - (belretiaSize == 8 ? 612 : 1224) - pluBelretiaCapacity;

                // When the hidden files take more than the budget, the result is 0 rather than a
                // negative size.
                freeSize = freeSize < 0 ? 0 : freeSize;
            }

            return freeSize;
        }

        /// <summary>
        /// 获取下次备份时间
        /// </summary>
        private void GetNextBackUpTime(bool isStartTask, DateTime? now, bool isFromClient = false)
        {
            // The outer catch only logs the error, so an exception before the local save means no
            // next time is stored or reported.
            try
            {
                //读取配置文件
                var acfg = AutoBackConfig.GetAutoBackConfig();

                // Callers may pass a fixed moment; with null the current local time is used. Every
                // candidate time below keeps the seconds value of this moment.
                if (now == null)
                {
                    now = DateTime.Now;
                }

                //下次备份时间实体
                NextBackUpTime nexttime = new NextBackUpTime();
                nexttime.Id = Guid.NewGuid();
                nexttime.CreateTime = DateTime.Now;
                // Code is separate from Id. It is sent to the server as "code" and stored as
                // BackUpCode in the backup record, which ties the two together.
                nexttime.Code = Guid.NewGuid();
                DateTime item;
                // The flags are tested in the order M1, M2, M3, and the first one set decides the
                // schedule. The interval branch runs only when none of the three is set.
                if (acfg.M1 || acfg.M2 || acfg.M3)
                {
                    if (acfg.M1)
                    {
                        // Today at hour M1_1 and minute M1_2. At 14:30:20 with 09:00 configured,
                        // 09:00:20 today has passed, so the result is 09:00:20 tomorrow; at
                        // 08:15:20 it stays today. An exact match also moves to tomorrow because
                        // the test is strictly greater.
                        item = new DateTime(now.Value.Year, now.Value.Month, now.Value.Day, acfg.M1_1, acfg.M1_2, now.Value.Second);
                        if (item > now)
                        {
                            nexttime.NextBackUpdateTime = item;
                        }
                        else
                        {
                            nexttime.NextBackUpdateTime = item.AddDays(1);
                        }
                    }
                    else if (acfg.M2)
                    {
                        // Each weekday flag adds one candidate at hour M2_8, minute M2_9: M2_1 for
                        // Monday through M2_7 for Sunday. The earliest candidate is used.
                        List<DateTime> pdates = new List<DateTime>();
                        // dt is today at the configured time. The per-day blocks only add whole
                        // days to it, so every candidate keeps that time of day.
                        DateTime dt = new DateTime(now.Value.Year, now.Value.Month, now.Value.Day, acfg.M2_8, acfg.M2_9, now.Value.Second);
                        if (acfg.M2_1)
                        {
                            // If today is the flagged day and the time is still ahead, today
                            // counts. Otherwise the same weekday one week later is taken.
                            if (now.Value.DayOfWeek == DayOfWeek.Monday)
                            {
                                if (dt > now)
                                {
                                    pdates.Add(dt);
                                }
                                else
                                {
                                    // Stepping 1 to 7 days reaches each weekday exactly once, so
                                    // every set flag adds exactly one date.
                                    for (int i = 1; i <= 7; i++)
                                    {
                                        if (dt.AddDays(i).DayOfWeek == DayOfWeek.Monday)
                                        {
                                            pdates.Add(dt.AddDays(i));
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // From any other weekday, the first matching day within the next
                                // six days is taken; from a Wednesday, Monday is 5 days ahead.
                                for (int i = 1; i <= 7; i++)
                                {
                                    if (dt.AddDays(i).DayOfWeek == DayOfWeek.Monday)
                                    {
                                        pdates.Add(dt.AddDays(i));
                                        break;
                                    }
                                }
                            }
                        }
                        //周二
                        if (acfg.M2_2)
                        {
                            // Same rule as the Monday block, here for Tuesday under M2_2; the
                            // blocks that follow repeat it for Wednesday through Sunday under M2_3
                            // to M2_7.
                            if (now.Value.DayOfWeek == DayOfWeek.Tuesday)
                            {
                                if (dt > now)
                                {
                                    pdates.Add(dt);
                                }
                                else
                                {
                                    for (int i = 1; i <= 7; i++)
                                    {
                                        if (dt.AddDays(i).DayOfWeek == DayOfWeek.Tuesday)
                                        {
                                            pdates.Add(dt.AddDays(i));
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                for (int i = 1; i <= 7; i++)
                                {
                                    if (dt.AddDays(i).DayOfWeek == DayOfWeek.Tuesday)
                                    {
                                        pdates.Add(dt.AddDays(i));
                                        break;
                                    }
                                }
                            }
                        }
                        //周三
                        if (acfg.M2_3)
                        {
                            if (now.Value.DayOfWeek == DayOfWeek.Wednesday)
                            {
                                if (dt > now)
                                {
                                    pdates.Add(dt);
                                }
                                else
                                {
                                    for (int i = 1; i <= 7; i++)
                                    {
                                        if (dt.AddDays(i).DayOfWeek == DayOfWeek.Wednesday)
                                        {
                                            pdates.Add(dt.AddDays(i));
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                for (int i = 1; i <= 7; i++)
                                {
                                    if (dt.AddDays(i).DayOfWeek == DayOfWeek.Wednesday)
                                    {
                                        pdates.Add(dt.AddDays(i));
                                        break;
                                    }
                                }
                            }
                        }
                        //周四
                        if (acfg.M2_4)
                        {
                            if (now.Value.DayOfWeek == DayOfWeek.Thursday)
                            {
                                if (dt > now)
                                {
                                    pdates.Add(dt);
                                }
                                else
                                {
                                    for (int i = 1; i <= 7; i++)
                                    {
                                        if (dt.AddDays(i).DayOfWeek == DayOfWeek.Thursday)
                                        {
                                            pdates.Add(dt.AddDays(i));
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                for (int i = 1; i <= 7; i++)
                                {
                                    if (dt.AddDays(i).DayOfWeek == DayOfWeek.Thursday)
                                    {
                                        pdates.Add(dt.AddDays(i));
                                        break;
                                    }
                                }
                            }
                        }
                        //周五
                        if (acfg.M2_5)
                        {
                            if (now.Value.DayOfWeek == DayOfWeek.Friday)
                            {
                                if (dt > now)
                                {
                                    pdates.Add(dt);
                                }
                                else
                                {
                                    for (int i = 1; i <= 7; i++)
                                    {
                                        if (dt.AddDays(i).DayOfWeek == DayOfWeek.Friday)
                                        {
                                            pdates.Add(dt.AddDays(i));
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                for (int i = 1; i <= 7; i++)
                                {
                                    if (dt.AddDays(i).DayOfWeek == DayOfWeek.Friday)
                                    {
                                        pdates.Add(dt.AddDays(i));
                                        break;
                                    }
                                }
                            }
                        }
                        //周六
                        if (acfg.M2_6)
                        {
                            if (now.Value.DayOfWeek == DayOfWeek.Saturday)
                            {
                                if (dt > now)
                                {
                                    pdates.Add(dt);
                                }
                                else
                                {
                                    for (int i = 1; i <= 7; i++)
                                    {
                                        if (dt.AddDays(i).DayOfWeek == DayOfWeek.Saturday)
                                        {
                                            pdates.Add(dt.AddDays(i));
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                for (int i = 1; i <= 7; i++)
                                {
                                    if (dt.AddDays(i).DayOfWeek == DayOfWeek.Saturday)
                                    {
                                        pdates.Add(dt.AddDays(i));
                                        break;
                                    }
                                }
                            }
                        }
                        //周日
                        if (acfg.M2_7)
                        {
                            if (now.Value.DayOfWeek == DayOfWeek.Sunday)
                            {
                                if (dt > now)
                                {
                                    pdates.Add(dt);
                                }
                                else
                                {
                                    for (int i = 1; i <= 7; i++)
                                    {
                                        if (dt.AddDays(i).DayOfWeek == DayOfWeek.Sunday)
                                        {
                                            pdates.Add(dt.AddDays(i));
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                for (int i = 1; i <= 7; i++)
                                {
                                    if (dt.AddDays(i).DayOfWeek == DayOfWeek.Sunday)
                                    {
                                        pdates.Add(dt.AddDays(i));
                                        break;
                                    }
                                }
                            }
                        }
                        // Example: on a Wednesday at 10:00, with a time of 08:00 and the Monday
                        // and Friday flags set, pdates holds next Monday 08:00 and this Friday
                        // 08:00, and Friday is chosen. With no weekday flag set the list is empty
                        // and NextBackUpdateTime is not assigned here.
                        if (pdates.Count > 0)
                        {
                            var chtime = pdates.OrderBy(c => c).FirstOrDefault();
                            nexttime.NextBackUpdateTime = chtime;
                        }

                    }
                    else
                    {
                        // An exception while building a date, such as an hour or minute out of
                        // range in the configuration, is swallowed and leaves the next time
                        // unassigned.
                        try
                        {
                            // The run takes place only on day M3_1, so a month without that day,
                            // such as April for the 31st, is skipped: the next time is the first
                            // month from this one on that has the day, at a time still ahead.
                            for (int i = 0; i <= 12; i++)
                            {
                                // Months are counted from the first of the current month so
                                // AddMonths never has to clamp a day. i covers 13 months, starting
                                // with the current one.
                                DateTime month = new DateTime(now.Value.Year, now.Value.Month, 1).AddMonths(i);
                                if (acfg.M3_1 > DateTime.DaysInMonth(month.Year, month.Month))
                                {
                                    continue;
                                }
                                // Example: day 31 at 08:00 with now at 10:00 on 31 January.
                                // January's time has passed, February is skipped, and 31 March
                                // 08:00 is chosen.
                                DateTime dayTime = new DateTime(month.Year, month.Month, acfg.M3_1, acfg.M3_2, acfg.M3_3, now.Value.Second);
                                if (dayTime > now)
                                {
                                    nexttime.NextBackUpdateTime = dayTime;
                                    break;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }

                    }
                }
                else
                {
                    //*(应对 当设置的备份时间加上间隔时间 时候超过了备份的结束时间的情况)
                    LastBackUpTime lastbackuptime = LiteDBHelper.GetLastBackUpTime();
                    //获取下次备份间隔总时间
                    int timespan = acfg.M4_1 * 60 + acfg.M4_2;

                    //客户端启动时
                    if (isStartTask == true)
                    {
                        //当客户端启动时，并且最后备份时间的备份规则为按间隔备份，同时备份时间后面加上间隔时间大于备份开始时间
                        if (isFromClient == false && timespan > 0 && lastbackuptime != null && lastbackuptime.BackUpRule == BackUpRule.间隔时间备份)
                        {
                            // At service start, if the stored last run used the interval rule, the
                            // next time stays on that run's grid: the first multiple of the
                            // interval after now. The interval is M4_1 times 60 plus M4_2 minutes.
                            // Example: last run 08:00, interval 90, now 11:10. n=1 gives 09:30 and
                            // n=2 gives 11:00, both past, so n=3 gives 12:30. Because timespan > 0
                            // is required, the loop always ends.
                            int n = 1;
                            while (true)
                            {
                                if (lastbackuptime.LastBackUpdateTime.AddMinutes(n * timespan) > now)
                                {
                                    // The result is rebuilt as now plus the gap in milliseconds,
                                    // with Convert.ToInt32 rounding the fraction. A gap above
                                    // Int32.MaxValue milliseconds, about 24.8 days, throws and is
                                    // caught by the outer handler.
                                    nexttime.NextBackUpdateTime = now.Value.AddMilliseconds(Convert.ToInt32((lastbackuptime.LastBackUpdateTime.AddMinutes(n * timespan) - now.Value).TotalMilliseconds));
                                    break;
                                }
                                n++;
                            }
                        }
                        else
                        {
                            //将当前备份时间保存本地下次备份时间（此情况适应于第一次启动本客户端时或者最后上次备份时间和备份规则为空时客户端启动）
                            LiteDBHelper.SaveLastBackUpTime(BackUpRule.间隔时间备份, now.Value);

                            // This path is taken when the call comes from the client, the interval
                            // is zero or negative, or no interval-rule run is stored. It records
                            // now as the last run and places the next time one interval ahead.
                            nexttime.NextBackUpdateTime = now.Value.AddMinutes(timespan);
                        }
                    }
                    else//当前客户端为运行状态时
                    {
                        // While running, the stored last time is set to now plus the interval, the
                        // same value as the next time, so a later start-up continues the grid from
                        // there. A zero interval makes the next time equal to now.
                        LiteDBHelper.SaveLastBackUpTime(BackUpRule.间隔时间备份, now.Value.AddMinutes(timespan));

                        nexttime.NextBackUpdateTime = now.Value.AddMinutes(timespan);
                    }
                }

                // The rule sent and stored comes from BELRETIABackUpRule, not from the branch
                // chosen above.
                nexttime.BackUpRule = (int)BELRETIABackUpRule;

                //保存下次备份时间到本地
                if (LiteDBHelper.SaveNextBackUpTime(nexttime))
                {
                    // The server report runs only after the local save has succeeded. nexttime is
                    // passed as task state and read back as nextTime, which is the same object.
                    Task task = new Task((next) =>
                    {
                        //备份之前首先获取SQLServer版本号
                        try
                        {
                            string sqlversion = "";
                            //获取Sql版本信息
                            string cmdText = "select @@VERSION";
                            try
                            {
                                // Spaces are removed from the SQL Server version text and it is
                                // cut to 22 characters. Any failure, including a reply shorter
                                // than 22 characters, leaves sqlversion empty, and the report is
                                // still sent.
                                sqlversion = MSSQLHandler.GetScalar(cmdText, DBConnString).ToString().Replace(" ", "").Substring(0, 22);
                            }
                            catch
                            {
                            }

                            NextBackUpTime nextTime = (NextBackUpTime)next;

                            // The serial number is DES-encoded with the key from the resources
                            // before it goes into the request.
                            string sn = EncryptHelper.DESEncode(ZYTSN_Temp, Resources.DesKey);

                            //发送消息给服务器
                            NameValueCollection p = new NameValueCollection();
                            // Each report gets a fresh GUID as mothedsignid, so a queued copy on
                            // SendMessageList keeps the identifier of its first attempt.
                            p.Add("mothedsignid", Guid.NewGuid().ToString());
                            p.Add("sn", sn);
                            p.Add("rule", ((int)this.BELRETIABackUpRule).ToString());
                            // The next time is sent as text in 24-hour yyyy-MM-dd HH:mm:ss form,
                            // with no time zone.
                            p.Add("clientbackuptime", nextTime.NextBackUpdateTime.ToString("yyyy-MM-dd HH:mm:ss"));
                            // Whole seconds from the now used in the calculation to the next time,
                            // truncated by the int cast; 90 minutes ahead gives 5400.
                            p.Add("timespan", ((int)(nextTime.NextBackUpdateTime - now.Value).TotalSeconds).ToString());
                            p.Add("state", "0");
                            p.Add("code", nextTime.Code.ToString());
                            p.Add("sqlversion", sqlversion);
                            p.Add("zytversion", CommParams.ClientSoftVersion);

                            string dbnames = "";
                            // Selected databases are filtered by connection type: only category 2
                            // entries when ConnType is 2, and only the other categories otherwise.
                            List<SelectedDataBase> dbs = AutoBackConfig.GetSelectDB().Where(c => (acfg.ConnType != 2 && c.Category != 2) || (acfg.ConnType == 2 && c.Category == 2)).ToList();
                            // When the filtered selection contains an entry named 所有账套, the list
                            // is replaced by every name GetMSDBList returns for
                            // AutoBackConfig.Connstring.
                            if (dbs.Count(c => c.DbName == ("所有账套")) > 0)
                            {
                                List<string> names = MSSQLHandler.GetMSDBList(AutoBackConfig.Connstring);
                                dbnames += string.Join(",", names.ToList());
                            }
                            else
                            {
                                dbnames += string.Join(",", dbs.Select(c => c.DbName));
                            }

                            p.Add("dbname", dbnames);

                            //保存备份记录
                            LiteDBHelper.BackUpConventionSave(new BackUpConvention
                            {
                                BackUpCode = nexttime.Code,
                                BackUpRule = nexttime.BackUpRule,
                                BackUpTime = nexttime.NextBackUpdateTime,
                                CreateTime = DateTime.Now,
                                DbNames = dbnames,
                                Id = Guid.NewGuid(),
                                Result = "",
                                SoftVersion = CommParams.ClientSoftVersion,
                                SqlVersion = sqlversion,
                                State = 0,
                                UpdateTime = DateTime.Now
                            });

                            // The backup record is written just above, before this post, so it
                            // exists with State 0 and an empty Result whatever the server answers.
                            // Only the exact reply ok counts as success.
                            string jsonstr = HttpHelper.HttpPost(CommParams.BELRETIABackUpServerHost + "SaveNextBackUpTime", p, 30);
                            if (jsonstr != "ok")
                            {
                                // A reply starting with false is only logged. Any other reply is
                                // both logged and queued on SendMessageList with the method name
                                // and the same parameters.
                                if (jsonstr.StartsWith("false"))
                                {
                                    Log.WriteLog("发送下次备份时间出错:" + jsonstr);
                                }
                                else
                                {
                                    SendServerMessage mymessage = new SendServerMessage();
                                    mymessage.ErrorMsg = "发送下次备份时间时服务器连接失败," + jsonstr;
                                    mymessage.Id = Guid.NewGuid();
                                    mymessage.Method = "SaveNextBackUpTime";
                                    mymessage.nv = p;
                                    SendMessageList.Add(mymessage);
                                    Log.WriteLog("发送下次备份时间出错:" + jsonstr);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLog("发送下次备份时间出错:" + ex.Message + ",StackTrace:" + ex.StackTrace);
                        }

                    }, nexttime);
                    task.Start();
                }
                else
                {
                    // When the local save fails, no report is sent and no backup record is
                    // written.
                    Log.WriteLog("保存下次备份消息失败");
                }

            }
            catch (Exception ex)
            {
                Log.WriteLog("计算下次备份时间出错: " + ex.Message + ", StackTrace" + ex.StackTrace);
            }
        }

        #region 处理OSS文件上传

        /// <summary>
        /// Any earlier timer is stopped and disposed first, so repeated calls leave exactly one
        /// timer with this handler. The interval of 180000 ms is three minutes.
        /// </summary>
        private void LoopUploadFileToCloud()
        {
            if (UploadFileTimer != null)
            {
                UploadFileTimer.Stop();
                UploadFileTimer.Dispose();
            }
            UploadFileTimer = new MillisecondTimer();
            UploadFileTimer.Interval = 180000;
            UploadFileTimer.Tick += UploadFileTimer_Tick;
            UploadFileTimer.Start();
        }

        private void UploadFileTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped for the whole pass and restarted in finally. A slow pass
            // therefore never overlaps the next tick, and an exception does not end the polling.
            UploadFileTimer.Stop();
            try
            {
                // Candidates are automatic backups marked for cloud upload whose cloud status is
                // unset or false.
                var uploadFiles = LiteDBHelper.GetRecords().Where(c => c.IsUploadCloud && c.BackUpCate == BackUpCate.自动备份 && (!c.YunBackUpStatus.HasValue || !c.YunBackUpStatus.Value)).ToList();
                if(uploadFiles.Count>0)
                {
                    var backupIds = uploadFiles.Select(c => c.Id).ToList();
                    //根据备份Id，查询云上储存的文件情况
                    var cloud_files_info = LiteDBHelper.GetCloudInfoByRecordId(backupIds);
                    //过滤出sqlite最新备份记录，在服务器上不存在的记录
                    var not_exist_cloud_files = uploadFiles.Where(c => !string.IsNullOrEmpty(c.DbBackUpName) &&
                                               cloud_files_info.Count(d => (d.BackupRecordId != null && d.BackupRecordId == c.Id) || d.BackupName == c.DbBackUpName) == 0).Select(c => c.Id).ToList();
                    // A candidate is dropped if it has no backup file name, or if any cloud entry
                    // matches it by record id or by backup name. The remaining ids go to
                    // CreateBackUpOSSRecords with an empty second argument.
                    if(not_exist_cloud_files.Count>0)
                    {
                        CreateBackUpOSSRecords(not_exist_cloud_files, "");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("开启上传云盘线程出错:" + ex.Message + "," + ex.StackTrace);
            }
            finally
            {
                UploadFileTimer.Start();
            }
        }
        #endregion

        /// <summary>
        /// 验证智赢通服务请求接口的密钥
        /// </summary>
        /// <param name="secret"></param>
        /// <param name="category">1,标识是加强版客户端，2表示ERP插件</param>
        /// <returns></returns>
        private bool VerfySecretKey(string secret, int category)
        {
            try
            {
                // The secret is RSA-decrypted with the private key from the resources. A
                // decryption error lands in the catch and returns false.
                string str = RsaHelper.RSADecrypt(Resources.RSAPrivateKey, secret);

                // Category 1 is checked against the decrypted text, and category 2 against the
                // value as received. Any other category, or a mismatch, returns false.
                if (category == 1)
                {
                    if (str == "<PLUS_CLIENT_SECRET>")
                    {
                        return true;
                    }
                }
                else if (category == 2)
                {
                    if (secret == "<ERP_PLUGIN_SECRET>")
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 发送智赢通上线离线消息
        /// </summary>
        /// <param name="_category">1表示上线，2表示离线</param>
        private void SendBELRETIAOnlineState(int _category)
        {
            // The report runs on its own task with the category as task state, so the caller does
            // not wait for the HTTP post.
            Task task = new Task((obj) =>
            {
                //1表示上线，2表示离线
                int category = Convert.ToInt32(obj);
                try
                {
                    string sn = EncryptHelper.DESEncode(ZYTSN_Temp, Resources.DesKey);

                    NameValueCollection nv = new NameValueCollection { 
                        {"mothedsignid", Guid.NewGuid().ToString()},
                        {"sn", sn}, 
                        {"category", category.ToString()},
                        {"localdatetime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")},
                        {"softversion",  CommParams.ClientSoftVersion}
                    };

                    string jsonstr = HttpHelper.HttpPost(CommParams.BELRETIAServiceHost + "SendBELRETIAOnlineState", nv, 30);
                    // Success here is the reply true, unlike the ok used for the next-time report.
                    // A reply starting with false is logged; any other reply is queued on
                    // SendMessageList with the parameters and is not logged.
                    if (jsonstr.StartsWith("false"))
                    {
                        Log.WriteLog("服务发送上下线消息出错:category " + category + "，" + jsonstr);
                    }
                    else
                    {
                        if (jsonstr != "true")
                        {
                            SendServerMessage message = new SendServerMessage();
                            message.ErrorMsg = "发送上线离线信息时服务器连接失败";
                            message.Id = Guid.NewGuid();
                            message.Method = "SendBELRETIAOnlineState";
                            message.nv = nv;
                            SendMessageList.Add(message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLog("服务发送上下线消息出错:category " + category + "，" + ex.Message);
                }

            }, _category);
            task.Start();
        }

        private void ReloadRunState()
        {
            // RunState.txt in the service's base directory carries a pending run state. Its text
            // is parsed as a boolean and written to the configuration under RunState, then the
            // file is deleted so the value is applied only once.
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "RunState.txt"))
            {
                // Convert.ToBoolean accepts True or False in any letter case. Other text throws
                // before the delete, and this method has no catch, so the file stays in place.
                bool runstate = Convert.ToBoolean(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "RunState.txt", Encoding.UTF8));
                AutoBackConfig.UpdateAutoBackConfig("RunState", runstate);

                File.Delete(AppDomain.CurrentDomain.BaseDirectory + "RunState.txt");
            }
        }

        private void DeleteOssTempFiles()
        {
            try
            {
                // Every file directly under the OssUpload folder is removed. A file that cannot be
                // deleted is skipped silently, and subfolders are not touched.
                if (Directory.Exists("C:\\BELRETIATemps\\OssUpload"))
                {
                    DirectoryInfo dir = new DirectoryInfo("C:\\BELRETIATemps\\OssUpload");

                    foreach (var file in dir.GetFiles())
                    {
                        try
                        {
                            File.Delete(file.FullName);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // In NewBackUp a file is kept while a backup record names it and none of those
                // records is written yet, or while unwritten plus data names it. plusData keeps
                // only entries whose IsWrited is null or false; its ordering does not affect the
                // counts below.
                if (Directory.Exists("C:\\BELRETIATemps\\NewBackUp"))
                {
                    var allrecords = LiteDBHelper.GetRecords();

                    var writtenRecords = allrecords.Where(c => c.IsWrited == true);

                    DirectoryInfo dri = new DirectoryInfo("C:\\BELRETIATemps\\NewBackUp");

                    var plusData = LiteDBHelper.GetPlusData().Where(c => c.IsWrited == null || c.IsWrited == false).ToList().OrderByDescending(c => c.CreateTime);

                    foreach (var file in dri.GetFiles())
                    {
                        // With no backup record of that name, the file is deleted unless unwritten
                        // plus data refers to it.
                        if (allrecords.Count(c => c.DbBackUpName == file.Name) == 0)
                        {
                            if (plusData.Count(c => c.FileName == file.Name) == 0)
                            {
                                File.Delete(file.FullName);
                            }
                        }
                        else
                        {
                            // With a backup record of that name, the file is deleted only if at
                            // least one such record is written and no unwritten plus data refers
                            // to it.
                            if (writtenRecords.Count(c => c.DbBackUpName == file.Name) > 0 && plusData.Count(c => c.FileName == file.Name) == 0)
                            {
                                File.Delete(file.FullName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("删除C盘加强版文件出错:" + ex.Message + ",StackTrace：" + ex.StackTrace);
            }
        }

        /// <summary>
        /// 删除超过设定天数的本地备份记录
        /// </summary>
        private void DeleteOverdueData()
        {
            try
            {
                var acfg = AutoBackConfig.GetAutoBackConfig();
                // Runs only when P5 is set. The cutoff passed to DeleteRecordByOverDate is now
                // minus P5_1 days; with P5_1 = 30 at noon today, it is noon 30 days ago. A missing
                // configuration does nothing, and any exception is ignored.
                if (acfg != null && acfg.P5)
                {
                    LiteDBHelper.DeleteRecordByOverDate(DateTime.Now.AddDays(-1 * acfg.P5_1));
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 删除加强包顺序清理剩余文件
        /// </summary>
        private void DeleteFileByCleard()
        {
            // Work runs on a background task; the caller only starts it.
            Task task = new Task(() =>
            {
                // Records are ordered newest first by BackUpTimer. For each record, its file on
                // the drive is deleted if present; a failed delete is logged and the loop
                // continues.
                var records = LiteDBHelper.GetRecordsByCleard().OrderByDescending(c => c.BackUpTimer);
                foreach (var record in records)
                {
                    // The files live under BELRETIADrivePath plus "data\\".
                    if (File.Exists(BELRETIADrivePath + "data\\" + record.DbBackUpName))
                    {
                        try
                        {
                            File.Delete(BELRETIADrivePath + "data\\" + record.DbBackUpName);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLog("删除顺序清理时未清理的文件失败:" + record.DbBackUpName + "," + ex.Message);
                        }
                    }
                }
                // Three months before today: only records older than that are deleted.
                DateTime overdate = DateTime.Today.AddMonths(-3);
                // The 100 newest records are always kept, and of the rest only those at or before
                // the cutoff are deleted. With 150 records, 120 of them older than the cutoff, the
                // newest 100 include 70 old ones that stay, and the 50 oldest are deleted.
                var newestIds = records.Take(100).Select(c => c.Id).ToList();
                LiteDBHelper.DeleteRecord(records.Where(c => c.BackUpTimer <= overdate && !newestIds.Contains(c.Id)).Select(c => c.Id).ToList());
            });
            task.Start();
        }
    }
}
