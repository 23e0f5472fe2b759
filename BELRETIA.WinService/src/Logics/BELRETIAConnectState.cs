/*
 * Plain settable record returned by the service's GetBELRETIAState operation, carrying connection,
 * run and IsPlus flags plus serial and drive strings; it has no logic of its own.
 */
using System.Windows;
using System.Net.Sockets;
using System.Management;
using BRIVEVEL.Utility.Library;

namespace BELRETIA.WinService.Logics
{
    /// <summary>
    /// 账套库连接状态
    /// </summary>
    public class BELRETIAConnectState
    {
        /// <summary>
        /// 中亚通服务连接状态
        /// </summary>
        public bool BELRETIAState { get; set; }
        /// <summary>
        /// 数据库连接状态
        /// </summary>
        public bool DBState { get; set; }

        public string ZYTSN { get; set; }


        public string BELRETIADriveName { get; set; }
      
        /// <summary>
        /// A plain bool here, while the MP_UserBELRETIA contract carries a nullable field with the
        /// same name.
        /// </summary>
        public bool BELRETIARunState { get; set; }

        /// <summary>
        /// 是否加密加时狗
        /// </summary>
        public bool IsPlus { get; set; }

        
    }
}
