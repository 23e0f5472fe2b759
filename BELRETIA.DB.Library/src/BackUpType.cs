namespace BELRETIA.DB.Library
{
    /// <summary>
    /// 备份类型
    /// </summary>
    public enum BackUpType
    {
        /// <summary>
        /// 自动
        /// </summary>
        自动备份 = 1,
        /// <summary>
        /// 手动
        /// </summary>
        手动备份 = 2
    }
}
