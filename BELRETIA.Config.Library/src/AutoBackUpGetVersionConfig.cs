namespace BELRETIA.Config.Library
{
    /// <summary>
    /// 检查更新类型
    /// </summary>
    public enum AutoBackUpGetVersionConfig
    {
        /// <summary>
        /// Zero value, so a fresh config defaults here and skips update checks right after install.
        /// </summary>
        未设置,     //第一次设置，避免 配置刚安装上去时就检查更新了
        不检查新版本,
        检查新版本
    }
}
