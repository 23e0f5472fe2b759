// Stand-in for the vendor's web services that the backup service and GJPCloudHandler call (the
// backup, service, cloud and voice hosts and the account API). It listens on one prefix on this
// machine, records every call, and answers each endpoint, named by the last part of its path, in
// the form the code reads. Sign-in is a plain stand-in: it checks nothing and makes no key.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace VendorServices
{
    public class VendorCall
    {
        public string Endpoint { get; set; }

        public string Url { get; set; }

        public NameValueCollection Form { get; set; }

        public int BodyLength { get; set; }
    }

    public class VendorServer : IDisposable
    {
        const string Json1 = "{\"result\":1,\"msg\":\"\",\"data\":\"\"}";

        readonly HttpListener listener = new HttpListener();

        public List<VendorCall> Calls { get; } = new List<VendorCall>();

        /// <summary>
        /// Answers by endpoint; a test may change one.
        /// </summary>
        public Dictionary<string, Func<VendorCall, string>> Answers { get; } = new Dictionary<string, Func<VendorCall, string>>
        {
            ["SendBELRETIAOnlineState"] = c => "true",
            ["UpdateBackUpRecordTaskState"] = c => "true",
            ["SendBELRETIABackUpOkMessage"] = c => "true",
            ["SendBELRETIABackUpFailMessage"] = c => "true",
            ["UpdateBackUpResult"] = c => "true",
            ["UpdateNextBackUpTime"] = c => "true",
            ["AddOSSBackupInfo"] = c => "true",
            ["UpdateOSSBackupInfo"] = c => "true",
            ["SaveNextBackUpTime"] = c => "ok",
            ["CheckUserBELRETIACloud"] = c => "ok",
            ["GetServerTime"] = c => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            ["GetBELRETIACloudIdInfo"] = c => "{\"Id\":\"CLOUD_ID\",\"Key\":\"CLOUD_KEY\"}",
            ["UploadLogFileState"] = c => c.BodyLength > 0 ? "6" : "5",
            ["CreateWaitCall"] = c => "ok",
            ["GetScanQrLogin"] = c => Json1,
            ["BindWeChatInfo"] = c => Json1,
            ["Login"] = c => "{\"result\":1,\"msg\":\"\",\"data\":{\"UserName\":\"" + c.Form["UserName"] + "\"}}",
            ["SendValidCodeApi"] = c => "{\"result\":1,\"msg\":\"" + new Random().Next(100000, 999999) + "\",\"data\":\"\"}",
            ["ResetAccountPwd"] = c => Json1,
            ["CheckAccountInfo"] = c => Json1,
            ["SearchFileList"] = c => "{\"result\":1,\"data\":[]}",
            ["UploadFile_AutoBak"] = c => "{\"result\":1,\"data\":{}}",
            ["GetSTS"] = c => "{\"result\":1,\"data\":{}}",
            ["GetOrderState"] = c => "{\"result\":0}",
            ["FileDownLoadUrl"] = c => "{\"result\":1,\"msg\":\"\",\"data\":\"" + c.Url.Split('?')[0] + "/" + c.Form["FileId"] + "\"}",
            ["DeleteFile"] = c => "{\"result\":1,\"msg\":\"\",\"data\":\"\"}",
        };

        public VendorServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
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
            var body = new MemoryStream();
            ctx.Request.InputStream.CopyTo(body);
            var call = new VendorCall
            {
                Endpoint = ctx.Request.Url.AbsolutePath.TrimEnd('/').Split('/').Last(),
                Url = ctx.Request.Url.ToString(),
                BodyLength = (int)body.Length,
                Form = ctx.Request.HasEntityBody && (ctx.Request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded")
                    ? HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body.ToArray()))
                    : new NameValueCollection()
            };
            lock (Calls) Calls.Add(call);
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + ctx.Request.HttpMethod + " " + call.Url);
            Func<VendorCall, string> answer;
            ctx.Response.StatusCode = Answers.TryGetValue(call.Endpoint, out answer) ? 200 : 404;
            var bytes = Encoding.UTF8.GetBytes(answer != null ? answer(call) : "");
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        public List<VendorCall> CallsTo(string endpoint)
        {
            lock (Calls) return Calls.Where(c => c.Endpoint == endpoint).ToList();
        }

        public void Dispose()
        {
            listener.Close();
        }

        static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8740/";
            using (new VendorServer(prefix))
            {
                Console.WriteLine("vendor services stand-in on " + prefix);
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
