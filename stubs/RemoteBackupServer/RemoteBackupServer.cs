// Stand-in for the vendor's remote backup server (ConnType 2), which cannot be had here. It serves
// http://{host}:{port}/Api/?sign= GetTime, GetBackUpPath, GetBackUpFileInfo, GetFilePart and
// DeleteFileInfo from a folder of backup files, with the request encodings the service's
// CommonHelper uses: DES (a made-up 8-character key of this project's, given to it) for the
// parameters and headers, an MD5 sign over the part's fields and the key, and timestamps.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using BRIVEVEL.Utility.Library;

namespace RemoteBackupServer
{
    public class RemoteBackupServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        readonly string folder;

        readonly string desKey;

        readonly int partSize;

        /// <summary>
        /// Part numbers whose bytes are sent with a wrong md5 header; a test may add one.
        /// </summary>
        public HashSet<int> BadParts { get; } = new HashSet<int>();

        /// <summary>
        /// Part numbers answered with a state other than 1 and no bytes; a test may add one.
        /// </summary>
        public HashSet<int> RefusedParts { get; } = new HashSet<int>();

        public List<string> Signs { get; } = new List<string>();

        public RemoteBackupServer(string folder, int port, string desKey = "DES_KEY3", int partSize = 1024 * 1024)
        {
            this.folder = folder;
            this.desKey = desKey;
            this.partSize = partSize;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/Api/");
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        string Dec(string s) => EncryptHelper.DESDecode(s ?? "", desKey);

        string Enc(string s) => EncryptHelper.DESEncode(s, desKey);

        static string Json(params string[] pairs) =>
            "{" + string.Join(",", Enumerable.Range(0, pairs.Length / 2).Select(i => "\"" + pairs[2 * i] + "\":\"" + pairs[2 * i + 1].Replace("\\", "\\\\") + "\"")) + "}";

        string FindFile(string baseName) =>
            Directory.GetFiles(folder).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == baseName);

        /// <summary>
        /// A request counts when its serial decodes and its timestamp is within ten minutes.
        /// </summary>
        bool Valid(HttpListenerRequest q)
        {
            long ts;
            return Dec(q.QueryString["zytsn"]) != "" && long.TryParse(Dec(q.QueryString["timestamp"]), out ts)
                && Math.Abs(long.Parse(DateHelper.GetTimeStamp()) - ts) <= 600;
        }

        void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = listener.EndGetContext(ar);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            var q = ctx.Request;
            var sign = q.QueryString["sign"];
            lock (Signs) Signs.Add(sign);
            byte[] body;
            if (sign == "GetTime")
            {
                body = Encoding.UTF8.GetBytes("服务器当前时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            else if (!Valid(q))
            {
                body = Encoding.UTF8.GetBytes(Json("state", "-1", "msg", "请求参数不正确"));
                ctx.Response.Headers["state"] = Enc("0");
                ctx.Response.Headers["msg"] = "invalid request";
            }
            else if (sign == "GetBackUpPath")
            {
                body = Encoding.UTF8.GetBytes(Json("state", "1", "path", folder));
            }
            else
            {
                var file = FindFile(Dec(q.QueryString["filename"]));
                body = sign == "GetBackUpFileInfo" ? FileInfo(file)
                    : sign == "GetFilePart" ? Part(file, Convert.ToInt32(q.QueryString["PartNumber"]), ctx.Response)
                    : sign == "DeleteFileInfo" ? Delete(file)
                    : new byte[0];
            }
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        byte[] FileInfo(string file)
        {
            if (file == null) return Encoding.UTF8.GetBytes(Json("state", "0", "msg", "备份文件已被删除"));
            var length = new FileInfo(file).Length;
            var parts = (int)Math.Max(1, (length + partSize - 1) / partSize);
            return Encoding.UTF8.GetBytes(Json("state", "1", "FileLength", length.ToString(), "PartCount", parts.ToString()));
        }

        byte[] Part(string file, int number, HttpListenerResponse response)
        {
            if (file == null)
            {
                response.Headers["state"] = Enc("-1");
                return new byte[0];
            }
            if (RefusedParts.Contains(number))
            {
                response.Headers["state"] = Enc("0");
                response.Headers["msg"] = "part refused";
                return new byte[0];
            }
            var all = File.ReadAllBytes(file);
            var parts = (int)Math.Max(1, (all.Length + partSize - 1) / partSize);
            var bytes = all.Skip((number - 1) * partSize).Take(partSize).ToArray();
            var md5 = EncryptHelper.MD5(BadParts.Contains(number) ? new byte[] { 0 } : bytes).Replace("-", "");
            var stamp = Enc(DateHelper.GetTimeStamp());
            var partName = Path.GetFileName(file) + ".part" + number;
            var fields = new Dictionary<string, string>
            {
                ["state"] = "1", ["md5"] = md5, ["timestamp"] = stamp, ["PartCount"] = parts.ToString(),
                ["PartNumber"] = number.ToString(), ["PartName"] = partName,
                ["sign"] = EncryptHelper.MD5(partName + parts + number + md5 + stamp + desKey).Replace("-", "")
            };
            foreach (var f in fields) response.Headers[f.Key] = Enc(f.Value);
            return bytes;
        }

        byte[] Delete(string file)
        {
            if (file == null) return Encoding.UTF8.GetBytes(Json("state", "0", "msg", "文件不存在"));
            File.Delete(file);
            return Encoding.UTF8.GetBytes(Json("state", "1", "msg", ""));
        }

        public void Dispose()
        {
            listener.Close();
        }

        static void Main(string[] args)
        {
            var folder = args.Length > 0 ? args[0] : ".";
            var port = args.Length > 1 ? int.Parse(args[1]) : 8737;
            using (new RemoteBackupServer(Path.GetFullPath(folder), port))
            {
                Console.WriteLine("remote backup server stand-in on 127.0.0.1:" + port + " serving " + folder);
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
