/*
 * A WCF endpoint that forwards each call to the running WinService held in the static Service
 * property. Service must be assigned before the host accepts calls, because every forwarding
 * method except DoWork dereferences it.
 */
using BELRETIA.WinService.Logics;

namespace BELRETIA.WinService
{
    /// <summary>
    /// 供客户端调用的WCF服务，转到正在运行的WinService
    /// </summary>
    public class WCFService : IWCFService
    {
        /// <summary>
        /// 正在运行的服务
        /// </summary>
        internal static WinService Service { get; set; }

        public void DoWork()
        {
        }

        public BELRETIAConnectState GetBELRETIAState()
        {
            return Service.GetBELRETIAState();
        }

        public string StartBackUpTask()
        {
            return Service.StartBackUpTask();
        }

        public bool StopBackUpTask()
        {
            return Service.StopBackUpTask();
        }

        public void StartCheckClientState(int category)
        {
            Service.StartCheckClientState(category);
        }

        /// <summary>
        /// 连接字符串已由客户端保存到配置，服务重新读取
        /// </summary>
        public void UpdateConnString(string connstring)
        {
            Service.UpdateConnString();
        }

        public void UploadLogFiles()
        {
            Service.UploadLogFile();
        }
    }
}
