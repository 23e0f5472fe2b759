using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using BELRETIA.Config.Library;
using BELRETIA.DB.Library;
using BRIVEVEL.MSSQL.Library;
using SqlServer;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The database jobs of 002 and 006 against the SQL Server stand-in, on the address and login
    /// the shipped settings (MSDC) name.
    /// </summary>
    public class SqlStandIn : IDisposable
    {
        /// <summary>
        /// A new folder from CleanBase that the server takes as its data directory; the tests drop
        /// database files straight into it.
        /// </summary>
        public readonly string Databases = CleanBase.NewFolder();

        public readonly SqlServerStandIn Server;

        public SqlStandIn()
        {
            // Port 14330 and the sa login here must match Conn in SqlTests, which connects with
            // the same values.
            Server = new SqlServerStandIn(Databases, 14330, "sa", "StandIn#1");
            // A service test before may have found no server at this address, and SqlClient's
            // pool then refuses new tries for a while.
            SqlConnection.ClearAllPools();
        }

        public void Dispose()
        {
            // Pools are cleared before the server goes away, so no pooled connection to it is
            // reused after the class.
            SqlConnection.ClearAllPools();
            Server.Dispose();
        }
    }

    public class SqlTests : CleanBase, IClassFixture<SqlStandIn>
    {
        const string Conn = "Data Source=127.0.0.1,14330;User Id=sa;Password=StandIn#1;";

        readonly string databases;

        readonly SqlServerStandIn server;

        public SqlTests(SqlStandIn sql)
        {
            databases = sql.Databases;
            server = sql.Server;
            // Set again for every test because HandlerConnectsListsAndSizes switches the version
            // string, and GetSqlServerVersion expects the 2019 text.
            server.Version = "Microsoft SQL Server 2019 (RTM) - 15.0.2000.5 (X64) (stand-in)";
            // Acc1.mdf gets 2 MiB of bytes counting 0 to 255 over and over so a backup can be
            // compared byte for byte, plus a 1 MiB log; Acc2 gets 1 MiB of zeros; master.tables
            // lists T1 for the ExitsTable checks.
            File.WriteAllBytes(databases + "Acc1.mdf", Enumerable.Range(0, 2 * 1024 * 1024).Select(i => (byte)i).ToArray());
            File.WriteAllBytes(databases + "Acc1_log.ldf", new byte[1024 * 1024]);
            File.WriteAllBytes(databases + "Acc2.mdf", new byte[1024 * 1024]);
            File.WriteAllText(databases + "master.tables", "T1\n");
            // Conn becomes the saved connection string that the no-argument overloads and the
            // MSSQLHelper calls read.
            AutoBackConfig.ReadyConnstring();
            AutoBackConfig.SaveConnstring(Conn);
        }

        [Fact]
        public void HandlerConnectsListsAndSizes()
        {
            Assert.True(MSSQLHandler.TestConn());
            Assert.True(MSSQLHandler.TestConn(Conn));
            Assert.False(MSSQLHandler.TestConn("Data Source=127.0.0.1,14330;User Id=sa;Password=wrong;"));
            Assert.Equal(new[] { "Acc1", "Acc2" }, MSSQLHandler.GetMSDBList(Conn));
            Assert.Equal(new[] { "Acc1", "Acc2" }, MSSQLHandler.LoadCatalog(Conn));
            // Acc1 is 2 MiB of data plus a 1 MiB log, so 3.0 MB; passing false gives 2.0, the data
            // file alone, and an unknown name gives 0.
            Assert.Equal(3.0, MSSQLHandler.GetDBSize("Acc1", Conn), 3);
            Assert.Equal(2.0, MSSQLHandler.GetDBSize("Acc1", Conn, false), 3);
            Assert.Equal(0, MSSQLHandler.GetDBSize("None", Conn));

            // Under this older version string, listing through the saved connection must send the
            // SysDatabases query, which the Statements log confirms.
            server.Version = "Microsoft SQL Server  2000 - 8.00.2039 (Intel X86) (stand-in)";
            Assert.Equal(new[] { "Acc1", "Acc2" }, MSSQLHandler.GetMSDBList());
            Assert.Contains("SELECT * FROM Master..SysDatabases", server.Statements);
        }

        [Fact]
        public void HandlerRunsTheStatementsTheCodeSends()
        {
            Assert.StartsWith("Microsoft SQL Server 2019", (string)MSSQLHandler.GetScalar("select @@version", Conn));
            var table = MSSQLHandler.GetTable("SELECT Name FROM Master..SysDatabases ORDER BY Name", Conn);
            // The raw query returns six rows, while the list calls above return only Acc1 and
            // Acc2.
            Assert.Equal(6, table.Rows.Count);
            var disk = NewFolder() + "x.bak";
            // SqlExcute reports the outcome as a bool: true for this backup, which must create the
            // file, and false for the drop below.
            Assert.True(MSSQLHandler.SqlExcute("USE master;BACKUP DATABASE [Acc2] TO Disk='" + disk + "' WITH CHECKSUM;", Conn));
            Assert.True(File.Exists(disk));
            Assert.False(MSSQLHandler.SqlExcute("DROP DATABASE [Acc2]", Conn));
            Assert.True(MSSQLHandler.ExitsTable("T1", Conn));
            Assert.False(MSSQLHandler.ExitsTable("T2", Conn));
            // a closed reader gives its connection back: one pooled connection serves them all
            const string one = Conn + "Max Pool Size=1;Connect Timeout=5;";
            // With Max Pool Size=1 the four readers in this loop share one connection; a reader
            // that kept it would make the next call wait out the five-second Connect Timeout and
            // fail.
            for (var i = 0; i < 2; i++)
            {
                using (var r = MSSQLHandler.GetDataReader("select @@version", one)) Assert.True(r.Read());
                using (var r = MSSQLHandler.GetDataReader("select @@version", null, one)) Assert.True(r.Read());
            }
        }

        [Fact]
        public void HelperBacksUpFromTheDatabasesData()
        {
            Assert.True(MSSQLHelper.TestConnstring(Conn));
            Assert.Equal(new List<string> { "Acc1", "Acc2" }, MSSQLHelper.GetMSDBList());
            // The expected text is the first four words of the version string set in the
            // constructor, with the spaces removed.
            Assert.Equal("MicrosoftSQLServer2019", MSSQLHelper.GetSqlServerVersion());
            Assert.Equal(3.0, MSSQLHelper.GetDBSize("Acc1"), 3);
            // The same pool limit as in the handler test, here on the stored connection string
            // that GetDBSize reads.
            AutoBackConfig.SaveConnstring(Conn + "Max Pool Size=1;Connect Timeout=5;");
            for (var i = 0; i < 2; i++) Assert.Equal(3.0, MSSQLHelper.GetDBSize("Acc1"), 3); // one pooled connection serves both
            AutoBackConfig.SaveConnstring(Conn);

            var drive = NewFolder();
            Assert.Equal("ok", MSSQLHelper.BackUpDB(drive, "Acc1", "Acc1_1.bak"));
            var backup = File.ReadAllBytes(drive + "data/Acc1_1.bak");
            var data = File.ReadAllBytes(databases + "Acc1.mdf");
            // The backup holds a header line, then the .mdf bytes: skipping past the first newline
            // and taking 2 MiB must give back the exact counting pattern.
            Assert.Equal(data, backup.Skip(Array.IndexOf(backup, (byte)'\n') + 1).Take(data.Length).ToArray());
            // A drive folder that doesn't exist and an unknown database each return their own
            // message string instead of ok.
            Assert.Equal("账友通未连接", MSSQLHelper.BackUpDB(drive + "missing/", "Acc1", "b.bak"));
            Assert.Equal("账套不存在", MSSQLHelper.BackUpDB(drive, "None", "c.bak"));

            // The Plus backups go to C:\BELRETIATemps\NewBackUp\, which the helper makes: the file
            // lands where the program's file streams open that path (its folders made by no run before).
            if (Directory.Exists("C:/BELRETIATemps")) Directory.Delete("C:/BELRETIATemps", true);
            Assert.Equal("ok", MSSQLHelper.BackUpDBOfPlus("Acc2", "Acc2_1.bak"));
            // The file can exist only if the helper created both folders deleted just above.
            Assert.True(File.Exists("C:/BELRETIATemps/NewBackUp/Acc2_1.bak"));
            Assert.Equal("账套不存在", MSSQLHelper.BackUpDBOfPlus("None", "None_1.bak"));
        }

        [Fact]
        public void ServerBackupAndShrink()
        {
            // Points the saved server connection settings at the same server and login, which
            // BackUpServerDb then reads.
            var config = AutoBackConfig.GetServerConnConfig();
            config.ServerDbHost = "127.0.0.1,14330";
            config.Uid = "sa";
            config.Password = "StandIn#1";
            AutoBackConfig.SaveServerConnConfig(config);
            var serverPath = NewFolder();
            Directory.CreateDirectory(serverPath + "SN1");
            // Only SN1 is made under serverPath, so the SN1 backup returns ok and writes a.bak
            // there, while SN2, with no folder, returns a different message.
            Assert.Equal("ok", MSSQLHelper.BackUpServerDb("SN1", "Acc1", "a.bak", serverPath));
            Assert.True(File.Exists(serverPath + "SN1/a.bak"));
            Assert.Equal("其他错误", MSSQLHelper.BackUpServerDb("SN2", "Acc1", "a.bak", serverPath));

            // Shrinking a known database returns ok and an unknown one a message containing 不存在;
            // the Statements log must also hold the exact DBCC SHRINKFILE text.
            Assert.Equal("ok", MSSQLHelper.ShrinkageDataBase("Acc1"));
            Assert.Contains("不存在", MSSQLHelper.ShrinkageDataBase("None"));
            Assert.Contains(server.Statements, s => s.Contains("DBCC SHRINKFILE (@DB_LOG , 11, TRUNCATEONLY)"));
        }
    }
}
