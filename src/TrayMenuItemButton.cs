/*
 * Button subclass that exposes a menu row's label, icon glyph, icon brush, shortcut text and
 * red-dot flag as dependency properties. A style can bind to these: TrayMenuWindow applies its
 * "TrayMenuItem" resource and copies each TrayMenuEntry's values onto a new instance.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelbeRex;

/// <summary>左侧彩色图标的托盘菜单项。</summary>
public sealed class TrayMenuItemButton : Button
{
    /// <summary>
    /// The string properties default to empty rather than null; BuildItem also turns null entry
    /// values into empty strings.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(TrayMenuItemButton), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(TrayMenuItemButton), new PropertyMetadata(string.Empty));

    /// <summary>
    /// The gray default applies only when IconBrush is never set; BuildItem always assigns a brush,
    /// using a slate fallback colour.
    /// </summary>
    public static readonly DependencyProperty IconBrushProperty =
        DependencyProperty.Register(nameof(IconBrush), typeof(Brush), typeof(TrayMenuItemButton), new PropertyMetadata(Brushes.Gray));

    public static readonly DependencyProperty ShortcutProperty =
        DependencyProperty.Register(nameof(Shortcut), typeof(string), typeof(TrayMenuItemButton), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty RedDotProperty =
        DependencyProperty.Register(nameof(RedDot), typeof(bool), typeof(TrayMenuItemButton), new PropertyMetadata(false));

    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public Brush IconBrush { get => (Brush)GetValue(IconBrushProperty); set => SetValue(IconBrushProperty, value); }
    public string Shortcut { get => (string)GetValue(ShortcutProperty); set => SetValue(ShortcutProperty, value); }
    public bool RedDot { get => (bool)GetValue(RedDotProperty); set => SetValue(RedDotProperty, value); }
}
