/*
 * Paints a list of annotations onto a WPF DrawingContext by matching each one's runtime type to a
 * drawing routine. Items are drawn in list order, so later ones cover earlier ones. Every brush,
 * pen and geometry is frozen before use. Mosaic cells get the averaged colour of the background
 * bitmap under them, and those brushes are cached per bitmap in a weak table. The cache lasts
 * until the bitmap is collected or the entry limit is reached. Text uses the main window's DPI
 * scale and can rotate about its centre over an optional rounded background.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelbeRex.Models;

namespace BelbeRex.Services;

public static class AnnotationRenderer
{
    /// <summary>
    /// Record struct equality compares all eight doubles, so a cell reuses a brush only when both
    /// its grid rectangle and the source rectangle match exactly; a different source rectangle
    /// creates new entries.
    /// </summary>
    private readonly record struct MosaicCacheKey(
        double CellLeft,
        double CellTop,
        double CellWidth,
        double CellHeight,
        double SourceLeft,
        double SourceTop,
        double SourceWidth,
        double SourceHeight);

    /// <summary>
    /// Holds the mosaic brushes for one background bitmap; GetMosaicBrush guards the dictionary by
    /// locking on it.
    /// </summary>
    private sealed class AnnotationRenderCache
    {
        public readonly Dictionary<MosaicCacheKey, Brush> Mosaics = new();
    }

    /// <summary>
    /// The weak table does not keep a bitmap alive, and a bitmap's cache is dropped once the bitmap
    /// is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<BitmapSource, AnnotationRenderCache> RenderCaches = new();
    /// <summary>
    /// When a cache reaches this count it is emptied completely rather than trimmed entry by entry.
    /// </summary>
    private const int MaxMosaicBrushes = 8192;

    /// <summary>
    /// mosaicSourceRect is the area the background bitmap covers, used to scale mosaic cells to
    /// bitmap pixels. Annotations of any other type are ignored.
    /// </summary>
    public static void Draw(DrawingContext context, IEnumerable<Annotation> annotations, BitmapSource? background, Rect mosaicSourceRect)
    {
        foreach (Annotation annotation in annotations)
        {
            switch (annotation)
            {
                case StrokeAnnotation stroke:
                    DrawStroke(context, stroke);
                    break;
                case ArrowAnnotation arrow:
                    DrawArrow(context, arrow);
                    break;
                case ShapeAnnotation shape:
                    DrawShape(context, shape);
                    break;
                // Without a background the guard fails, no case matches, and the mosaic is
                // skipped.
                case MosaicAnnotation mosaic when background != null:
                    DrawMosaic(context, mosaic, background, mosaicSourceRect);
                    break;
                case TextAnnotation text:
                    DrawText(context, text);
                    break;
            }
        }
    }

    private static void DrawStroke(DrawingContext context, StrokeAnnotation stroke)
    {
        if (stroke.Points.Count == 0)
        {
            return;
        }

        Color color = stroke.Color;
        if (stroke.IsHighlight)
        {
            // A highlight replaces the colour's alpha with 110 of 255 (about 43%), and the dash
            // test below keeps highlights solid.
            color = Color.FromArgb(110, color.R, color.G, color.B);
        }

        SolidColorBrush brush = new(color);
        brush.Freeze();

        Pen pen = new(brush, stroke.Thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };

        if (stroke.Dashed && !stroke.IsHighlight)
        {
            pen.DashStyle = new DashStyle(new double[] { 3, 2.5 }, 0);
            pen.DashCap = PenLineCap.Round;
        }

        pen.Freeze();

        // One point cannot form a line segment, so it becomes a filled dot whose diameter equals
        // the pen thickness.
        if (stroke.Points.Count == 1)
        {
            context.DrawEllipse(brush, null, stroke.Points[0], pen.Thickness / 2, pen.Thickness / 2);
            return;
        }

        // Builds an open polyline through the points in order; smooth joins plus round caps keep
        // freehand strokes free of corners.
        StreamGeometry geometry = new();
        using (StreamGeometryContext streamContext = geometry.Open())
        {
            streamContext.BeginFigure(stroke.Points[0], isFilled: false, isClosed: false);
            for (int i = 1; i < stroke.Points.Count; i++)
            {
                streamContext.LineTo(stroke.Points[i], isStroked: true, isSmoothJoin: true);
            }
        }

        geometry.Freeze();
        context.DrawGeometry(null, pen, geometry);
    }

    private static void DrawArrow(DrawingContext context, ArrowAnnotation arrow)
    {
        SolidColorBrush brush = new(arrow.Color);
        brush.Freeze();

        Vector delta = arrow.End - arrow.Start;
        double length = delta.Length;
        // Arrows shorter than 1 DIP are skipped, which also keeps Normalize from dividing a
        // zero-length vector into NaN.
        if (length < 1)
        {
            return;
        }

        delta.Normalize();
        // Unit vector perpendicular to the shaft, used below to offset the polygon's sides.
        Vector normal = new(-delta.Y, delta.X);
        double stroke = arrow.Thickness;

        // Line and Double draw a stroked shaft with open V heads; every other style falls through
        // to the filled polygon below.
        if (arrow.Style == ArrowStyle.Line || arrow.Style == ArrowStyle.Double)
        {
            Pen pen = new(brush, Math.Max(1.5, stroke))
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };

            if (arrow.Dashed)
            {
                pen.DashStyle = new DashStyle(new double[] { 3, 2.5 }, 0);
                pen.DashCap = PenLineCap.Round;
            }

            pen.Freeze();

            // Example: thickness 4 gives a head length of max(10, 12.8) = 12.8, and each barb
            // opens π/7 (about 25.7°) from the shaft.
            double headLength = Math.Max(10, stroke * 3.2);
            double spread = Math.PI / 7.0;
            DrawArrowHead(context, pen, arrow.End, delta, headLength, spread);
            if (arrow.Style == ArrowStyle.Double)
            {
                // Passing -delta points the second head back out of the start point.
                DrawArrowHead(context, pen, arrow.Start, -delta, headLength, spread);
            }

            context.DrawLine(pen, arrow.Start, arrow.End);
            return;
        }

        // These are half-widths, applied on both sides of the shaft. Example: thickness 4 gives
        // neck 2.4, barbs 8 and head length min(length × 0.6, 18). On a 20-DIP arrow the head is
        // therefore 12, never more than 60% of the arrow.
        double neckWidth = Math.Max(1.0, stroke * 0.6);
        double outerWidth = Math.Max(4.5, stroke * 2.0);
        double headStart = Math.Min(length * 0.6, Math.Max(11.0, stroke * 4.5));

        Point neckEnd = arrow.End - (delta * headStart);
        Point startNeckTop = arrow.Start + (normal * neckWidth);
        Point endNeckTop = neckEnd + (normal * neckWidth);
        Point endBarbTop = neckEnd + (normal * outerWidth);
        Point tip = arrow.End;
        Point endBarbBottom = neckEnd - (normal * outerWidth);
        Point endNeckBottom = neckEnd - (normal * neckWidth);
        Point startNeckBottom = arrow.Start - (normal * neckWidth);

        StreamGeometry geometry = new();
        using (StreamGeometryContext streamContext = geometry.Open())
        {
            // Seven points trace the upper shaft edge, upper barb, tip, lower barb and lower shaft
            // edge; isClosed returns the outline to startNeckTop.
            streamContext.BeginFigure(startNeckTop, isFilled: true, isClosed: true);
            streamContext.LineTo(endNeckTop, isStroked: true, isSmoothJoin: true);
            streamContext.LineTo(endBarbTop, isStroked: true, isSmoothJoin: true);
            streamContext.LineTo(tip, isStroked: true, isSmoothJoin: true);
            streamContext.LineTo(endBarbBottom, isStroked: true, isSmoothJoin: true);
            streamContext.LineTo(endNeckBottom, isStroked: true, isSmoothJoin: true);
            streamContext.LineTo(startNeckBottom, isStroked: true, isSmoothJoin: true);
        }

        geometry.Freeze();
        context.DrawGeometry(brush, null, geometry);
    }

    private static void DrawArrowHead(DrawingContext context, Pen pen, Point point, Vector delta, double headLength, double angle)
    {
        // Each barb points opposite to delta (+π), turned by ±angle, and runs headLength from the
        // given point.
        double baseAngle = Math.Atan2(delta.Y, delta.X);
        double leftAngle = baseAngle + Math.PI - angle;
        double rightAngle = baseAngle + Math.PI + angle;

        Point left = new(point.X + (headLength * Math.Cos(leftAngle)), point.Y + (headLength * Math.Sin(leftAngle)));
        Point right = new(point.X + (headLength * Math.Cos(rightAngle)), point.Y + (headLength * Math.Sin(rightAngle)));

        context.DrawLine(pen, point, left);
        context.DrawLine(pen, point, right);
    }

    private static void DrawShape(DrawingContext context, ShapeAnnotation shape)
    {
        Brush? fill = null;
        Pen? pen = null;

        // A shape is either filled with no outline or outlined with no fill, never both.
        if (shape.Filled)
        {
            SolidColorBrush fillBrush = new(shape.Color);
            fillBrush.Freeze();
            fill = fillBrush;
        }
        else
        {
            SolidColorBrush brush = new(shape.Color);
            brush.Freeze();
            pen = new Pen(brush, shape.Thickness);
            if (shape.Dashed)
            {
                pen.DashStyle = new DashStyle(new double[] { 3, 2.5 }, 0);
                pen.DashCap = PenLineCap.Round;
            }

            pen.Freeze();
        }

        Rect rect = shape.Bounds;
        if (rect.Width < 1 || rect.Height < 1)
        {
            return;
        }

        if (shape.IsEllipse)
        {
            context.DrawEllipse(fill, pen, new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2), rect.Width / 2, rect.Height / 2);
        }
        else if (shape.CornerRadius > 0.5)
        {
            // The radius is capped at half the shorter side. Example: a 40×20 rectangle asking for
            // 15 gets 10.
            double radius = Math.Min(shape.CornerRadius, Math.Min(rect.Width, rect.Height) / 2.0);
            context.DrawRoundedRectangle(fill, pen, rect, radius, radius);
        }
        else
        {
            context.DrawRectangle(fill, pen, rect);
        }
    }

    private static void DrawMosaic(DrawingContext context, MosaicAnnotation mosaic, BitmapSource background, Rect sourceRect)
    {
        // Cells are never smaller than 10 DIPs, whatever CellSize holds.
        double cell = Math.Max(10, mosaic.CellSize);

        if (mosaic.IsBlock)
        {
            // 實心矩形格子模式：將框選區域切分格子
            Rect bounds = mosaic.Bounds;
            if (bounds.Width < 2 || bounds.Height < 2)
            {
                return;
            }

            // The grid snaps to multiples of cell from the origin, not to the selection. Example:
            // Left 23 with cell 10 starts at 20. Mosaics at any position therefore share grid
            // cells and cached brushes.
            double startX = Math.Floor(bounds.Left / cell) * cell;
            double startY = Math.Floor(bounds.Top / cell) * cell;

            for (double x = startX; x < bounds.Right; x += cell)
            {
                for (double y = startY; y < bounds.Bottom; y += cell)
                {
                    // Colour is sampled over the whole grid cell even when only part of it is
                    // drawn, so a clipped edge cell matches the same cell in other mosaics.
                    Brush brush = GetMosaicBrush(background, sourceRect, new Rect(x, y, cell, cell));
                    // 裁切格子與選取範圍的交集
                    double cx = Math.Max(x, bounds.Left);
                    double cy = Math.Max(y, bounds.Top);
                    // Width and height of the cell's overlap with the selection, so partial cells
                    // at the edges stay inside the selected area.
                    double cw = Math.Min(x + cell, bounds.Right) - cx;
                    double ch = Math.Min(y + cell, bounds.Bottom) - cy;
                    context.DrawRectangle(brush, null, new Rect(cx, cy, cw, ch));
                }
            }
        }
        else
        {
            // 筆刷塗抹模式
            if (mosaic.Points.Count == 0)
            {
                return;
            }

            // Brush diameter is six times the thickness but never less than one cell.
            double brushSize = Math.Max(mosaic.Thickness * 6, cell);
            foreach (Point point in mosaic.Points)
            {
                // Scans the grid-aligned square around the circle of radius brushSize/2 centred on
                // the point.
                double startX = Math.Floor((point.X - brushSize / 2) / cell) * cell;
                double startY = Math.Floor((point.Y - brushSize / 2) / cell) * cell;

                for (double x = startX; x < point.X + brushSize / 2; x += cell)
                {
                    for (double y = startY; y < point.Y + brushSize / 2; y += cell)
                    {
                        double cellCenterX = x + cell / 2;
                        double cellCenterY = y + cell / 2;
                        double distSq = (cellCenterX - point.X) * (cellCenterX - point.X)
                                      + (cellCenterY - point.Y) * (cellCenterY - point.Y);
                        // Keeps cells whose centre lies within the radius, edge included. Example:
                        // cell 10, brushSize 30, point (50,50): the cell at (30,40) has centre
                        // (35,45), dist² 250 > 225, so it is skipped. The cell at (40,40) has
                        // centre (45,45), dist² 50, so it is drawn.
                        if (distSq > (brushSize / 2) * (brushSize / 2))
                        {
                            continue;
                        }

                        Brush brush = GetMosaicBrush(background, sourceRect, new Rect(x, y, cell, cell));
                        context.DrawRectangle(brush, null, new Rect(x, y, cell, cell));
                    }
                }
            }
        }
    }

    private static Brush GetMosaicBrush(BitmapSource source, Rect sourceRect, Rect cell)
    {
        MosaicCacheKey key = new MosaicCacheKey(cell.Left, cell.Top, cell.Width, cell.Height, sourceRect.Left, sourceRect.Top, sourceRect.Width, sourceRect.Height);
        // GetValue creates a bitmap's cache on first use and returns the same instance afterwards.
        AnnotationRenderCache cache = RenderCaches.GetValue(source, delegate { return new AnnotationRenderCache(); });
        lock (cache.Mosaics)
        {
            // Sampling runs outside the lock, so two callers may compute the same cell; both get
            // the same colour and the later write simply replaces the earlier one.
            if (cache.Mosaics.TryGetValue(key, out Brush? cached))
            {
                return cached;
            }
        }

        SolidColorBrush brush = new(SampleCellColor(source, sourceRect, cell));
        brush.Freeze();

        lock (cache.Mosaics)
        {
            if (cache.Mosaics.Count >= MaxMosaicBrushes)
            {
                cache.Mosaics.Clear();
            }

            cache.Mosaics[key] = brush;
        }

        return brush;
    }

    private static Color SampleCellColor(BitmapSource source, Rect sourceRect, Rect area)
    {
        if (source == null || sourceRect.Width < 1 || sourceRect.Height < 1)
        {
            return Colors.Gray;
        }

        // Scales DIP coordinates by the ratio of bitmap pixels to sourceRect size. Example: a
        // 2000-px bitmap over a 1000-DIP rect gives 2 px per DIP, so a cell at x 20 with width 10
        // reads pixels 40 to 60.
        double pxPerDipX = source.PixelWidth / sourceRect.Width;
        double pxPerDipY = source.PixelHeight / sourceRect.Height;

        int pixelX = (int)Math.Clamp(area.Left * pxPerDipX, 0, source.PixelWidth - 1);
        int pixelY = (int)Math.Clamp(area.Top * pxPerDipY, 0, source.PixelHeight - 1);
        // The lower bound of pixelX + 1 ensures at least one pixel, so cells past the right or
        // bottom edge collapse onto the last column or row.
        int pixelRight = (int)Math.Clamp(area.Right * pxPerDipX, pixelX + 1, source.PixelWidth);
        int pixelBottom = (int)Math.Clamp(area.Bottom * pxPerDipY, pixelY + 1, source.PixelHeight);

        int width = pixelRight - pixelX;
        int height = pixelBottom - pixelY;
        if (width < 1 || height < 1)
        {
            return Colors.Gray;
        }

        // Pixels are read as 4 bytes each in B, G, R order, the layout of 32-bit BGR formats; the
        // stride is exactly one cell row, so the buffer is a flat width × height array.
        int stride = width * 4;
        byte[] pixels = new byte[stride * height];
        try
        {
            source.CopyPixels(new Int32Rect(pixelX, pixelY, width, height), pixels, stride, 0);
        }
        catch
        {
            // Any CopyPixels failure gives a neutral grey cell instead of an exception.
            return Colors.Gray;
        }

        long totalR = 0;
        long totalG = 0;
        long totalB = 0;
        int count = 0;
        // Caps sampling at roughly 256 pixels with integer division. Example: 20×20 = 400 gives
        // step 1 (all 400 pixels), while 40×40 = 1600 gives step 6 (267 samples).
        int step = Math.Max(1, (width * height) / 256);
        for (int i = 0; i < width * height; i += step)
        {
            int offset = i * 4;
            totalB += pixels[offset];
            totalG += pixels[offset + 1];
            totalR += pixels[offset + 2];
            count++;
        }

        if (count == 0)
        {
            return Colors.Gray;
        }

        // The average ignores alpha, so mosaic cells are always opaque.
        return Color.FromRgb((byte)(totalR / count), (byte)(totalG / count), (byte)(totalB / count));
    }

    private static void DrawText(DrawingContext context, TextAnnotation text)
    {
        if (string.IsNullOrEmpty(text.Text))
        {
            return;
        }

        // The weight is always SemiBold, whatever the annotation holds; only family, size and
        // colour vary.
        Typeface typeface = new(
            new FontFamily(text.FontFamily),
            FontStyles.Normal,
            FontWeights.SemiBold,
            FontStretches.Normal);

        SolidColorBrush brush = new(text.Color);
        brush.Freeze();
        // Falls back to 1.0 when there is no application or main window, or when the DPI lookup
        // throws.
        double pixelsPerDip = 1.0;
        try
        {
            var mainWindow = System.Windows.Application.Current?.MainWindow;
            if (mainWindow != null)
            {
                pixelsPerDip = VisualTreeHelper.GetDpi(mainWindow).PixelsPerDip;
            }
        }
        catch { }

        FormattedText formatted = new(
            text.Text,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            text.FontSize,
            brush,
            pixelsPerDip);

        // Angles within 0.01° are treated as unrotated, so no transform is pushed.
        bool hasRotation = Math.Abs(text.Rotation) > 0.01;
        if (hasRotation)
        {
            double cx = text.Origin.X + (formatted.Width / 2);
            double cy = text.Origin.Y + (formatted.Height / 2);
            // Rotates about the centre of the measured text box. The background is drawn inside
            // the transform, so it turns with the text, and Pop below keeps the push balanced.
            context.PushTransform(new RotateTransform(text.Rotation, cx, cy));
        }

        // Drawn before the text so the text lies on top of its background.
        DrawTextBackground(context, text, formatted);
        context.DrawText(formatted, text.Origin);

        if (hasRotation)
        {
            context.Pop();
        }
    }

    private static void DrawTextBackground(DrawingContext context, TextAnnotation text, FormattedText formatted)
    {
        if (!text.BackgroundEnabled || text.BackgroundOpacity <= 0)
        {
            return;
        }

        Color color;
        try
        {
            // The colour comes from a string, such as a colour name; any string that fails to
            // parse falls back to black.
            color = (Color)ColorConverter.ConvertFromString(text.BackgroundColor);
        }
        catch
        {
            color = Colors.Black;
        }

        // Opacity scales the parsed alpha rather than replacing it. Example: alpha 200 at opacity
        // 0.5 becomes 100.
        byte alpha = (byte)Math.Clamp(Math.Round(color.A * Math.Clamp(text.BackgroundOpacity, 0.0, 1.0)), 0, 255);
        SolidColorBrush brush = new(Color.FromArgb(alpha, color.R, color.G, color.B));
        brush.Freeze();

        // Negative padding or radius counts as zero; the padding widens the measured text box on
        // all four sides.
        double padding = Math.Max(0, text.BackgroundPadding);
        double radius = Math.Max(0, text.BackgroundCornerRadius);
        Rect rect = new(
            text.Origin.X - padding,
            text.Origin.Y - padding,
            formatted.Width + (padding * 2),
            formatted.Height + (padding * 2));
        context.DrawRoundedRectangle(brush, null, rect, radius, radius);
    }
}
