/*
 * Exercises WinService's background jobs and its helper classes one at a time, each on temp
 * folders from NewFolder and on the settings CleanBase resets. Private jobs are reached through
 * reflection and, where the work goes on in a thread or task, the test polls with Stands.Until
 * until the result shows. Stands is opened where the code under test is expected to call the
 * vendor or client addresses, so those calls get an answer.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Aliyun.OSS;
using BELRETIA.Config.Library;
using BELRETIA.OSS.Libaray;
using BELRETIA.WinService;
using BELRETIA.WinService.Logics;
using Ionic.Zip;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The service's jobs behind the USB key, called directly with folders of the test's own.
    /// </summary>
    public class ServiceJobTests : CleanBase
    {
        [Fact]
        public void RsaHelperRoundTripAndFailure()
        {
            // A fresh 1024-bit key pair: text encrypted with its public half must decrypt with its
            // private half, and the same cipher must not decrypt with the key in the service's
            // resources.
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                var cipher = RsaHelper.RSAEncrypt(rsa.ToXmlString(false), "sn-1");
                Assert.Equal("sn-1", RsaHelper.RSADecrypt(rsa.ToXmlString(true), cipher));
                Assert.ThrowsAny<Exception>(() => RsaHelper.RSADecrypt(BELRETIA.WinService.Properties.Resources.RSAPrivateKey, cipher));
            }
        }

        [Fact]
        public void ZipHelperZipsOneFile()
        {
            var dir = NewFolder();
            File.WriteAllText(dir + "db.bak", "backup data");
            // The archive must hold the file under its bare name with the same text; a missing
            // source makes Zip return false rather than throw.
            Assert.True(ZipHelper.Zip(dir + "db.bak", dir + "db.zip"));
            using (var zip = ZipFile.Read(dir + "db.zip"))
            using (var reader = new StreamReader(zip["db.bak"].OpenReader()))
                Assert.Equal("backup data", reader.ReadToEnd());
            Assert.False(ZipHelper.Zip(dir + "missing.bak", dir + "m.zip"));
        }

        [Fact]
        public void OssHelperUploadListSizeDelete()
        {
            // A new StorageFolder for OssClient, so the listings below count only the objects
            // uploaded in this test.
            OssClient.StorageFolder = NewFolder();
            var dir = NewFolder();
            // A 3 MiB upload next to the 1-byte b.zip; its result must be "ok:" followed by 32
            // characters.
            File.WriteAllBytes(dir + "a.zip", new byte[3 * 1024 * 1024]);
            File.WriteAllText(dir + "b.zip", "b");
            var result = OSSHelper.ResumableUpload("endpoint", "zytyp", "id", "key", dir + "a.zip", "SN1/a.zip");
            Assert.StartsWith("ok:", result);
            Assert.Equal(32, result.Substring(3).Length);
            OSSHelper.ResumableUpload("endpoint", "zytyp", "id", "key", dir + "b.zip", "SN1/b.zip");
            OSSHelper.ResumableUpload("endpoint", "zytyp", "id", "key", dir + "b.zip", "SN2/b.zip");
            // Uploading a file that does not exist returns an "Exception: " string instead of
            // throwing.
            Assert.StartsWith("Exception: ", OSSHelper.ResumableUpload("endpoint", "zytyp", "id", "key", dir + "none.zip", "SN1/c.zip"));

            // Only the two SN1/ keys match the prefix, in key order; with the eighth argument
            // false the same listing returns one of them.
            Assert.Equal(new[] { "SN1/a.zip", "SN1/b.zip" }, OSSHelper.GetOSSFiles("endpoint", "zytyp", "id", "key", "SN1/", "", 1, true, true).Select(f => f.ObjectKey));
            Assert.Single(OSSHelper.GetOSSFiles("endpoint", "zytyp", "id", "key", "SN1/", "", 1, false, true));
            Assert.Equal(3, OSSHelper.GetOSSObjectsAllSize("endpoint", "zytyp", "id", "key", "SN1/", "", 1000, true));
            Assert.True(OSSHelper.DeleteObject("endpoint", "zytyp", "id", "key", "SN1/a.zip"));
            // After both deletes nothing is left under any prefix, SN2/ included.
            OSSHelper.DeleteListObject("endpoint", "zytyp", "id", "key", new System.Collections.Generic.List<string> { "SN1/b.zip", "SN2/b.zip" });
            Assert.Empty(OSSHelper.GetOSSFiles("endpoint", "zytyp", "id", "key", "", "", 1000, true, true));
        }

        [Fact]
        public void ErpFolderKeepsTheNewestFilesOfEachName()
        {
            var dir = NewFolder();
            for (var i = 0; i < 5; i++)
            {
                // Stamps are yyyyMMddHH plus "3000": i = 0 is midnight today, i = 1 is 23:00
                // yesterday, back four hours. The 20 ms sleep gives each file a later write time
                // than the one before, so the order between them is fixed.
                File.WriteAllText(dir + "ERP_A" + DateTime.Today.AddHours(-i).ToString("yyyyMMddHH") + "3000.7z", "a");
                System.Threading.Thread.Sleep(20);
            }
            for (var i = 0; i < 3; i++)
                File.WriteAllText(dir + "ERP_B" + DateTime.Today.AddDays(-i).ToString("yyyy-MM-dd@HH-") + "30-00.zip", "b");
            File.WriteAllText(dir + "other.txt", "c");
            AutoBackConfig.UpdateAutoBackConfig("ClearERPDirectory", dir);
            AutoBackConfig.UpdateAutoBackConfig("ERPBackUpFileRetainNum", 3);

            // The test polls because the removal need not be done when the call returns; other.txt
            // matches neither name form and must stay.
            new WinService().ClearERPBackUpDirectory();

            Assert.True(Stands.Until(() => Directory.GetFiles(dir, "ERP_A*").Length == 3));
            Assert.Equal(3, Directory.GetFiles(dir, "ERP_B*").Length);
            Assert.True(File.Exists(dir + "other.txt"));
        }

        /// <summary>
        /// Queues one backup file for the Plus key's hidden area (drive E of the device stand-in)
        /// and runs the service's write task to its end.
        /// </summary>
        static BELRETIA.DB.Library.BackUpRecord WritePlus(string area, string folder, bool fileExists)
        {
            // An empty DbBackUpName lets the test see the job fill in the written file's name.
            var record = new BELRETIA.DB.Library.BackUpRecord { Id = Guid.NewGuid(), DbName = "A", DbBackUpName = "", BackUpTimer = DateTime.Now };
            BELRETIA.DB.Library.LiteDBHelper.InsertRecord(record);
            if (fileExists) File.WriteAllText(folder + "a.bak", "backup");
            // The queue entry names the file and the folder it is copied from; with fileExists
            // false that folder stays empty.
            BELRETIA.DB.Library.LiteDBHelper.InsertPlusData(new BELRETIA.DB.Library.PlusWriteFileRecord { Id = Guid.NewGuid(), RecordId = record.Id, FileName = "a.bak", DbName = "A", Path = folder, CreateTime = DateTime.Now });
            AutoBackConfig.UpdateAutoBackConfig("P9", (bool?)false);
            var service = new WinService();
            // Drive name E matches the E folder the caller makes under DeviceFolder, where the
            // test then looks for the written file.
            typeof(WinService).GetField("_BELRETIADriveName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(service, "E");
            typeof(WinService).GetMethod("WriteFileToBELRETIAPlus", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(service, null);
            // The job runs on PlusWriteThread; once it completes, the write status must be cleared
            // and no entry left unwritten, however the write ended.
            Assert.True(Stands.Until(() => WinService.PlusWriteThread.IsCompleted));
            Assert.False(AutoBackConfig.GetPlusWriteStatus());
            Assert.Equal(0, BELRETIA.DB.Library.LiteDBHelper.GetPlusNoWritedCount());
            return BELRETIA.DB.Library.LiteDBHelper.GetRecordById(record.Id);
        }

        [Fact]
        public void PlusWriteQueueWritesLosesAndRunsShortOfSpace()
        {
            BELRETIA.USBPlus.Library.BELRETIAPlusHandler.DeviceFolder = NewFolder();
            var area = Path.Combine(BELRETIA.USBPlus.Library.BELRETIAPlusHandler.DeviceFolder, "E");
            Directory.CreateDirectory(area);
            using (new Stands())
            {
                // With P5_2 false the write succeeds; with P5_2 true the same write ends with the
                // short-of-space remark and leaves no file in the area.
                AutoBackConfig.UpdateAutoBackConfig("P5_2", (bool?)false);
                var written = WritePlus(area, NewFolder(), true);
                Assert.True(written.IsWrited);
                Assert.Equal("a.bak", written.DbBackUpName);
                Assert.Equal("backup", File.ReadAllText(Path.Combine(area, "a.bak")));

                // The copy from the first write is removed so the last case can show that nothing
                // is written.
                File.Delete(Path.Combine(area, "a.bak"));
                Assert.Equal("备份文件丢失", WritePlus(area, NewFolder(), false).Remark);

                AutoBackConfig.UpdateAutoBackConfig("P5_2", (bool?)true);
                var full = WritePlus(area, NewFolder(), true);
                Assert.Equal("空间不足", full.Remark);
                Assert.False(File.Exists(Path.Combine(area, "a.bak")));
            }
        }

        [Fact]
        public void BackUpRunsOnlyWhenItsRuleIsDue()
        {
            var service = new WinService();
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            // set writes a private property, running reads the run-state flag and tick calls the
            // timer handler with a null sender and null arguments.
            Action<string, object> set = (name, value) => typeof(WinService).GetProperty(name, flags).SetValue(service, value);
            Func<bool> running = () => (bool)typeof(WinService).GetProperty("BELRETIABackTaskRunState", flags).GetValue(service);
            Action tick = () => typeof(WinService).GetMethod("BackUpTimer_Tick", flags).Invoke(service, new object[] { null, null });
            // No case is due, so a tick must not start a run: the time rule five minutes ahead,
            // the weekly rule on every day five minutes ahead, the weekly rule at the current
            // minute with no day checked, and the monthly rule at a later day and time.
            var later = DateTime.Now.AddMinutes(5);
            var notDue = new[]
            {
                Tuple.Create(BELRETIA.DB.Library.BackUpRule.按时间备份, new AutoBackConfig { M1_1 = later.Hour, M1_2 = later.Minute }),
                Tuple.Create(BELRETIA.DB.Library.BackUpRule.按周备份, new AutoBackConfig { M2_1 = true, M2_2 = true, M2_3 = true, M2_4 = true, M2_5 = true, M2_6 = true, M2_7 = true, M2_8 = later.Hour, M2_9 = later.Minute }),
                Tuple.Create(BELRETIA.DB.Library.BackUpRule.按周备份, new AutoBackConfig { M2_8 = DateTime.Now.Hour, M2_9 = DateTime.Now.Minute }),
                Tuple.Create(BELRETIA.DB.Library.BackUpRule.按月备份, new AutoBackConfig { M3_1 = later.Day, M3_2 = later.Hour, M3_3 = later.Minute }),
            };
            foreach (var rule in notDue)
            {
                set("BELRETIABackUpRule", rule.Item1);
                set("BELRETIABackTaskRunBackConfig", rule.Item2);
                tick();
                Assert.False(running());
            }
            set("BELRETIABackTaskRunState", true);
            set("BELRETIABackUpRule", BELRETIA.DB.Library.BackUpRule.按时间备份);
            set("BELRETIABackTaskRunBackConfig", new AutoBackConfig { M1_1 = DateTime.Now.Hour, M1_2 = DateTime.Now.Minute });
            // With the run flag already set, a tick at a due time leaves it set and the test
            // expects no run-time line in RunLog-.
            tick();
            Assert.True(running());
            Assert.DoesNotContain("本次执行备份任务时间", LogText("RunLog-"));

            // Under Stands the interval rule with M4_1 = 1 does write the run-time line.
            using (new Stands())
            {
                set("BackUpTimer", new System.Timers.Timer());
                set("BELRETIABackUpRule", BELRETIA.DB.Library.BackUpRule.间隔时间备份);
                set("BELRETIABackTaskRunBackConfig", new AutoBackConfig { M4_1 = 1 });
                tick();
                Assert.Contains("本次执行备份任务时间", LogText("RunLog-"));
            }
        }

        [Fact]
        public void MonthlyNextTimeAndIntervalStartOfNoLength()
        {
            var service = new WinService();
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            // next returns the time GetNextBackUpTime stores for a given now, read back from the
            // newest schedule row.
            Func<DateTime, DateTime> next = now =>
            {
                typeof(WinService).GetMethod("GetNextBackUpTime", flags).Invoke(service, new object[] { true, now, false });
                return BELRETIA.DB.Library.LiteDBHelper.GetNextBackUpTimeLastOne().NextBackUpdateTime;
            };
            // the 31st runs in the months that have it
            AutoBackConfig.UpdateAutoBackConfig("M1", false);
            AutoBackConfig.UpdateAutoBackConfig("M3", true);
            AutoBackConfig.UpdateAutoBackConfig("M3_1", 31);
            AutoBackConfig.UpdateAutoBackConfig("M3_2", 8);
            AutoBackConfig.UpdateAutoBackConfig("M3_3", 0);
            // Day 31 at 08:00: from 10 April, which has no 31st, the next is 31 May; from 31 May
            // at 09:00, past 08:00, June has none, so 31 July.
            Assert.Equal(new DateTime(2026, 5, 31, 8, 0, 0), next(new DateTime(2026, 4, 10, 9, 0, 0)));
            Assert.Equal(new DateTime(2026, 7, 31, 8, 0, 0), next(new DateTime(2026, 5, 31, 9, 0, 0)));

            // an interval of no length fails to start, also after an interval run
            AutoBackConfig.UpdateAutoBackConfig("M3", false);
            AutoBackConfig.UpdateAutoBackConfig("M4_1", 0);
            AutoBackConfig.UpdateAutoBackConfig("M4_2", 0);
            // A last interval run an hour ago is saved so the start goes through the path that
            // follows an interval run.
            BELRETIA.DB.Library.LiteDBHelper.SaveLastBackUpTime(BELRETIA.DB.Library.BackUpRule.间隔时间备份, DateTime.Now.AddHours(-1));
            // Run on a task with a 10 s wait, so a start that loops or blocks fails the test
            // instead of hanging it; with M4_1 and M4_2 both 0 the result begins with the
            // start-failure text.
            var start = System.Threading.Tasks.Task.Run(() => (string)typeof(WinService).GetMethod("LoopBackUpDataBase", flags).Invoke(service, new object[] { false }));
            Assert.True(start.Wait(10000));
            Assert.StartsWith("启动失败", start.Result);
        }

        [Fact]
        public void StartUpKeepsTheTenNewestLogFiles()
        {
            Directory.CreateDirectory(Base + "Logs");
            // Twelve logs 20 ms apart have distinct write times, so which ten are newest is fixed;
            // ClearBELRETIALogs must leave ten.
            for (var i = 0; i < 12; i++)
            {
                File.WriteAllText(Base + "Logs/Log-" + i + ".txt", "x");
                System.Threading.Thread.Sleep(20);
            }
            typeof(WinService).GetMethod("ClearBELRETIALogs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(new WinService(), null);
            Assert.Equal(10, Directory.GetFiles(Base + "Logs").Length);
        }

        [Fact]
        public void CloudRecordsAreZippedForUpload()
        {
            var from = NewFolder();
            var to = NewFolder() + "zips/";
            File.WriteAllText(from + "a.bak", "backup");
            // Both start at State -2 with a record id; ready's source file exists, while lost
            // names gone.bak, which does not.
            var ready = new BELRETIA.DB.Library.CloudFileInfo { id = Guid.NewGuid(), IsPlus = true, State = -2, BackupRecordId = Guid.NewGuid(), FromPath = from, BackupName = "a.bak", FileDirectory = to, FilePath = to + "a.zip", CreateTime = DateTime.Now };
            var lost = new BELRETIA.DB.Library.CloudFileInfo { id = Guid.NewGuid(), IsPlus = true, State = -2, BackupRecordId = Guid.NewGuid(), FromPath = from, BackupName = "gone.bak", FileDirectory = to, FilePath = to + "gone.zip", CreateTime = DateTime.Now };
            // the newest first: an entry without a backup record
            File.WriteAllText(from + "b.bak", "backup");
            // No BackupRecordId is set, so it is Guid.Empty, and its CreateTime a minute later
            // makes it the newest entry; the test expects it at State 0 like ready.
            var unlinked = new BELRETIA.DB.Library.CloudFileInfo { id = Guid.NewGuid(), IsPlus = true, State = -2, FromPath = from, BackupName = "b.bak", FileDirectory = to, FilePath = to + "b.zip", CreateTime = DateTime.Now.AddMinutes(1) };
            BELRETIA.DB.Library.LiteDBHelper.InsertCloudFileInfo(new System.Collections.Generic.List<BELRETIA.DB.Library.CloudFileInfo> { ready, lost, unlinked });

            typeof(WinService).GetMethod("ZipBackupFile", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(new WinService(), null);

            // The zipping goes on in the background: lost must end at -1 and ready at 0, with
            // a.zip holding a.bak.
            Assert.True(Stands.Until(() => BELRETIA.DB.Library.LiteDBHelper.GetCloudInfo(lost.id).State == -1 && BELRETIA.DB.Library.LiteDBHelper.GetCloudInfo(ready.id).State == 0));
            Assert.Equal(0, BELRETIA.DB.Library.LiteDBHelper.GetCloudInfo(unlinked.id).State);
            using (var zip = ZipFile.Read(to + "a.zip")) Assert.NotNull(zip["a.bak"]);
        }

        [Fact]
        public void GJPCloudHandlerCallsTheCloudHost()
        {
            using (var stands = new Stands())
            {
                // Each call goes to the vendor address that Stands answers; the code from
                // SendVerifyCode must be six digits.
                Assert.Equal("u1", GJPCloudHandler.GetUserInfo("u1", "p").UserName);
                Assert.Empty(GJPCloudHandler.GetCloudFilesList("u1", "p"));
                Assert.True(GJPCloudHandler.GetYunOrderState("u1", 1));
                Assert.Equal(1, GJPCloudHandler.DeleteCloudFile("u1", "p", "f1", "sn"));
                Assert.NotNull(GJPCloudHandler.GetUploadToken("u1", "p", "sn", "addr", 1));
                string code;
                Assert.True(GJPCloudHandler.SendVerifyCode("130", out code));
                Assert.Matches("^[0-9]{6}$", code);
                // Filtering by this list drops calls other jobs make, leaving the six endpoints in
                // the order the handler methods were called.
                var cloud = new[] { "Login", "SearchFileList", "GetOrderState", "DeleteFile", "UploadFile_AutoBak", "SendValidCodeApi" };
                Assert.Equal(cloud, stands.Vendor.Calls.Select(c => c.Endpoint).Where(cloud.Contains));
            }
        }
    }
}
