using System;
using LiteDB;

namespace BELRETIA.DB.Library
{
    /// <summary>
    /// 备份记录
    /// </summary>
   public class BackUpRecord
    {
        /// <summary>
        /// The LiteDB _id of this record; PlusWriteFileRecord.RecordId and
        /// CloudFileInfo.BackupRecordId refer back to it.
        /// </summary>
        public Guid Id { get; set; }
        /// <summary>
        /// 备份数据库名称
        /// </summary>
        public string DbName { get; set; }
        /// <summary>
        /// 备份的文件名称
        /// </summary>
        public string DbBackUpName { get; set; }
        /// <summary>
        /// 备份时间
        /// </summary>
        public DateTime BackUpTimer { get; set; }
        /// <summary>
        /// 备份类型，0完整备份，1增量备份，2日志备份
        /// </summary>
        public BackUpType BackUpType { get; set; }
        /// <summary>
        /// 正常备份，0连接备份
        /// </summary>
        public BackUpCate BackUpCate { get; set; }

        /// <summary>
        /// 备份小文件标识
        /// </summary>
        public bool? IsSmallFile { get; set; }
        /// <summary>
        /// 阿里云备份名称
        /// </summary>
        public string YunBackUpName { get; set; }
        /// <summary>
        /// 备份状态
        /// </summary>
        public bool? YunBackUpStatus { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime? YunCreateTime { get; set; }
        /// <summary>
        /// 备份文件上传时间
        /// </summary>
        public DateTime? YunFinishTime { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }
        /// <summary>
        /// 是否删除
        /// </summary>
        public bool IsRemoved { get; set; }
        /// <summary>
        /// 是否已经上传到云端
        /// </summary>
        public bool IsUploadCloud { get; set; }
        /// <summary>
        /// 用于生成封装阿里云的备份文件名称
        /// </summary>
        public string CloudFileId { get; set; }
        /// <summary>
        /// 云端Endpoint
        /// </summary>
        public string CloudEndpoint { get; set; }
        /// <summary>
        /// 云端Endpoint更新时间
        /// </summary>
        public DateTime? UpdateTime { get; set; }

        /// <summary>
        /// 是否已经写入备份记录表
        /// </summary>
        public bool IsWrited { get; set; }
        /// <summary>
        /// 同步下一次备份
        /// </summary>
        public Guid? NextBackupCode { get; set; }
        /// <summary>
        /// 状态码0 为被操作，1哈希不一致，2已删除
        /// </summary>
        public int RemoteFileState { get; set; }

        /// <summary>
        /// 备注，操作有问题填写此字段
        /// </summary>
        public int RemoteFileRemark { get; set; }
        /// <summary>
        /// 是否压缩备份文件
        /// </summary>
        public bool? IsCompressBackUpFile { get; set; }
        /// <summary>
        /// 备份状态，0待处理
        /// </summary>
        public int BackUpState { get; set; }



    }
}
