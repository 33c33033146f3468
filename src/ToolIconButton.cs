/*
 * Declares a button's per-state icon sources, a selected-state background brush and an IsSelected
 * flag as dependency properties, so XAML styles and bindings can set and read them. The selected
 * background defaults to an RGB (0x16, 0x77, 0xFF) blue and IsSelected defaults to false; the icon
 * properties have no default. The class contains no behaviour of its own. Changing how the states
 * look means editing whatever reads these properties, not this code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelbeRex;

/// <summary>
/// 带白/蓝状态的工具按钮。默认白图标白底；鼠标移上变蓝底白图标；按下变蓝图标蓝底；选中保持蓝底白图标。
/// </summary>
public class ToolIconButton : Button
{
    public static readonly DependencyProperty NormalIconProperty =
        DependencyProperty.Register(nameof(NormalIcon), typeof(ImageSource), typeof(ToolIconButton));
    public static readonly DependencyProperty SelectedIconProperty =
        DependencyProperty.Register(nameof(SelectedIcon), typeof(ImageSource), typeof(ToolIconButton));
    public static readonly DependencyProperty DisabledIconProperty =
        DependencyProperty.Register(nameof(DisabledIcon), typeof(ImageSource), typeof(ToolIconButton));
    public static readonly DependencyProperty SelectedBackgroundProperty =
        DependencyProperty.Register(nameof(SelectedBackground), typeof(Brush), typeof(ToolIconButton),
            new FrameworkPropertyMetadata(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0x77, 0xFF))));
    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(ToolIconButton),
            new FrameworkPropertyMetadata(false));

    public ImageSource NormalIcon { get => (ImageSource)GetValue(NormalIconProperty); set => SetValue(NormalIconProperty, value); }
    public ImageSource SelectedIcon { get => (ImageSource)GetValue(SelectedIconProperty); set => SetValue(SelectedIconProperty, value); }
    public ImageSource DisabledIcon { get => (ImageSource)GetValue(DisabledIconProperty); set => SetValue(DisabledIconProperty, value); }
    /// <summary>选中态底色（记录面板的「蓝底」）：缺省亮蓝，字幕框面板传淡薄荷。</summary>
    public Brush SelectedBackground { get => (Brush)GetValue(SelectedBackgroundProperty); set => SetValue(SelectedBackgroundProperty, value); }
    public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }
}
