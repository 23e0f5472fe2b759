using LiteDB;
using System;

namespace BELRETIA.DB.Library
{
    /// <summary>
    /// 备份上传信息
    /// </summary>
    public class CloudFileInfo
    {
        /// <summary>
        /// 为文件唯一标识
        /// </summary>
        public Guid id { get; set; }
        /// <summary>
        /// 文件类别
        /// </summary>
        public int Category { get; set; }
        /// <summary>
        /// 数据库备份名称
        /// </summary>
        public string DbName { get; set; }
        /// <summary>
        /// 备份名称
        /// </summary>
        public string BackupName { get; set; }
        /// <summary>
        /// 文件名称
        /// </summary>
        public string ObjectName { get; set; }
        /// <summary>
        /// 绝对路径
        /// </summary>
        public string FromPath { get; set; }
        /// <summary>
        /// 目标路径，不包含bucket和Endpoint的长度
        /// </summary>
        public string FilePath { get; set; }
        /// <summary>
        /// 目标目录
        /// </summary>
        public string FileDirectory { get; set; }
        /// <summary>
        /// 备份记录Id
        /// </summary>
        public Guid? BackupRecordId { get; set; }
        /// <summary>
        /// 压缩卡内备份文件时间
        /// </summary>
        public DateTime? AgeinZipDate { get; set; }
        /// <summary>
        /// 增量备份下一次备份Code
        /// </summary>
        public Guid? NextBackUpCode { get; set; }
        /// <summary>
        /// 增量备份下一次备份时间
        /// </summary>
        public DateTime? NextBackUpTime { get; set; }
        /// <summary>
        /// 设备序列号
        /// </summary>
        public string ZYTSN { get; set; }
        /// <summary>
        /// 是否是Plus版
        /// </summary>
        public bool IsPlus { get; set; }
        /// <summary>
        /// 版本号
        /// </summary>
        public string BELRETIAVersion { get; set; }
        /// <summary>
        /// sql satabase版本
        /// </summary>
        public string SqlVersion { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// 开始上传时间
        /// </summary>
        public DateTime? StartUploadTime { get; set; }
        /// <summary>
        /// 完成时间
        /// </summary>
        public DateTime? ComplateTime { get; set; }
        /// <summary>
        /// 自动上传次数
        /// </summary>
        public int UploadTime { get; set; }
        /// <summary>
        /// 上传状态
        /// </summary>
        public int State { get; set; }
        /// <summary>
        /// 服务器状态
        /// </summary>
        public int ServerState { get; set; }
        /// <summary>
        /// ETag信息
        /// </summary>
        public string CloudETag { get; set; }
        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMessage { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }
    }
}
