using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using BELRETIA.WinService.Logics;

namespace BELRETIA.WinService
{
    /// <summary>
    /// 注意: 如果更改此处的接口名称“IWCFService”，也必须更新 App.config 中对 "IWCFService" 的引用。
    /// </summary>
    [ServiceContract]
    public interface IWCFService
    {
        [OperationContract]
        void DoWork();

        /// <summary>
        /// Replies with BELRETIAConnectState, so a change to that class's public properties changes
        /// what callers of this operation receive.
        /// </summary>
        [OperationContract]
        BELRETIAConnectState GetBELRETIAState();

        /// <summary>
        /// 开始备份
        /// </summary>
        [OperationContract]
        String StartBackUpTask();

        /// <summary>
        /// Returns a bool, unlike StartBackUpTask, which returns a string.
        /// </summary>
        [OperationContract]
        bool StopBackUpTask();


        /// <summary>
        /// 联网状态
        /// </summary>
        /// <param name="category">-1表示开,0表示关,1,表示备份中</param>
        [OperationContract]
        void StartCheckClientState(int category);

        /// <summary>
        /// 更新连接字符串
        /// </summary>
        [OperationContract]
        void UpdateConnString(String connstring);

        /// <summary>
        /// 上传错误信息
        /// </summary>
        [OperationContract]
        void UploadLogFiles();
    }
}
