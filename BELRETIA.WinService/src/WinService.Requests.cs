/*
 * Part of a Windows service that serves a local HTTP listener, watches USB drives and calls remote
 * servers. ServiceHttpListenerCallBack reads the sign query parameter and routes each request to
 * the state, backup-start, backup-stop, client-check and connection-string methods here. USB
 * insert and removal events go through USBDeviceInfoHandle, which sets the shared ZYTSN,
 * BELRETIADriveName, IsPlus, _BELRETIAState and BELRETIASercet fields that GetBELRETIAState later
 * reads. The notification helpers start background tasks that call the client's HTTP host and only
 * log failures. RegisterHttpListener and SetUsbListener must run before any request or USB event
 * is handled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Timers;
using BRIVEVEL.Utility.Library;
using Timer = System.Timers.Timer;
using BELRETIA.DB.Library;
using BELRETIA.OSS.Libaray;
using BRIVEVEL.Utility.WinForm.Library;
using BELRETIA.Config.Library;
using BELRETIA.USBPlus.Library;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Specialized;
using BELRETIA.WinService.Logics;
using BELRETIA.USB.Library;

namespace BELRETIA.WinService
{
    partial class WinService : ServiceBase
    {
        /// <summary>
        /// Asks the backup server to delete a file and, only when the server answers with state
        /// "1", removes the local record for id. Failures are logged and never thrown; serverhost
        /// defaults to the configured server host when empty.
        /// </summary>
        private void DeleteServerFile(Guid id,string filename,string serverhost="")
        {
            try {
                // The check ignores case, so "data.BAK" becomes "data" before it is encoded and
                // sent.
                if (filename.ToLower().EndsWith(".bak"))
                {
                    filename = filename.Substring(0, filename.Length - 4);
                }
                if (string.IsNullOrEmpty(serverhost))
                {
                    serverhost = AutoBackConfig.GetServerConnConfig().ServerHost;
                }

                var sn = CommonHelper.EnCodeRequestParam(ZYTSN);
                var timestamp = CommonHelper.CreateTimestamp();
                // The serial number and the file name are encoded before they are placed in the
                // query string, and a fresh timestamp is added to each call.
                var _filename = CommonHelper.DesEncode(filename);
                var str = HttpHelper.HttpGet($"http://{serverhost}:{CommParams.RemoteServerPort}/Api/?sign=DeleteFileInfo&zytsn={sn}&timestamp={timestamp}&filename={_filename}", 60000);

                // The reply must be a JSON object of string values. A reply that parses to null is
                // logged as it is. A reply without "state" or "msg" throws KeyNotFoundException,
                // which the catch below logs.
                var dic = JsonHelper.JsonToObject<Dictionary<string, string>>(str);
                if (dic != null)
                {
                    if (dic["state"] == "1")
                    {
                        LiteDBHelper.DeleteServerFileInfo(id);

                        Console.WriteLine("删除成功");
                    }
                    else
                    {
                        Log.WriteLog("删除远程服务器文件" + filename + "失败:" + dic["msg"]);
                    }
                }
                else
                {
                    Log.WriteLog("删除远程服务器文件" + filename + "返回错误:" + str);
                }
            } catch(Exception ex)
            {
                // The ".bak" suffix stripped above is put back, so the log names the file as the
                // caller gave it.
                if (!filename.ToLower().EndsWith(".bak"))
                {
                    filename += ".bak";
                }
                Log.WriteLog("删除远程服务器文件" + filename + "异常:"+ex.Message);
            }
        }

        /// <summary>
        /// Static, so one list is shared by every instance of the service class.
        /// </summary>
        private static List<string> CloudFileIdTemps = new List<string>();

        /// <summary>
        /// Runs GetBELRETIAIdKey on a background task and returns at once; the caller gets no
        /// completion signal or error.
        /// </summary>
        public void GetBELRETIAIdKeyAsync()
        {
            var task = new Task(() => {
                GetBELRETIAIdKey();
            });
            task.Start();
        }

        public void GetBELRETIAIdKey()
        {
            try
            {
                // Makes at most five attempts and sleeps 10000 ms after each empty or unparsable
                // reply, including the last one. A reply that never succeeds therefore blocks the
                // task for about 50 seconds plus request time.
                for (var i = 0; i < 5; i++)
                {
                    var str = HttpHelper.HttpPost(CommParams.BELRETIACloudServerHost + "GetBELRETIACloudIdInfo",120);
                    var info = JsonHelper.JsonToObject<Dictionary<string, string>>(str);

                    // Any non-empty reply is treated as success. A reply without "Id" or "Key"
                    // throws, and because the try wraps the whole loop, that exception ends all
                    // remaining attempts.
                    if (info!=null&& info.Keys.Count > 0)
                    {
                        BELRETIACloudId = info["Id"];
                        BELRETIACloudKey = info["Key"];
                        break;
                    }
                    else
                    {
                        Thread.Sleep(10000);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("获取账友通云盘Id异常:" + ex.Message);
            }
        }

        /// <summary>
        /// Builds a snapshot of the fields the USB handling maintains. The drive name is reported
        /// only while BELRETIAState is true, otherwise as an empty string. Calling this also sets
        /// IsStopShowClient to true.
        /// </summary>
        public BELRETIAConnectState GetBELRETIAState()
        {
            var res = new BELRETIAConnectState()
            {
                DBState = DBState
            };
            res.BELRETIADriveName = BELRETIAState ? BELRETIADrivePath : "";
            res.ZYTSN = ZYTSN;
            res.BELRETIAState = BELRETIAState;
            res.BELRETIARunState = BELRETIARunState;
            res.IsPlus = IsPlus;
            if (this.IsStopShowClient == false)
            {
                this.IsStopShowClient = true;
            }
            return res;
        }

        /// <summary>
        /// LoopBackUpDataBase returns "ok" on success or another string describing the outcome,
        /// which is passed back unchanged. Only "ok" sets IsStopShowClient.
        /// </summary>
        public string StartBackUpTask()
        {
            var state = LoopBackUpDataBase(true);
            if (state == "ok")
            {
                this.IsStopShowClient = true;
            }
            return state;
        }

        /// <summary>
        /// Stops the backup timer and saves the stopped run state. Where that state goes depends on
        /// whether a device is connected.
        /// </summary>
        public bool StopBackUpTask()
        {
            try
            {
                BackUpTimer?.Stop();
                BackUpTimer?.Close();
                BELRETIARunState = false;
                // With a device connected, the state is written to the config. Without one, it
                // goes to RunState.txt beside the executable and the method returns early, so the
                // cancellation task below does not run.
                if (BELRETIAState)
                {
                    AutoBackConfig.UpdateAutoBackConfig("RunState", BELRETIARunState);
                }
                else
                {
                    var path = AppDomain.CurrentDomain.BaseDirectory + "RunState.txt";
                    File.WriteAllText(path, BELRETIARunState.ToString(), Encoding.UTF8);
                    return true;
                }

                #region 取消备份记录

                // Cancellation runs in the background, so the method returns true before the
                // server has been told. Errors inside the task are only logged.
                var task = new Task(() =>
                {
                    try
                    {
                        // The last next-backup record is read before the local times are deleted,
                        // so its Code can still be sent to the server and used to find the backup
                        // entry.
                        var nextBackUpTime = LiteDBHelper.GetNextBackUpTimeLastOne();
                        LiteDBHelper.DeleteLastBackTime();
                        LiteDBHelper.DeleteNextBackTime();

                        var sn = EncryptHelper.DESEncode(ZYTSN_Temp, Properties.Resources.DesKey);
                        var nv = new NameValueCollection();
                        nv.Add("mothedsignid", Guid.NewGuid().ToString());
                        nv.Add("sn", sn);
                        // State "2" is sent for the cancelled backup. The code is added only when
                        // a next-backup record existed.
                        nv.Add("state", "2");
                        if (nextBackUpTime != null)
                        {
                            nv.Add("code", nextBackUpTime.Code.ToString());
                        }
                        var result = HttpHelper.HttpPost(CommParams.BELRETIABackUpServerHost2 + "UpdateNextBackUpTime", nv,30);
                        // Replies starting with "false" and the exact reply "true" are only
                        // logged. Any other reply, such as an empty or error body, is treated as a
                        // connection failure and the request is added to SendMessageList with its
                        // parameters.
                        if (result.StartsWith("false"))
                        {
                            Log.WriteLog("取消服务器下次备份时间:" + result, true);
                        }
                        else if (result == "true")
                        {
                            Log.WriteLog("取消服务器下次备份时间:true", true);
                        }
                        else
                        {
                            var msg = new SendServerMessage();
                            msg.ErrorMsg = "更新下次备份状态时服务器连接失败";
                            msg.Id = Guid.NewGuid();
                            msg.Method = "UpdateNextBackUpTime";
                            msg.nv = nv;
                            SendMessageList.Add(msg);
                        }

                        // When no next-backup record exists, no backup entry is looked up and
                        // nothing is marked Discard.
                        var backup = nextBackUpTime != null ? LiteDBHelper.GetBackUpConvention(nextBackUpTime.Code) : null;
                        if (backup != null)
                        {
                            backup.State = BackUpState.Discard;
                            backup.Result = "取消备份";
                            LiteDBHelper.BackUpConventionUpdate(backup);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLog("取消服务器下次备份时间出错:" + ex.Message + ",StackTrace:" + ex.StackTrace);
                    }
                });
                task.Start();

                #endregion 取消备份记录

                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLog("停止备份任务失败:" + ex.Message + ",StackTrace:" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Category 1 starts the client-state loop. Any other value, including the 0 that a missing
        /// category parameter becomes, resets IsStopShowClient to false and stops and disposes the
        /// client-state timer.
        /// </summary>
        public void StartCheckClientState(int category)
        {
            if (category == 1)
            {
                LoopCheckClientState();
            }
            else
            {
                this.IsStopShowClient = false;
                this.ClientStateTimer?.Stop();
                this.ClientStateTimer?.Dispose();
            }
        }

        public void UpdateConnString()
        {
            // ReadyConnstring must run first, because DBConnString copies whatever
            // AutoBackConfig.Connstring holds at that moment.
            AutoBackConfig.ReadyConnstring();
            this.DBConnString = AutoBackConfig.Connstring;
        }

        /// <summary>
        /// Sends category and result to the client as query values; the bool becomes "True" or
        /// "False". ClientHttpHost is joined directly to "sign=", so it must already end with the
        /// query separator.
        /// </summary>
        private void ShowBackUpTaskNotifyIcon(int category,bool result)
        {
            #region 通知客户端进行任务栏冒泡
            var task = new Task(() =>
            {
                try
                {
                    HttpHelper.HttpGet($"{CommParams.ClientHttpHost}sign=ShowBackUpTaskNotifyIcon&category={category}&result={result.ToString()}");
                }
                catch (Exception ex)
                {
                    Log.WriteLog("备份任务栏冒泡出错:" + ex.Message + ",StackTrace:" + ex.StackTrace);
                }
            });
            task.Start();
            #endregion 通知客户端进行任务栏冒泡
        }

        public void RefereshBackUpRecords()
        {
            #region 通知客户端刷新备份记录
            var task = new Task(() =>
            {
                try
                {
                    HttpHelper.HttpGet(CommParams.ClientHttpHost + "sign=RefereshBackUpRecords");
                }
                catch (Exception ex)
                {
                    Log.WriteLog("通知客户端刷新备份记录出错:" + ex.Message + ",StackTrace:" + ex.StackTrace);
                }
            });
            task.Start();
            #endregion 通知客户端刷新备份记录
        }

        private void PlayBackUpFailSound()
        {
            #region 通知客户端进行任务栏冒泡
            var task = new Task(() =>
            {
                try
                {
                    HttpHelper.HttpGet(CommParams.ClientHttpHost + "sign=PlayBackUpFailSound");
                }
                catch (Exception ex)
                {
                    Log.WriteLog("服务调用管理工具播放备份失败声音出错:" + ex.Message + ",StackTrace:" + ex.StackTrace);
                }
            });
            task.Start();
            #endregion 通知客户端进行任务栏冒泡
        }

        public void WeixinMsgSendFailkNotifyIcon()
        {
            var task = new Task(() =>
            {
                try
                {
                    HttpHelper.HttpGet(CommParams.ClientHttpHost + "sign=WeixinMsgSendFail");
                }
                catch (Exception ex)
                {
                    Log.WriteLog("微信消息发送失败任务栏气泡异常:" + ex.Message + ",StackTrace:" + ex.StackTrace);
                }
            });
            task.Start();
        }

        public void ServerLinkFailNotifyIcon()
        {
            var task = new Task(() =>
            {
                try
                {
                    HttpHelper.HttpGet(CommParams.ClientHttpHost + "sign=ServerLinkFail");
                }
                catch (Exception ex)
                {
                    Log.WriteLog("服务器连接失败任务栏气泡异常:" + ex.Message + ",StackTrace:" + ex.StackTrace);
                }
            });
            task.Start();
        }

        /// <summary>
        /// Waits 9000 ms on the background task before telling the client to change its
        /// notification text. The caller returns at once and the client sees the change about nine
        /// seconds later.
        /// </summary>
        private void ChangeNotifyShowText(int m)
        {
            #region 通知客户端进行任务栏冒泡
            var task = new Task(() =>
            {
                Thread.Sleep(9000);
                try
                {
                    HttpHelper.HttpGet(CommParams.ClientHttpHost + "sign=ChangeNotifyShowText&category=1&m=" + m);
                }
                catch (Exception ex)
                {
                    Log.WriteLog("修改任务栏冒泡显示内容出错:" + ex.Message + ",StackTrace:" + ex.StackTrace);
                }
            });
            task.Start();
            #endregion 通知客户端进行任务栏冒泡
        }

        public void RefereshBELRETIASize()
        {
            #region 刷新客户端账友通剩余空间
            var task = new Task(() =>
            {
                try
                {
                    HttpHelper.HttpGet(CommParams.ClientHttpHost + "sign=RefreshBELRETIASize");
                }
                catch (Exception ex)
                {
                    Log.WriteLog("刷新客户端账友通剩余空间异常:" + ex.Message + ",StackTrace:" + ex.StackTrace);
                }
            });
            task.Start();
            #endregion 刷新客户端账友通剩余空间
        }

        /// <summary>
        /// The listener accepts only requests sent to the loopback prefix on port 8735. If starting
        /// fails, the error is logged and the service runs on without a local HTTP interface.
        /// </summary>
        private void RegisterHttpListener()
        {
            try
            {
                var ip = WinServiceApiHelper.GetIPv4Address();
                var path = "http://127.0.0.1:8735/BELRETIAService/";

                this.servicehttplistener = new HttpListener();
                servicehttplistener.Prefixes.Add(path);
                servicehttplistener.Start();
                //开始监听客户端异步请求
                servicehttplistener.BeginGetContext(ServiceHttpListenerCallBack, null);
            }
            catch (Exception ex)
            {
                Log.WriteLog("服务创建http监听出错:" + ex.Message + ",StackTrace:" + ex.StackTrace);
            }

        }

        /// <summary>
        /// Handles one request and keeps the accept loop going: each callback queues the next
        /// BeginGetContext.
        /// </summary>
        private void ServiceHttpListenerCallBack(IAsyncResult AsyncResult)
        {
            // The next accept is queued right after EndGetContext and before this request is
            // processed, so a slow command does not block new requests. If EndGetContext throws,
            // for example after the listener is stopped, no new accept is queued and listening
            // ends.
            try
            {
                //结束异步请求并存储此次异步监听上下文进行处理
                var context = this.servicehttplistener.EndGetContext(AsyncResult);
                //再次开始监听
                servicehttplistener.BeginGetContext(ServiceHttpListenerCallBack, null);

                if (context != null)
                {
                    try
                    {
                        // An unknown or missing sign reaches the default branch and gets status
                        // 200 with an empty body.
                        var query_sign = context.Request.QueryString["sign"];
                        var return_result = "";
                        var return_contenttype = "application/text";

                        switch (query_sign)
                        {
                            case "GetTime":
                                return_result = "服务当前时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                break;
                            case "GetBELRETIAState":
                                {
                                    if (this.IsStopShowClient == false)
                                    {
                                        this.IsStopShowClient = true;
                                    }
                                    return_result = JsonHelper.ObjectToJson(GetBELRETIAState());
                                }
                                break;
                            case "StartBackUpTask":
                                {
                                    // This calls LoopBackUpDataBase directly rather than
                                    // StartBackUpTask, so an "ok" here does not set
                                    // IsStopShowClient.
                                    return_result = LoopBackUpDataBase(true);
                                }
                                break;
                            case "StopBackUpTask":
                                {
                                    // The bool is turned into text, so the body is "True" or
                                    // "False".
                                    return_result = StopBackUpTask() + "";
                                }
                                break;
                            case "StartCheckClientState":
                                {
                                    // A missing category becomes 0 and takes the stop branch. A
                                    // value that is not a number throws and is answered with
                                    // status 500.
                                    var category = Convert.ToInt32(context.Request.QueryString["category"]);
                                    StartCheckClientState(category);
                                    return_result = "ok";
                                }
                                break;
                            case "UpdateConnString":
                                {
                                    UpdateConnString();
                                    return_result = "ok";
                                }
                                break;
                            case "RunStartBackUpMethod":
                                {
                                    Log.WriteLog("收到备份请求",false);
                                    // Saves the current hour and minute as the schedule, then
                                    // reloads the config so the tick handler reads the new values.
                                    AutoBackConfig.UpdateAutoBackConfig("M1_1", DateTime.Now.Hour);
                                    AutoBackConfig.UpdateAutoBackConfig("M1_2", DateTime.Now.Minute);
                                    BELRETIABackTaskRunBackConfig = AutoBackConfig.GetAutoBackConfig();
                                    // Runs the timer's tick handler directly on the request thread
                                    // with null arguments; the response is sent only after the
                                    // handler returns.
                                    BackUpTimer_Tick(null, null);
                                    return_result = "ok";
                                }
                                break;
                            default:
                                break;
                        }

                        // ContentLength64 is the UTF-8 byte count, not the character count: "ok"
                        // is 2 bytes, while each CJK character takes 3 bytes.
                        context.Response.StatusCode = 200;
                        context.Response.ContentType = return_contenttype;
                        context.Response.ContentEncoding = System.Text.Encoding.UTF8;
                        var responseData = System.Text.Encoding.UTF8.GetBytes(return_result);
                        context.Response.ContentLength64 = responseData.Length;
                        var responseStream = context.Response.OutputStream;
                        responseStream.Write(responseData, 0, responseData.Length);
                        // Closing the output stream sends the response; without it the client
                        // would wait for the body to end.
                        responseStream.Close();
                    }
                    catch (Exception ex2)
                    {
                        // Any error while running a command becomes a 500 reply carrying the
                        // exception message.
                        Log.WriteLog("服务http请求处理异常:" + ex2.Message);
                        try
                        {
                            // Writing the 500 reply can itself fail, for example once headers or
                            // body have been sent, so it has its own catch that only logs.
                            context.Response.StatusCode = 500;
                            context.Response.ContentType = "application/text";
                            context.Response.ContentEncoding = System.Text.Encoding.UTF8;
                            var responseData = System.Text.Encoding.UTF8.GetBytes("System Error:" + ex2.Message);
                            context.Response.ContentLength64 = responseData.Length;
                            var responseStream = context.Response.OutputStream;
                            responseStream.Write(responseData, 0, responseData.Length);
                            responseStream.Close();
                        }
                        catch (Exception ex3)
                        {
                            Log.WriteLog("StatusCode 500 处理异常:"+ex3);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("服务http监控获取Context出现异常:" + ex.Message);
            }
        }

        private void SetUsbListener()
        {
            #region 设置USB监控
            // The same handler receives both creation and deletion events, polled at a
            // three-second interval.
            usbWatcher.AddUSBEventWatcher(USBEventHandler, USBEventHandler, new TimeSpan(0, 0, 3));
            #endregion 设置USB监控
        }

        private void USBEventHandler(object sender, EventArrivedEventArgs e)
        {
            // Creation events become category 1 (inserted) and deletion events category 2
            // (removed); other event classes are ignored.
            if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
            {
                USBDeviceInfoHandle(USBWatcher.WhoUSBControllerDevice(e), 1);
            }
            else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
            {
                USBDeviceInfoHandle(USBWatcher.WhoUSBControllerDevice(e), 2);
            }
        }

        /// <summary>
        /// Matches each reported USB device to a drive by serial number, checks its key, and then
        /// sets or clears the shared connection fields.
        /// </summary>
        private void USBDeviceInfoHandle(USBControllerDevice[] devices, int category)
        {
            try
            {
                foreach (var item in devices)
                {
                    // The serial is taken as the 13 characters starting at the last "BELRETIA" in
                    // the device id.
                    var index = item.Dependent.LastIndexOf("BELRETIA");
                    // The device id must name USB storage and a disk, and the marker must start at
                    // index 20 or later with 13 characters left. For example, index 25 needs a
                    // length of at least 38.
                    if (!item.Dependent.Contains("USBSTOR") || !item.Dependent.Contains("DISK") || index < 20 || item.Dependent.Length < index + 13)
                    {
                        // A failing device ends the whole loop with break, so devices listed after
                        // it are not examined.
                        break;
                    }

                    if (category == 1)
                    {
                        Log.WriteLog("服务检测到账友通插入", true);
                    }
                    else
                    {
                        Log.WriteLog("服务检测到账友通拔出", true);
                    }

                    var number = item.Dependent.Substring(index, 13);
                    var drivers = BELRETIAPlusHandler.获取隐藏区驱动器列表();

                    // When no drives are found, the fields are cleared only if a device was marked
                    // connected.
                    if (drivers.Count == 0)
                    {
                        if (this.BELRETIAState)
                        {
                            ZYTSN = "";
                            BELRETIADriveName = "";
                            IsPlus = false;
                            _BELRETIAState = false;
                            BELRETIASercet = "";
                        }
                        break;
                    }
                    else
                    {
                        foreach (var drive in drivers)
                        {
                            var serialstr = "";
                            try
                            {
                                // A failed serial read leaves an empty string, which matches no
                                // 13-character number, so that drive is skipped.
                                serialstr = USBSerialNumber.GetSerialString(drive);
                            }
                            catch { }

                            if (number != serialstr)
                            {
                                continue;
                            }

                            // GetSN.根据盘符得到SN码 receives only the first character of the drive
                            // string, and its key is checked with mode 2. If that fails, the key
                            // from BELRETIAPlusHandler.GetSecretKey is checked with mode 1, and
                            // success there sets IsPlus.
                            var secretKey = GetSN.根据盘符得到SN码(drive.First());

                            if (!string.IsNullOrEmpty(secretKey) && VerfySecretKey(secretKey, 2))
                            {
                                if (category == 1)
                                {
                                    ZYTSN = number;
                                    BELRETIADriveName = drive;
                                    IsPlus = false;
                                    _BELRETIAState = true;
                                    BELRETIASercet = secretKey;
                                    AutoBackConfig.ReadyConnstring();
                                    this.DBConnString = AutoBackConfig.Connstring;
                                    // On insertion the connection string is rebuilt, because it
                                    // depends on the newly connected device. Returning ends the
                                    // search at the first verified drive.
                                    return;
                                }
                                else if (category == 2)
                                {
                                    ZYTSN = "";
                                    BELRETIADriveName = "";
                                    IsPlus = false;
                                    _BELRETIAState = false;
                                    BELRETIASercet = "";
                                    return;
                                }
                            }
                            else
                            {
                                var plus = BELRETIAPlusHandler.GetSecretKey(drive, 1);
                                if (!string.IsNullOrEmpty(plus) && VerfySecretKey(plus, 1))
                                {
                                    if (category == 1)
                                    {
                                        ZYTSN = number;
                                        BELRETIADriveName = drive;
                                        IsPlus = true;
                                        _BELRETIAState = true;
                                        BELRETIASercet = plus;
                                        AutoBackConfig.ReadyConnstring();
                                        this.DBConnString = AutoBackConfig.Connstring;
                                        return;
                                    }
                                    else if (category == 2)
                                    {
                                        ZYTSN = "";
                                        BELRETIADriveName = "";
                                        IsPlus = false;
                                        _BELRETIAState = false;
                                        BELRETIASercet = "";
                                        return;
                                    }
                                }
                                else
                                {
                                    // A drive whose serial matches but whose keys both fail to
                                    // verify clears the state, and the search moves on to the
                                    // remaining drives.
                                    ZYTSN = "";
                                    BELRETIADriveName = "";
                                    IsPlus = false;
                                    _BELRETIAState = false;
                                    BELRETIASercet = "";
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception leaves the service marked as having no connected device.
                ZYTSN = "";
                BELRETIADriveName = "";
                IsPlus = false;
                _BELRETIAState = false;
                BELRETIASercet = "";
                Log.WriteLog("USB监控异常:" + ex.Message + "," + ex.StackTrace);
            }
        }

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            // Managed components are disposed only on an explicit Dispose, not during
            // finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.ServiceName = "WinService";
        }

        #endregion

        /// <summary>
        /// Pairs a Tone with a Duration; both are read and set through properties.
        /// </summary>
        protected struct Note
        {
            private Tone toneVal;
            private Duration durVal;

            public Note(Tone frequency, Duration time)
            {
                toneVal = frequency;
                durVal = time;
            }

            public Tone NoteTone
            {
                get { return toneVal; }
                set { toneVal = value; }
            }

            public Duration NoteDuration
            {
                get { return durVal; }
                set { durVal = value; }
            }
        }

        /// <summary>
        /// Each member is half the value of the one before it, from 1200 down to 75.
        /// </summary>
        protected enum Duration
        {
            WHOLE = 1200,
            HALF = 600,
            QUARTER = 300,
            EIGHTH = 150,
            SIXTEENTH = 75,
        }

        /// <summary>
        /// REST is 0; the other members carry fixed integer values.
        /// </summary>
        protected enum Tone
        {
            REST = 0,
            A = 220,
            B = 247,
            C = 262,
            D = 294,
            E = 330,
            F = 349,
            G = 392,
        }
    }
}
