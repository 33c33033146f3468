namespace BelbeRex;

/// <summary>选区命中部位：边、角或整体移动。</summary>
public enum SelectionHit
{
    /// <summary>
    /// Default value, so an uninitialised SelectionHit reads as None.
    /// </summary>
    None,
    Move,
    Left,
    Top,
    Right,
    Bottom,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
}
