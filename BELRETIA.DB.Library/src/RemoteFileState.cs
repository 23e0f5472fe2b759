/*
 * Names the integer value 0 for a backup record's remote file state.
 */
namespace BELRETIA.DB.Library
{
    /// <summary>
    /// 远程备份文件状态(BackUpRecord.RemoteFileState)；本地备份的记录保持回滚(0)
    /// </summary>
    public static class RemoteFileState
    {
        public const int 回滚 = 0;
    }
}
