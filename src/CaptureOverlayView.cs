using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelbeRex.Models;
using BelbeRex.Services;

namespace BelbeRex;

/// <summary>
/// 截图覆盖层的绘制面：遮罩、选区与把手、聚光、标注、序号、贴纸、水印、放大镜与各种提示都在 OnRender 里画。
/// 属性是普通属性，调用方改完后自己 InvalidateVisual。坐标为覆盖层 DIP。
/// </summary>
public sealed class CaptureOverlayView : FrameworkElement
{
    // 把手尺寸与窗口的命中判定一致：选区边 8px、贴纸缩放方块 18px、旋转钮 10px、文字角 8px / 旋转钮 9px（框外 22px）。
    private const double SelectionHandleSize = 7;
    private const double StickerResizeHandleSize = 18;
    private const double StickerRotateKnobOffset = 24;
    private const double TextHandleSize = 8;
    private const double TextRotateKnobOffset = 22;
    private const int MagnifierPixels = 15;
    private const double MagnifierSize = 120;

    private static readonly Color Accent = Color.FromRgb(22, 119, 255);
    private static readonly Brush AccentBrush = Frozen(new SolidColorBrush(Accent));
    private static readonly Brush MaskBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)));
    private static readonly Brush PillBrush = Frozen(new SolidColorBrush(Color.FromArgb(0xCC, 0x1E, 0x29, 0x3B)));
    private static readonly Pen AccentPen = Frozen(new Pen(AccentBrush, 1.5));
    private static readonly Pen WhitePen = Frozen(new Pen(Brushes.White, 1));
    private static readonly Pen DashedAccentPen = Frozen(new Pen(AccentBrush, 1) { DashStyle = DashStyles.Dash });
    private static readonly Typeface UiTypeface = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    public BitmapSource? Screenshot { get; set; }
    public Rect Selection { get; set; } = Rect.Empty;
    public IReadOnlyList<WatermarkTemplate> ActiveTemplates { get; set; } = [];
    public IReadOnlyList<NumberMarker> Markers { get; set; } = [];
    public IReadOnlyList<StickerElement> Stickers { get; set; } = [];
    public IReadOnlyList<Annotation> Annotations { get; set; } = [];
    public StickerElement? SelectedSticker { get; set; }
    public NumberMarker? SelectedMarker { get; set; }
    public Rect HoverSnapRect { get; set; } = Rect.Empty;
    public string? HoverSnapTitle { get; set; }
    public string? ToolHint { get; set; }
    public Rect SelectedTextRect { get; set; } = Rect.Empty;
    public double SelectedTextRotation { get; set; }
    public Annotation? PreviewAnnotation { get; set; }
    public Point? MagnifierPoint { get; set; }
    public bool MagnifierHex { get; set; } = true;
    public bool ShowColorCopied { get; set; }
    public Point? NumberPreviewCenter { get; set; }
    public string NumberPreviewLabel { get; set; } = "1";
    public Color NumberPreviewColor { get; set; } = Color.FromRgb(0xEC, 0x2D, 0x2D);
    public double NumberPreviewSize { get; set; } = 36;
    public Point? BrushCursor { get; set; }
    public double BrushCursorRadius { get; set; }
    public Color BrushCursorColor { get; set; }
    public bool BrushCursorMosaic { get; set; }

    /// <summary>贴纸旋转钮的中心（未旋转坐标）：包围盒顶边中点上方。</summary>
    public static Point StickerRotateHandleCenter(Rect bounds) => new(bounds.Left + bounds.Width / 2, bounds.Top - StickerRotateKnobOffset);

    /// <summary>截图在该覆盖层坐标处的像素颜色。</summary>
    public Color GetColorAt(Point point)
    {
        // Without a screenshot, or before the first layout pass, there are no pixels to map to, so
        // black is returned instead.
        if (Screenshot is null || ActualWidth < 1 || ActualHeight < 1)
            return Colors.Black;
        var (x, y) = PixelAt(point);
        // CopyPixels into a 4-byte buffer with a stride of 4 needs 32 bits per pixel, so any other
        // format is converted to Bgra32 first. Byte 2 is read as red and byte 0 as blue, which is
        // the B, G, R, A order.
        BitmapSource source = Screenshot.Format.BitsPerPixel == 32
            ? Screenshot
            : new FormatConvertedBitmap(Screenshot, PixelFormats.Bgra32, null, 0);
        var pixel = new byte[4];
        source.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
        return Color.FromRgb(pixel[2], pixel[1], pixel[0]);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var area = new Rect(RenderSize);
        var selection = Selection;
        // With no selection, the hovered snap rectangle is cut out of the mask instead. With
        // neither, the whole area is dimmed.
        var hole = selection.IsEmpty ? HoverSnapRect : selection;
        dc.DrawGeometry(MaskBrush, null, hole.IsEmpty
            ? new RectangleGeometry(area)
            : new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(area), new RectangleGeometry(hole)));

        if (selection.IsEmpty)
        {
            if (!HoverSnapRect.IsEmpty)
            {
                dc.DrawRectangle(null, new Pen(AccentBrush, 2), HoverSnapRect);
                var label = string.IsNullOrEmpty(HoverSnapTitle) ? SizeText(HoverSnapRect) : $"{HoverSnapTitle}  {SizeText(HoverSnapRect)}";
                DrawPill(dc, label, new Point(HoverSnapRect.Left, Math.Max(0, HoverSnapRect.Top - 24)));
            }
        }
        else
        {
            // The clip keeps annotations, markers, stickers and watermarks inside the selection.
            // It is popped before the frame is drawn, because the frame and handles straddle the
            // border.
            dc.PushClip(new RectangleGeometry(selection));
            // The in-progress annotation is drawn last, on top, without being added to
            // Annotations. The result is a new list.
            var annotations = PreviewAnnotation is null ? Annotations : Annotations.Append(PreviewAnnotation).ToList();
            WatermarkRenderer.DrawSpotlights(dc, selection, annotations);
            AnnotationRenderer.Draw(dc, annotations, Screenshot, area);
            foreach (var marker in Markers)
                WatermarkRenderer.DrawMarker(dc, marker.Center, marker.Size, marker.Color, marker.Label(), 1, PixelsPerDip);
            WatermarkRenderer.DrawStickers(dc, Stickers);
            foreach (var template in ActiveTemplates)
                WatermarkRenderer.DrawWatermark(dc, selection, template);
            dc.Pop();

            DrawSelectionFrame(dc, selection);
            // The Contains check means a selection still pointing at a removed marker draws no
            // ring. The ring sits 4 DIP outside the marker.
            if (SelectedMarker is { } selectedMarker && Markers.Contains(selectedMarker))
                dc.DrawEllipse(null, DashedAccentPen, selectedMarker.Center, selectedMarker.Size / 2 + 4, selectedMarker.Size / 2 + 4);
            if (SelectedSticker is { } selectedSticker && Stickers.Contains(selectedSticker))
                DrawStickerFrame(dc, selectedSticker);
            if (!SelectedTextRect.IsEmpty)
                DrawTextFrame(dc);
            // The marker preview follows the cursor and is passed 0.6 where placed markers pass 1.
            if (NumberPreviewCenter is { } ghost)
                WatermarkRenderer.DrawMarker(dc, ghost, NumberPreviewSize, NumberPreviewColor, NumberPreviewLabel, 0.6, PixelsPerDip);
            if (!string.IsNullOrEmpty(ToolHint))
                DrawPill(dc, ToolHint, new Point(selection.Left + 8, selection.Top + 8));
        }

        // These are drawn last and outside the selection branch, so they sit on top and also
        // appear before a selection exists.
        if (BrushCursor is { } brush)
            DrawBrushCursor(dc, brush);
        if (MagnifierPoint is { } magnifier && Screenshot is not null)
            DrawMagnifier(dc, magnifier, area);
    }

    // 选区边框、8 个把手与像素尺寸。
    private void DrawSelectionFrame(DrawingContext dc, Rect selection)
    {
        dc.DrawRectangle(null, AccentPen, selection);
        double midX = selection.Left + selection.Width / 2, midY = selection.Top + selection.Height / 2;
        foreach (var p in new[]
                 {
                     selection.TopLeft, new Point(midX, selection.Top), selection.TopRight, new Point(selection.Right, midY),
                     selection.BottomRight, new Point(midX, selection.Bottom), selection.BottomLeft, new Point(selection.Left, midY)
                 })
        {
            dc.DrawRectangle(AccentBrush, WhitePen, new Rect(p.X - SelectionHandleSize / 2, p.Y - SelectionHandleSize / 2, SelectionHandleSize, SelectionHandleSize));
        }
        // The size pill goes 26 DIP above the selection. If that would leave the top edge, it
        // moves 4 DIP inside instead.
        var top = selection.Top - 26 >= 0 ? selection.Top - 26 : selection.Top + 4;
        DrawPill(dc, SizeText(selection), new Point(selection.Left, top));
    }

    // 选中贴纸：旋转后的虚线框、右下角缩放方块、顶部旋转钮。
    private static void DrawStickerFrame(DrawingContext dc, StickerElement sticker)
    {
        var b = sticker.Bounds;
        var knob = StickerRotateHandleCenter(b);
        // The frame, resize square and knob are laid out in unrotated coordinates, using
        // StickerRotateHandleCenter, and turned with the sticker about its centre.
        dc.PushTransform(new RotateTransform(sticker.Rotation, sticker.Center.X, sticker.Center.Y));
        dc.DrawRectangle(null, DashedAccentPen, b);
        dc.DrawRectangle(Brushes.White, AccentPen, new Rect(b.Right - StickerResizeHandleSize / 2, b.Bottom - StickerResizeHandleSize / 2, StickerResizeHandleSize, StickerResizeHandleSize));
        dc.DrawLine(AccentPen, new Point(knob.X, b.Top), knob);
        dc.DrawEllipse(Brushes.White, AccentPen, knob, 7, 7);
        dc.Pop();
    }

    // 选中文字：外扩后的框（与窗口的 SelectedTextBox 相同）、四角把手、旋转钮。
    private void DrawTextFrame(DrawingContext dc)
    {
        var box = SelectedTextRect;
        // The box grows 4 DIP horizontally and 3 DIP vertically on each side, so a 100×20 rect
        // becomes 108×26.
        box.Inflate(4, 3);
        var center = new Point(box.Left + box.Width / 2, box.Top + box.Height / 2);
        var knob = new Point(center.X, box.Top - TextRotateKnobOffset);
        dc.PushTransform(new RotateTransform(SelectedTextRotation, center.X, center.Y));
        dc.DrawRectangle(null, DashedAccentPen, box);
        foreach (var p in new[] { box.TopLeft, box.TopRight, box.BottomLeft, box.BottomRight })
            dc.DrawRectangle(Brushes.White, AccentPen, new Rect(p.X - TextHandleSize / 2, p.Y - TextHandleSize / 2, TextHandleSize, TextHandleSize));
        dc.DrawLine(AccentPen, new Point(center.X, box.Top), knob);
        dc.DrawEllipse(Brushes.White, AccentPen, knob, 6, 6);
        dc.Pop();
    }

    // 画笔/橡皮落点圈：马赛克与橡皮用黑白双圈，其余用当前颜色。
    private void DrawBrushCursor(DrawingContext dc, Point center)
    {
        // The radius is at least 1, so a zero radius still shows a ring. The black ring sits 1 DIP
        // outside it.
        var r = Math.Max(1, BrushCursorRadius);
        dc.DrawEllipse(null, new Pen(Brushes.Black, 1), center, r + 1, r + 1);
        dc.DrawEllipse(null, BrushCursorMosaic ? WhitePen : new Pen(new SolidColorBrush(BrushCursorColor), 1.5), center, r, r);
    }

    // 放大镜：光标下 15×15 物理像素放大，中心格描边，下方显示颜色值（Shift 切换 HEX/RGB）。
    private void DrawMagnifier(DrawingContext dc, Point point, Rect area)
    {
        var screenshot = Screenshot!;
        var (px, py) = PixelAt(point);
        var color = GetColorAt(point);
        var colorText = MagnifierHex ? $"#{color.R:X2}{color.G:X2}{color.B:X2}" : $"rgb({color.R}, {color.G}, {color.B})";

        // The magnifier sits 20 DIP below and right of the cursor. It flips left when it would
        // pass the right edge, and flips up when it plus 56 DIP for the pills would pass the
        // bottom.
        var box = new Rect(point.X + 20, point.Y + 20, MagnifierSize, MagnifierSize);
        if (box.Right > area.Right) box.X = point.X - 20 - MagnifierSize;
        if (box.Bottom + 56 > area.Bottom) box.Y = point.Y - 20 - MagnifierSize - 56;

        // 120 / 15 = 8 DIP per source pixel.
        double cell = MagnifierSize / MagnifierPixels;
        // The 15×15 window is centred on the cursor pixel and may start off the image. For
        // example, px = 3 gives left = -4, so the crop starts at X = 0 and is 11 wide, and it is
        // drawn (0 - (-4)) × 8 = 32 DIP in. That keeps the cursor pixel in the middle cell.
        int left = px - MagnifierPixels / 2, top = py - MagnifierPixels / 2;
        var crop = new Int32Rect(Math.Max(0, left), Math.Max(0, top), 0, 0);
        crop.Width = Math.Min(left + MagnifierPixels, screenshot.PixelWidth) - crop.X;
        crop.Height = Math.Min(top + MagnifierPixels, screenshot.PixelHeight) - crop.Y;

        dc.DrawRectangle(Brushes.Black, null, box);
        // The crop can be empty at the image edge. Then only the black box is drawn.
        if (crop.Width > 0 && crop.Height > 0)
        {
            var zoom = new DrawingGroup();
            // Nearest-neighbour scaling shows each pixel as a solid 8×8 block instead of a blur.
            RenderOptions.SetBitmapScalingMode(zoom, BitmapScalingMode.NearestNeighbor);
            using (var zdc = zoom.Open())
            {
                zdc.DrawImage(new CroppedBitmap(screenshot, crop), new Rect(
                    box.X + (crop.X - left) * cell, box.Y + (crop.Y - top) * cell, crop.Width * cell, crop.Height * cell));
            }
            dc.DrawDrawing(zoom);
        }
        // 15 / 2 is integer division and gives 7, so the centre cell starts 56 DIP from the box
        // corner.
        var centerCell = new Rect(box.X + MagnifierPixels / 2 * cell, box.Y + MagnifierPixels / 2 * cell, cell, cell);
        dc.DrawRectangle(null, AccentPen, centerCell);
        dc.DrawRectangle(null, new Pen(Brushes.White, 2), box);

        var info = DrawPill(dc, $"{px}, {py}   {colorText}", new Point(box.Left, box.Bottom + 4));
        dc.DrawRectangle(new SolidColorBrush(color), WhitePen, new Rect(info.Right + 4, info.Top + 3, info.Height - 6, info.Height - 6));
        if (ShowColorCopied)
            DrawPill(dc, LocalizationService.T("Cap.ColorCopied"), new Point(box.Left, info.Bottom + 4), AccentBrush);
    }

    private Rect DrawPill(DrawingContext dc, string text, Point topLeft, Brush? background = null)
    {
        var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, UiTypeface, 12, Brushes.White, PixelsPerDip);
        var rect = new Rect(topLeft.X, topLeft.Y, formatted.Width + 12, formatted.Height + 6);
        dc.DrawRoundedRectangle(background ?? PillBrush, null, rect, 4, 4);
        dc.DrawText(formatted, new Point(rect.X + 6, rect.Y + 3));
        return rect;
    }

    // 选区尺寸按截图物理像素显示。
    private string SizeText(Rect rect)
    {
        // This is the ratio of screenshot pixels to view DIP. A 1920-pixel-wide screenshot in a
        // 1280 DIP view gives 1.5, so a 200 DIP selection shows as 300.
        var (sx, sy) = Scale();
        return $"{Math.Round(rect.Width * sx)} × {Math.Round(rect.Height * sy)}";
    }

    private (int X, int Y) PixelAt(Point point)
    {
        var (sx, sy) = Scale();
        // The value is truncated, then clamped to 0..PixelWidth-1. Without a screenshot it is
        // always 0.
        return (Math.Clamp((int)(point.X * sx), 0, Math.Max(0, (Screenshot?.PixelWidth ?? 1) - 1)),
                Math.Clamp((int)(point.Y * sy), 0, Math.Max(0, (Screenshot?.PixelHeight ?? 1) - 1)));
    }

    private (double X, double Y) Scale() => Screenshot is null || ActualWidth < 1 || ActualHeight < 1
        ? (1, 1)
        : (Screenshot.PixelWidth / ActualWidth, Screenshot.PixelHeight / ActualHeight);

    private double PixelsPerDip => VisualTreeHelper.GetDpi(this).PixelsPerDip;

    /// <summary>
    /// Frozen brushes and pens are immutable, so they can be shared as static fields.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
