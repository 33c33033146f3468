/*
 * Three annotation kinds extend Annotation: a spotlight with dimming around a rectangle or
 * ellipse, a mosaic built from a point path or a rectangle, and a text label with an optional
 * rounded background. Each overrides Clone to return a new instance carrying the base Color and
 * Thickness plus its own properties.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace BelbeRex.Models;

/// <summary>聚光（暗化画面外）。IsEllipse=false 矩形。</summary>
public sealed class SpotlightAnnotation : Annotation
{
    public bool IsEllipse { get; set; }
    public Rect Bounds { get; set; }
    public double DimOpacity { get; set; } = 0.55;
    public override Annotation Clone() => new SpotlightAnnotation { Color = Color, Thickness = Thickness, IsEllipse = IsEllipse, Bounds = Bounds, DimOpacity = DimOpacity };
}

/// <summary>马赛克/模糊。IsBlock=false 画笔；true 矩形刷。</summary>
public sealed class MosaicAnnotation : Annotation
{
    public List<Point> Points { get; set; } = new();
    public double CellSize { get; set; } = 16;
    public bool IsBlock { get; set; }
    public Rect Bounds { get; set; }
    /// <summary>
    /// Points is copied into a new list of Point values, so editing the clone's path leaves the
    /// original's untouched; Bounds is a Rect struct and copies by value.
    /// </summary>
    public override Annotation Clone() => new MosaicAnnotation { Color = Color, Thickness = Thickness, Points = new List<Point>(Points), CellSize = CellSize, IsBlock = IsBlock, Bounds = Bounds };
}

/// <summary>文字标注。</summary>
public sealed class TextAnnotation : Annotation
{
    public string Text { get; set; } = "";
    public double FontSize { get; set; } = 22;
    public string FontFamily { get; set; } = "Microsoft YaHei UI";
    public Point Origin { get; set; }
    public double Rotation { get; set; }
    public bool BackgroundEnabled { get; set; }
    /// <summary>
    /// The background color is an ARGB hex string, and its opacity is held separately in
    /// BackgroundOpacity.
    /// </summary>
    public string BackgroundColor { get; set; } = "#FF000000";
    public double BackgroundOpacity { get; set; } = 0.6;
    public double BackgroundCornerRadius { get; set; } = 6;
    public double BackgroundPadding { get; set; } = 4;
    public override Annotation Clone() => new TextAnnotation
    {
        Color = Color,
        Thickness = Thickness,
        Origin = Origin,
        Text = Text,
        FontSize = FontSize,
        FontFamily = FontFamily,
        Rotation = Rotation,
        BackgroundEnabled = BackgroundEnabled,
        BackgroundColor = BackgroundColor,
        BackgroundOpacity = BackgroundOpacity,
        BackgroundCornerRadius = BackgroundCornerRadius,
        BackgroundPadding = BackgroundPadding
    };
}
