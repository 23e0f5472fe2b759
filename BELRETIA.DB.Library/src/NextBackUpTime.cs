using System;
using LiteDB;
namespace BELRETIA.DB.Library
{
   /// <summary>
   /// One scheduled slot; Code ties it to the BackUpCode of a BackUpConvention request.
   /// </summary>
   public class NextBackUpTime
    {
        /// <summary>
        /// State and CreateTime are nullable, so slots stored without them read back as null rather
        /// than zero.
        /// </summary>
        public Guid Id { get; set; }
        /// <summary>
        /// 备份规则
        /// </summary>
        public int BackUpRule { get; set; }
        /// <summary>
        /// 下一次备份时间
        /// </summary>
        public DateTime NextBackUpdateTime { get; set; }
        //备份业务主键
        public Guid Code { get; set; }
        //备份状态，
        public int? State { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime? CreateTime { get; set; }
       
    }
}
