using System.Windows;
using System.Windows.Media.Imaging;

namespace BelbeRex.Models;

/// <summary>贴纸图元（图片素材，带中心/旋转/尺寸）。</summary>
public sealed class StickerElement
{
    /// <summary>贴纸图片。</summary>
    public required BitmapSource Image { get; init; }
    /// <summary>中心点（单位：图片）。</summary>
    public Point Center { get; set; }
    /// <summary>宽度。</summary>
    public double Width { get; set; }
    /// <summary>高度。</summary>
    public double Height { get; set; }
    /// <summary>旋转角度（度）。</summary>
    public double Rotation { get; set; }

    /// <summary>包围盒（未旋转）。</summary>
    public Rect Bounds => new(Center.X - Width / 2, Center.Y - Height / 2, Width, Height);
}
