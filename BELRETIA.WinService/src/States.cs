/*
 * Shared integer codes and one file record for the service. OnlineStatus and BackUpState hold int
 * constants, while SynState and CloudFileInfoState are enums. ERPClearFile describes one file
 * found in a backup folder.
 */
using System;

namespace BELRETIA.WinService
{
    /// <summary>
    /// 上线离线消息类型：1表示上线，2表示离线
    /// </summary>
    public static class OnlineStatus
    {
        public const int 连接 = 1;

        public const int 服务停止 = 2;

        /// <summary>
        /// Has the same value 2 as 服务停止, so both send the same offline code.
        /// </summary>
        public const int 操作系统即将关闭 = 2;
    }

    /// <summary>
    /// 云端文件同步状态
    /// </summary>
    public enum SynState
    {
        /// <summary>
        /// 已生成(所有分类)
        /// </summary>
        已生成 = 0,

        取消 = -3
    }

    /// <summary>
    /// CloudFileInfo.State
    /// </summary>
    public enum CloudFileInfoState
    {
        /// <summary>
        /// Negative values are the compression-message states and positive ones the cloud-upload
        /// steps, with gaps between 1, 20 and 30.
        /// </summary>
        YaSuoBackUpLostMsg = -1,

        YaSuoBackUpMsgOk = -2,

        YunPanStartUploadMsg = 1,

        YunPanUploadedMsg = 20,

        YunPanUploadMsgFailedAndDeleteBackUp = 30
    }

    /// <summary>
    /// BackUpConvention.State：0创建，1运行
    /// </summary>
    public static class BackUpState
    {
        public const int Discard = -1;
    }

    /// <summary>
    /// ERP备份文件夹中的一个备份文件
    /// </summary>
    public class ERPClearFile
    {
        public DateTime CreateTime { get; set; }

        public string FileName { get; set; }

        public string FileFullName { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }
    }
}
