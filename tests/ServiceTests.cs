/*
 * Runs one WinService as a host would, through OnStart and OnStop, and checks it over its HTTP
 * sign address on port 8735 and its WCF endpoint on port 8733. The vendor and client addresses are
 * served by VendorServer listeners that record each call and give set answers, so tests read what
 * the service sent. RunningService is shared by every test in the "running service" collection, so
 * each test clears the recorded calls first and writes settings with Set, which waits until the
 * value reads back.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using BELRETIA.Config.Library;
using BELRETIA.DB.Library;
using BELRETIA.WinService;
using BRIVEVEL.Utility.Library;
using VendorServices;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The vendor services' stand-in and a listener at the client's address, on the addresses the
    /// shipped App.config names.
    /// </summary>
    public class Stands : IDisposable
    {
        public readonly VendorServer Vendor = new VendorServer("http://127.0.0.1:8740/");

        public readonly VendorServer Client = new VendorServer("http://127.0.0.1:8736/BELRETIAClient/");

        public Stands()
        {
            // Calls under BELRETIAClient get "ok".
            Client.Answers["BELRETIAClient"] = c => "ok";
        }

        internal static void Call(WinService service, string method, params object[] args)
        {
            // OnStart and OnStop are protected members of ServiceBase, so they are called through
            // reflection.
            typeof(ServiceBase).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
        }

        /// <summary>
        /// Polls every 100 ms until ok holds or ms runs out, then asks once more, so a condition
        /// met right at the deadline still passes; the default wait is 20 s.
        /// </summary>
        public static bool Until(Func<bool> ok, int ms = 20000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!ok() && DateTime.Now < end) Thread.Sleep(100);
            return ok();
        }

        public void Dispose()
        {
            Vendor.Dispose();
            Client.Dispose();
        }
    }

    /// <summary>
    /// One service started as mono-service starts it (a process hosts one), with the vendor
    /// stand-in, for the tests of the service and of the client.
    /// </summary>
    public class RunningService : IDisposable
    {
        public readonly VendorServer Vendor = new VendorServer("http://127.0.0.1:8740/");

        internal readonly WinService Service = new WinService();

        /// <summary>
        /// The server time and the cloud id and key were asked for at start.
        /// </summary>
        public readonly bool FetchedAtStart;

        public RunningService()
        {
            // Starts with no arguments, then waits until the HTTP listener answers GetTime, since
            // every sign the tests send needs it.
            Stands.Call(Service, "OnStart", new object[] { new string[0] });
            Stands.Until(() => Sign("GetTime").StartsWith("服务当前时间"));
            // True only if both calls reached the vendor within 20 s of start; a test asserts it,
            // so the constructor does not fail on it.
            FetchedAtStart = Stands.Until(() => Vendor.CallsTo("GetServerTime").Count > 0 && Vendor.CallsTo("GetBELRETIACloudIdInfo").Count > 0);
        }

        public string Sign(string sign)
        {
            // A sign is a GET with a 60 s timeout; the answer text is returned as is.
            return HttpHelper.HttpGet("http://127.0.0.1:8735/BELRETIAService/?sign=" + sign, 60000);
        }

        public void Dispose()
        {
            // OnStop runs while the vendor listener still answers.
            Stands.Call(Service, "OnStop");
            Vendor.Dispose();
        }
    }

    [CollectionDefinition("running service")]
    public class RunningServiceCollection : ICollectionFixture<RunningService>
    {
    }

    /// <summary>
    /// A listener at the client's address in place of the client.
    /// </summary>
    public class ClientStandIn : IDisposable
    {
        public readonly VendorServer Client = new VendorServer("http://127.0.0.1:8736/BELRETIAClient/");

        public ClientStandIn()
        {
            Client.Answers["BELRETIAClient"] = c => "ok";
        }

        public void Dispose()
        {
            Client.Dispose();
        }
    }

    [Collection("running service")]
    public class ServiceTests : CleanBase, IClassFixture<ClientStandIn>
    {
        readonly RunningService run;

        readonly VendorServer client;

        public ServiceTests(RunningService run, ClientStandIn client)
        {
            this.run = run;
            this.client = client.Client;
            // The service and both listeners outlive a test, so calls left from an earlier test
            // would match later CallsTo checks.
            run.Vendor.Calls.Clear();
            this.client.Calls.Clear();
        }

        /// <summary>
        /// Sets a setting and waits until it reads back: the running service's timers use the
        /// same settings file while each test starts from none.
        /// </summary>
        static void Set(string key, object value)
        {
            Assert.True(Stands.Until(() =>
            {
                // Writes again on each try, as a timer may save the file over the value before it
                // reads back; the key is the failure message.
                AutoBackConfig.UpdateAutoBackConfig(key, value);
                return Equals(typeof(AutoBackConfig).GetProperty(key).GetValue(AutoBackConfig.GetAutoBackConfig()), value);
            }, 5000), key);
        }

        /// <summary>
        /// Starts the interval rule's task, whose run begins at once when asked.
        /// </summary>
        void StartIntervalTask()
        {
            Set("M1", false);
            Assert.Equal("ok", run.Sign("StartBackUpTask"));
            // With M1 off and the other rules at their defaults, the started rule must be the
            // interval one.
            Assert.Equal((int)BackUpRule.间隔时间备份, LiteDBHelper.GetNextBackUpTimeLastOne().BackUpRule);
        }

        static IWCFService Wcf()
        {
            // A new channel per call, on the basic HTTP binding.
            return new ChannelFactory<IWCFService>(new BasicHttpBinding(), "http://127.0.0.1:8733/BELRETIAService/WCF").CreateChannel();
        }

        [Fact]
        public void AnswersStateOverHttpAndWcfWithoutTheKey()
        {
            Assert.StartsWith("服务当前时间:" + DateTime.Now.ToString("yyyy-MM-dd"), run.Sign("GetTime"));
            var state = JsonHelper.JsonToObject<BELRETIA.WinService.Logics.BELRETIAConnectState>(run.Sign("GetBELRETIAState"));
            Assert.False(state.BELRETIAState);
            // Without a key the state reads false with an empty drive name, over HTTP and WCF
            // alike.
            Assert.Equal("", state.BELRETIADriveName);
            Assert.False(Wcf().GetBELRETIAState().BELRETIAState);
            Assert.True(run.FetchedAtStart);
            // a page of another origin in a browser does not get to read the answer
            var request = System.Net.WebRequest.Create("http://127.0.0.1:8735/BELRETIAService/?sign=GetBELRETIAState");
            request.Headers["Origin"] = "http://localhost:9";
            using (var response = request.GetResponse()) Assert.Null(response.Headers["Access-Control-Allow-Origin"]);
        }

        [Fact]
        public void StartBackUpTaskForEachRule()
        {
            Set("M1_1", 23);
            Set("M1_2", 59);
            Assert.Equal("ok", run.Sign("StartBackUpTask"));
            var next = LiteDBHelper.GetNextBackUpTimeLastOne();
            Assert.Equal((int)BackUpRule.按时间备份, next.BackUpRule);
            // The time rule at 23:59 yields a next time at 23:59, and that row's code is then sent
            // to the vendor.
            Assert.Equal(new[] { 23, 59 }, new[] { next.NextBackUpdateTime.Hour, next.NextBackUpdateTime.Minute });
            Assert.True(Stands.Until(() => run.Vendor.CallsTo("SaveNextBackUpTime").Any(c => c.Form["code"] == next.Code.ToString())));

            Set("M1", false);
            Set("M2", true);
            // The weekly rule with no day checked is refused; with M2_3 set the next time falls on
            // a Wednesday.
            Assert.Equal("请选择星期", run.Sign("StartBackUpTask"));
            Set("M2_3", true);
            Assert.Equal("ok", Wcf().StartBackUpTask());
            Assert.Equal(DayOfWeek.Wednesday, LiteDBHelper.GetNextBackUpTimeLastOne().NextBackUpdateTime.DayOfWeek);

            Set("M2", false);
            Set("M3", true);
            Set("M3_1", 32);
            Assert.Equal("日期选择不正确,建议选择的日期不超过28日", run.Sign("StartBackUpTask"));

            Set("M3", false);
            Set("M4_1", 2);
            Set("M4_2", 30);
            var before = DateTime.Now;
            Assert.Equal("ok", run.Sign("StartBackUpTask"));
            var interval = LiteDBHelper.GetNextBackUpTimeLastOne();
            Assert.Equal((int)BackUpRule.间隔时间备份, interval.BackUpRule);
            // 2 h 30 is 150 minutes after the call, bounded by the times taken before and after
            // it.
            Assert.InRange(interval.NextBackUpdateTime, before.AddMinutes(150), DateTime.Now.AddMinutes(150));
            Assert.Equal(BackUpRule.间隔时间备份, LiteDBHelper.GetLastBackUpTime().BackUpRule);
        }

        [Fact]
        public void StopBackUpTaskWithoutTheKeyWritesRunState()
        {
            Assert.Equal("ok", run.Sign("StartBackUpTask"));
            Assert.Equal("True", run.Sign("StopBackUpTask"));
            Assert.Equal("False", File.ReadAllText(Base + "RunState.txt"));
            Assert.True(Wcf().StopBackUpTask());
        }

        [Fact]
        public void RunWithoutTheKeyEndsWithKeyNotConnected()
        {
            Set("P7", true);
            StartIntervalTask();
            // a run with no pending schedule record still ends as the code says
            for (NextBackUpTime pending; (pending = LiteDBHelper.GetNextBackUpTimeLastOne()) != null; LiteDBHelper.DeleteNextBackupTimeOverDate())
            {
                pending.CreateTime = DateTime.Today.AddDays(-40);
                LiteDBHelper.UpdateNextBackUpTime(pending);
            }
            Assert.Equal("ok", run.Sign("RunStartBackUpMethod"));
            // With no key the run ends by sending the fail message with its cause, asking the
            // client to play the fail sound and logging the end.
            Assert.True(Stands.Until(() => run.Vendor.CallsTo("SendBELRETIABackUpFailMessage").Any(c => c.Form["failcause"] == "账友通未连接")));
            Assert.True(Stands.Until(() => client.Calls.Any(c => c.Url.Contains("sign=PlayBackUpFailSound"))));
            Assert.True(Stands.Until(() => LogText("RunLog-").Contains("账友通未连接,结束本次备份")));
        }

        [Fact]
        public void UnansweredMessageIsSentAgainUntilLost()
        {
            Set("P7", true);
            // "busy" is not a final answer, so the message stays queued and is sent again with the
            // same nextbackupcode.
            run.Vendor.Answers["SendBELRETIABackUpFailMessage"] = c => "busy";
            try
            {
                StartIntervalTask();
                Assert.Equal("ok", run.Sign("RunStartBackUpMethod"));
                Assert.True(Stands.Until(() => run.Vendor.CallsTo("SendBELRETIABackUpFailMessage").Count >= 2));
                var calls = run.Vendor.CallsTo("SendBELRETIABackUpFailMessage");
                Assert.Equal(calls[0].Form["nextbackupcode"], calls[1].Form["nextbackupcode"]);

                // the twentieth send without a final answer loses the message, and the client is told
                foreach (var message in run.Service.SendMessageList.ToArray().Where(m => m.Method == "SendBELRETIABackUpFailMessage"))
                    message.Count = 19;
                Assert.True(Stands.Until(() => client.Calls.Any(c => c.Url.Contains("sign=ServerLinkFail"))));
            }
            finally
            {
                // The vendor listener is shared by the collection, so its answer goes back to
                // "true" even when the test fails.
                run.Vendor.Answers["SendBELRETIABackUpFailMessage"] = c => "true";
            }
        }

        [Fact]
        public void UpdateConnStringAndClientWatchdog()
        {
            AutoBackConfig.SaveConnstring("Data Source=127.0.0.1,1;");
            Assert.Equal("ok", run.Sign("UpdateConnString"));
            Wcf().UpdateConnString("Data Source=127.0.0.1,1;");
            // Category 1 starts the watchdog that calls CheckClientState; category 0 over WCF
            // stops it.
            Assert.Equal("ok", run.Sign("StartCheckClientState&category=1"));
            Assert.True(Stands.Until(() => client.Calls.Any(c => c.Url.Contains("sign=CheckClientState"))));
            Wcf().StartCheckClientState(0);
            // Half a second lets calls already under way land before the clear; no call in the
            // next 3.5 s shows the watchdog stopped.
            Thread.Sleep(500);
            client.Calls.Clear();
            Thread.Sleep(3500);
            Assert.Empty(client.Calls);
        }

        [Fact]
        public void UploadLogFilesNeedsTheKeysSerial()
        {
            Log.WriteLog("a log line");
            // The running service holds no key serial, so the upload logs its error and never
            // calls UploadLogFileState.
            Wcf().UploadLogFiles();
            Assert.True(Stands.Until(() => LogText("RunLog-").Contains("RunLog文件上传出错")));
            Assert.Empty(run.Vendor.CallsTo("UploadLogFileState"));
        }
    }

    public class ServiceStopTests : CleanBase, IClassFixture<Stands>
    {
        readonly Stands stands;

        public ServiceStopTests(Stands stands)
        {
            this.stands = stands;
        }

        [Fact]
        public void StopPostsOfflineStateAndLogs()
        {
            var service = new WinService();
            // A WinService that was never started is stopped; it must still post category 2 to
            // SendBELRETIAOnlineState and log the stop.
            Stands.Call(service, "OnStop");
            Assert.True(Stands.Until(() => stands.Vendor.CallsTo("SendBELRETIAOnlineState").Any(c => c.Form["category"] == "2")));
            Assert.Contains("服务停止", LogText("RunLog-"));
        }
    }
}
