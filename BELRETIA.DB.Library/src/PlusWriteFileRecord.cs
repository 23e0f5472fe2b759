using System;

namespace BELRETIA.DB.Library
{
    /// <summary>
    /// 日志备份文件写入跟踪
    /// </summary>
   public class PlusWriteFileRecord
    {
        /// <summary>
        /// Several of these rows can point at one backup record through RecordId.
        /// </summary>
        public Guid Id { get; set; }
        /// <summary>
        /// 备份记录的Id
        /// </summary>
        public Guid RecordId { get; set; }
        /// <summary>
        /// 备份日志文件名称
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// 数据库名称
        /// </summary>
        public string DbName { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// 是否已经写入备份记录表
        /// </summary>
        public bool? IsWrited { get; set; }
        /// <summary>
        /// 目的备份的下一次备份代码
        /// </summary>
        public Guid? NextBackCode { get; set; }

        /// <summary>
        /// 备份文件绝对路径
        /// </summary>
        public string Path { get; set; }
    }
}
