using System;

using LiteDB;
namespace BELRETIA.DB.Library
{
    /// <summary>
    /// 失败备份记录
    /// </summary>
   public class FailBackUpRecord
    {
        /// <summary>
        /// Holds only the fields of BackUpRecord that describe the attempt, with no cloud upload or
        /// file state.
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
        /// 0正常备份，1连接备份
        /// </summary>
        public BackUpCate BackUpCate { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }
    }
}
