using System;
using LiteDB;
namespace BELRETIA.DB.Library
{
    /// <summary>
    /// 备份频率
    /// </summary>
   public class LastBackUpTime
    {
        /// <summary>
        /// Keyed by rule, this holds the last time a backup under that rule ran.
        /// </summary>
        public Guid Id { get; set; }
        /// <summary>
        /// 备份规则
        /// </summary>
        public BackUpRule BackUpRule { get; set; }
        /// <summary>
        /// 上一次备份时间
        /// </summary>
        public DateTime LastBackUpdateTime { get; set; }
    }
}
