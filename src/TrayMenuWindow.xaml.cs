/*
 * Builds a popup menu window from a list of TrayMenuEntry. The constructor turns each entry into a
 * separator line or a styled item button inside ItemsHost. ShowAtPoint measures the content,
 * converts the physical cursor position to DIPs using that monitor's DPI, and places the menu
 * above and to the right of the cursor, clamped to the work area. Deactivation, Escape and item
 * clicks all close the menu through CloseOnce. An item's action runs only after the close, queued
 * on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BelbeRex;

/// <summary>数据化系统托盘菜单（托管，WPF 自绘，无 Win32HWND 菜单句柄）。</summary>
public sealed partial class TrayMenuWindow : Window
{
    /// <summary>
    /// Default accent colours, exposed as dependency properties so they can be set or bound per
    /// window.
    /// </summary>
    public static readonly DependencyProperty AccentBrushProperty =
        DependencyProperty.Register(nameof(AccentBrush), typeof(Brush), typeof(TrayMenuWindow),
            new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0x16, 0x77, 0xFF))));

    public static readonly DependencyProperty AccentPressedBrushProperty =
        DependencyProperty.Register(nameof(AccentPressedBrush), typeof(Brush), typeof(TrayMenuWindow),
            new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0x0E, 0x55, 0xC8))));

    public Brush AccentBrush { get => (Brush)GetValue(AccentBrushProperty); set => SetValue(AccentBrushProperty, value); }
    public Brush AccentPressedBrush { get => (Brush)GetValue(AccentPressedBrushProperty); set => SetValue(AccentPressedBrushProperty, value); }

    private readonly IReadOnlyList<TrayMenuEntry> _entries;
    /// <summary>
    /// Makes repeat calls no-ops: closing deactivates the window, which calls CloseOnce again from
    /// the Deactivated handler.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Value 2 is the Win32 nearest-monitor flag, so a point outside every monitor still resolves
    /// to a handle.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2;
    private const int MDT_EFFECTIVE_DPI = 0;

    /// <summary>
    /// Mirrors the Win32 POINT layout of two 32-bit integers, passed by value to MonitorFromPoint.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    public TrayMenuWindow(IReadOnlyList<TrayMenuEntry> entries)
    {
        _entries = entries;
        InitializeComponent();
        // Must follow InitializeComponent because ItemsHost and the TrayMenuItem style come from
        // the XAML.
        BuildItems();
        // 失焦自动回收（菜单类窗口统一规则）
        Deactivated += (_, _) => CloseOnce();
    }

    public void CloseOnce()
    {
        if (_closing) return;
        _closing = true;
        Close();
    }

    private void BuildItems()
    {
        foreach (var e in _entries)
        {
            if (e.IsSeparator)
            {
                ItemsHost.Children.Add(new Border
                {
                    Height = 1,
                    Margin = new Thickness(8, 5, 8, 5),
                    Background = new SolidColorBrush(Color.FromRgb(0xEA, 0xEC, 0xF0)),
                });
                continue;
            }
            ItemsHost.Children.Add(BuildItem(e));
        }
    }

    private Button BuildItem(TrayMenuEntry entry)
    {
        var btn = new TrayMenuItemButton
        {
            Style = (Style)FindResource("TrayMenuItem"),
            Label = entry.Label,
        };
        btn.Glyph = entry.Glyph ?? string.Empty;
        // A missing or unparsable GlyphColor falls back to a slate gray.
        var tint = ParseColor(entry.GlyphColor) ?? Color.FromRgb(0x64, 0x74, 0x8B);
        btn.IconBrush = new SolidColorBrush(tint);
        btn.Shortcut = entry.Shortcut ?? string.Empty;
        btn.RedDot = entry.RedDot;
        btn.Click += (_, _) =>
        {
            // Close first, then queue the action at Background priority, so it runs after the
            // close has been processed; a null Invoke becomes an empty action.
            CloseOnce();
            // 先关菜单，菜单销毁后再执行动作（避免强模态弹出居中时序异常）
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, entry.Invoke ?? (() => { }));
        };
        return btn;
    }

    private static System.Windows.Media.FontFamily IconFontFamily()
    {
        return System.Windows.Application.Current?.TryFindResource("IconFont") as System.Windows.Media.FontFamily
            ?? new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
    }

    private static Color? ParseColor(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        // ColorConverter accepts forms such as "#RRGGBB" or named colours; anything it rejects
        // throws and is mapped to null.
        try { return (Color)ColorConverter.ConvertFromString(hex)!; }
        catch { return null; }
    }

    /// <summary>在鼠标位置右上方显示。</summary>
    public void ShowAtCursor()
    {
        // Physical pixels, which ShowAtPoint converts with the monitor's own scale.
        var p = BelbeRex.Native.MonitorGeometry.CursorPosition;
        ShowAtPoint(p.X, p.Y);
    }

    public void ShowAtPoint(int physicalX, int physicalY)
    {
        // 1) 量测内容尺寸，按光标所在显示器 DPI 缩放换算 DIP
        double w = 0, h = 0;
        System.Windows.Thickness margin = new(0);
        if (Content is System.Windows.FrameworkElement fe)
        {
            // Measuring with unbounded space before Show gives the content's natural size, which
            // includes its margin; the margin is removed below to get the visible box.
            fe.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            w = fe.DesiredSize.Width;
            h = fe.DesiredSize.Height;
            margin = fe.Margin;
        }
        double cw = Math.Max(0, w - margin.Left - margin.Right);
        double ch = Math.Max(0, h - margin.Top - margin.Bottom);

        double s = ScaleForPoint(physicalX, physicalY);

        // 2) 光标右上方，限制在显示器工作区内
        var wa = BelbeRex.Native.MonitorGeometry.MonitorBoundsAt(physicalX, physicalY, true);
        double waLeft = wa.Left / s;
        double waTop = wa.Top / s;
        double waRight = wa.Right / s;
        double waBottom = wa.Bottom / s;
        double scX = physicalX / s;
        // The top is set so the content's bottom edge meets the cursor. Example: cursor (3000,
        // 2100) at scale 1.5 maps to (2000, 1400); with ch 200 the top becomes 1200.
        double scY = physicalY / s - ch;
        // Right and bottom are clamped first, then left and top, so a menu larger than the work
        // area ends up aligned to the left and top edges.
        if (scX + cw > waRight) scX = waRight - cw;
        if (scX < waLeft) scX = waLeft;
        if (scY + ch > waBottom) scY = waBottom - ch;
        if (scY < waTop) scY = waTop;

        // The window origin is shifted back by the margin so the content box, not the margin,
        // lands at the computed point.
        Left = scX - margin.Left;
        Top = scY - margin.Top;
        Show();
        // Activation is needed for Deactivated to fire later, which is what closes the menu when
        // focus moves away.
        Activate();
    }

    /// <summary>取指定物理坐标所在显示器的 DPI 缩放（倍数），失败时回退系统 DPI。</summary>
    private static double ScaleForPoint(int physicalX, int physicalY)
    {
        try
        {
            var hMon = MonitorFromPoint(new POINT { X = physicalX, Y = physicalY }, MonitorDefaultToNearest);
            // A return of 0 means success; the effective DPI divided by 96 gives the scale, e.g.
            // 144 → 1.5.
            if (hMon != IntPtr.Zero && GetDpiForMonitor(hMon, MDT_EFFECTIVE_DPI, out var dpiX, out _) == 0 && dpiX > 0)
                return dpiX / 96.0;
        }
        catch { }
        // Reached when the monitor lookup fails, returns no handle or throws; it uses the system
        // DPI scale instead.
        return System.Windows.Media.VisualTreeHelper.GetDpi(new DrawingVisual()).DpiScaleX;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape closes the menu and marks the key handled; other keys get the base handling.
        if (e.Key == Key.Escape)
        {
            // Esc 关闭菜单
            CloseOnce();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }
}
