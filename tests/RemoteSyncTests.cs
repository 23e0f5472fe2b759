using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BELRETIA.Config.Library;
using BELRETIA.DB.Library;
using BELRETIA.WinService;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Remote backup server sync (ConnType 2) against its stand-in, begun behind the key's check.
    /// </summary>
    public class RemoteSyncTests : CleanBase, IDisposable
    {
        const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance;

        readonly string serverFolder = NewFolder();

        readonly RemoteBackupServer.RemoteBackupServer server;

        readonly WinService service = new WinService();

        /// <summary>
        /// The key's data folder: the drive name is a folder of the test's own, so the drive path
        /// (name + ":\\") is a plain folder here.
        /// </summary>
        readonly string drive = NewFolder() + "Z";

        /// <summary>
        /// Pulled files land here: the drive name ends in Z, so this is the Z:/data/ folder under
        /// the test's own folder.
        /// </summary>
        string local => drive + ":/data/";

        public RemoteSyncTests()
        {
            // A part size of 4 makes a 10-byte file three parts of 4, 4 and 2 bytes, so a test can
            // fail or refuse the middle one.
            server = new RemoteBackupServer.RemoteBackupServer(serverFolder, 8737, partSize: 4);
            var config = AutoBackConfig.GetServerConnConfig();
            config.ServerHost = "127.0.0.1";
            AutoBackConfig.SaveServerConnConfig(config);
            // These private members carry the key's state, serial and drive name, which the pull
            // steps check before they run.
            typeof(WinService).GetField("_BELRETIAState", Flags).SetValue(service, true);
            typeof(WinService).GetProperty("ZYTSN", Flags).SetValue(service, "TEST-SN");
            typeof(WinService).GetField("_BELRETIADriveName", Flags).SetValue(service, drive);
            Directory.CreateDirectory(local);
        }

        public void Dispose()
        {
            server.Dispose();
        }

        ServerFileInfo Queue(string fileName, int state, string content)
        {
            // A null content leaves the server without the file, the case of a backup deleted
            // there.
            if (content != null) File.WriteAllText(serverFolder + fileName, content);
            var record = new BackUpRecord { Id = Guid.NewGuid(), DbName = "A", DbBackUpName = fileName, BackUpTimer = DateTime.Now, RemoteFileState = 1 };
            LiteDBHelper.InsertRecord(record);
            // The file info points at its record through RecordId, so a step that gives up can
            // mark that record.
            var info = new ServerFileInfo { id = Guid.NewGuid(), RecordId = record.Id, FileName = Path.GetFileNameWithoutExtension(fileName), FullName = fileName, State = state, ServerHost = "127.0.0.1", CreateTime = DateTime.Now };
            LiteDBHelper.AddServerFileInfo(info);
            return info;
        }

        object Run(string method, Guid id)
        {
            // Each step takes the file info's id; for GetBackUpServerFileInfo the boxed result is
            // a bool.
            return typeof(WinService).GetMethod(method, Flags).Invoke(service, new object[] { id });
        }

        [Fact]
        public void FileInfoMovesTheRecordToPartsOrMarksItDeleted()
        {
            var info = Queue("a.bak", 1, "0123456789");
            Assert.True((bool)Run("GetBackUpServerFileInfo", info.id));
            var fetched = LiteDBHelper.GetServerFileInfoById(info.id);
            // PartCount 3 is 10 bytes in parts of 4, rounded up.
            Assert.Equal(new long[] { 2, 10, 3 }, new long[] { fetched.State, fetched.FileLength, fetched.PartCount });

            var gone = Queue("gone.bak", 1, null);
            // With no file on the server the step returns false and takes the file info out of the
            // queue, leaving the reason on the record.
            Assert.False((bool)Run("GetBackUpServerFileInfo", gone.id));
            var record = LiteDBHelper.GetRecordById(gone.RecordId);
            Assert.Equal(-3, record.RemoteFileState);
            Assert.Equal("备份文件已删除", record.Remark);
            Assert.Null(LiteDBHelper.GetServerFileInfoById(gone.id));

            // a server that does not answer: given up after twenty failed asks
            var unanswered = Queue("e.bak", 1, "x");
            unanswered.ServerHost = "127.0.0.2";
            LiteDBHelper.UpdateServerFileInfo(unanswered);
            for (var i = 0; i <= 20; i++) Assert.False((bool)Run("GetBackUpServerFileInfo", unanswered.id));
            Assert.Equal(-6, LiteDBHelper.GetRecordById(unanswered.RecordId).RemoteFileState);
            Assert.Null(LiteDBHelper.GetServerFileInfoById(unanswered.id));
        }

        [Fact]
        public void PartsArePulledUntilTheFileIsWhole()
        {
            var info = Queue("b.bak", 1, "0123456789");
            Run("GetBackUpServerFileInfo", info.id);
            // One call pulls each remaining part in turn, so the whole file is on disk after it.
            Run("GetServerFilePart", info.id);
            Assert.Equal("0123456789", File.ReadAllText(local + "b.bak"));
            var record = LiteDBHelper.GetRecordById(info.RecordId);
            Assert.Equal(4, record.RemoteFileState);
            Assert.True(record.IsWrited);
            Assert.NotNull(LiteDBHelper.GetCloudInfoByRecordId(info.RecordId));
            Assert.False(File.Exists(serverFolder + "b.bak"), LogText("Log-"));
            Assert.Null(LiteDBHelper.GetServerFileInfoById(info.id));
            // The Log- text is the failure message, showing why the server copy was not removed;
            // DeleteFileInfo among the server's signs shows the service asked it to drop the file.
            Assert.Contains("DeleteFileInfo", server.Signs);
            // The cloud records' zip and upload steps go on in the background; they end here.
            Assert.True(Stands.Until(() => !AutoBackConfig.GetBackUpOSSStatus() && !AutoBackConfig.GetZipBackUpFileStatus(), 60000));
        }

        [Fact]
        public void APartThatFailsItsCheckIsNotWritten()
        {
            var info = Queue("c.bak", 1, "0123456789");
            Run("GetBackUpServerFileInfo", info.id);
            // Part 2 ("4567") now fails its check: only part 1 is written and PartNumber stays at
            // 1, so the next call resumes from part 2.
            server.BadParts.Add(2);
            Run("GetServerFilePart", info.id);
            Assert.Equal("0123", File.ReadAllText(local + "c.bak"));
            Assert.Equal(1, LiteDBHelper.GetServerFileInfoById(info.id).PartNumber);
            server.BadParts.Clear();
            // A refused part also stops the pull with nothing written; once both lists are clear
            // the last two parts complete the file.
            server.RefusedParts.Add(2);
            Run("GetServerFilePart", info.id);
            Assert.Equal("0123", File.ReadAllText(local + "c.bak"));
            server.RefusedParts.Clear();
            Run("GetServerFilePart", info.id);
            Assert.Equal("0123456789", File.ReadAllText(local + "c.bak"));
        }

        [Fact]
        public void AMissingLocalFileRestartsFromTheFirstPart()
        {
            var info = Queue("d.bak", 1, "0123456789");
            Run("GetBackUpServerFileInfo", info.id);
            var fetched = LiteDBHelper.GetServerFileInfoById(info.id);
            // The info now says part 1 is on disk while no local file exists; the step resets
            // PartNumber to 0 and writes nothing, and the next call pulls all three parts.
            fetched.PartNumber = 1;
            LiteDBHelper.UpdateServerFileInfo(fetched);
            Run("GetServerFilePart", info.id);
            Assert.Equal(0, LiteDBHelper.GetServerFileInfoById(info.id).PartNumber);
            Assert.False(File.Exists(local + "d.bak"));
            Run("GetServerFilePart", info.id);
            Assert.Equal("0123456789", File.ReadAllText(local + "d.bak"));
        }
    }
}
