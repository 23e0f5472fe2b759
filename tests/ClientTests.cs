/*
 * Drives the backup client's Main window, opened once per test class by the ClientWindow fixture,
 * by three routes: sign requests to the client's HTTP endpoint on port 8736, a WCF channel on port
 * 8734, and direct calls on the form. Results are read from the notify icon's balloon text, the
 * record list and the state label. Waits go through Stands.Until because the form updates on its
 * own thread. The RunningService comes from the "running service" collection, so these tests share
 * it with the other classes in that collection and do not run in parallel with them.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using BELRETIA.AutoBack.Client;
using BELRETIA.DB.Library;
using BELRETIA.WinService;
using BRIVEVEL.Utility.Library;
using VendorServices;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The client's window opened as Program opens it (on the display run-tests.sh gives).
    /// </summary>
    public class ClientWindow : IDisposable
    {
        /// <summary>
        /// Assigned on the UI thread, not in the constructor; the tests read it only after the
        /// constructor's wait on CheckClientState has returned.
        /// </summary>
        internal Main Form;

        readonly Thread ui;

        public ClientWindow()
        {
            // Windows Forms needs the form created and its message loop run on one thread, so the
            // window gets a dedicated thread rather than the test thread.
            ui = new Thread(() =>
            {
                Form = new Main(new[] { "fromservice" });
                // Program's Client property is static and non-public, so reflection sets it to
                // this form, and anything reading Program.Client gets this window.
                typeof(Main).Assembly.GetType("BELRETIA.AutoBack.Client.Program").GetProperty("Client", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Form);
                Application.Run(Form);
            });
            // The apartment state must be set before Start, because Windows Forms controls require
            // STA.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Construction blocks until the client's endpoint answers "ok", so no test runs before
            // the window serves requests.
            Stands.Until(() => Client("CheckClientState") == "ok");
        }

        public static string Client(string sign)
        {
            return HttpHelper.HttpGet("http://127.0.0.1:8736/BELRETIAClient/?sign=" + sign, 10000);
        }

        public void Dispose()
        {
            // Close has to run on the UI thread, so it is invoked there; closing the form ends
            // Application.Run and lets the thread finish, and Join waits up to ten seconds for
            // that.
            Form.Invoke(new Action(Form.Close));
            ui.Join(10000);
        }
    }

    [Collection("running service")]
    public class ClientTests : CleanBase, IClassFixture<ClientWindow>
    {
        readonly RunningService run;

        readonly Main form;

        public ClientTests(RunningService run, ClientWindow window)
        {
            this.run = run;
            form = window.Form;
        }

        string Balloon => form.notifyIcon.BalloonTipText;

        [Fact]
        public void SecondStartReturnsWithoutAWindow()
        {
            // A mutex created as owned belongs to the thread that created it and must be released
            // by that same thread, so a second thread takes the application's mutex name and holds
            // it until release is set.
            var held = new ManualResetEvent(false);
            var release = new ManualResetEvent(false);
            var other = new Thread(() =>
            {
                bool created;
                var mutex = new Mutex(true, "BELRETIA.AutoBack.Client.exe", out created);
                held.Set();
                release.WaitOne();
                mutex.ReleaseMutex();
            });
            other.Start();
            // Waiting for held makes Program.Main run while the name is taken, as it would be on a
            // second start of the client.
            held.WaitOne();
            var program = typeof(Main).Assembly.GetType("BELRETIA.AutoBack.Client.Program");
            var client = program.GetProperty("Client", BindingFlags.NonPublic | BindingFlags.Static);
            var before = client.GetValue(null);
            program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            // Client still being the same object shows that Main returned without putting a new
            // window in its place.
            Assert.Same(before, client.GetValue(null));
            release.Set();
            other.Join();
        }

        [Fact]
        public void AnswersEverySignTheServiceSends()
        {
            // LiteDBHelper is pointed at Base before the insert, and the service is then asked to
            // refresh so the window's list should show the one record; the count is read through
            // Invoke because recordList belongs to the UI thread.
            LiteDBHelper.BELRETIAPath = Base;
            LiteDBHelper.InsertRecord(new BackUpRecord { Id = Guid.NewGuid(), DbName = "A", DbBackUpName = "a.bak", BackUpTimer = DateTime.Now });
            run.Service.RefereshBackUpRecords();
            Assert.True(Stands.Until(() => (int)form.Invoke(new Func<int>(() => form.recordList.Items.Count)) == 1));

            // Each pair is a sign, with any extra query parameters, and the balloon text expected
            // once the client has answered "ok".
            var notices = new[]
            {
                Tuple.Create("ShowBackUpTaskNotifyIcon&category=2&result=False", "备份任务执行失败"),
                Tuple.Create("ShowPlusTaskNotifyIcon&category=1", "正在写入加强版账友通"),
                Tuple.Create("PlayBackUpFailSound", "备份失败"),
                Tuple.Create("WeixinMsgSendFail", "微信提醒发送失败，请检查网络"),
                Tuple.Create("ServerLinkFail", "服务器连接失败，备份消息未能发送"),
                Tuple.Create("ChangeNotifyShowText&category=1&m=3", "正在备份第3个账套"),
            };
            foreach (var notice in notices)
            {
                Assert.Equal("ok", ClientWindow.Client(notice.Item1));
                // On failure the message names the sign and shows the balloon text actually
                // present.
                Assert.True(Stands.Until(() => Balloon == notice.Item2), notice.Item1 + ": " + Balloon);
            }
            // RefreshBELRETIASize is only required to answer "ok"; BELRETIAState is expected to be
            // false afterwards.
            Assert.Equal("ok", ClientWindow.Client("RefreshBELRETIASize"));
            Assert.False(form.State.BELRETIAState);
        }

        [Fact]
        public void WcfOperationsReachTheWindow()
        {
            // The channel uses the service's IWCFService contract over BasicHttpBinding, so each
            // call below goes through WCF to the endpoint under BELRETIAClient/WCF.
            var wcf = new ChannelFactory<BELRETIA.WinService.AutoBackUpService.IWCFService>(new BasicHttpBinding(), "http://127.0.0.1:8734/BELRETIAClient/WCF").CreateChannel();
            Assert.True(wcf.CheckClientState());
            // The service in this process resets the key's drive path while no key is in; the
            // client hands over whatever its configuration holds.
            Assert.Equal(BELRETIA.Config.Library.AutoBackConfig.Connstring, wcf.GetConnstring());
            wcf.ShowBackUpTaskNotifyIcon(1, true);
            Assert.True(Stands.Until(() => Balloon == "备份任务开始执行"));
            wcf.ShowPlusTaskNotifyIcon(0);
            Assert.True(Stands.Until(() => Balloon == "加强版账友通写入完成"));
            wcf.PlayBackUpFailSound();
            Assert.True(Stands.Until(() => Balloon == "备份失败"));
            // DoWork and RefereshBackUpRecords are only required not to throw.
            wcf.DoWork();
            wcf.RefereshBackUpRecords();
        }

        [Fact]
        public void ShowsStateAndStartsAndStopsTheTaskThroughTheService()
        {
            // stateLabel is read through Invoke because it belongs to the UI thread; the run-state
            // flag changes at once but the label only later, hence the waits.
            Func<string> label = () => (string)form.Invoke(new Func<string>(() => form.stateLabel.Text));
            Assert.Equal("ok", form.StartBackUpTask());
            Assert.True(form.State.BELRETIARunState);
            Assert.True(Stands.Until(() => label().Contains("备份任务运行中")), label());
            // StopBackUpTask answers with the string "True", not "ok".
            Assert.Equal("True", form.StopBackUpTask());
            Assert.False(form.State.BELRETIARunState);
            Assert.True(Stands.Until(() => label() == "账友通未连接，数据库未连接，备份任务未启动"), label());
        }
    }
}
