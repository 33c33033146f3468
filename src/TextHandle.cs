namespace BelbeRex;

/// <summary>选中文字框的把手：四角缩放与旋转。</summary>
public enum TextHandle
{
    None,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    Rotate
}
