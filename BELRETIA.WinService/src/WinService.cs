/*
 * Runs as a Windows service that waits for a USB key to be plugged in and verified, then sets up
 * and runs scheduled SQL Server database backups. OnStart registers a USB listener and calls Init,
 * which opens a WCF host and starts polling timers: key state every 3 seconds, database connection
 * every second and then every 3 seconds, client state and message resend. The key-state tick reads
 * BELRETIAState, which fills the serial, drive, secret and Plus flag through GetBELRETIAUnilState.
 * On the first tick where the key is ready, the tick runs the one-time startup work and may start
 * the backup timer through LoopBackUpDataBase; on the next tick it disposes itself. DBState is
 * forced false while the key is not ready, and OnStop stops and disposes whichever timers were
 * created.
 */
using Microsoft.Win32;
using BRIVEVEL.MSSQL.Library;
using BRIVEVEL.Utility.Library;
using BRIVEVEL.Utility.WinForm.Library;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Timers;
using BELRETIA.DB.Library;
using System.Configuration.Install;
using BELRETIA.WinService.Logics;
using System.Collections.Concurrent;
using System.Threading;
using BELRETIA.USB.Library;
using System.Data.SqlClient;
using BRIVEVEL.Utility;
using BELRETIA.USBPlus.Library;
using System.Management;
using Ionic.Zip;
using BELRETIA.WinService.AutoBackUpService;
namespace BELRETIA.WinService
{
    partial class WinService : ServiceBase
    {
        public Guid ServiceId { get; set; }

        /// <summary>
        /// Set to true on the first state-timer tick that finds the key ready; once true, the state
        /// timer disposes itself on its next tick.
        /// </summary>
        bool IsInitialized { get; set; }


        /// <summary>
        /// Returns the last non-empty serial: while ZYTSN holds a value it is copied into
        /// _ZYTSN_Temp, and after ZYTSN is cleared on key removal the previous serial is still
        /// returned; before any key is seen it returns "".
        /// </summary>
        string ZYTSN_Temp
        {
            get
            {
                if (!string.IsNullOrEmpty(ZYTSN))
                {
                    _ZYTSN_Temp = ZYTSN;
                }
                return _ZYTSN_Temp;
            }
           
        }

        string _ZYTSN_Temp = "";

        #region 账友通U盘状态   
/// <summary>
/// 账友通U盘序列号
/// </summary>
        string ZYTSN { get; set; }

        private string _BELRETIADriveName;
        /// <summary>
/// 账友通U盘盘符
/// </summary>
        string BELRETIADriveName {
            get
            {
                return _BELRETIADriveName;
            }
            // The setter pushes the derived path to AutoBackConfig and LiteDBHelper on every
            // assignment, even when the value is unchanged, so both always follow the current
            // drive letter; for example "E" publishes "E:\".
            set
            {
                if (_BELRETIADriveName != value)
                {
                    _BELRETIADriveName = value;
                }
                // Both static holders are updated after the field, because BELRETIADrivePath reads
                // the field just assigned.
                BELRETIA.Config.Library.AutoBackConfig.BELRETIAPath = BELRETIADrivePath;
                LiteDBHelper.BELRETIAPath = BELRETIADrivePath;
            }
        }

        /// <summary>
        /// Drive letter plus ":\"; when the drive name is empty the result is just ":\".
        /// </summary>
        string BELRETIADrivePath
        {
            get
            {
                return BELRETIADriveName + ":\\";
            }
        }

        /// <summary>
        /// 账友通U盘密钥
        /// </summary>
        string BELRETIASercet { get; set; }

        /// <summary>
        ///  当前U盘是否账友通Plus卡
        /// </summary>
        bool IsPlus { get; set; }

        /// <summary>
        /// Written only by GetBELRETIAUnilState, together with ZYTSN, BELRETIADriveName,
        /// BELRETIASercet and IsPlus, so these five describe the same key.
        /// </summary>
        private bool _BELRETIAState;
        /// <summary>
        /// 账友通U盘是否就绪
        /// </summary>
        bool BELRETIAState {
            get {
                // Reading BELRETIAState polls the key again only while it is not ready. Once it is
                // ready, it stays true until GetBELRETIAUnilState is called with isReset.
                if (!_BELRETIAState)
                {
                    GetBELRETIAUnilState();
                }
                return _BELRETIAState;
            }
        }

        /// <summary>
        /// 账友通备份服务器运行状态
        /// </summary>
        bool BELRETIARunState { get; set; }

        /// <summary>
        /// 账友通客户端服务器备份状态
        /// </summary>
        bool BELRETIABackTaskRunState { get; set; }

        /// <summary>
        /// 账友通客户端服务器备份状态
        /// </summary>
        BELRETIA.Config.Library.AutoBackConfig BELRETIABackTaskRunBackConfig { get; set; }

        /// <summary>
        /// Polls the key every 3000 ms until the first-time initialization has run.
        /// </summary>
        MillisecondTimer BELRETIAStateTimer { get; set; }

        #endregion

        #region 数据库连接状态

/// <summary>
/// True only after MSSQLHandler.TestConn succeeds on the cached connection string; set false
/// whenever the key is not ready or the test throws.
/// </summary>
bool DBState { get; set; }

        System.Net.HttpListener servicehttplistener;

        MillisecondTimer DBStateTimer { get; set; }

        #endregion



        #region 备份声音提示

        bool SoundPlayState { get; set; }

        #endregion



        #region 备份

        /// <summary>
        /// 备份数据库线程
        /// </summary>
        System.Timers.Timer BackUpTimer {
            // Replaced on each LoopBackUpDataBase call; its Elapsed event runs BackUpTimer_Tick on
            // a thread-pool thread.
            get;
            set;
        }

        /// <summary>
        /// The nominal period: 10000 ms for the point, weekly and monthly rules, or the full
        /// interval for the interval rule, while BackUpTimer.Interval may hold a shorter first
        /// delay.
        /// </summary>
        int BackUpTimerInterval { get; set; }

        #endregion


      
   



        #region 账友通用户信息

        UserInfo CloudUserInfo {
            get;
            set;
        }

        /// <summary>
        /// Stopped and disposed in OnStop together with the other timers.
        /// </summary>
        MillisecondTimer UploadFileTimer {
            get;
            set;
        }

        #endregion



        #region Plus数据库同步写入任务



        /// <summary>
        /// U盘文件传输线程
        /// </summary>
        public static Task PlusWriteThread {
            get;
            set;
        }
        /// <summary>
        /// U盘文件传输线程取消
        /// </summary>
        public static CancellationTokenSource PlusWriteThreadTokenSource {
            get;
            set;
        }

        int PlusWriteMinute { get; set; }
        MillisecondTimer PlusWriteTimer { get; set; }

        #endregion

        /// <summary>
        /// Chosen by LoopBackUpDataBase: M1, M2 and M3 are checked in that order, and interval
        /// backup is used when none is set.
        /// </summary>
        BackUpRule BELRETIABackUpRule { get; set; }
        MillisecondTimer ClientStateTimer { get; set; }
        /// <summary>
        /// 当前连接字符串
        /// </summary>
        string DBConnString { get; set; }

        public SynchronizedCollection<SendServerMessage> SendMessageList { get; set; }

        

        AutoBackUpService.WCFServiceClient clientWCFClient = new AutoBackUpService.WCFServiceClient();

        #region 服务端同步备份到本地任务

       /// <summary>
        /// 定时拉取服务器备份文件线程
        /// </summary>
        System.Timers.Timer DownServerBackUpFileTimer {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Its event watcher is removed first in OnStop.
        /// </summary>
        USBWatcher usbWatcher = new BRIVEVEL.Utility.WinForm.Library.USBWatcher();
        /// <summary>
        /// 账友通云ID
        /// </summary>
        internal string BELRETIACloudId { get; set; }
        /// <summary>
        /// 账友通云KEY
        /// </summary>
        internal string BELRETIACloudKey { get; set; }


        bool IsStopShowClient = true;

        System.Timers.Timer ReSendMsgTimer = new System.Timers.Timer();

        SynchronizedCollection<Guid> UploadBackupCloudId = new SynchronizedCollection<Guid>();

        private System.Timers.Timer UploadBackupCloudSyncTimer;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// WCFService.Service is set to this instance because the ServiceHost creates WCFService
        /// objects itself from the type, so the static reference is how they reach this service.
        /// </summary>
        public WinService()
        {
            InitializeComponent();
            BELRETIAPlusHandler.UpdateCodec();
            WCFService.Service = this;
        }

   


        protected override void OnStart(string[] args)
        {

            Log.WriteLog("服务启动○,当前版本：" + BELRETIA.WinService.Logics.CommParams.ClientSoftVersion, true);
            // Boot time is derived by subtracting the milliseconds since system start from the
            // current time; for example 10:00:00 with TickCount 3,600,000 logs 09:00:00.
            Log.WriteLog("系统开机时间◇：" + (DateTime.Now.AddMilliseconds(-Environment.TickCount)).ToString("yyyy-MM-dd HH:mm:ss"), true);


            // The USB listener is registered before Init starts the polling timers.
            SetUsbListener();

            Init();
        }

        /// <summary>
        /// Each timer is null-checked because it exists only once its loop was started;
        /// BackUpTimer, for example, stays null when no backup task was started.
        /// </summary>
        protected override void OnStop()
        {
            Log.WriteLog("服务停止●\r\n---------------", true);
            usbWatcher.RemoveUSBEventWatcher();
            if (DBStateTimer != null)
            {
                DBStateTimer.Stop();
                DBStateTimer.Dispose();
            }
            if (BELRETIAStateTimer != null)
            {
                BELRETIAStateTimer.Stop();
                BELRETIAStateTimer.Dispose();
            }

            if (BackUpTimer != null)
            {
                BackUpTimer.Stop();
                BackUpTimer.Dispose();
            }
            //备份上传线程
            if (UploadFileTimer != null)
            {
                UploadFileTimer.Stop();
                UploadFileTimer.Dispose();
            }
            //Plus同步写入任务
            if (PlusWriteTimer != null)
            {
                PlusWriteTimer.Stop();
                PlusWriteTimer.Dispose();
            }
            if (ClientStateTimer != null)
            {
                ClientStateTimer.Stop();
                ClientStateTimer.Dispose();
            }
            // Closing the host stops the WCF endpoint opened by StartWCFService.
            if (WCFServiceHost != null)
            {
                WCFServiceHost.Close();
            }
            // The stop state is reported last, after the timers and host are shut down.
            SendBELRETIAOnlineState(OnlineStatus.服务停止);
         
        }

        protected override void OnPause()
        {
            Log.WriteLog("服务暂停", true);
            base.OnPause();
        }
        protected override void OnContinue()
        {
            Log.WriteLog("服务继续□", true);
            // Restores the same flag value that Init sets at start.
            IsStopShowClient = true;
            base.OnContinue();
        }

        /// <summary>
        /// This method overrides OnShutdown(). It is called when Windows is shutting down. Code here should perform any work required before the service stops, such as saving state before system shutdown.
        /// </summary>
        protected override void OnShutdown()
        {
            Log.WriteLog("服务: 操作系统即将关闭◆\r\n---------------------------------------------------", true);
            // Unlike OnStop, shutdown only logs and reports the state; it does not stop timers or
            // close the WCF host.
            SendBELRETIAOnlineState(OnlineStatus.操作系统即将关闭);
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Log.WriteLog("服务挂起状态:" + powerStatus.ToString(), true);
            // The power event is only logged; the return value is whatever the base class gives.
            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// 初始化服务运行条件
        /// </summary>
        private void Init()
        {

            // Order matters: leftover temp files are removed before the WCF host opens and before
            // any timer can start a new backup that writes into the same folder.
            ClearBELRETIALogs();

            RegisterHttpListener();

            GetBELRETIAIdKeyAsync();

            IsStopShowClient = true;
            //重启电脑或服务时清理上次的客户端未备份的所有临时文件
            DeleteBELRETIATempFiles();

            //启动通信服务
            StartWCFService();

            //循环扫描U盘状态,检查手动强制数据是否齐全
            LoopCheckBELRETIAState();

            //循环扫描数据库连接状态
            LoopCheckDBState();

            //循环读取客户端状态
            LoopCheckClientState();

            LoopResendMessage();

            //同步服务器到本地时间
            SyncServerTime();
            //删除未上传云成功的备份包文件
            DeleteCloudZipFile();
        }

        /// <summary>
        /// The WCF host that StartWCFService opens; OnStop closes it.
        /// </summary>
        ServiceHost WCFServiceHost;

        /// <summary>
        /// Open is not wrapped, so if it throws, the exception leaves Init and OnStart and the
        /// polling timers after it are never started.
        /// </summary>
        private void StartWCFService()
        {
            //创建将服务寄宿到 Windows 服务中所需的 ServiceHost 
            WCFServiceHost = new ServiceHost(typeof(WCFService));
            //填充目录，并打开宿主
            WCFServiceHost.Open();
        }


        /// <summary>
        /// Called once, from the first-time initialization in BELRETIAStateTimer_Tick.
        /// </summary>
        public void SyncLocalhostData()
        {

            LiteDBHelper.UpdateLocalConfig();
        }


        /// <summary>
        /// Starts the client executable from the service's own folder only when no process with
        /// that name is running and the file exists; the argument "fromservice" is passed on the
        /// command line.
        /// </summary>
        private void OpenBELRETIAClient()
        {
            // ProcessName has no ".exe" suffix, so the bare name is compared.
            int count = Process.GetProcesses().Count(c => c.ProcessName == "BELRETIA.AutoBack.Client");
            //判断是否已经启动该进程
            if (count == 0)
            {
                if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory
                + "BELRETIA.AutoBack.Client.exe"))
                {
                    return;
                }
                string tempPath = AppDomain.CurrentDomain.BaseDirectory + "BELRETIA.AutoBack.Client.exe";
                //启动进程
                WinServiceApiHelper.CreateProcess("BELRETIA.AutoBack.Client.exe fromservice", tempPath);
            }
        }

        #region U盘状态

        /// <summary>
        /// 循环查询账友通U盘状态
        /// </summary>
        private void LoopCheckBELRETIAState()
        {
            if (BELRETIAStateTimer != null)
            {
                BELRETIAStateTimer.Stop();
                BELRETIAStateTimer.Dispose();
            }
            // Any previous timer is stopped and disposed first, so repeated calls leave a single
            // timer with a single Tick handler.
            BELRETIAStateTimer = new MillisecondTimer();

            BELRETIAStateTimer.Interval = 3000;
            BELRETIAStateTimer.Tick += BELRETIAStateTimer_Tick;
            BELRETIAStateTimer.Start();
        }

        /// <summary>
        /// The timer is stopped on entry and restarted in finally, so a slow initialization never
        /// overlaps the next tick. The dispose-and-return path sits before the try, so that finally
        /// does not run and the timer is not restarted.
        /// </summary>
        void BELRETIAStateTimer_Tick(object sender, EventArgs e)
        {
            BELRETIAStateTimer.Stop();
            // Reading BELRETIAState can itself call GetBELRETIAUnilState, so this check polls the
            // key while it is not ready.
            if (BELRETIAState && IsInitialized)
            {
                BELRETIAStateTimer.Dispose();
                return;
            }
            try
            {
                if (BELRETIAState && !IsInitialized)
                {//插上U盘后，第一次初始化操作

                    // The flag is set before the work below, so if any step throws, the next tick
                    // sees ready and initialized and disposes the timer without retrying the
                    // remaining steps.
                    IsInitialized = true;
                    SyncLocalhostData();
               
                    LiteDBHelper.UpdateNextBackUpTimeCreateTime();
                    LiteDBHelper.DeleteNextBackupTimeOverDate();
                    DeleteBackupOSSRecord();
                  

                    DeleteOssTempFiles();

                    // For a Plus key, the Plus write status is cleared before the write task
                    // starts.
                    if (IsPlus)
                    {
                        BELRETIA.Config.Library.AutoBackConfig.UpdatePlusWriteStatus(false);
                        WriteFileToBELRETIAPlus();
                    }

                    //启动备份文件上传云盘任务
                    LoopUploadFileToCloud();

                    // Each status flag is cleared right before its matching task starts: backup
                    // upload, zip, then server file sync followed by its download timer.
                    BELRETIA.Config.Library.AutoBackConfig.UpdateBackUpOSSStatus(false);
                    BELRETIA.Config.Library.AutoBackConfig.UpdateZipBackUpFileStatus(false);
                    ZipBackupFile();
                    BELRETIA.Config.Library.AutoBackConfig.SaveServerFileSynchStatus(false);
                    SynchServerBackUpFiles();
                    SetDownServerBackUpFileTimer();

                    BELRETIA.Config.Library.AutoBackConfig localConfigAuto = BELRETIA.Config.Library.AutoBackConfig.GetAutoBackConfig();
                    // When both M1_1 and M1_2 are zero, M1_1 is set to 12 and saved.
                    if (localConfigAuto.M1_1 == 0 && localConfigAuto.M1_2 == 0)
                    {
                        localConfigAuto.M1_1 = 12;
                        BELRETIA.Config.Library.AutoBackConfig.UpdateAutoBackConfig("M1_1", localConfigAuto.M1_1);
                    }
                    // When neither P5 nor P5_2 is set, P5_2 is turned on and saved, so the log
                    // below reports one cleanup mode.
                    if (localConfigAuto.P5_2 != true && !localConfigAuto.P5)
                    {
                        localConfigAuto.P5_2 = true;
                        BELRETIA.Config.Library.AutoBackConfig.UpdateAutoBackConfig("P5_2", true);
                    }


                    // Keeps entries that match the connection type: ConnType 2 keeps only category
                    // 2 entries, any other ConnType keeps every entry not in category 2; for
                    // example ConnType 1 with categories 1 and 2 keeps only the category 1
                    // entries.
                    var dbTempConfig = BELRETIA.Config.Library.AutoBackConfig.GetSelectDB().Where(c => (localConfigAuto.ConnType == 2 && c.Category == 2) || (localConfigAuto.ConnType != 2 && c.Category != 2)).ToList();
                    var dbConfig = new List<BELRETIA.Config.Library.SelectedDataBase>();
                    // An entry named "所有账套" is expanded into every database the server lists, each
                    // with a new Guid and a measured size; the other selected entries are dropped
                    // in that case.
                    if (dbTempConfig.Count(c => c.DbName == "所有账套") > 0)
                    {
                        BELRETIA.Config.Library.AutoBackConfig.ReadyConnstring();
                        var dbAllConfig = MSSQLHandler.GetMSDBList(BELRETIA.Config.Library.AutoBackConfig.Connstring);
                        foreach (var item in dbAllConfig)
                        {
                            var dbItemConfig = new BELRETIA.Config.Library.SelectedDataBase();
                            dbItemConfig.DbName = item;
                            dbItemConfig.ID = Guid.NewGuid();
                            //读取数据库大小

                            int dbSize = (int)Math.Round(MSSQLHandler.GetDBSize(item, BELRETIA.Config.Library.AutoBackConfig.Connstring, false) + 1, 0);

                            dbItemConfig.Size = dbSize;

                            dbConfig.Add(dbItemConfig);
                        }

                    }
                    else
                    {
                        dbConfig = dbTempConfig.ToList();
                    }

                    // With no database left after filtering, the backup is not started and the
                    // saved last and next backup times are removed.
                    if (dbConfig.Count() > 0)
                    {
                        string log = "";
                        string backUpTime = "";

                        bool isBackUp = false;
                        // RunState, saved by LoopBackUpDataBase, is checked first; AutoRunBackUp
                        // starts the task only when RunState is not true.
                        if (localConfigAuto.RunState != null && localConfigAuto.RunState.Value)
                        {
                            isBackUp = true;
                            // Passing false lets LoopBackUpDataBase keep the previous interval
                            // schedule and a next backup time that is still in the future.
                            LoopBackUpDataBase(false);
                            Log.WriteLog("服务启动初始化: 启动备份任务,继承上次状态", true);

                        }
                        else if (localConfigAuto.AutoRunBackUp)
                        {
                            isBackUp = true;
                            Log.WriteLog("服务启动初始化: 启动备份任务,强制启动", true);
                            LoopBackUpDataBase(false);
                        }
                        else
                        {
                            LiteDBHelper.DeleteLastBackTime();
                            LiteDBHelper.DeleteNextBackTime();
                            Log.WriteLog("服务启动初始化: 未启动备份任务,上次状态及强制启动均未开启", true);
                        }


                        if (isBackUp)
                        {
                            // The label follows the same M1, M2, M3, else order that
                            // LoopBackUpDataBase uses to pick the rule.
                            if (localConfigAuto.M1)
                            {
                                log = "按时间点备份";
                            }
                            else if (localConfigAuto.M2)
                            {
                                log = "按周备份";
                            }
                            else if (localConfigAuto.M3)
                            {
                                log = "按月备份";
                            }
                            else
                            {
                                log = "按时间间隔备份";
                            }
                            log = log + ",备份方式:" + (localConfigAuto.ConnType == 2 ? "远程备份" : "本地备份");
                            var nowBackUpTime = LiteDBHelper.GetNextBackUpTimeLastOne();
                            if (nowBackUpTime != null)
                            {
                                backUpTime = nowBackUpTime.NextBackUpdateTime.ToString("yyyy-MM-dd HH:mm:ss");
                            }

                            backUpTime = backUpTime + ", 清理方式: " + (localConfigAuto.P5 == true ? "按天清理:" + localConfigAuto.P5_1 + "天" : "顺序清理")
                                + ",微信提醒:" + (localConfigAuto.P7 == true ? "启用" : "未启用")
                                + "语音提醒:" + (localConfigAuto.P9 == true ? "启用" : "未启用")
                                + ", 同步至云盘:" + (localConfigAuto.P6 == true ? "启用" : "未启用")
                                + ", 云盘清理:" + (localConfigAuto.P8 == true ? "启用" : "未启用");

                            // This lists every selected database from config, without the
                            // connection-type filter applied to dbConfig.
                            var tempdata = BELRETIA.Config.Library.AutoBackConfig.GetSelectDB();
                            if (tempdata != null)
                            {
                                backUpTime = backUpTime + ",账套列表:" + string.Join(",", tempdata.Select(c => c.DbName).ToList());
                            }
                            backUpTime = backUpTime + ",ERP清理文件夹:" + localConfigAuto.ClearERPDirectory
                                + ",保留文件数量:" + localConfigAuto.ERPBackUpFileRetainNum
                                + ",备份方式:" + localConfigAuto.ConnType;

                            Log.WriteLog("服务初始化启动配置参数, 实际参数备份方式:" + log + ", 实际参数备份时间:" + backUpTime, true);
                        }
                    }
                    else
                    {
                        LiteDBHelper.DeleteLastBackTime();
                        LiteDBHelper.DeleteNextBackTime();
                        Log.WriteLog("服务启动初始化: 未启动备份任务,所选账套为空", true);
                    }
                    // Sent once initialization finishes without an exception, whether or not a
                    // backup task was started.
                    SendBELRETIAOnlineState(OnlineStatus.连接);
                    UploadLogFile(2);
                }
            }
            catch (Exception ex)
            {
                // The error is logged, and the finally block restarts the timer.
                Log.WriteLog("循环获取账友通状态出错:" + ex.Message + ", StackTrace: " + ex.StackTrace);
            }
            finally
            {
                BELRETIAStateTimer.Start();
            }
        }



        /// <summary>
        /// 获取账友通状态
        /// </summary>
        /// <param name="isReset">是否强制重置</param>
        private void GetBELRETIAUnilState(bool isReset = false)
        {
            // When the key is already ready, only a reset call runs the check again.
            if (_BELRETIAState && !isReset)
            {
                return;
            }
            try
            {
                // An empty serial means no key is present and leads to the branch that clears all
                // key fields.
                string currentSN = USBSerialNumber.获取U盘SN();
                if (!string.IsNullOrEmpty(currentSN))
                {
                    // A key counts only if its serial starts with "BELRETIA" and at least one
                    // hidden-area drive is listed.
                    var driveList = BELRETIAPlusHandler.获取隐藏区驱动器列表();
                    // Only serial numbers starting with "BELRETIA" count, and only when a hidden area
                    // drive is present.
                    if (!currentSN.StartsWith("BELRETIA") || driveList.Count == 0)
                    {
                        ZYTSN = "";
                        BELRETIADriveName = "";
                        _BELRETIAState = false;
                        BELRETIASercet = "";
                        IsPlus = false;
                        return;
                    }

                    // Reached when ready only on a reset call: a reset with the same key still
                    // ready keeps the current state without verifying again.
                    if (currentSN == ZYTSN && _BELRETIAState)
                    {
                        return;
                    }
                    string keyed = "";
                    string driveS = "";
                    string sncode = "";
                    string driveT = "";
                    bool isValided = false;
                    bool isPlus = false;

                    // Each drive is tried in list order, and the first one that verifies supplies
                    // the drive name and key.
                    foreach (var item in driveList)
                    {
                        driveS = "";
                        // The first character of the drive entry is used as the drive letter for
                        // reading the SN code.
                        sncode = GetSN.根据盘符得到SN码(item.First());

                        // An SN code that verifies in mode 2 marks a regular key; otherwise the
                        // drive's secret key is read and, if it verifies in mode 1, marks a Plus
                        // key.
                        if (string.IsNullOrEmpty(sncode) || !VerfySecretKey(sncode, 2))
                        {
                            sncode = "";
                            driveS = BELRETIAPlusHandler.GetSecretKey(item, 1);
                            if (VerfySecretKey(driveS, 1))
                            {
                                isValided = true;
                                isPlus = true;
                                keyed = driveS;
                                driveT = item;
                            }
                            else
                            {
                                // A drive that fails both checks clears all fields and the loop
                                // moves on; a later drive that verifies overwrites them.
                                ZYTSN = "";
                                BELRETIADriveName = "";
                                _BELRETIAState = false;
                                BELRETIASercet = "";
                                IsPlus = false;
                                continue;
                            }
                        }
                        else
                        {
                            isValided = true;
                            isPlus = false;
                            keyed = sncode;
                            driveT = item;
                        }
                        if (isValided)
                        {
                            break;
                        }
                    }

                    if (isValided)
                    {
                        // All five fields are set together before ReloadRunState runs, so it sees
                        // the new drive and key.
                        ZYTSN = currentSN;
                        BELRETIADriveName = driveT;
                        _BELRETIAState = true;
                        BELRETIASercet = keyed;
                        IsPlus = isPlus;
                        ReloadRunState();
                    }
                    else
                    {
                        // When no drive verifies, any key whose serial does not start with "ZYTJQ"
                        // is still accepted on its drive letter, as non-Plus. BELRETIASercet is left
                        // unchanged in that case.
                        driveT = USBSerialNumber.GetUPF();
                        if (!string.IsNullOrEmpty(driveT) && !currentSN.StartsWith("ZYTJQ"))
                        {
                            //允许U盘不匹配
                            ZYTSN = currentSN;
                            // The drive letter is the first character of the returned value,
                            // upper-cased; for example "e:\" gives "E".
                            BELRETIADriveName = driveT.ToUpper().First().ToString();
                            _BELRETIAState = true;
                            IsPlus = false;
                            ReloadRunState();

                        }
                        else
                        {
                            ZYTSN = "";
                            BELRETIADriveName = "";
                            _BELRETIAState = false;
                            BELRETIASercet = "";
                            IsPlus = isPlus;
                        }

                    }



                }
                else
                {
                    ZYTSN = "";
                    BELRETIADriveName = "";
                    _BELRETIAState = false;
                    BELRETIASercet = "";
                    IsPlus = false;
                }

            }
            catch (Exception ex)
            {
                // Any exception leaves the key marked not ready, so the next read of BELRETIAState
                // polls again.
                ZYTSN = "";
                BELRETIADriveName = "";
                _BELRETIAState = false;
                BELRETIASercet = "";
                IsPlus = false;
                Log.WriteLog("Get账友通状态异常:" + ex.Message + ", StackTrace: " + ex.StackTrace);
            }
        }
        #endregion

        #region 数据库连接状态



        private void LoopCheckDBState()
        {
            if (DBStateTimer != null)
            {
                DBStateTimer.Stop();
                DBStateTimer.Dispose();
            }
            DBStateTimer = new MillisecondTimer();

            // Checks every second at first; the tick raises this to 3000 ms after the first
            // successful connection test.
            DBStateTimer.Interval = 1000;
            DBStateTimer.Tick += DBStateTimer_Tick;
            DBStateTimer.Start();
        }

        /// <summary>
        /// Same stop-then-restart-in-finally pattern as the key timer, so tests never overlap; once
        /// raised to 3000 ms, the interval stays there even if the connection later fails.
        /// </summary>
        void DBStateTimer_Tick(object sender, EventArgs e)
        {
            DBStateTimer.Stop();
            if (DBState && DBStateTimer.Interval != 3000)
            {
                DBStateTimer.Interval = 3000;
            }
            try
            {
                // The return still runs the finally block, so the timer keeps polling while the
                // key is absent.
                if (!BELRETIAState)
                {
                    DBState = false;
                    return;
                }
                // The connection string is read from config once and then reused from DBConnString
                // on later ticks.
                if (string.IsNullOrEmpty(DBConnString))
                {
                    BELRETIA.Config.Library.AutoBackConfig.ReadyConnstring();
                    DBConnString = BELRETIA.Config.Library.AutoBackConfig.Connstring;
                }
                if (MSSQLHandler.TestConn(DBConnString))
                {
                    DBState = true;
                }
                else
                {
                    DBState = false;
                }

            }
            catch (Exception)
            {
                DBState = false;
                return;
            }
            finally
            {
                DBStateTimer.Start();
            }
        }


        #endregion



        #region 删除遗留 C:\BELRETIATemps\NewBackUp 临时文件


        /// <summary>
        /// Deletes each file in the temp backup folder whose name no longer matters: with no cloud
        /// entry and no backup record, when its cloud entry is not cancelled, when its record is
        /// written, or, when both exist, when both of those hold.
        /// </summary>
        public void DeleteBELRETIATempFiles()
        {
            try
            {
                // If the folder is missing or cannot be read, the outer catch swallows the
                // exception and nothing is deleted or logged.
                string[] paths = Directory.GetFiles(@"C:\BELRETIATemps\NewBackUp");
                var clouds = LiteDBHelper.GetCloudFileList((int)SynState.已生成);
                var recs = LiteDBHelper.GetRecords();
                foreach (string path in paths)
                {
                    // Matching is by file name only; for example
                    // "C:\BELRETIATemps\NewBackUp\a.bak" is compared as "a.bak".
                    string shortname = (path.Contains('\\')) ? path.Substring(path.LastIndexOf('\\') + 1) : path;
                    bool isDelete = false;
                    var cloud = clouds.FirstOrDefault(c => c.BackupName == shortname);
                    var record = recs.FirstOrDefault(c => c.DbBackUpName == shortname);
                    if (cloud == null && record == null)
                    {
                        isDelete = true;
                    }
                    else if (cloud != null && record == null)
                    {
                        if (cloud.State != (int)SynState.取消)
                        {
                            isDelete = true;
                        }
                    }
                    else if (cloud == null && record != null)
                    {
                        if (record.IsWrited)
                        {
                            isDelete = true;
                        }
                    }
                    else if (cloud != null && record != null)
                    {
                        if (cloud.State != (int)SynState.取消 && record.IsWrited)
                        {
                            isDelete = true;
                        }
                    }

                    if (isDelete)
                    {
                        try
                        {
                            File.Delete(path);
                        }
                        catch (Exception)
                        {
                            // A file that cannot be deleted, for example one still in use, is
                            // skipped, and the rest are still processed.
                            continue;
                        }

                    }
                }
            }
            catch
            {
            }
        }
        #endregion



        #region 数据库循环备份



        /// <summary>
        /// 循环备份数据库
        /// </summary>
        private string LoopBackUpDataBase(bool isFromClient)
        {
            try
            {


                // The old timer is stopped and closed before a new one is made, so only one
                // Elapsed handler can fire. On an early validation return below, the new timer is
                // never started, the old schedule stays stopped and RunState is left as it was.
                if (BackUpTimer != null)
                {
                    BackUpTimer.Stop();
                    BackUpTimer.Close();
                }
                BackUpTimer = new System.Timers.Timer();
                BELRETIA.Config.Library.AutoBackConfig config = BELRETIA.Config.Library.AutoBackConfig.GetAutoBackConfig();
                DateTime now = DateTime.Now;



                // The point, weekly and monthly rules all use a fixed 10-second tick and clear the
                // saved last backup time.
                if (config.M1 || config.M2 || config.M3)
                {
                    LiteDBHelper.DeleteLastBackTime();
                    if (config.M1)
                    {
                        BELRETIABackUpRule = BackUpRule.按时间备份;

                    }
                    else if (config.M2)
                    {
                        // The weekly rule needs at least one of the seven day flags.
                        if (!config.M2_1 && !config.M2_2 && !config.M2_3 && !config.M2_4 && !config.M2_5 && !config.M2_6 && !config.M2_7)
                        {
                            return "请选择星期";
                        }
                        BELRETIABackUpRule = BackUpRule.按周备份;

                    }
                    else if (config.M3)
                    {
                        try
                        {
                            // Builds the date in the current month only to validate it: day M3_1,
                            // hour M3_2, minute M3_3. A day of 31 in a 30-day month throws, and
                            // the method returns the message text.
                            new DateTime(now.Year, now.Month, config.M3_1, config.M3_2, config.M3_3, now.Second);
                        }
                        catch (Exception)
                        {
                            return "日期选择不正确,建议选择的日期不超过28日";
                        }
                        BELRETIABackUpRule = BackUpRule.按月备份;

                    }

                    BackUpTimer.Interval = 10000;
                    BackUpTimerInterval = 10000;

                }
                else
                {
                    //正常备份

                    LastBackUpTime lastBackupTime = LiteDBHelper.GetLastBackUpTime();
                    // The interval in minutes is hours times 60 plus minutes; for example M4_1 = 1
                    // and M4_2 = 30 gives 90.
                    int minuts = config.M4_1 * 60 + config.M4_2;

                    if (!isFromClient && minuts > 0 && lastBackupTime != null && lastBackupTime.BackUpRule == BackUpRule.间隔时间备份)
                    {
                        // Step forward from the last interval backup in whole periods until the
                        // first time still in the future, so a restart keeps the original
                        // schedule. Example: last run 08:00, 90 minute period, now 10:10 gives
                        // 08:00 + 180 min = 11:00, an interval of 50 minutes. A period of zero takes
                        // the branch below, whose interval of 0 fails the start.
                        for (int i = 1; ; i++)
                        {
                            if (lastBackupTime.LastBackUpdateTime.AddMinutes(i * minuts) > now)
                            {
                                BackUpTimer.Interval = Convert.ToInt32((lastBackupTime.LastBackUpdateTime.AddMinutes(i * minuts) - now).TotalMilliseconds);
                                break;
                            }
                        }
                    }
                    else
                    {
                        // A client call, a first run or a previous non-interval rule starts a full
                        // period from now and saves now as the last backup time; for example 90
                        // minutes gives 5,400,000 ms.
                        BackUpTimer.Interval = minuts * 60 * 1000;
                        LiteDBHelper.SaveLastBackUpTime(BackUpRule.间隔时间备份, DateTime.Now);
                    }
                    BackUpTimerInterval = minuts * 60 * 1000;
                    BELRETIABackUpRule = BackUpRule.间隔时间备份;

                }
                // Keeps the config snapshot that this schedule was built from.
                BELRETIABackTaskRunBackConfig = config;
                BackUpTimer.Elapsed += BackUpTimer_Tick;
                BackUpTimer.Enabled = true;
                BackUpTimer.Start();
                BELRETIARunState = true;
                // RunState is saved so the next service start resumes the backup task through the
                // "inherit last state" branch of BELRETIAStateTimer_Tick.
                BELRETIA.Config.Library.AutoBackConfig.UpdateAutoBackConfig("RunState", BELRETIARunState);

                // On service start, the next backup time is recalculated only when none is saved
                // or the saved one is not in the future; a client call always deletes it and
                // recalculates.
                if (!isFromClient)
                {
                    var nextBackUpTimeModel = LiteDBHelper.GetNextBackUpTimeLastOne();
                    if (nextBackUpTimeModel == null)
                    {
                        GetNextBackUpTime(true, now);
                    }
                    else
                    {
                        if (nextBackUpTimeModel.NextBackUpdateTime <= now)
                        {
                            GetNextBackUpTime(true, now);
                        }
                    }
                }
                else
                {
                    LiteDBHelper.DeleteNextBackTime();
                    GetNextBackUpTime(true, now, isFromClient);
                }

                return "ok";
            }
            catch (Exception ex)
            {
                // On failure, RunState is saved as false, so the next service start does not
                // resume the task through RunState.
                BELRETIARunState = false;
                BELRETIA.Config.Library.AutoBackConfig.UpdateAutoBackConfig("RunState", BELRETIARunState);
                Log.WriteLog("服务启动循环备份任务失败: " + ex.Message + ", StackTrace" + ex.StackTrace);
                return "启动失败:" + ex.Message;
            }

        }

        #endregion

    }



}
