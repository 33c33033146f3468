/*
 * Implements a resizable bar window whose semi-transparent background sits behind fully opaque
 * text. On load it takes 80% of the primary work area's width and sits centred near the bottom. A
 * left-button press picks a move or resize mode with HitEdge, records the screen-space start point
 * and bounds, and captures the mouse. Each move then rebuilds the bounds from that snapshot, and
 * release ends the drag. The background level (0.1 to 1.0) comes from context-menu item tags and
 * is kept in _level, so it can be re-applied once the window handle exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelbeRex.Services;

namespace BelbeRex;

public partial class SubtitleBarWindow : Window
{
    // 边/角命中缩放：8px 边缘带
    private enum ResizeEdge { None, Move, Left, Right, Top, Bottom, TopLeft, TopRight, BottomLeft, BottomRight }

    /// <summary>
    /// Width in DIPs of the border band where a press resizes instead of moving; compared against
    /// window-relative mouse positions.
    /// </summary>
    private const double EdgeMargin = 8.0;
    /// <summary>
    /// Limits enforced only while dragging; OnLoaded also uses MinW as a floor for the initial
    /// width.
    /// </summary>
    private const double MinW = 80.0;   // 最小宽度
    private const double MinH = 24.0;   // 单行高度

    /// <summary>
    /// Chosen once at button press and kept for the whole drag, so the mode does not change if the
    /// pointer leaves the band.
    /// </summary>
    private ResizeEdge _edge = ResizeEdge.None;
    private bool _dragging;
    private Point _startMouse;
    /// <summary>
    /// Bounds at press time; every move recomputes from these rather than adding to the current
    /// bounds, so deltas do not accumulate.
    /// </summary>
    private Rect _startBounds;
    private double _level = 1.0;  // 背景层级 0.1~1.0（文字始终不透明）

    public SubtitleBarWindow()
    {
        InitializeComponent();
        // 初始位置：主屏幕底部居中
        Loaded += OnLoaded;
    }

    protected override void OnSourceInitialized(System.EventArgs e)
    {
        base.OnSourceInitialized(e);
        // 合成背景设为透明，再按当前层级刷一遍画刷
        if (PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource hw && hw.CompositionTarget != null)
            hw.CompositionTarget.BackgroundColor = Colors.Transparent;
        // Repaints with the stored level, because an earlier call may have run before the handle
        // existed.
        ApplyBackgroundOpacity(_level);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // 屏幕逻辑分辨率：Window 在 DIP 单位，Width = 屏幕宽度 × 0.8
        var wa = SystemParameters.WorkArea;
        // Example: a 1920-DIP-wide work area gives Width 1536, and the next line sets Left to
        // wa.Left + 192.
        Width = System.Math.Max(MinW, wa.Width * 0.8);
        // 高度 90 DIP，底部边距 60
        Height = 90;
        Left = wa.Left + (wa.Width - Width) / 2;
        // Keeps the bottom edge 60 DIPs above the work-area bottom.
        Top = wa.Bottom - Height - 60;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Activate();
        _edge = HitEdge(e.GetPosition(this));
        // Stored in screen coordinates because the window itself moves during a drag, so
        // window-relative positions would shift with it.
        _startMouse = PointToScreen(e.GetPosition(this));
        _startBounds = new Rect(Left, Top, Width, Height);
        _dragging = true;
        // Capture keeps MouseMove and the button-up arriving even when the pointer leaves the
        // window mid-drag.
        CaptureMouse();
        e.Handled = true;
    }

    private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _dragging = false;
        ReleaseMouseCapture();
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging)
        {
            // Not dragging: only update the hover cursor for whatever zone is under the pointer.
            UpdateCursor(HitEdge(e.GetPosition(this)));
            return;
        }
        var p = PointToScreen(e.GetPosition(this));
        double dx = p.X - _startMouse.X, dy = p.Y - _startMouse.Y;
        double l = _startBounds.Left, t = _startBounds.Top, w = _startBounds.Width, h = _startBounds.Height;

        // Four separate switches let a corner fall into one horizontal case and one vertical case,
        // e.g. TopLeft runs the left and top branches.
        switch (_edge)
        {
            case ResizeEdge.Move:        l += dx; t += dy; break;
            case ResizeEdge.Left:
            case ResizeEdge.TopLeft:
            // The left edge moves by dx while width changes by -dx, so the right edge stays fixed.
            case ResizeEdge.BottomLeft:  l += dx; w -= dx; break;
        }
        switch (_edge)
        {
            case ResizeEdge.Right:
            case ResizeEdge.TopRight:
            case ResizeEdge.BottomRight: w += dx; break;
        }
        switch (_edge)
        {
            case ResizeEdge.Top:
            case ResizeEdge.TopLeft:
            case ResizeEdge.TopRight:    t += dy; h -= dy; break;
        }
        switch (_edge)
        {
            case ResizeEdge.Bottom:
            case ResizeEdge.BottomLeft:
            case ResizeEdge.BottomRight: h += dy; break;
        }
        // For left-side edges the right edge is pinned at its start position. Example: start Left
        // 100, Width 200 (Right 300), dx +150 gives w 50, which becomes w 80 and l 220.
        if (w < MinW) { if (_edge == ResizeEdge.Left || _edge == ResizeEdge.TopLeft || _edge == ResizeEdge.BottomLeft) l = _startBounds.Right - MinW; w = MinW; }
        // Same rule vertically: top-side drags keep the starting bottom edge while height is
        // clamped to MinH.
        if (h < MinH) { if (_edge == ResizeEdge.Top || _edge == ResizeEdge.TopLeft || _edge == ResizeEdge.TopRight) t = _startBounds.Bottom - MinH; h = MinH; }

        Left = l; Top = t; Width = w; Height = h;
    }

    private void Window_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
    }

    /// <summary>
    /// Corners are tested before single edges, so a point inside an 8×8 corner square returns the
    /// diagonal mode; anything outside the band means Move.
    /// </summary>
    private ResizeEdge HitEdge(Point p)
    {
        bool L = p.X <= EdgeMargin;
        bool R = p.X >= ActualWidth - EdgeMargin;
        bool T = p.Y <= EdgeMargin;
        bool B = p.Y >= ActualHeight - EdgeMargin;
        if (T && L) return ResizeEdge.TopLeft;
        if (T && R) return ResizeEdge.TopRight;
        if (B && L) return ResizeEdge.BottomLeft;
        if (B && R) return ResizeEdge.BottomRight;
        if (L) return ResizeEdge.Left;
        if (R) return ResizeEdge.Right;
        if (T) return ResizeEdge.Top;
        if (B) return ResizeEdge.Bottom;
        return ResizeEdge.Move;
    }

    private void UpdateCursor(ResizeEdge edge)
    {
        // Move (and None) fall to the default and show the four-way cursor.
        Cursor = edge switch
        {
            ResizeEdge.Left or ResizeEdge.Right => Cursors.SizeWE,
            ResizeEdge.Top or ResizeEdge.Bottom => Cursors.SizeNS,
            ResizeEdge.TopLeft or ResizeEdge.BottomRight => Cursors.SizeNWSE,
            ResizeEdge.TopRight or ResizeEdge.BottomLeft => Cursors.SizeNESW,
            _ => Cursors.SizeAll,
        };
    }

    private void OpacityMenu_Click(object sender, RoutedEventArgs e)
    {
        // 预设：按菜单项 Tag 设置整体背景层级
        if (sender is MenuItem mi && mi.Tag is string t && double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v))
        {
            // The tag is parsed with the invariant culture, so a value such as "0.5" also works
            // under comma-decimal locales; a missing or non-numeric tag does nothing.
            ApplyBackgroundOpacity(v);
        }
    }

    // 整体背景层级：背景 = 深灰底色 (43,47,54)，仅 Alpha = level×255
    private void ApplyBackgroundOpacity(double level)
    {
        _level = System.Math.Clamp(level, 0.1, 1.0);
        // Example: level 0.5 gives 127.5, which Math.Round's default to-even rounding turns into
        // 128; the clamp keeps the alpha at least 26.
        byte ba = (byte)System.Math.Round(_level * 255);
        Bar.Background = new SolidColorBrush(Color.FromArgb(ba, 43, 47, 54));
    }

    private void BarMenu_Opened(object sender, RoutedEventArgs e)
    {
        MenuTheme.Apply();
    }

    private void CloseMenu_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
