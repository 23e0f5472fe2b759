/*
 * Two option enums for image helpers: a corner position for watermarks or rounded corners, and a
 * thumbnail mode.
 */
namespace BRIVEVEL.Utility.Library
{
    /// <summary>
    /// 水印或圆角的位置
    /// </summary>
    public enum ImagePosition
    {
        Default,
        LeftTop,
        RightTop,
        LeftBottom,
        RigthBottom
    }

    /// <summary>
    /// 缩略图模式
    /// </summary>
    public enum ImageMode
    {
        W,
        H,
        Cut,
        Fit
    }
}
