/*
 * Lists the two paid subtitle operations: copying and saving as.
 */
namespace NorlaTro.Utils
{
    /// <summary>
    /// 操作类型
    /// </summary>
    public enum OperationType
    {
        SubtitleCopy,    // 字幕复制
        SubtitleExport   // 字幕另存为
    }
}
