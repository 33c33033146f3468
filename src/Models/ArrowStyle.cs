namespace BelbeRex.Models;

/// <summary>箭头样式。</summary>
public enum ArrowStyle
{
    /// <summary>
    /// Solid has value 0, so a default ArrowStyle is a filled arrow.
    /// </summary>
    Solid,   // 实心箭头
    Line,    // 线条箭头（无填充）
    Double   // 双向箭头
}
