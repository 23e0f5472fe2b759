/*
 * Checks the utility library's helpers, each in its own test and mostly as round trips where
 * decoding must give back the input. Tests that need outside resources build them locally: a
 * HttpListener on a free loopback port, generated bitmaps in a fresh folder, and shell scripts
 * named chkdsk and cmd.exe put first on PATH. The shell tests call /bin/sh and chmod, so they
 * expect a Unix-like system.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using BRIVEVEL.Utility.Library;
using Xunit;

namespace BackEnd.Tests
{
    public class UtilityTests : CleanBase
    {
        /// <summary>
        /// B is nullable, so the clone check covers a nullable property as well as an int and a
        /// string.
        /// </summary>
        public class Item { public int A { get; set; } public int? B { get; set; } public string S { get; set; } }

        [Fact]
        public void EncryptHelperRoundTrips()
        {
            // DES_KEY1 is eight characters, a full DES key; the result must be lowercase hex.
            var enc = EncryptHelper.DESEncode("账套 sn-1", "DES_KEY1");
            Assert.Matches("^[0-9a-f]+$", enc);
            Assert.Equal("账套 sn-1", EncryptHelper.DESDecode(enc, "DES_KEY1"));
            // Decoding with another key and encoding with a five-character key both return an
            // empty string rather than throwing.
            Assert.Equal("", EncryptHelper.DESDecode(enc, "OTHERKEY"));
            Assert.Equal("", EncryptHelper.DESEncode("x", "short"));
            // Both MD5 overloads must agree; the string form is compared after dropping hyphens
            // and lowering case.
            Assert.Equal(EncryptHelper.MD5(Encoding.UTF8.GetBytes("abc")), EncryptHelper.MD5("abc"));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", EncryptHelper.MD5("abc").Replace("-", "").ToLower());
            Assert.Equal("中文", EncryptHelper.DecodeBase64(EncryptHelper.EncodeBase64("中文")));
            Assert.Equal("hi", EncryptHelper.HexToStr(EncryptHelper.StrToHex("hi")));
            Assert.Equal(new byte[] { 1, 171 }, EncryptHelper.HexToBytes(EncryptHelper.BytesToHex(new byte[] { 1, 171 })));
        }

        [Fact]
        public void JsonHelperBothWays()
        {
            var json = JsonHelper.ObjectToJson(new Item { A = 1, S = "x" });
            var back = JsonHelper.JsonToObject<Item>(json);
            Assert.Equal(1, back.A);
            Assert.Equal("x", back.S);
            // The non-generic overload takes the target type at run time and returns object, hence
            // the cast.
            Assert.Equal(1, ((Item)JsonHelper.JsonToObject(typeof(Item), json)).A);
        }

        [Fact]
        public void LogWritesDatedFileWithOneHeaderADay()
        {
            // The repeated 系统开机时间 line must end up in the file only once, and the true flag sends
            // run to a separate RunLog- file.
            Log.WriteLog("first");
            Log.WriteLog("系统开机时间 1");
            Log.WriteLog("系统开机时间 1");
            Log.WriteLog("run", true);
            var files = Directory.GetFiles(Base + "Logs");
            var log = files.Single(f => Path.GetFileName(f).StartsWith("Log-"));
            Assert.Single(files, f => Path.GetFileName(f).StartsWith("RunLog-"));
            var text = File.ReadAllText(log);
            // The day header must appear once even after four writes.
            Assert.Equal(1, CountOf(text, "※※※" + DateTime.Now.ToString("MM月dd日") + "※※※"));
            Assert.Equal(1, CountOf(text, "系统开机时间 1"));
            Assert.Contains("first", text);
        }

        /// <summary>
        /// Counts non-overlapping occurrences from the length lost by removing them: for s = "abab"
        /// and part "ab", 4 characters go, and 4 / 2 = 2.
        /// </summary>
        static int CountOf(string s, string part) => (s.Length - s.Replace(part, "").Length) / part.Length;

        [Fact]
        public void HttpGetAndPostThroughHttpProvider()
        {
            var port = FreePort();
            HttpListener server = null;
            AsyncCallback answer = null;
            // answer is declared first so that the lambda can refer to itself when it re-arms the
            // listener.
            answer = ar =>
            {
                var ctx = server.EndGetContext(ar);
                // Listening is re-armed before handling, so the next request is accepted while
                // this one is answered.
                server.BeginGetContext(answer, null);
                var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                // Echoes the method, the sign query value and the raw body joined by colons, so
                // each assertion sees exactly what HttpHelper sent.
                var bytes = Encoding.UTF8.GetBytes(ctx.Request.HttpMethod + ":" + ctx.Request.QueryString["sign"] + ":" + body);
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            };
            server = HttpProvider.Init("http://127.0.0.1:" + port + "/", answer);
            try
            {
                Assert.Equal("GET:GetTime:", HttpHelper.HttpGet("http://127.0.0.1:" + port + "/?sign=GetTime"));
                Assert.Equal("POST::a=1&b=2", HttpHelper.HttpPost("http://127.0.0.1:" + port + "/", new NameValueCollection { { "a", "1" }, { "b", "2" } }));
                // A value holding &, =, + and non-ASCII text must arrive percent-encoded as
                // Uri.EscapeDataString does, so it can't split into extra fields.
                Assert.Equal("POST::a=" + Uri.EscapeDataString("x&y=+中"), HttpHelper.HttpPost("http://127.0.0.1:" + port + "/", new NameValueCollection { { "a", "x&y=+中" } }));
            }
            finally { server.Close(); }
            // After Close nothing answers, so a GET with a 2000 ms timeout must return something
            // other than the echo.
            Assert.NotEqual("GET:GetTime:", HttpHelper.HttpGet("http://127.0.0.1:" + port + "/?sign=GetTime", 2000));
        }

        /// <summary>
        /// Binds port 0 so the OS picks an unused loopback port, reads that port back and releases
        /// it for the listener.
        /// </summary>
        internal static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void CacheHelperSetGetRemove()
        {
            Assert.True(CacheHelper.SetMemoryCacheItem("k", "v"));
            Assert.Equal("v", CacheHelper.GetMemoryCacheItem<string>("k"));
            // An expiry already one second past still reports success, but the item can't be read
            // back.
            Assert.True(CacheHelper.SetMemoryCacheItem("e", "v", DateTime.Now.AddSeconds(-1)));
            Assert.Null(CacheHelper.GetMemoryCacheItem<string>("e"));
            Assert.True(CacheHelper.RemoveMemoryCacheItem("k"));
            Assert.Null(CacheHelper.GetMemoryCacheItem<string>("k"));
        }

        [Fact]
        public void DateHelperQuartersAndStamps()
        {
            // March, April, September and October sit on both sides of quarter breaks and must map
            // to 1, 2, 3 and 4.
            Assert.Equal(new[] { 1, 2, 3, 4 }, new[] { 3, 4, 9, 10 }.Select(m => DateHelper.GetNowQuarter(new DateTime(2020, m, 1))));
            var s = long.Parse(DateHelper.GetTimeStamp());
            // Seconds and milliseconds are read moments apart, so milliseconds divided by 1000 may
            // differ slightly from the seconds.
            Assert.InRange(long.Parse(DateHelper.GetMilliTimeStamp()) / 1000 - s, -1, 2);
        }

        [Fact]
        public void PredicatesCloneAndOrderBy()
        {
            var items = new[] { new Item { A = 1, S = "b" }, new Item { A = 2, S = "a" }, new Item { A = 3, S = "c" } }.AsQueryable();
            // With items (1,b), (2,a) and (3,c), A > 1 matches 2 and 3 and S == "b" matches 1, so
            // the Or keeps all three; False().And(...) matches none.
            var p = LinqPredicateHelper.True<Item>().And(i => i.A > 1).Or(i => i.S == "b");
            Assert.Equal(3, items.Count(p));
            Assert.Empty(items.Where(LinqPredicateHelper.False<Item>().And(i => true)));
            // MyOrderBy sorts by the named property, and true sorts descending, which puts A = 3
            // first.
            Assert.Equal("abc", string.Concat(items.MyOrderBy("S").Select(i => i.S)));
            Assert.Equal(3, items.MyOrderBy("A", true).First().A);
            var clone = new Item { A = 5, B = 6, S = "s" }.DeepCloneObject();
            Assert.Equal(new object[] { 5, 6, "s" }, new object[] { clone.A, clone.B, clone.S });
        }

        [Fact]
        public void ImageUtilMakesThumbnails()
        {
            var dir = NewFolder();
            using (var bmp = new Bitmap(200, 100))
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                // Mode W keeps width 50 and scales the height: 100 × 50 / 200 = 25.
                ImageUtil.MakeThumbnail(ms, dir + "t.jpg", 50, 50, "W");
                using (var img = Image.FromFile(dir + "t.jpg")) Assert.Equal(new Size(50, 25), img.Size);
                ms.Position = 0;
                // Cut mode must yield exactly the requested 40 × 40.
                var bytes = ImageUtil.MakeThumbnail(ms, 40, 40, ImageMode.Cut, "png");
                using (var img = Image.FromStream(new MemoryStream(bytes))) Assert.Equal(new Size(40, 40), img.Size);
                using (var round = ImageUtil.CreateRoundedCorner(bmp, ImagePosition.Default))
                    Assert.Equal(Color.White.ToArgb(), ((Bitmap)round).GetPixel(0, 0).ToArgb());
            }
            // a top watermark sits 70 px in from its corner, inside the picture
            using (var mark = new Bitmap(20, 20))
            {
                using (var g = Graphics.FromImage(mark)) g.Clear(Color.Black);
                mark.Save(dir + "mark.png", System.Drawing.Imaging.ImageFormat.Png);
            }
            // At 70 px in from the top and right edges, the 20 px mark spans x 110–129 and y
            // 70–89, which holds the checked pixel (120, 80).
            ImageUtil.MakeThumbnail(new Bitmap(200, 200), dir + "w.jpg", 200, 200, "HW", true, ImagePosition.RightTop, dir + "mark.png");
            using (var img = new Bitmap(dir + "w.jpg")) Assert.True(img.GetPixel(120, 80).R < 60);
        }

        [Fact]
        public void DosCommandReturnsOutputLines()
        {
            // The program and its arguments go through /bin/sh, and each output line comes back as
            // one element.
            var lines = DOS执行.DosDB.执行Dos命令("/bin/sh", "-c \"echo a; echo hello\"");
            Assert.Equal(new[] { "a", "hello" }, lines);
        }

        [Fact]
        public void DosCommandsRunTheirProgramAndReadErrors()
        {
            // chkdsk and cmd.exe as shell scripts on PATH
            var bin = NewFolder();
            // The fake chkdsk prints 2048 KB, which 得到U盘容量 must turn into 2 (2048 / 1024).
            File.WriteAllText(bin + "chkdsk", "#!/bin/sh\necho '  2048 KB 可用。'\n");
            // cmd.exe just execs sh, so the command text that CommandDo.Cmd sends runs in a shell.
            File.WriteAllText(bin + "cmd.exe", "#!/bin/sh\nexec sh\n");
            System.Diagnostics.Process.Start("chmod", "+x " + bin + "chkdsk " + bin + "cmd.exe").WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            // The folder goes first on PATH so these scripts are found before any other program
            // with the same name; the finally block puts PATH back.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                Assert.Equal(2m, DOS执行.MyU盘.得到U盘容量("F:"));
                // Writing 200000 bytes to stderr is more than a typical pipe buffer holds, so the
                // command finishes only if Cmd keeps reading stderr. The 30 s Wait turns a hang
                // into a failure, and the result must hold stdout alone.
                var cmd = System.Threading.Tasks.Task.Run(() => DOS执行.CommandDo.Cmd("head -c 200000 /dev/zero >&2; echo done"));
                Assert.True(cmd.Wait(30000));
                Assert.Equal("done\n", cmd.Result);
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void UsbLibraryRsaRoundTrip()
        {
            // Encrypting and then decrypting must give back abc.
            var cipher = BELRETIA.USB.Library.GetSN.开始加密("abc");
            Assert.Equal("abc", BELRETIA.USB.Library.GetSN.开始解密(cipher));
        }
    }
}
