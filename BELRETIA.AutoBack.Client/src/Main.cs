/*
 * A tray-based window that shows the backup service's state and backup records and lets the user
 * start or stop the backup task. Outgoing calls reach the service as HTTP GETs built from
 * ServiceHttpHost plus sign=..., and the service calls back through the WCF host and HTTP listener
 * opened on Load. OnHttpRequest dispatches each incoming sign to a handler that raises a balloon,
 * plays a sound, or reloads the state or the records. Handlers can run off the UI thread, so every
 * control update goes through OnUi. When started with the fromservice argument, the window hides
 * once shown and only the tray icon stays.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Windows.Forms;
using BELRETIAConnectState = BELRETIA.AutoBack.Client.BELRETIAWindowsService.BELRETIAConnectState;
using BELRETIA.AutoBack.Client.Properties;
using BELRETIA.DB.Library;
using BELRETIA.WinService.Logics;
using BRIVEVEL.Utility.Library;

namespace BELRETIA.AutoBack.Client
{
    /// <summary>
    /// 客户端主窗体：显示服务状态和备份记录，托盘气泡通知，通过服务启动和停止备份任务
    /// </summary>
    internal class Main : Form
    {
        /// <summary>
        /// 服务的http地址，后接sign=...
        /// </summary>
        static readonly string ServiceHttpHost = ConfigurationManager.AppSettings["ServiceHttpHost"] ?? "http://127.0.0.1:8735/BELRETIAService/?";

        /// <summary>
        /// 由服务启动(参数fromservice)时只显示托盘图标
        /// </summary>
        readonly bool fromService;

        /// <summary>
        /// Shared by all balloon notices; RefreshState switches its icon between taskbar_ico_green,
        /// taskbar_ico_yellow and taskbar_ico_rad.
        /// </summary>
        internal readonly NotifyIcon notifyIcon = new NotifyIcon();

        internal readonly Label stateLabel = new Label { Dock = DockStyle.Top, Height = 40 };

        internal readonly ListView recordList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };

        readonly Button startButton = new Button { Text = "启动备份任务", Width = 120 };

        readonly Button stopButton = new Button { Text = "停止备份任务", Width = 120 };

        /// <summary>
        /// Stays null when opening fails; FormClosed checks for null before aborting.
        /// </summary>
        ServiceHost wcfHost;

        /// <summary>
        /// Stays null when HttpProvider.Init throws; FormClosed checks for null before closing.
        /// </summary>
        HttpListener httpListener;

        /// <summary>
        /// 最近一次读取的服务状态
        /// </summary>
        internal BELRETIAConnectState State { get; private set; }

        /// <summary>
        /// Used when there are no arguments, so fromService is false and the window stays visible.
        /// </summary>
        public Main() : this(new string[0])
        {
        }

        public Main(string[] args)
        {
            // Contains compares whole array elements with case-sensitive equality, so
            // "fromservice" must be an argument on its own.
            fromService = args.Contains("fromservice");
            Text = "账友通自动备份";
            Icon = Resources.taskbar_ico_green;
            Size = new Size(720, 480);
            recordList.Columns.Add("账套", 160);
            recordList.Columns.Add("备份文件", 260);
            recordList.Columns.Add("备份时间", 150);
            recordList.Columns.Add("备注", 120);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36 };
            buttons.Controls.Add(startButton);
            buttons.Controls.Add(stopButton);
            // The Fill list is added before the Top label and Bottom button bar; WinForms docks
            // the last-added controls first, so the label and buttons take their edges and the
            // list fills what remains.
            Controls.Add(recordList);
            Controls.Add(stateLabel);
            Controls.Add(buttons);

            notifyIcon.Icon = Resources.taskbar_ico_green;
            notifyIcon.Text = Text;
            notifyIcon.Visible = true;
            // Brings the window back after it was hidden for fromservice or minimised.
            notifyIcon.DoubleClick += (s, e) => { Show(); WindowState = FormWindowState.Normal; };
            startButton.Click += (s, e) => StartBackUpTask();
            stopButton.Click += (s, e) => StopBackUpTask();
            // On Load the handle exists and this runs on the UI thread, so OnUi inside
            // RefreshState runs inline and sets LiteDBHelper.BELRETIAPath before
            // RefereshBackUpRecords reads the records.
            Load += (s, e) =>
            {
                OpenHosts();
                RefreshState();
                RefereshBackUpRecords();
            };
            Shown += (s, e) =>
            {
                // Runs after the form first becomes visible, leaving only the tray icon in the
                // fromservice case.
                if (fromService) Hide();
            };
            FormClosed += (s, e) =>
            {
                notifyIcon.Visible = false;
                // Closing the listener makes the pending callback's EndGetContext throw, which
                // OnHttpRequest catches before it returns.
                if (httpListener != null) httpListener.Close();
                if (wcfHost != null) wcfHost.Abort();
            };
        }

        /// <summary>
        /// 启动供服务调用的WCF服务和http监听
        /// </summary>
        void OpenHosts()
        {
            // Each host is opened in its own try, so a WCF failure does not stop the HTTP listener
            // from opening; failures are only logged and leave the field null.
            try
            {
                wcfHost = new ServiceHost(typeof(WCFService));
                wcfHost.Open();
            }
            catch (Exception ex)
            {
                Log.WriteLog("客户端WCF服务启动失败:" + ex.Message);
            }
            try
            {
                // The trailing '?' is removed because HttpListener prefixes must end with '/',
                // which the default ClientHttpHost then does.
                httpListener = HttpProvider.Init(CommParams.ClientHttpHost.TrimEnd('?'), OnHttpRequest);
            }
            catch (Exception ex)
            {
                Log.WriteLog("客户端http监听启动失败:" + ex.Message);
            }
        }

        void OnHttpRequest(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = httpListener.EndGetContext(ar);
                // The next receive is queued before this request is handled, so later requests are
                // accepted while this one runs; once the listener is closed, either call throws
                // and the chain of callbacks ends.
                httpListener.BeginGetContext(OnHttpRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            var query = context.Request.QueryString;
            try
            {
                // An unknown or missing sign matches no case and still gets the "ok" reply.
                switch (query["sign"])
                {
                    case "ShowBackUpTaskNotifyIcon":
                        // Missing parameters convert to 0 and false, so a request without category
                        // or result shows a failed backup; text that is not a number or a bool
                        // throws and is logged below.
                        ShowBackUpTaskNotifyIcon(Convert.ToInt32(query["category"]), Convert.ToBoolean(query["result"]));
                        break;
                    case "RefereshBackUpRecords":
                        RefereshBackUpRecords();
                        break;
                    case "PlayBackUpFailSound":
                        SetPlayBackUpFailSound();
                        break;
                    case "ShowPlusTaskNotifyIcon":
                        ShowPlusTaskNotifyIcon(Convert.ToInt32(query["category"]));
                        break;
                    case "WeixinMsgSendFail":
                        ShowNotice("微信提醒发送失败，请检查网络");
                        break;
                    case "ServerLinkFail":
                        ShowNotice("服务器连接失败，备份消息未能发送");
                        break;
                    case "ChangeNotifyShowText":
                        // m is inserted as sent, so when it is absent the number in the text is
                        // simply empty.
                        ShowNotice("正在备份第" + query["m"] + "个账套");
                        break;
                    case "RefreshBELRETIASize":
                        RefreshState();
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("客户端http请求处理异常:" + ex.Message);
            }
            // The reply is "ok" whenever a context was obtained, even if a handler threw, so the
            // caller cannot tell from it whether the notice appeared.
            var bytes = Encoding.UTF8.GetBytes("ok");
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// 在窗体线程上执行
        /// </summary>
        void OnUi(Action action)
        {
            // Before the handle exists InvokeRequired is false, so the action runs on the calling
            // thread; otherwise BeginInvoke queues it without waiting, so listener threads return
            // at once.
            if (IsHandleCreated && InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }

        /// <summary>
        /// 托盘气泡
        /// </summary>
        internal void ShowNotice(string text, ToolTipIcon icon = ToolTipIcon.Info)
        {
            OnUi(() =>
            {
                notifyIcon.BalloonTipTitle = Text;
                notifyIcon.BalloonTipText = text;
                notifyIcon.BalloonTipIcon = icon;
                // 5000 is the requested display time in milliseconds; Windows may keep the balloon
                // for a different time.
                notifyIcon.ShowBalloonTip(5000);
            });
        }

        public void ShowBackUpTaskNotifyIcon(int category, bool result)
        {
            // Category 1 means the task has started and ignores result; any other category, for
            // example 2 with result false, shows the failure text with the error icon.
            if (category == 1)
                ShowNotice("备份任务开始执行");
            else
                ShowNotice(result ? "备份任务执行完成" : "备份任务执行失败", result ? ToolTipIcon.Info : ToolTipIcon.Error);
        }

        public void ShowPlusTaskNotifyIcon(int category)
        {
            ShowNotice(category == 1 ? "正在写入加强版账友通" : "加强版账友通写入完成");
        }

        public void SetPlayBackUpFailSound()
        {
            ShowNotice("备份失败", ToolTipIcon.Error);
            try
            {
                // The balloon comes first, so it appears even when the sound fails; Play returns
                // without waiting for the sound to finish.
                new SoundPlayer(Resources.sound_backupfail).Play();
            }
            catch (Exception ex)
            {
                Log.WriteLog("播放备份失败声音出错:" + ex.Message);
            }
        }

        /// <summary>
        /// 调用服务的http接口
        /// </summary>
        static string CallService(string sign)
        {
            // ServiceHttpHost ends with '?', so sign "GetBELRETIAState" produces the query
            // ?sign=GetBELRETIAState.
            return HttpHelper.HttpGet(ServiceHttpHost + "sign=" + sign, 30000);
        }

        /// <summary>
        /// 读取服务状态(账友通、数据库、备份任务)
        /// </summary>
        internal void RefreshState()
        {
            // The service is called on the caller's thread. State is set even when parsing yields
            // null, so a null State means the last read returned no state.
            var state = JsonHelper.JsonToObject<BELRETIAConnectState>(CallService("GetBELRETIAState"));
            State = state;
            OnUi(() =>
            {
                // A null state is shown as an unconnected service with the taskbar_ico_rad icon.
                if (state == null)
                {
                    stateLabel.Text = "备份服务未连接";
                    notifyIcon.Icon = Resources.taskbar_ico_rad;
                    return;
                }
                // The drive name is copied only when present, so the previous path stays when the
                // device reports none.
                if (!string.IsNullOrEmpty(state.BELRETIADriveName))
                    LiteDBHelper.BELRETIAPath = state.BELRETIADriveName;
                stateLabel.Text = (state.BELRETIAState ? "账友通已连接 " + state.BELRETIADriveName : "账友通未连接")
                    + "，数据库" + (state.DBState ? "已连接" : "未连接")
                    + "，备份任务" + (state.BELRETIARunState ? "运行中" : "未启动");
                // The icon is green only when both the device and the database are connected; the
                // task's run state does not change the colour.
                notifyIcon.Icon = state.BELRETIAState && state.DBState ? Resources.taskbar_ico_green : Resources.taskbar_ico_yellow;
            });
        }

        public void RefereshBackUpRecords()
        {
            // Records are read on the caller's thread and sorted newest first before they are
            // handed to the UI thread.
            var records = LiteDBHelper.GetRecords().OrderByDescending(c => c.BackUpTimer).ToList();
            OnUi(() =>
            {
                // BeginUpdate and EndUpdate suppress redrawing while the list is cleared and
                // refilled.
                recordList.BeginUpdate();
                recordList.Items.Clear();
                foreach (var record in records)
                    recordList.Items.Add(new ListViewItem(new[] { record.DbName, record.DbBackUpName, record.BackUpTimer.ToString("yyyy-MM-dd HH:mm:ss"), record.Remark }));
                recordList.EndUpdate();
            });
        }

        internal string StartBackUpTask()
        {
            // The service answers "ok" on success; any other reply is shown word for word as the
            // notice. The state is then read again so the label shows the new run state.
            var result = CallService("StartBackUpTask");
            ShowNotice(result == "ok" ? "备份任务已启动" : result);
            RefreshState();
            return result;
        }

        internal string StopBackUpTask()
        {
            var result = CallService("StopBackUpTask");
            // Success is the text "True", the form a bool takes as a string; any other reply,
            // including an empty one, counts as failure.
            ShowNotice(result == "True" ? "备份任务已停止" : "停止备份任务失败");
            RefreshState();
            return result;
        }
    }
}
