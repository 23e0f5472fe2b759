namespace BELRETIA.DB.Library
{
    /// <summary>
    /// 备份规则
    /// </summary>
   public enum BackUpRule
    {
        /// <summary>
        /// 按时间备份
        /// </summary>
        按时间备份=1,
        /// <summary>
        /// 按周备份
        /// </summary>
       按周备份 = 2,
        /// <summary>
        /// 按月备份
        /// </summary>
       按月备份=3,
       /// <summary>
        /// 间隔时间备份
        /// </summary>
       间隔时间备份 = 4
    }
}
