namespace BELRETIA.DB.Library
{
    /// <summary>
    /// 备份分类
    /// </summary>
    public enum BackUpCate
    {
        /// <summary>
        /// 自动
        /// </summary>
        自动备份 = 1,
        /// <summary>
        /// 一键
        /// </summary>
        一键备份 = 2,
        /// <summary>
        /// 远程
        /// </summary>
        远程备份 = 3
    }
}
