/*
 * Checks AutoBackConfig's stored settings and DalsaVex.LiteHelper's download records, each test
 * working in the Base folder it inherits from CleanBase. The tests cover first-run defaults,
 * updates by property name, the selected-database list, and the connection string taken from
 * data/pz.txt and from server settings. They also cover the bind-code file, four boolean status
 * flags, and cloud and download records. Where the same key is saved twice, the later save is
 * expected to win. Updates and removals of entries by a name or id that is not stored are expected
 * to return false.
 */
using System;
using System.IO;
using System.Linq;
using BELRETIA.Config.Library;
using Xunit;

namespace BackEnd.Tests
{
    public class ConfigTests : CleanBase
    {
        [Fact]
        public void FirstRunDefaultsAndUpdateByPropertyName()
        {
            // With nothing stored yet, the first read is expected to give these defaults.
            var c = AutoBackConfig.GetAutoBackConfig();
            Assert.True(c.M1);
            Assert.Equal(12, c.M1_1);
            Assert.Equal(20, c.P9_3);
            // UpdateAutoBackConfig takes a property name and a value; an unknown name still
            // returns true, so true does not prove the name exists, while RunState given 5 returns
            // false.
            Assert.True(AutoBackConfig.UpdateAutoBackConfig("M4_1", 3));
            Assert.True(AutoBackConfig.UpdateAutoBackConfig("NoSuchName", 1));
            Assert.False(AutoBackConfig.UpdateAutoBackConfig("RunState", 5));
            Assert.Equal(3, AutoBackConfig.GetAutoBackConfig().M4_1);
        }

        [Fact]
        public void SelectedDatabasesInsertUpdateRemove()
        {
            // Inserting a again with category 2 changes the stored entry rather than adding one,
            // so the list holds two entries and a's Category is 2.
            Assert.True(AutoBackConfig.InserSelectDB("a", 1));
            Assert.True(AutoBackConfig.InserSelectDB("b"));
            Assert.True(AutoBackConfig.InserSelectDB("a", 2));
            var list = AutoBackConfig.GetSelectDB();
            Assert.Equal(2, list.Count);
            // what the backup run takes as the list to back up as it stands
            Assert.All(list, x => Assert.True(x.IsChecked && x.IsMakeOnline));
            var a = list.Single(x => x.DbName == "a");
            Assert.Equal(2, a.Category);
            a.Size = 7;
            Assert.True(AutoBackConfig.UpdateSelectDB(a));
            // An entry whose ID was never stored cannot be updated.
            Assert.False(AutoBackConfig.UpdateSelectDB(new SelectedDataBase { ID = Guid.NewGuid() }));
            Assert.Equal(7, AutoBackConfig.GetSelectDB().Single(x => x.DbName == "a").Size);
            // Removal by name reports true once, then false once the name is gone;
            // RemoveAllSelectDB then leaves the list empty.
            Assert.True(AutoBackConfig.RemoveSelectDB("a"));
            Assert.False(AutoBackConfig.RemoveSelectDB("a"));
            Assert.True(AutoBackConfig.RemoveAllSelectDB());
            Assert.Empty(AutoBackConfig.GetSelectDB());
        }

        [Fact]
        public void ConnectionStringFromPzTxtAndServerSettings()
        {
            // With no data/pz.txt yet, ReadyConnstring is expected to write the default local
            // connection string to it.
            AutoBackConfig.ReadyConnstring();
            Assert.Equal("Data Source=.;Integrated Security=True;", File.ReadAllText(Base + "data/pz.txt"));
            // A saved string is what the next ReadyConnstring loads into Connstring.
            AutoBackConfig.SaveConnstring("Data Source=127.0.0.1;User Id=sa;PassWord=x;");
            AutoBackConfig.ReadyConnstring();
            Assert.Equal("Data Source=127.0.0.1;User Id=sa;PassWord=x;", AutoBackConfig.Connstring);

            var server = AutoBackConfig.GetServerConnConfig();
            // A second read returns the same id, so the first call stores the settings it returns
            // and SaveServerConnConfig can later find them by that id.
            Assert.Equal(server.id, AutoBackConfig.GetServerConnConfig().id);
            // With ConnType set to 2, saving the server settings is expected to rebuild Connstring
            // from ServerDbHost, Uid and Password, in that order, as the expected string shows.
            AutoBackConfig.UpdateAutoBackConfig("ConnType", 2);
            server.ServerDbHost = "127.0.0.1,1433";
            server.Uid = "u";
            server.Password = "p";
            Assert.True(AutoBackConfig.SaveServerConnConfig(server));
            Assert.Equal("Data Source=127.0.0.1,1433;User Id=u;PassWord=p;", AutoBackConfig.Connstring);
            // Settings with an id that was never stored are refused.
            Assert.False(AutoBackConfig.SaveServerConnConfig(new ServerConnConfig { id = Guid.NewGuid() }));
        }

        [Fact]
        public void BindCodeIsCreatedEmptyThenSaved()
        {
            // The first read returns an empty code and creates data/zybbindcode.txt; SaveBindCode
            // then writes what later reads return.
            Assert.Equal("", AutoBackConfig.GetBindCode());
            Assert.True(File.Exists(Base + "data/zybbindcode.txt"));
            AutoBackConfig.SaveBindCode("B1");
            Assert.Equal("B1", AutoBackConfig.GetBindCode());
        }

        [Fact]
        public void FourStatusFlags()
        {
            // Each flag reads false on a fresh Base; only the plus-write setter returns a result
            // the test checks.
            Assert.False(AutoBackConfig.GetPlusWriteStatus());
            Assert.True(AutoBackConfig.UpdatePlusWriteStatus(true));
            Assert.True(AutoBackConfig.GetPlusWriteStatus());
            Assert.True(AutoBackConfig.UpdatePlusWriteStatus(false));
            Assert.False(AutoBackConfig.GetPlusWriteStatus());

            Assert.False(AutoBackConfig.GetBackUpOSSStatus());
            AutoBackConfig.UpdateBackUpOSSStatus(true);
            Assert.True(AutoBackConfig.GetBackUpOSSStatus());

            Assert.False(AutoBackConfig.GetServerFileSynchStatus());
            AutoBackConfig.SaveServerFileSynchStatus(true);
            Assert.True(AutoBackConfig.GetServerFileSynchStatus());

            Assert.False(AutoBackConfig.GetZipBackUpFileStatus());
            AutoBackConfig.UpdateZipBackUpFileStatus(true);
            Assert.True(AutoBackConfig.GetZipBackUpFileStatus());
            AutoBackConfig.UpdateZipBackUpFileStatus(false);
            Assert.False(AutoBackConfig.GetZipBackUpFileStatus());
        }

        [Fact]
        public void CloudAndDownloadRecords()
        {
            // Both saves use Id 1, and the second one's ProductNum of 3 is what the lookup by
            // UserId returns; a UserId never saved gives null.
            AutoBackConfig.SaveBELRETIACloudInfo(new BELRETIACloudInfo { Id = 1, UserId = "sn1", ProductNum = 2 });
            AutoBackConfig.SaveBELRETIACloudInfo(new BELRETIACloudInfo { Id = 1, UserId = "sn1", ProductNum = 3 });
            Assert.Equal(3, AutoBackConfig.GetBELRETIACloudInfo("sn1").ProductNum);
            Assert.Null(AutoBackConfig.GetBELRETIACloudInfo("other"));

            var id = Guid.NewGuid();
            // Download records are keyed by Guid: the second save under the same Id replaces
            // ObjectName, and after deletion a lookup gives null.
            AutoBackConfig.SaveDownCloudFileInfo(new DownBELRETIACloudFile { Id = id, ObjectName = "o1" });
            AutoBackConfig.SaveDownCloudFileInfo(new DownBELRETIACloudFile { Id = id, ObjectName = "o2" });
            Assert.Equal("o2", AutoBackConfig.GetDownCloudFileInfo(id).ObjectName);
            AutoBackConfig.DelDownCloudFileInfo(id);
            Assert.Null(AutoBackConfig.GetDownCloudFileInfo(id));
        }

        [Fact]
        public void DalsaVexKeepsDownloadRecords()
        {
            var id = Guid.NewGuid();
            // DalsaVex.LiteHelper keeps the same kind of record but reports each save and delete
            // as a bool; the last check holds data/ConfigDB.db with FileShare.None, so no other
            // open can succeed until that stream is disposed.
            Assert.True(DalsaVex.LiteHelper.SaveDownCloudFileInfo(new DalsaVex.DownBELRETIACloudFile { Id = id, ObjectName = "o1", Size = 5 }));
            Assert.True(DalsaVex.LiteHelper.SaveDownCloudFileInfo(new DalsaVex.DownBELRETIACloudFile { Id = id, ObjectName = "o2", Size = 5 }));
            Assert.Equal("o2", DalsaVex.LiteHelper.GetDownCloudFileInfo(id).ObjectName);
            Assert.True(DalsaVex.LiteHelper.DelDownCloudFileInfo(id));
            Assert.Null(DalsaVex.LiteHelper.GetDownCloudFileInfo(id));
            // a save it cannot make (the database file locked) is told
            using (File.Open(Base + "data/ConfigDB.db", FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.False(DalsaVex.LiteHelper.SaveDownCloudFileInfo(new DalsaVex.DownBELRETIACloudFile { Id = id }));
        }
    }
}
