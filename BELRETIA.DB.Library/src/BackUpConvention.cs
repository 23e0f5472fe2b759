/*
 * Holds one backup request as plain settable properties with no logic, so nothing here checks
 * State's range or the format of the Result JSON.
 */
using System;

namespace BELRETIA.DB.Library
{
    /// <summary>
    /// 请求备份记录
    /// </summary>
   public class BackUpConvention
    {
        public Guid Id { get; set; }

        /// <summary>
        /// Stored as a plain int, unlike LastBackUpTime, which uses the BackUpRule type for its
        /// rule.
        /// </summary>
        public int BackUpRule { get; set; }

        //备份业务主键
        public Guid BackUpCode { get; set; }

        //备份时间
        public DateTime BackUpTime { get; set; }

        //数据库名称
        public string DbNames { get; set; }

        public string SqlVersion { get; set; }

        public string SoftVersion { get; set; }
        /// <summary>
        /// 备份状态0 备份开始，1 备份中，2备份完成，3备份失败
        /// </summary>
        public int State { get; set; }
        /// <summary>
        /// 备份结果json存储备份数据库日志记录BackUpRecord，失败日志记录在FailBackUpRecord
        /// </summary>
        public string Result { get; set; }

        public DateTime CreateTime { get; set; }

        public DateTime UpdateTime { get; set; }
    }
}
