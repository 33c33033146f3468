/*
 * WatermarkTemplate holds one watermark's settings: kind, layout pattern, text or image content,
 * opacity, rotation, tile spacing and stagger, position and date/time format. Colors are kept as
 * ARGB hex strings that ParseColor turns into WPF Colors through ColorConverter. Clone copies
 * every property including Id, so a clone keeps the identity of its source.
 * WatermarkDefaults.Create seeds a WatermarkSettings with one starter template in each of the
 * text, image and date/time lists. LocalizeDefaultName and IsFactoryDefaultName share one table of
 * English and Chinese factory names, so a template still bearing a factory name can be shown in
 * the current UI language while a user-chosen name is left alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace BelbeRex.Models;

/// <summary>水印配置模板（用于截图后的图片水印）。</summary>
public sealed class WatermarkTemplate
{
    /// <summary>Id。</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>名称。</summary>
    public string Name { get; set; } = "Default";
    /// <summary>Kind。</summary>
    public WatermarkKind Kind { get; set; } = WatermarkKind.Text;
    /// <summary>Pattern。</summary>
    public WatermarkPattern Pattern { get; set; } = WatermarkPattern.Repeat;
    /// <summary>文本Style。</summary>
    public WatermarkTextStyle TextStyle { get; set; }
    // content
    /// <summary>文本。</summary>
    public string Text { get; set; } = "Confidential";
    /// <summary>FontFamily。</summary>
    public string FontFamily { get; set; } = "Microsoft YaHei UI";
    /// <summary>FontSize。</summary>
    public double FontSize { get; set; } = 24;
    /// <summary>Foreground。</summary>
    public string Foreground { get; set; } = "#FF333333"; // ARGB hex
                                                           /// <summary>图片路径。</summary>
    public string? ImagePath { get; set; }
    // style
    /// <summary>不透明度。</summary>
    public double Opacity { get; set; } = 0.25;           // 0..1
    /// <summary>旋转。</summary>
    public double Rotation { get; set; } = -28;           // degrees
    /// <summary>Spacing。</summary>
    public double Spacing { get; set; } = 120;            // tile spacing (px)
    /// <summary>Stagger。</summary>
    public double Stagger { get; set; } = 60;             // row offset (px)
    /// <summary>缩放。</summary>
    public double Scale { get; set; } = 1;                // image scale
    /// <summary>位置。</summary>
    public WatermarkPosition Position { get; set; } = WatermarkPosition.Center;
    // date/time content
    /// <summary>UseSystem日期时间。</summary>
    public bool UseSystemDateTime { get; set; } = true;
    /// <summary>CustomDate时间。</summary>
    public DateTime CustomDateTime { get; set; } = DateTime.Now;
    /// <summary>日期时间格式。</summary>
    public string DateTimeFormat { get; set; } = WatermarkDefaults.DefaultDateTimeFormat;

    /// <summary>Clone。</summary>
    public WatermarkTemplate Clone() => new()
    {
        Id = Id,
        Name = Name,
        Kind = Kind,
        Pattern = Pattern,
        TextStyle = TextStyle,
        Text = Text,
        FontFamily = FontFamily,
        FontSize = FontSize,
        Foreground = Foreground,
        Opacity = Opacity,
        Rotation = Rotation,
        Spacing = Spacing,
        Stagger = Stagger,
        Scale = Scale,
        Position = Position,
        ImagePath = ImagePath,
        UseSystemDateTime = UseSystemDateTime,
        CustomDateTime = CustomDateTime,
        DateTimeFormat = DateTimeFormat
    };

    /// <summary>获取显示文本。</summary>
    public override string ToString() => Name;
}

/// <summary>水印默认设置工厂（强类型集合）。</summary>
public static class WatermarkDefaults
{
    /// <summary>File name of the bundled logo copied into Upload for the default image template.</summary>
    public const string SeedImageFile = "seed-logo.png";
    /// <summary>Pack URI of the bundled logo.</summary>
    public const string SeedImageResourceUri = "pack://application:,,,/BelbeRex;component/Assets/Watermark/seed-logo.png";
    /// <summary>Date format of the default date/time template.</summary>
    public const string DefaultDateTimeFormat = "yyyy/MM/dd HH:mm";

    /// <summary>Create。</summary>
    public static WatermarkSettings Create()
    {
        // Only the three template lists are set; every other setting keeps its property
        // initializer, and each template gets its own 32-hex-digit Id from Guid.NewGuid in N
        // format.
        var s = new WatermarkSettings();
        // Properties left out inherit the WatermarkTemplate initializers, so this text template
        // still uses FontSize 24, the Microsoft YaHei UI font and Center position.
        s.TextTemplates = new List<WatermarkTemplate>
        {
            new() { Name = "Watermark name", Kind = WatermarkKind.Text, Pattern = WatermarkPattern.Repeat,
                    TextStyle = WatermarkTextStyle.Simple, Text = "Watermark text",
                    Foreground = "#FFEC2D2D", Opacity = 0.22, Rotation = -28, Spacing = 140, Stagger = 70 }
        };
        // ImagePath is not set here, so the starting image template has a null path.
        s.ImageTemplates = new List<WatermarkTemplate>
        {
            new() { Name = "Image watermark", Kind = WatermarkKind.Image, Pattern = WatermarkPattern.Single,
                    Position = WatermarkPosition.BottomRight, Opacity = 0.55, Rotation = 0, Scale = 1.0 }
        };
        // UseSystemDateTime keeps its default of true, and CustomDateTime is filled with
        // DateTime.Now when the object is built.
        s.DateTimeTemplates = new List<WatermarkTemplate>
        {
            new() { Name = "Date / time", Kind = WatermarkKind.DateTime, Pattern = WatermarkPattern.Single,
                    Position = WatermarkPosition.BottomRight, TextStyle = WatermarkTextStyle.Simple,
                    Opacity = 0.55, Rotation = 0, FontSize = 18, DateTimeFormat = DefaultDateTimeFormat }
        };
        return s;
    }

    /// <summary>解析颜色。</summary>
    public static Color ParseColor(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    // Default names that follow the UI language. English and Chinese forms
    // are both recognized.
    private static readonly (WatermarkKind Kind, string En, string Zh)[] DefaultNamePairs =
    {
        (WatermarkKind.Text, "Watermark name", "水印名称"),
        (WatermarkKind.Image, "Image watermark", "图片水印"),
        (WatermarkKind.DateTime, "Date / time", "日期时间水印")
    };

    /// <summary>Current name if custom; otherwise the localized factory default.</summary>
    public static string LocalizeDefaultName(WatermarkKind kind, string current, string language)
    {
        // A null name is read as empty, so a null input still yields a non-null string.
        string name = current ?? string.Empty;
        foreach ((WatermarkKind k, string en, string zh) in DefaultNamePairs)
        {
            // The extra names Text watermark and 文字水印 count as defaults only for the text kind.
            bool isDefault = name == en || name == zh ||
                kind == WatermarkKind.Text && (name == "Text watermark" || name == "文字水印");
            // A pair is used only when its kind matches and the name is a default: kind Image with
            // name Watermark name passes over every pair and comes back unchanged.
            if (k != kind || !isDefault)
                continue;
            // Any language other than zh gets English: kind Text, name 文字水印 and language en return
            // Watermark name.
            return language == "zh" ? zh : en;
        }

        // Custom names pass through untouched.
        return name;
    }

    /// <summary>True when the name is one of our factory defaults (EN/ZH, any kind).</summary>
    public static bool IsFactoryDefaultName(WatermarkKind kind, string current)
    {
        string name = current ?? string.Empty;
        // With one table pair per kind, this is true for exactly the names that
        // LocalizeDefaultName swaps for a localized default.
        return DefaultNamePairs.Any(pair => pair.Kind == kind && (name == pair.En || name == pair.Zh)) ||
               kind == WatermarkKind.Text && (name == "Text watermark" || name == "文字水印");
    }

    /// <summary>Factory starter text for the default text template.</summary>
    public static string LocalizeDefaultText(string language) => language == "zh" ? "文字水印内容" : "Watermark text";
}
