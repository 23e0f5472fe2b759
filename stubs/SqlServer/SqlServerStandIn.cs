// Stand-in for SQL Server, which cannot be had here: a small TDS 7.4 listener on this machine that
// the framework's SqlClient logs in to (SQL login, no encryption) and that answers only the
// statements this code sends. Each database is a file <name>.mdf (and an optional <name>_log.ldf)
// in the folder it is given; <name>.tables lists a database's user tables. Errors come back as a
// Chinese SQL Server words them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    public class SqlServerStandIn : IDisposable
    {
        readonly TcpListener listener;

        readonly string folder;

        readonly string user;

        readonly string password;

        /// <summary>
        /// The banner select @@version answers.
        /// </summary>
        public string Version { get; set; } = "Microsoft SQL Server 2019 (RTM) - 15.0.2000.5 (X64) (stand-in)";

        /// <summary>
        /// Every statement received, as text.
        /// </summary>
        public List<string> Statements { get; } = new List<string>();

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public SqlServerStandIn(string folder, int port, string user, string password)
        {
            this.folder = folder;
            this.user = user;
            this.password = password;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }

        #region TDS packets

        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                var header = ReadExactly(stream, 8);
                if (header == null) return null;
                type = header[0];
                var length = (header[2] << 8) | header[3];
                message.Write(ReadExactly(stream, length - 8), 0, length - 8);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n <= 0) return null;
                read += n;
            }
            return buffer;
        }

        static void Send(Stream stream, byte type, byte[] data)
        {
            // Replies go out in fixed 4096-byte packets and no packet size is announced; SQL
            // Server uses the size agreed at login and reports it in an ENVCHANGE.
            const int size = 4096 - 8;
            byte id = 1;
            for (var offset = 0; offset == 0 || offset < data.Length; offset += size)
            {
                var chunk = Math.Min(size, data.Length - offset);
                var last = offset + chunk >= data.Length;
                var header = new byte[] { type, (byte)(last ? 1 : 0), (byte)((chunk + 8) >> 8), (byte)(chunk + 8), 0, 0, id++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, chunk);
            }
            stream.Flush();
        }

        #endregion

        #region tokens

        class Tokens
        {
            readonly MemoryStream ms = new MemoryStream();

            public readonly BinaryWriter W;

            public Tokens()
            {
                W = new BinaryWriter(ms, Encoding.Unicode);
            }

            public byte[] ToArray() => ms.ToArray();

            public void BVarChar(string s)
            {
                W.Write((byte)s.Length);
                W.Write(Encoding.Unicode.GetBytes(s));
            }

            public void UsVarChar(string s)
            {
                W.Write((ushort)s.Length);
                W.Write(Encoding.Unicode.GetBytes(s));
            }

            /// <summary>
            /// A token whose body is written by body, preceded by its ushort length.
            /// </summary>
            public void Sized(byte token, Action<Tokens> body)
            {
                var inner = new Tokens();
                body(inner);
                var bytes = inner.ToArray();
                W.Write(token);
                W.Write((ushort)bytes.Length);
                W.Write(bytes);
            }

            public void Done(ushort status, long rows)
            {
                W.Write((byte)0xFD);
                W.Write(status);
                // The command field is always 0xC1, the code for SELECT, whatever statement ran;
                // SQL Server puts the finished statement's own kind there.
                W.Write((ushort)0xC1);
                W.Write(rows);
            }

            public void Error(int number, byte @class, string message)
            {
                Sized(0xAA, t =>
                {
                    t.W.Write(number);
                    // State, line and the server name STANDIN are fixed; SQL Server sends the
                    // error's own state and line and its instance name.
                    t.W.Write((byte)1);
                    t.W.Write(@class);
                    t.UsVarChar(message);
                    t.BVarChar("STANDIN");
                    t.BVarChar("");
                    t.W.Write(1);
                });
            }

            /// <summary>
            /// One result set; a column's values are string (nvarchar), double (float) or int.
            /// </summary>
            public void Table(string[] names, List<object[]> rows)
            {
                W.Write((byte)0x81);
                W.Write((ushort)names.Length);
                for (var i = 0; i < names.Length; i++)
                {
                    W.Write(0);
                    W.Write((ushort)0x0001);
                    // A column's type comes from its first non-null value, so an empty or all-null
                    // column goes out as nvarchar; SQL Server sends each column's declared type.
                    var sample = rows.Select(r => r[i]).FirstOrDefault(v => v != null);
                    if (sample is double)
                    {
                        W.Write((byte)0x6D);
                        W.Write((byte)8);
                    }
                    else if (sample is int)
                    {
                        W.Write((byte)0x26);
                        W.Write((byte)4);
                    }
                    else
                    {
                        W.Write((byte)0xE7);
                        W.Write((ushort)8000);
                        W.Write(Collation);
                    }
                    BVarChar(names[i]);
                }
                foreach (var row in rows)
                {
                    W.Write((byte)0xD1);
                    foreach (var value in row)
                    {
                        if (value is double)
                        {
                            W.Write((byte)8);
                            W.Write((double)value);
                        }
                        else if (value is int)
                        {
                            W.Write((byte)4);
                            W.Write((int)value);
                        }
                        else
                        {
                            var bytes = Encoding.Unicode.GetBytes((string)value);
                            W.Write((ushort)bytes.Length);
                            W.Write(bytes);
                        }
                    }
                }
                Done(0x10, rows.Count);
            }
        }

        /// <summary>
        /// Chinese_PRC_CI_AS
        /// </summary>
        static readonly byte[] Collation = { 0x04, 0x08, 0xD0, 0x00, 0x00 };

        #endregion

        void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    string database = "master";
                    while (true)
                    {
                        byte type;
                        var message = ReadMessage(stream, out type);
                        if (message == null) return;
                        if (type == 0x12)
                        {
                            // PRELOGIN: version 15.0.2000, encryption not supported
                            var data = new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 };
                            Send(stream, 0x04, data);
                        }
                        else if (type == 0x10)
                        {
                            var reply = Login(message, ref database);
                            Send(stream, 0x04, reply);
                            if (reply[0] == 0xAA) return;
                        }
                        else if (type == 0x01)
                        {
                            var headers = BitConverter.ToInt32(message, 0);
                            var sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
                            Send(stream, 0x04, Execute(sql, new Dictionary<string, string>(), ref database));
                        }
                        else if (type == 0x03)
                        {
                            Send(stream, 0x04, Rpc(message, ref database));
                        }
                        else if (type == 0x06)
                        {
                            var t = new Tokens();
                            t.Done(0x20, 0);
                            Send(stream, 0x04, t.ToArray());
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        byte[] Login(byte[] m, ref string database)
        {
            Func<int, string> field = at => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
            var login = field(40);
            // the password's bytes were nibble-swapped and then XORed with 0xA5
            var offset = BitConverter.ToUInt16(m, 44);
            var bytes = new byte[BitConverter.ToUInt16(m, 46) * 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                var b = m[offset + i] ^ 0xA5;
                bytes[i] = (byte)((b & 0x0F) << 4 | (b >> 4));
            }
            var pass = Encoding.Unicode.GetString(bytes);
            var t = new Tokens();
            if (login != user || pass != password)
            {
                t.Error(18456, 14, "用户 '" + login + "' 登录失败。");
                t.Done(0x02, 0);
                return t.ToArray();
            }
            // Any database named at login is accepted, where SQL Server fails the login with error
            // 4060 if it cannot open it. With none named, the session stays in master, not the
            // login's default database.
            if (field(68) != "") database = field(68);
            var db = database;
            t.Sized(0xE3, e =>
            {
                e.W.Write((byte)1);
                e.BVarChar(db);
                e.BVarChar("master");
            });
            t.Sized(0xE3, e =>
            {
                e.W.Write((byte)7);
                e.W.Write((byte)5);
                e.W.Write(Collation);
                e.W.Write((byte)0);
            });
            t.Sized(0xAD, e =>
            {
                e.W.Write((byte)1);
                e.W.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                e.BVarChar("Microsoft SQL Server");
                e.W.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            });
            t.Done(0, 0);
            return t.ToArray();
        }

        /// <summary>
        /// An RPC call of sp_executesql: the statement, then the named nvarchar or int parameters.
        /// </summary>
        byte[] Rpc(byte[] m, ref string database)
        {
            var r = new BinaryReader(new MemoryStream(m), Encoding.Unicode);
            r.ReadBytes(r.ReadInt32() - 4);
            var nameLength = r.ReadUInt16();
            if (nameLength == 0xFFFF) r.ReadUInt16();
            else r.ReadBytes(nameLength * 2);
            r.ReadUInt16();
            var values = new List<KeyValuePair<string, string>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                var type = r.ReadByte();
                string value;
                if (type == 0x26)
                {
                    r.ReadByte();
                    var len = r.ReadByte();
                    value = len == 0 ? null : (len == 8 ? r.ReadInt64() : len == 4 ? r.ReadInt32() : len == 2 ? r.ReadInt16() : r.ReadByte()).ToString();
                }
                else if (type == 0xE7 || type == 0xEF)
                {
                    var max = r.ReadUInt16();
                    r.ReadBytes(5);
                    if (max == 0xFFFF)
                    {
                        var total = r.ReadUInt64();
                        var data = new MemoryStream();
                        for (var chunk = r.ReadUInt32(); chunk > 0; chunk = r.ReadUInt32()) data.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
                        value = total == ulong.MaxValue ? null : Encoding.Unicode.GetString(data.ToArray());
                    }
                    else
                    {
                        var len = r.ReadUInt16();
                        value = len == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(len));
                    }
                }
                else
                {
                    // Types other than int and the nvarchar forms raise NotSupportedException
                    // instead of running the statement, while SQL Server accepts every parameter
                    // type.
                    throw new NotSupportedException("parameter type " + type);
                }
                values.Add(new KeyValuePair<string, string>(name, value));
            }
            var parameters = values.Skip(2).ToDictionary(v => v.Key, v => v.Value);
            return Execute(values[0].Value, parameters, ref database);
        }

        string DataFile(string db) => Path.Combine(folder, db + ".mdf");

        string LogFile(string db) => Path.Combine(folder, db + "_log.ldf");

        IEnumerable<string> Databases =>
            new[] { "master", "model", "msdb", "tempdb" }.Concat(Directory.GetFiles(folder, "*.mdf").Select(Path.GetFileNameWithoutExtension))
                .Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase);

        static string Unquote(string name) => name.Substring(1, name.Length - 2).Replace("]]", "]");

        const string Name = @"(\[(?:[^\]]|\]\])*\])";

        byte[] Execute(string sql, Dictionary<string, string> parameters, ref string database)
        {
            lock (Statements) Statements.Add(sql);
            var t = new Tokens();
            var text = Regex.Replace(sql.Trim(), @"\s+", " ");
            Match match;
            if (text.Equals("select @@version", StringComparison.OrdinalIgnoreCase))
            {
                t.Table(new[] { "" }, new List<object[]> { new object[] { Version } });
            }
            else if (text.Equals("SELECT Name FROM Master..SysDatabases ORDER BY Name", StringComparison.OrdinalIgnoreCase))
            {
                t.Table(new[] { "name" }, Databases.Select(n => new object[] { n }).ToList());
            }
            else if (text.Equals("SELECT * FROM Master..SysDatabases", StringComparison.OrdinalIgnoreCase))
            {
                // dbid here is the name's place in sorted order, while SQL Server numbers master
                // 1, tempdb 2, model 3, msdb 4 and user databases from 5.
                t.Table(new[] { "name", "dbid" }, Databases.Select((n, i) => new object[] { n, i + 1 }).ToList());
            }
            else if (text.Equals("select name from sys.databases where state_desc='ONLINE'", StringComparison.OrdinalIgnoreCase))
            {
                if (Version.Contains("2000"))
                    t.Error(208, 16, "对象名 'sys.databases' 无效。");
                else
                    t.Table(new[] { "name" }, Databases.Select(n => new object[] { n }).ToList());
            }
            else if ((match = Regex.Match(text, @"^select .*from ?" + Name + @"\.\[dbo\]\.\[sysfiles\]", RegexOptions.IgnoreCase)).Success)
            {
                var db = Unquote(match.Groups[1].Value);
                if (!File.Exists(DataFile(db)))
                {
                    t.Error(911, 16, "数据库 '" + db + "' 不存在。请确保正确地输入了该名称。");
                }
                else
                {
                    // sysfiles.size is in 8 KB pages; the statements turn it into MB
                    Func<string, double> mb = f => File.Exists(f) ? new FileInfo(f).Length / 1024.0 / 1024.0 : 0;
                    // The select list and where clause are not evaluated: the one row holds the
                    // data file's size in MB, plus the log file's when the text contains
                    // groupid=0.
                    var size = mb(DataFile(db)) + (text.Contains("groupid=0") ? mb(LogFile(db)) : 0);
                    t.Table(new[] { "size" }, new List<object[]> { new object[] { size } });
                }
            }
            else if ((match = Regex.Match(text, @"^USE master;BACKUP DATABASE " + Name + @" TO Disk='((?:[^']|'')*)'( WITH CHECKSUM)?;?$", RegexOptions.IgnoreCase)).Success)
            {
                // The leading USE master does not change the session's database as it would on SQL
                // Server, and WITH CHECKSUM is matched but not acted on.
                Backup(t, Unquote(match.Groups[1].Value), match.Groups[2].Value.Replace("''", "'"));
            }
            else if ((match = Regex.Match(text, @"^USE " + Name + @" declare .*DBCC SHRINKFILE", RegexOptions.IgnoreCase)).Success)
            {
                var db = Unquote(match.Groups[1].Value);
                // Nothing is shrunk and no result rows come back, as SQL Server's DBCC SHRINKFILE
                // would give; the batch only checks that the data file exists.
                if (!File.Exists(DataFile(db)))
                    t.Error(911, 16, "数据库 '" + db + "' 不存在。请确保正确地输入了该名称。");
                else
                    t.Done(0, 0);
            }
            else if (text.Equals("select count(*) from dbo.sysobjects where id = object_id(QUOTENAME(@tableName)) and OBJECTPROPERTY(id, N'IsUserTable') = 1", StringComparison.OrdinalIgnoreCase)
                && parameters.ContainsKey("@tableName"))
            {
                var tables = Path.Combine(folder, database + ".tables");
                var found = File.Exists(tables) && File.ReadAllLines(tables).Any(l => l.Trim().Equals(parameters["@tableName"], StringComparison.OrdinalIgnoreCase));
                t.Table(new[] { "" }, new List<object[]> { new object[] { found ? 1 : 0 } });
            }
            else
            {
                t.Error(102, 15, "'" + text.Split(' ')[0] + "' 附近有语法错误。(替代服务器不支持此语句)");
            }
            if (t.ToArray().Length > 0 && t.ToArray()[0] == 0xAA) t.Done(0x02, 0);
            return t.ToArray();
        }

        /// <summary>
        /// Writes the backup file: a header line, then the database's data and log files.
        /// </summary>
        void Backup(Tokens t, string db, string disk)
        {
            // The path is the client's, in Windows form; here its separators are this machine's.
            var path = disk.Replace('\\', '/');
            if (!File.Exists(DataFile(db)))
            {
                t.Error(911, 16, "数据库 '" + db + "' 不存在。请确保正确地输入了该名称。");
                t.Error(3013, 16, "BACKUP DATABASE 正在异常终止。");
                return;
            }
            // Under Mono a program's CreateDirectory of a Windows path makes one folder of that
            // literal name, while its file streams open the path with these separators: where the
            // program made the folder, the backup goes where its file streams then open it.
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!Directory.Exists(directory) && Directory.Exists(disk.Substring(0, disk.LastIndexOf('\\') + 1)))
                Directory.CreateDirectory(directory);
            if (!Directory.Exists(directory))
            {
                t.Error(3201, 16, "无法打开备份设备 '" + disk + "'。出现操作系统错误 3(系统找不到指定的路径。)。");
                t.Error(3013, 16, "BACKUP DATABASE 正在异常终止。");
                return;
            }
            try
            {
                using (var output = File.Create(path))
                {
                    // The output is a text line followed by the raw .mdf and .ldf bytes, not SQL
                    // Server's backup format, so RESTORE could not read it.
                    var header = Encoding.UTF8.GetBytes("STANDIN BACKUP DATABASE [" + db + "] " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n");
                    output.Write(header, 0, header.Length);
                    foreach (var file in new[] { DataFile(db), LogFile(db) }.Where(File.Exists))
                        using (var input = File.OpenRead(file)) input.CopyTo(output);
                }
                var pages = (int)(new FileInfo(DataFile(db)).Length / 8192);
                // Only message 3014 is sent, without the time and speed SQL Server adds, and with
                // no 4035 message for each file backed up.
                t.Sized(0xAB, i =>
                {
                    i.W.Write(3014);
                    i.W.Write((byte)1);
                    i.W.Write((byte)0);
                    i.UsVarChar("BACKUP DATABASE 成功处理了 " + pages + " 页。");
                    i.BVarChar("STANDIN");
                    i.BVarChar("");
                    i.W.Write(1);
                });
                t.Done(0, 0);
            }
            catch (IOException ex)
            {
                if (ex.Message.IndexOf("disk full", StringComparison.OrdinalIgnoreCase) >= 0 || ex.HResult == unchecked((int)0x80070070))
                    t.Error(3202, 16, "在 '" + disk + "' 上发生不可恢复的 I/O 错误: 112(磁盘空间不足。)。");
                else
                    t.Error(3201, 16, "无法打开备份设备 '" + disk + "'。" + ex.Message);
                t.Error(3013, 16, "BACKUP DATABASE 正在异常终止。");
            }
        }

        static void Main(string[] args)
        {
            var folder = args.Length > 0 ? args[0] : ".";
            var port = args.Length > 1 ? int.Parse(args[1]) : 14330;
            var user = args.Length > 2 ? args[2] : "sa";
            var password = args.Length > 3 ? args[3] : "StandIn#1";
            using (new SqlServerStandIn(Path.GetFullPath(folder), port, user, password))
            {
                Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", databases in " + folder);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
