/*
 * Exercises LiteDBHelper's stores, each test working in the Base and Drive folders it inherits
 * from CleanBase. The stores covered are backup records, the plus-write queue, last and next
 * backup times, cloud and server file records, backup conventions, and the import from and mirror
 * to the old AutoBackUpDB.json. Record builds a backup record with a fresh Guid and category 自动备份
 * unless told otherwise. Most tests pin down how repeats, unknown ids and cutoff dates are
 * handled. A repeated plus-write file name, cloud record id or convention code is not added again.
 * DeleteRecordByOverDate keeps remote backups. Some getters report a category other than the
 * stored one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BELRETIA.DB.Library;
using BELRETIA.USBPlus.Library;
using Xunit;

namespace BackEnd.Tests
{
    public class DbTests : CleanBase
    {
        /// <summary>
        /// Each call draws a new Guid, so records built here never share an Id.
        /// </summary>
        static BackUpRecord Record(string db, string file, DateTime time, BackUpCate cate = BackUpCate.自动备份) =>
            new BackUpRecord { Id = Guid.NewGuid(), DbName = db, DbBackUpName = file, BackUpTimer = time, BackUpCate = cate };

        [Fact]
        public void BackUpRecordsInsertUpdateDelete()
        {
            var t = new DateTime(2026, 1, 2, 3, 4, 5);
            var a = Record("A", "a.bak", t);
            LiteDBHelper.InsertRecord(a);
            LiteDBHelper.InsertRecord(Record("A", "other.bak", t));
            LiteDBHelper.InsertRecord(Record("B", "a.bak", t.AddDays(1)));
            var b = Record("B", "", t.AddDays(2));
            var c = Record("C", "", t.AddDays(3));
            // The list insert returns how many it added, here both.
            Assert.Equal(2, LiteDBHelper.InsertRecord(new List<BackUpRecord> { b, c }));
            // Only three of the five records inserted so far are expected to be stored. Since a, b
            // and c are each reached by Id later, the two left out are A/other.bak, which repeats
            // a's DbName and time, and B/a.bak, which repeats a's file name.
            Assert.Equal(3, LiteDBHelper.GetRecords().Count);
            // failed backups without a file name are each their own record
            var d = Record("D", null, t.AddDays(4));
            Assert.True(LiteDBHelper.InsertRecord(Record("C", null, t.AddDays(5))));
            Assert.True(LiteDBHelper.InsertRecord(d));
            // Both null-named records are added, taking the count from 3 to 5, and deleting d
            // through a one-item list reports 1.
            Assert.Equal(5, LiteDBHelper.GetRecords().Count);
            Assert.Equal(1, LiteDBHelper.DeleteRecord(new List<Guid> { d.Id }));

            a.YunBackUpName = "y.zip";
            Assert.True(LiteDBHelper.UpdateRecord(a));
            // Updating by Id, field name and value sets only Remark. After that, a is the only
            // record GetRecordsByCleard returns, and the whole-object update before it has kept
            // YunBackUpName.
            Assert.True(LiteDBHelper.UpdateRecord(a.Id, "Remark", "已清理"));
            var stored = LiteDBHelper.GetRecordById(a.Id);
            Assert.Equal("y.zip", stored.YunBackUpName);
            Assert.Equal("a.bak", LiteDBHelper.GetRecordsByCleard().Single().DbBackUpName);
            // GetRecordById with a list returns each record it finds, here 2.
            Assert.Equal(2, LiteDBHelper.GetRecordById(new List<Guid> { a.Id, b.Id }).Count);
            Assert.True(LiteDBHelper.DeleteRecord(a.Id));
            // After a, b and c are gone, only the C record with a null file name remains.
            Assert.Equal(2, LiteDBHelper.DeleteRecord(new List<Guid> { b.Id, c.Id }));
            Assert.Single(LiteDBHelper.GetRecords());
        }

        [Fact]
        public void GetRecordsShowsRemoteStatesAsRemoteBackups()
        {
            // The remote record is inserted as 远程备份 with RemoteFileState 4. GetRecords is expected
            // to report it as 远程备份 but GetRecordById as 自动备份, so the category shown depends on
            // which getter is used.
            var local = Record("L", "l.bak", DateTime.Now);
            var remote = Record("R", "r.bak", DateTime.Now, BackUpCate.远程备份);
            remote.RemoteFileState = 4;
            LiteDBHelper.InsertRecord(local);
            LiteDBHelper.InsertRecord(remote);
            var list = LiteDBHelper.GetRecords();
            Assert.Equal(BackUpCate.自动备份, list.Single(r => r.DbName == "L").BackUpCate);
            Assert.Equal(BackUpCate.远程备份, list.Single(r => r.DbName == "R").BackUpCate);
            Assert.Equal(BackUpCate.自动备份, LiteDBHelper.GetRecordById(remote.Id).BackUpCate);
        }

        [Fact]
        public void OverDateCleanUpRemovesAutomaticBackupsAndTheirFiles()
        {
            // The second copy of old.bak sits under the device folder in a subfolder named by
            // Drive's first character, upper-cased; for example, a Drive starting with e gives E.
            BELRETIAPlusHandler.DeviceFolder = NewFolder();
            var area = Path.Combine(BELRETIAPlusHandler.DeviceFolder, Drive.Substring(0, 1).ToUpper());
            Directory.CreateDirectory(area);
            Directory.CreateDirectory(Drive + "data");
            File.WriteAllText(Drive + "data/old.bak", "x");
            File.WriteAllText(Path.Combine(area, "old.bak"), "x");
            LiteDBHelper.InsertRecord(Record("A", "old.bak", DateTime.Now.AddDays(-40)));
            LiteDBHelper.InsertRecord(Record("A", "new.bak", DateTime.Now));
            var remote = Record("A", "remote.bak", DateTime.Now.AddDays(-40), BackUpCate.远程备份);
            LiteDBHelper.InsertRecord(remote);

            // With the cutoff 30 days back, only the automatic record from 40 days ago is removed
            // (count 1), along with both copies of its file; new.bak is newer than the cutoff, and
            // the 40-day-old remote record is kept.
            Assert.Equal(1, LiteDBHelper.DeleteRecordByOverDate(DateTime.Now.AddDays(-30)));
            Assert.False(File.Exists(Drive + "data/old.bak"));
            Assert.False(File.Exists(Path.Combine(area, "old.bak")));
            Assert.Equal(new[] { "new.bak", "remote.bak" }, LiteDBHelper.GetRecords().Select(r => r.DbBackUpName).OrderBy(n => n));
        }

        [Fact]
        public void PlusWriteQueue()
        {
            // a and the second record share FileName a.zip, and the second is not added, so b and
            // c bring the count to 3; a's Id is the one kept, since the later update and removal
            // by that Id succeed.
            var a = new PlusWriteFileRecord { Id = Guid.NewGuid(), FileName = "a.zip", RecordId = Guid.NewGuid() };
            LiteDBHelper.InsertPlusData(a);
            LiteDBHelper.InsertPlusData(new PlusWriteFileRecord { Id = Guid.NewGuid(), FileName = "a.zip" });
            LiteDBHelper.InsertPlusData(new List<PlusWriteFileRecord> { new PlusWriteFileRecord { Id = Guid.NewGuid(), FileName = "b.zip" }, new PlusWriteFileRecord { Id = Guid.NewGuid(), FileName = "c.zip" } });
            Assert.Equal(3, LiteDBHelper.GetPlusDataCount());
            // All three start unwritten, and marking a as written leaves 2.
            Assert.Equal(3, LiteDBHelper.GetPlusNoWritedCount());
            a.IsWrited = true;
            Assert.True(LiteDBHelper.UpdatePlusData(a));
            Assert.True(LiteDBHelper.UpdatePlusData(new List<PlusWriteFileRecord> { a }));
            // An update by an Id that was never stored returns false.
            Assert.False(LiteDBHelper.UpdatePlusData(new PlusWriteFileRecord { Id = Guid.NewGuid() }));
            Assert.Equal(2, LiteDBHelper.GetPlusNoWritedCount());
            // Removal works both by Id and by file name, leaving only c.zip.
            Assert.True(LiteDBHelper.RemovePlusData(a.Id));
            Assert.True(LiteDBHelper.RemovePlusData("b.zip"));
            Assert.Equal("c.zip", LiteDBHelper.GetPlusData().Single().FileName);
        }

        [Fact]
        public void LastAndNextBackUpTimes()
        {
            var t = new DateTime(2026, 3, 1, 8, 0, 0);
            // The second save, at t plus one hour and with the other rule, is the one read back.
            LiteDBHelper.SaveLastBackUpTime(BackUpRule.按周备份, t);
            LiteDBHelper.SaveLastBackUpTime(BackUpRule.间隔时间备份, t.AddHours(1));
            var last = LiteDBHelper.GetLastBackUpTime();
            Assert.Equal(BackUpRule.间隔时间备份, last.BackUpRule);
            Assert.Equal(t.AddHours(1), last.LastBackUpdateTime);

            var first = new NextBackUpTime { Id = Guid.NewGuid(), Code = Guid.NewGuid(), BackUpRule = 1, NextBackUpdateTime = t };
            var second = new NextBackUpTime { Id = Guid.NewGuid(), Code = Guid.NewGuid(), BackUpRule = 2, NextBackUpdateTime = t.AddDays(1) };
            Assert.True(LiteDBHelper.SaveNextBackUpTime(first));
            // The pause keeps the two saves apart in time before GetNextBackUpTimeLastOne is
            // expected to pick the second.
            System.Threading.Thread.Sleep(20);
            Assert.True(LiteDBHelper.SaveNextBackUpTime(second));
            Assert.Equal(second.Id, LiteDBHelper.GetNextBackUpTimeLastOne().Id);
            // Saving second is expected to set first's State to -1 while second's stays null.
            // DeleteNextBackTime then marks second -1 as well rather than removing it, since it
            // can still be looked up.
            Assert.Equal(-1, LiteDBHelper.GetNextBackUpTimeByCode(first.Code).State);
            Assert.Null(LiteDBHelper.GetNextBackUpTimeByCode(second.Code).State);
            Assert.True(LiteDBHelper.DeleteNextBackTime());
            Assert.Equal(-1, LiteDBHelper.GetNextBackUpTimeByCode(second.Code).State);

            var old = new NextBackUpTime { Id = Guid.NewGuid(), Code = Guid.NewGuid(), NextBackUpdateTime = t };
            LiteDBHelper.SaveNextBackUpTime(old);
            // old's CreateTime is moved 40 days back through UpdateNextBackUpTime, so the
            // over-date cleanup removes it, while first, saved in this run, stays.
            old.CreateTime = DateTime.Today.AddDays(-40);
            Assert.True(LiteDBHelper.UpdateNextBackUpTime(old));
            LiteDBHelper.DeleteNextBackupTimeOverDate();
            Assert.Null(LiteDBHelper.GetNextBackUpTimeByCode(old.Code));
            Assert.NotNull(LiteDBHelper.GetNextBackUpTimeByCode(first.Code));
            // Only the result of UpdateNextBackUpTimeCreateTime is checked.
            Assert.True(LiteDBHelper.UpdateNextBackUpTimeCreateTime());

            // a schedule table that no longer reads is dropped and the schedule stored anew
            using (var db = new LiteDB.LiteDatabase(new LiteDB.ConnectionString { Filename = Base + "data/BackupDB.db", Password = "YOUR_LOCAL_DB_PASSWORD", Connection = LiteDB.ConnectionType.Shared }))
                db.GetCollection("NextBackUpTime").Insert(new LiteDB.BsonDocument { ["_id"] = Guid.NewGuid(), ["State"] = "bad" });
            // The raw document inserted above goes straight into data/BackupDB.db over a shared
            // connection, with State as a string where the lookups above give a number or null;
            // the next save is still expected to succeed and come back as the last one.
            var next = new NextBackUpTime { Id = Guid.NewGuid(), Code = Guid.NewGuid(), NextBackUpdateTime = t };
            Assert.True(LiteDBHelper.SaveNextBackUpTime(next));
            Assert.Equal(next.Id, LiteDBHelper.GetNextBackUpTimeLastOne().Id);
        }

        [Fact]
        public void CloudFileRecords()
        {
            var rec = Guid.NewGuid();
            // a and b are ten days old, while the category 1, state 1 record inserted below is
            // new, which decides the over-date delete later.
            var a = new CloudFileInfo { id = Guid.NewGuid(), Category = 1, State = 0, BackupRecordId = rec, BackupName = "a.zip", CreateTime = DateTime.Now.AddDays(-10) };
            var b = new CloudFileInfo { id = Guid.NewGuid(), Category = 2, State = 20, ServerState = 1, BackupRecordId = Guid.NewGuid(), CreateTime = DateTime.Now.AddDays(-10) };
            Assert.True(LiteDBHelper.InsertCloudFileInfo(new List<CloudFileInfo> { a, b }));
            // This record shares a's BackupRecordId and is not added: the total stays 3, and rec
            // still finds a.
            Assert.True(LiteDBHelper.InsertCloudFileInfo(new List<CloudFileInfo> { new CloudFileInfo { id = Guid.NewGuid(), BackupRecordId = rec } }));
            Assert.True(LiteDBHelper.InsertCloudFileInfo(new CloudFileInfo { id = Guid.NewGuid(), Category = 1, State = 1, ServerState = 2, CreateTime = DateTime.Now }));
            // Category 0 is expected to take every category, giving 3 in all; category 1 holds 2,
            // and the state filter {1} narrows those to one.
            Assert.Equal(3, LiteDBHelper.GetCloudFileList(0).Count);
            Assert.Equal(2, LiteDBHelper.GetCloudFileList(1).Count);
            Assert.Single(LiteDBHelper.GetCloudFileList(1, new List<int> { 1 }));
            Assert.Equal(2, LiteDBHelper.GetCloudUnSyncList(0).Count);
            Assert.Single(LiteDBHelper.GetCloudUnSyncList(2));
            // GetCloudFileCount filters by category and states. (2, 20) counts b, and (0,
            // {0,1,20}) counts all three. A null state list counts every state, giving 2 in
            // category 1.
            Assert.Equal(1, LiteDBHelper.GetCloudFileCount(2, 20));
            Assert.Equal(3, LiteDBHelper.GetCloudFileCount(0, new List<int> { 0, 1, 20 }));
            Assert.Equal(2, LiteDBHelper.GetCloudFileCount(1, null));
            Assert.Equal(a.id, LiteDBHelper.GetCloudInfoByRecordId(rec).id);
            // The string overload looks up by BackupName; the Guid overload used at the end looks
            // up by id.
            Assert.Equal(a.id, LiteDBHelper.GetCloudInfo("a.zip").id);
            a.State = 30;
            Assert.True(LiteDBHelper.UpdateCloudFile(a));
            Assert.False(LiteDBHelper.UpdateCloudFile(new CloudFileInfo { id = Guid.NewGuid() }));
            // The cutoff one day back removes a and b, created ten days ago, leaving only the new
            // record, which is then deleted by id.
            Assert.True(LiteDBHelper.DeleteClouFileOverDate(DateTime.Now.AddDays(-1)));
            Assert.Single(LiteDBHelper.GetCloudFileList(0));
            var left = LiteDBHelper.GetCloudFileList(0).Single();
            Assert.True(LiteDBHelper.DeleteClouFile(left.id));
            Assert.Null(LiteDBHelper.GetCloudInfo(left.id));
        }

        [Fact]
        public void ServerFilesPartsAndConventions()
        {
            var rec = Guid.NewGuid();
            var file = new ServerFileInfo { id = Guid.NewGuid(), RecordId = rec, FileName = "s.bak" };
            // The file plus one unrelated record make 2; the update sets State to 2, which is read
            // back through the record id.
            Assert.True(LiteDBHelper.AddServerFileInfo(file));
            Assert.True(LiteDBHelper.AddServerFileInfo(new List<ServerFileInfo> { new ServerFileInfo { id = Guid.NewGuid(), RecordId = Guid.NewGuid() } }));
            Assert.Equal(2, LiteDBHelper.GetServerFileInfoCount());
            file.State = 2;
            Assert.True(LiteDBHelper.UpdateServerFileInfo(file));
            Assert.Equal(2, LiteDBHelper.GetServerFileInfoByRecordId(rec).State);
            // Parts are tied to a file by FileId. Deleting the file by record id removes the file
            // and its parts, so p1 no longer resolves, and leaves the unrelated file.
            Assert.True(LiteDBHelper.AddServerFileInfoPartInfo(new ServerFileInfoPartInfo { id = Guid.NewGuid(), FileId = file.id, PartName = "p1" }));
            Assert.True(LiteDBHelper.AddServerFileInfoPartInfo(new List<ServerFileInfoPartInfo> { new ServerFileInfoPartInfo { id = Guid.NewGuid(), FileId = file.id, PartName = "p2" } }));
            Assert.Equal(file.id, LiteDBHelper.GetServerFileInfoPartInfo("p2").FileId);
            Assert.True(LiteDBHelper.DeleteServerFileInfoByRecordId(rec));
            Assert.Null(LiteDBHelper.GetServerFileInfoById(file.id));
            Assert.Null(LiteDBHelper.GetServerFileInfoPartInfo("p1"));
            Assert.Single(LiteDBHelper.GetServerFileInfoList());

            var code = Guid.NewGuid();
            // The second save with the same BackUpCode is not taken, so the stored convention
            // keeps State 0. A cutoff one day ahead later removes it, since it was created now.
            LiteDBHelper.BackUpConventionSave(new BackUpConvention { Id = Guid.NewGuid(), BackUpCode = code, State = 0, CreateTime = DateTime.Now });
            LiteDBHelper.BackUpConventionSave(new BackUpConvention { Id = Guid.NewGuid(), BackUpCode = code, State = 5 });
            var conv = LiteDBHelper.GetBackUpConvention(code);
            Assert.Equal(0, conv.State);
            conv.State = 1;
            LiteDBHelper.BackUpConventionUpdate(conv);
            Assert.Equal(1, LiteDBHelper.GetBackUpConvention(code).State);
            LiteDBHelper.BackUpConventionRemoveByDate(DateTime.Now.AddDays(1));
            Assert.Null(LiteDBHelper.GetBackUpConvention(code));
        }

        [Fact]
        public void OldJsonImportAndJsonMirror()
        {
            // The old JSON file sits under Drive's BELRETIAFiles/Data. Loading it twice still
            // yields one record, and the imported record comes back with IsWrited true.
            Directory.CreateDirectory(Drive + "BELRETIAFiles/Data");
            var t = new DateTime(2025, 5, 5, 10, 0, 0);
            var json = BRIVEVEL.Utility.Library.JsonHelper.ObjectToJson(new BackUpDB { BackUpRecord = new List<BackUpRecord> { Record("A", "a.bak", t) } });
            File.WriteAllText(Drive + "BELRETIAFiles/Data/AutoBackUpDB.json", json);
            LiteDBHelper.LoadOldData();
            LiteDBHelper.LoadOldData();
            var imported = LiteDBHelper.GetRecords().Single();
            Assert.True(imported.IsWrited);

            // The JSON is deleted first, so the file read afterwards can only be the one
            // SaveDataToJson writes; the working directory is restored in finally so later tests
            // do not run inside Drive.
            File.Delete(Drive + "BELRETIAFiles/Data/AutoBackUpDB.json");
            var cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Drive; // no newer reader (LiteDB.dll) on the key's drive
            try { LiteDBHelper.SaveDataToJson(); }
            finally { Environment.CurrentDirectory = cwd; }
            var mirror = BRIVEVEL.Utility.Library.JsonHelper.JsonToObject<BackUpDB>(File.ReadAllText(Drive + "BELRETIAFiles/Data/AutoBackUpDB.json"));
            Assert.Equal("a.bak", mirror.BackUpRecord.Single().DbBackUpName);
        }
    }
}
