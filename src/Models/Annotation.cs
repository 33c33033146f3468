/*
 * Defines the drawable annotation types. A shared base holds color, thickness and dash settings,
 * and three sealed kinds (freehand stroke, arrow, shape) each implement Clone by copying every
 * property into a new instance.
 */
using System.Windows;
using System.Windows.Media;

namespace BelbeRex.Models;

public abstract class Annotation
{
    public Color Color { get; set; } = Color.FromRgb(0xEC, 0x2D, 0x2D);
    public double Thickness { get; set; } = 3;
    public bool Dashed { get; set; }
    public abstract Annotation Clone();
}

public sealed class StrokeAnnotation : Annotation
{
    public List<Point> Points { get; set; } = [];
    public bool IsHighlight { get; set; }
    /// <summary>
    /// The point list is copied into a new list, and Point is a value type, so editing the clone's
    /// points leaves the original's points untouched.
    /// </summary>
    public override Annotation Clone() => new StrokeAnnotation
    {
        Color = Color, Thickness = Thickness, Dashed = Dashed, IsHighlight = IsHighlight,
        Points = [..Points]
    };
}

public sealed class ArrowAnnotation : Annotation
{
    public Point Start { get; set; }
    public Point End { get; set; }
    public ArrowStyle Style { get; set; }
    public override Annotation Clone() => new ArrowAnnotation { Color = Color, Thickness = Thickness, Dashed = Dashed, Start = Start, End = End, Style = Style };
}

public sealed class ShapeAnnotation : Annotation
{
    public bool IsEllipse { get; set; }
    public bool Filled { get; set; }
    public double CornerRadius { get; set; }
    public Rect Bounds { get; set; }
    public override Annotation Clone() => new ShapeAnnotation { Color = Color, Thickness = Thickness, Dashed = Dashed, IsEllipse = IsEllipse, Filled = Filled, CornerRadius = CornerRadius, Bounds = Bounds };
}
