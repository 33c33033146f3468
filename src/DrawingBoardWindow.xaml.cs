/*
 * A full-screen WPF overlay for drawing over the desktop: pen strokes, highlights, arrows,
 * rectangles, ellipses, text, numbered markers, and a fading laser pointer. The mouse handlers on
 * Root build an in-progress annotation that BoardSurface shows as a preview. On release, the
 * annotation is wrapped in an undo action and pushed onto UndoStack, and every action edits the
 * shared _annotations and _markers lists and then calls RefreshBoard. Each tool's color and
 * thickness is remembered in dictionaries and restored by SelectTool. Control mode makes the
 * window click-through with a Win32 extended style and shows a small float window that leads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BelbeRex.Controls;
using BelbeRex.Models;
using BelbeRex.Native;
using BelbeRex.Services;

namespace BelbeRex;

public partial class DrawingBoardWindow : Window
{
    /// <summary>
    /// One laser position, stamped with Environment.TickCount64 in milliseconds. StrokeId is passed
    /// on to the surface so that points from separate presses stay grouped by press.
    /// </summary>
    private readonly record struct LaserTrailSample(Point Point, long Tick, int StrokeId);
    /// <summary>
    /// The swatches offered in ColorPalette, in display order. UpdateColorSelection matches them
    /// against _currentColor by exact value.
    /// </summary>
    internal static readonly Color[] PaletteColors =
    [
        Color.FromRgb(236, 45, 45),
        Color.FromRgb(255, 138, 22),
        Color.FromRgb(255, 196, 22),
        Color.FromRgb(34, 197, 94),
        Color.FromRgb(22, 119, 255),
        Color.FromRgb(139, 92, 246),
        Color.FromRgb(0, 0, 0),
        Color.FromRgb(255, 255, 255)
    ];

    /// <summary>
    /// These lists are the board's content. Undo actions edit them in place, and RefreshBoard hands
    /// the same instances to BoardSurface, so the surface draws whatever they hold at redraw time.
    /// </summary>
    private readonly List<Annotation> _annotations = [];
    private readonly List<NumberMarker> _markers = [];
    /// <summary>
    /// Its Changed event is wired in the constructor to UpdateUndoRedoButtons, so the buttons
    /// follow every push, undo and redo.
    /// </summary>
    private readonly UndoStack _undoStack = new();
    /// <summary>
    /// Per-tool color memory. Only the seven drawing tools have entries, so ContainsKey checks skip
    /// storing a color while the laser (tool None) is active. All entries start equal to
    /// _currentColor.
    /// </summary>
    private readonly Dictionary<AnnotationTool, Color> _toolColors = new()
    {
        [AnnotationTool.Pen] = Color.FromRgb(236, 45, 45),
        [AnnotationTool.Highlight] = Color.FromRgb(236, 45, 45),
        [AnnotationTool.Arrow] = Color.FromRgb(236, 45, 45),
        [AnnotationTool.Rectangle] = Color.FromRgb(236, 45, 45),
        [AnnotationTool.Ellipse] = Color.FromRgb(236, 45, 45),
        [AnnotationTool.Text] = Color.FromRgb(236, 45, 45),
        [AnnotationTool.Number] = Color.FromRgb(236, 45, 45),
    };
    /// <summary>
    /// Per-tool thickness memory, keyed the same way as _toolColors. Every entry starts at 3,
    /// matching _currentThickness.
    /// </summary>
    private readonly Dictionary<AnnotationTool, double> _toolThicknesses = new()
    {
        [AnnotationTool.Pen] = 3,
        [AnnotationTool.Highlight] = 3,
        [AnnotationTool.Arrow] = 3,
        [AnnotationTool.Rectangle] = 3,
        [AnnotationTool.Ellipse] = 3,
        [AnnotationTool.Text] = 3,
        [AnnotationTool.Number] = 3,
    };

    private AnnotationTool _activeTool = AnnotationTool.Pen;
    private Color _currentColor = Color.FromRgb(236, 45, 45);
    private double _currentThickness = 3;
    /// <summary>
    /// The label the next stamped marker gets. StampNumberAt caps it at 999, and nothing in this
    /// class lowers it, so clearing or undoing markers does not rewind the count.
    /// </summary>
    private int _nextNumber = 1;
    /// <summary>
    /// _drawingAnnotation, _isDrawing and _dragStart together describe one drag. _dragStart is the
    /// fixed corner that ContinueAnnotation uses for rectangle and ellipse bounds.
    /// </summary>
    private Annotation? _drawingAnnotation;
    private bool _isDrawing;
    private Point _dragStart;
    private const double NumberBaseSize = 22;
    private bool _laserActive;
    private Point _textAnchor;
    /// <summary>
    /// The monitor under the cursor, in window-local units. It stays Empty until the deferred step
    /// in Window_Loaded fills it, and MoveToolbars falls back to the whole window while it is
    /// Empty.
    /// </summary>
    private Rect _toolbarScreenBounds = Rect.Empty;
    private DrawingBoardControlFloatWindow? _controlFloat;
    private bool _controlMode;
    private bool _draggingToolbar;
    private Point _toolbarDragStart;
    private Point _toolbarStart;
    /// <summary>
    /// Trail samples older than this are dropped, and younger ones fade linearly toward zero
    /// opacity over this span.
    /// </summary>
    private const int LaserTrailLifetimeMs = 850;
    private readonly List<LaserTrailSample> _laserTrail = [];
    /// <summary>
    /// Ticks every 30 ms so the trail keeps fading after the mouse stops moving. RefreshLaserTrail
    /// stops it once the trail is empty.
    /// </summary>
    private readonly DispatcherTimer _laserFadeTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(30)
    };
    private bool _laserPressed;
    /// <summary>
    /// Incremented on every laser press, so each press-drag-release forms a separate stroke on the
    /// surface.
    /// </summary>
    private int _laserStrokeId;
    /// <summary>
    /// -20 is the Win32 GWL_EXSTYLE index and 0x20 is the WS_EX_TRANSPARENT bit, which lets mouse
    /// input fall through to the windows underneath.
    /// </summary>
    private const int GwlExStyle = -20;
    private const long WsExTransparent = 0x20;

    /// <summary>
    /// The subscriptions and the palette are set up once here, before Loaded fires.
    /// </summary>
    public DrawingBoardWindow()
    {
        InitializeComponent();
        _undoStack.Changed += UpdateUndoRedoButtons;
        _laserFadeTimer.Tick += (_, _) => RefreshLaserTrail();
        BuildColorPalette();
    }

    /// <summary>
    /// Stretches the window over the whole virtual screen (all monitors, in WPF units) and sizes
    /// BoardSurface to match. Toolbar placement is queued at Render priority so it runs after this
    /// handler returns and layout has had a pass. The toolbar is then centered on the monitor under
    /// the cursor, 24 below its top and at least 12 from its left edge: on a 1920-wide monitor with
    /// a 600-wide toolbar, left becomes bounds.Left + 660.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        BoardSurface.Width = Width;
        BoardSurface.Height = Height;
        Activate();
        Focus();
        SelectTool(AnnotationTool.Pen);
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _toolbarScreenBounds = CurrentMonitorLocalBounds();
            // Measuring with unlimited space yields the toolbar's natural DesiredSize before it
            // has been arranged.
            Toolbar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            MoveToolbars(_toolbarScreenBounds.Left + Math.Max(12, (_toolbarScreenBounds.Width - Toolbar.DesiredSize.Width) / 2), _toolbarScreenBounds.Top + 24);
        }), DispatcherPriority.Render);
    }

    /// <summary>
    /// Each swatch stores its Color in Tag, which is how the click handler and UpdateColorSelection
    /// recover it. A color picked in BoardColorPicker follows the same path as a swatch click.
    /// </summary>
    private void BuildColorPalette()
    {
        foreach (var color in PaletteColors)
        {
            var swatch = new Border
            {
                Width = 18,
                Height = 18,
                Margin = new Thickness(2, 0, 2, 0),
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(color),
                Cursor = Cursors.Hand,
                Tag = color
            };
            swatch.MouseLeftButtonDown += ColorSwatch_MouseLeftButtonDown;
            ColorPalette.Items.Add(swatch);
        }
        BoardColorPicker.ColorPicked += color =>
        {
            _currentColor = color;
            // Only drawing tools are stored, so a color picked in laser mode changes the current
            // color without being remembered for any tool.
            if (_toolColors.ContainsKey(_activeTool))
                _toolColors[_activeTool] = color;
            UpdateColorSelection();
            UpdateHoverCursor();
        };
        UpdateColorSelection();
    }

    /// <summary>
    /// Only a Border whose Tag holds a Color reacts; any other sender is ignored.
    /// </summary>
    private void ColorSwatch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border { Tag: Color color })
        {
            _currentColor = color;
            if (_toolColors.ContainsKey(_activeTool))
                _toolColors[_activeTool] = color;
            UpdateColorSelection();
            UpdateHoverCursor();
        }
    }

    /// <summary>
    /// Gives the swatch that equals _currentColor a thicker blue border and resets the rest. A
    /// picker color that is not in the palette leaves every swatch unselected.
    /// </summary>
    private void UpdateColorSelection()
    {
        BoardColorPicker.SelectedColor = _currentColor;
        foreach (var item in ColorPalette.Items)
        {
            if (item is Border { Tag: Color color } swatch)
            {
                var selected = color == _currentColor;
                swatch.BorderThickness = selected ? new Thickness(2) : new Thickness(1);
                swatch.BorderBrush = selected
                    ? new SolidColorBrush(Color.FromRgb(22, 119, 255))
                    : new SolidColorBrush(Color.FromRgb(203, 213, 225));
            }
        }
    }

    /// <summary>
    /// Restores the tool's remembered color. A tool without an entry, such as None, keeps the
    /// current color.
    /// </summary>
    private void ApplyToolColor(AnnotationTool tool)
    {
        if (_toolColors.TryGetValue(tool, out var color))
        {
            _currentColor = color;
            UpdateColorSelection();
        }
    }

    /// <summary>
    /// Setting ThicknessSlider.Value raises ThicknessSlider_ValueChanged when the value changes,
    /// and that handler writes back into _toolThicknesses for _activeTool. SelectTool therefore
    /// sets _activeTool before calling this, so the write lands on the new tool's entry.
    /// </summary>
    private void ApplyToolThickness(AnnotationTool tool)
    {
        if (!_toolThicknesses.TryGetValue(tool, out var thickness))
            return;

        _currentThickness = thickness;
        ThicknessSlider.Value = thickness;
        if (ThicknessText is not null)
            ThicknessText.Text = $"{thickness:0}";
    }

    /// <summary>
    /// Set on both the window and Root so the same cursor shows wherever the pointer is inside the
    /// window.
    /// </summary>
    private void SetBoardCursor(Cursor cursor)
    {
        Cursor = cursor;
        Root.Cursor = cursor;
    }

    /// <summary>
    /// Removes the brush circle and the number ghost so neither lingers after a mode change.
    /// </summary>
    private void ClearTransientSurfaceState()
    {
        BoardSurface.BrushCursor = null;
        BoardSurface.NumberPreviewCenter = null;
        BoardSurface.NumberPreviewLabel = null;
    }

    /// <summary>
    /// When the pointer is outside Root, the previews are cleared so no stale circle stays on
    /// screen. Otherwise this delegates to the overload with the current pointer position.
    /// </summary>
    private void UpdateHoverCursor()
    {
        if (!Root.IsMouseOver)
        {
            ClearTransientSurfaceState();
            BoardSurface.InvalidateVisual();
            return;
        }

        UpdateHoverCursor(Mouse.GetPosition(Root));
    }

    /// <summary>
    /// Does nothing in control or laser mode, leaving the cursor set by those modes. The number
    /// tool hides the system cursor and draws a ghost of the next marker at its real size. Brush
    /// tools draw a circle the width of the stroke. Text gets an I-beam, and anything else a
    /// crosshair.
    /// </summary>
    private void UpdateHoverCursor(Point point)
    {
        if (_controlMode || _laserActive)
            return;

        if (_activeTool == AnnotationTool.Number)
        {
            SetBoardCursor(Cursors.None);
            BoardSurface.BrushCursor = null;
            BoardSurface.NumberPreviewCenter = point;
            BoardSurface.NumberPreviewLabel = NumberMarker.FormatLabel(_nextNumber, NumberStyle.Arabic);
            BoardSurface.NumberPreviewColor = _currentColor;
            BoardSurface.NumberPreviewSize = CurrentNumberSize();
            BoardSurface.InvalidateVisual();
            return;
        }

        BoardSurface.NumberPreviewCenter = null;
        BoardSurface.NumberPreviewLabel = null;

        if (IsBrushCursorTool(_activeTool))
        {
            SetBoardCursor(Cursors.None);
            BoardSurface.BrushCursor = point;
            BoardSurface.BrushCursorColor = _currentColor;
            // The minimum radius of 2 keeps the circle visible at thickness 1, where the computed
            // radius is only 0.5.
            BoardSurface.BrushCursorRadius = Math.Max(2, CurrentBrushRadius());
            BoardSurface.InvalidateVisual();
            return;
        }

        BoardSurface.BrushCursor = null;
        SetBoardCursor(_activeTool == AnnotationTool.Text ? Cursors.IBeam : Cursors.Cross);
        BoardSurface.InvalidateVisual();
    }

    private static bool IsBrushCursorTool(AnnotationTool tool) =>
        tool == AnnotationTool.Pen || tool == AnnotationTool.Highlight || tool == AnnotationTool.Arrow ||
        tool == AnnotationTool.Rectangle || tool == AnnotationTool.Ellipse;

    /// <summary>
    /// Highlight strokes are created at 4 times the thickness (see CreateAnnotation), and the
    /// radius is half the width. At thickness 3 the pen gives 1.5, shown as 2 after the Max above,
    /// and the highlighter gives 6.
    /// </summary>
    private double CurrentBrushRadius() =>
        (_activeTool == AnnotationTool.Highlight ? _currentThickness * 4 : _currentThickness) / 2;

    /// <summary>
    /// 22 + 4 × thickness, clamped to 24–120. Thickness 1 gives 26, thickness 3 gives 34, and
    /// thickness 25 gives 122, which is clamped to 120.
    /// </summary>
    private double CurrentNumberSize() =>
        Math.Clamp(NumberBaseSize + _currentThickness * 4, 24, 120);

    /// <summary>
    /// Closes the float window together with the board. Exceptions from closing it are swallowed.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        try { _controlFloat?.Close(); } catch { }
        _controlFloat = null;
    }

    /// <summary>
    /// The button's string Tag must match an AnnotationTool name. A Tag that does not parse is
    /// ignored.
    /// </summary>
    private void ToolButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is ToolIconButton { Tag: string tag } && Enum.TryParse(tag, out AnnotationTool tool))
            SelectTool(tool);
    }

    /// <summary>
    /// Resets everything in order: leaves control mode, drops any in-progress drag, hides the text
    /// editor without committing its text, and stops the laser. Only then are the tool, its color
    /// and its thickness applied.
    /// </summary>
    private void SelectTool(AnnotationTool tool)
    {
        if (_controlMode)
            ExitControlMode();
        CancelCurrentDrawing();
        TextEditor.Visibility = Visibility.Collapsed;
        _laserActive = false;
        _laserPressed = false;
        BoardSurface.LaserPoint = null;
        ClearLaserTrail();
        ClearTransientSurfaceState();
        _activeTool = tool;
        ApplyToolColor(tool);
        ApplyToolThickness(tool);
        PenButton.IsSelected = tool == AnnotationTool.Pen;
        HighlightButton.IsSelected = tool == AnnotationTool.Highlight;
        ArrowButton.IsSelected = tool == AnnotationTool.Arrow;
        RectButton.IsSelected = tool == AnnotationTool.Rectangle;
        EllipseButton.IsSelected = tool == AnnotationTool.Ellipse;
        TextButton.IsSelected = tool == AnnotationTool.Text;
        NumberButton.IsSelected = tool == AnnotationTool.Number;
        LaserButton.IsSelected = false;
        // The laser hides the sub-toolbar, so it is shown again for every drawing tool.
        SubToolbar.Visibility = Visibility.Visible;
        SetBoardCursor(tool == AnnotationTool.Text ? Cursors.IBeam : Cursors.Cross);
        BoardSurface.InvalidateVisual();
    }

    /// <summary>
    /// Also fires when code sets the slider (SelectTool, mouse wheel). Thickness is stored for the
    /// active tool only if it has an entry, so it is not remembered while the laser is on.
    /// </summary>
    private void ThicknessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _currentThickness = ThicknessSlider.Value;
        if (_toolThicknesses.ContainsKey(_activeTool))
            _toolThicknesses[_activeTool] = _currentThickness;
        if (ThicknessText is not null)
            ThicknessText.Text = $"{_currentThickness:0}";
        UpdateHoverCursor();
    }

    /// <summary>
    /// Records the pointer and toolbar start positions for the drag, and captures the mouse so
    /// moves outside the grip still arrive. Marking the event handled keeps it from bubbling on to
    /// handlers registered for unhandled events only.
    /// </summary>
    private void ToolbarGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _draggingToolbar = true;
        _toolbarDragStart = e.GetPosition(Root);
        _toolbarStart = new Point(Canvas.GetLeft(Toolbar), Canvas.GetTop(Toolbar));
        ToolbarGrip.CaptureMouse();
        e.Handled = true;
    }

    private void ToolbarGrip_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_draggingToolbar)
            return;
        // Moving by the delta from the start keeps the toolbar at the same offset under the
        // pointer, with no jump on the first move.
        var delta = e.GetPosition(Root) - _toolbarDragStart;
        MoveToolbars(_toolbarStart.X + delta.X, _toolbarStart.Y + delta.Y);
    }

    private void ToolbarGrip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _draggingToolbar = false;
        ToolbarGrip.ReleaseMouseCapture();
    }

    /// <summary>
    /// Keeps both bars 8 units inside the bounds, with the sub-toolbar stacked 4 below the main
    /// one. ActualHeight is used once layout has produced it, otherwise DesiredSize. The Math.Max
    /// guards keep each clamp's upper limit at or above its lower one, since Math.Clamp throws when
    /// they cross, for example when a bar is wider than the monitor.
    /// </summary>
    private void MoveToolbars(double left, double top)
    {
        Toolbar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        SubToolbar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var width = Math.Max(Toolbar.DesiredSize.Width, SubToolbar.DesiredSize.Width);
        var mainHeight = Toolbar.ActualHeight > 1 ? Toolbar.ActualHeight : Toolbar.DesiredSize.Height;
        var subHeight = SubToolbar.ActualHeight > 1 ? SubToolbar.ActualHeight : SubToolbar.DesiredSize.Height;
        var bounds = _toolbarScreenBounds.IsEmpty ? new Rect(0, 0, ActualWidth, ActualHeight) : _toolbarScreenBounds;
        left = Math.Clamp(left, bounds.Left + 8, Math.Max(bounds.Left + 8, bounds.Right - width - 8));
        // The bottom limit leaves room for both bars and the gap. With a bounds height of 1080, a
        // main bar 48 high and a sub bar 40 high, the highest allowed top is 1080 − 48 − 40 − 18 =
        // 974.
        top = Math.Clamp(top, bounds.Top + 8, Math.Max(bounds.Top + 8, bounds.Bottom - mainHeight - subHeight - 18));
        Canvas.SetLeft(Toolbar, left);
        Canvas.SetTop(Toolbar, top);
        Canvas.SetLeft(SubToolbar, left);
        Canvas.SetTop(SubToolbar, top + mainHeight + 4);
    }

    /// <summary>
    /// Converts the monitor under the cursor into window-local units. The window's origin sits at
    /// the virtual-screen origin, so subtracting virtualBounds.Left/Top makes the result relative
    /// to it. The result is then scaled by WPF's virtual size divided by the service's: if the
    /// service reports 3840 wide and WPF 2560, a monitor starting at x 1920 maps to 1280. Math.Max
    /// guards against division by zero.
    /// </summary>
    private Rect CurrentMonitorLocalBounds()
    {
        try
        {
            var virtualBounds = ScreenCaptureService.VirtualScreenBounds();
            var scaleX = SystemParameters.VirtualScreenWidth / Math.Max(1d, virtualBounds.Width);
            var scaleY = SystemParameters.VirtualScreenHeight / Math.Max(1d, virtualBounds.Height);
            var cursor = MonitorGeometry.CursorPosition;
            var screen = MonitorGeometry.MonitorBoundsAt(cursor.X, cursor.Y, false);
            return new Rect(
                (screen.Left - virtualBounds.Left) * scaleX,
                (screen.Top - virtualBounds.Top) * scaleY,
                screen.Width * scaleX,
                screen.Height * scaleY);
        }
        catch
        {
            // Any failure falls back to the whole window, which MoveToolbars can still clamp
            // against.
            return new Rect(0, 0, ActualWidth, ActualHeight);
        }
    }

    /// <summary>
    /// Toggles the laser. _activeTool becomes None, so CreateAnnotation returns null and drawing is
    /// off. Turning the laser off leaves no tool selected and an arrow cursor until a tool is
    /// picked.
    /// </summary>
    private void LaserButton_Click(object sender, RoutedEventArgs e)
    {
        if (_controlMode)
            ExitControlMode();
        CancelCurrentDrawing();
        TextEditor.Visibility = Visibility.Collapsed;
        _laserActive = !_laserActive;
        _laserPressed = false;
        _activeTool = AnnotationTool.None;
        PenButton.IsSelected = HighlightButton.IsSelected = ArrowButton.IsSelected = RectButton.IsSelected =
            EllipseButton.IsSelected = TextButton.IsSelected = NumberButton.IsSelected = false;
        LaserButton.IsSelected = _laserActive;
        SubToolbar.Visibility = _laserActive ? Visibility.Collapsed : Visibility.Visible;
        ClearTransientSurfaceState();
        SetBoardCursor(_laserActive ? Cursors.Pen : Cursors.Arrow);
        if (!_laserActive)
        {
            BoardSurface.LaserPoint = null;
            ClearLaserTrail();
        }
    }

    private void ControlButton_Click(object sender, RoutedEventArgs e)
    {
        EnterControlMode();
    }

    /// <summary>
    /// Hides the bars, clears laser and preview state, then sets click-through so clicks reach the
    /// windows underneath. The float window is created once and reused. Unsubscribing before
    /// subscribing keeps a single ExitControlMode handler on repeated entries.
    /// </summary>
    private void EnterControlMode()
    {
        if (_controlMode) return;
        CancelCurrentDrawing();
        TextEditor.Visibility = Visibility.Collapsed;
        _laserActive = false;
        _laserPressed = false;
        LaserButton.IsSelected = false;
        Toolbar.Visibility = Visibility.Collapsed;
        SubToolbar.Visibility = Visibility.Collapsed;
        BoardSurface.LaserPoint = null;
        ClearLaserTrail();
        ClearTransientSurfaceState();
        BoardSurface.InvalidateVisual();
        EnableClickThrough(true);
        _controlMode = true;
        _controlFloat ??= new DrawingBoardControlFloatWindow();
        _controlFloat.CancelRequested -= ExitControlMode;
        _controlFloat.CancelRequested += ExitControlMode;
        if (!_controlFloat.IsVisible)
            _controlFloat.Show();
    }

    /// <summary>
    /// Reverses EnterControlMode. _laserActive was cleared on entry, so the sub-toolbar comes back
    /// visible. Activate and Focus return keyboard input to this window so the shortcuts work
    /// again.
    /// </summary>
    private void ExitControlMode()
    {
        EnableClickThrough(false);
        _controlMode = false;
        Toolbar.Visibility = Visibility.Visible;
        SubToolbar.Visibility = _laserActive ? Visibility.Collapsed : Visibility.Visible;
        SetBoardCursor(_activeTool == AnnotationTool.Text ? Cursors.IBeam : Cursors.Cross);
        try { _controlFloat?.Hide(); } catch { }
        Activate();
        Focus();
    }

    /// <summary>
    /// Clearing an empty board only refreshes and adds no undo entry. Otherwise ClearBoardAction
    /// snapshots both lists when it is constructed.
    /// </summary>
    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        CancelCurrentDrawing();
        TextEditor.Visibility = Visibility.Collapsed;
        BoardSurface.LaserPoint = null;
        _laserPressed = false;
        ClearLaserTrail();
        ClearTransientSurfaceState();
        if (_annotations.Count == 0 && _markers.Count == 0)
        {
            RefreshBoard();
            return;
        }
        _undoStack.Push(new ClearBoardAction(_annotations, _markers, RefreshBoard));
    }

    /// <summary>
    /// The in-progress drag is dropped first so a stale preview does not survive the list change.
    /// sender is nullable because Window_KeyDown also calls this.
    /// </summary>
    private void UndoButton_Click(object? sender, RoutedEventArgs e)
    {
        CancelCurrentDrawing();
        _undoStack.Undo();
    }

    private void RedoButton_Click(object? sender, RoutedEventArgs e)
    {
        CancelCurrentDrawing();
        _undoStack.Redo();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        CancelCurrentDrawing();
        Close();
    }

    /// <summary>
    /// Clicks whose source lies inside the toolbars or the text editor are left to those controls.
    /// A laser press starts a new stroke id and captures the mouse. Number stamps at once, Text
    /// opens the editor, and the other tools begin a preview annotation. Mouse capture makes the
    /// release arrive even outside Root.
    /// </summary>
    private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (IsInsideUi(e.OriginalSource as DependencyObject))
            return;
        if (_controlMode)
            return;

        var point = e.GetPosition(Root);
        if (_laserActive)
        {
            _laserPressed = true;
            _laserStrokeId++;
            AddLaserPoint(point);
            Mouse.Capture(Root);
            return;
        }

        if (_activeTool == AnnotationTool.Number)
        {
            StampNumberAt(point);
            return;
        }

        if (_activeTool == AnnotationTool.Text)
        {
            ShowTextEditor(point);
            return;
        }

        _drawingAnnotation = CreateAnnotation(point);
        if (_drawingAnnotation is null)
            return;
        _dragStart = point;
        _isDrawing = true;
        BoardSurface.PreviewAnnotation = _drawingAnnotation;
        Mouse.Capture(Root);
        RefreshBoard();
    }

    private void Root_MouseMove(object sender, MouseEventArgs e)
    {
        if (_controlMode)
            return;

        var point = e.GetPosition(Root);
        if (_laserActive)
        {
            // If the button is no longer down while a laser press is still recorded, the release
            // was missed, so the stroke is ended here instead.
            if (_laserPressed && e.LeftButton == MouseButtonState.Pressed)
            {
                AddLaserPoint(point);
                return;
            }
            if (_laserPressed)
            {
                _laserPressed = false;
                BoardSurface.LaserPoint = null;
                Mouse.Capture(null);
                RefreshLaserTrail();
            }
            return;
        }
        // The hover preview is updated before the drag continues, so the brush circle follows the
        // pointer while drawing too.
        UpdateHoverCursor(point);

        if (!_isDrawing || _drawingAnnotation is null)
            return;
        ContinueAnnotation(point);
        RefreshBoard();
    }

    /// <summary>
    /// Adds the final point, then keeps the annotation only if IsWorthKeeping accepts it. Otherwise
    /// the refresh simply removes the preview.
    /// </summary>
    private void Root_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_laserActive && _laserPressed)
        {
            _laserPressed = false;
            BoardSurface.LaserPoint = null;
            Mouse.Capture(null);
            RefreshLaserTrail();
            e.Handled = true;
            return;
        }
        if (!_isDrawing || _drawingAnnotation is null)
            return;

        ContinueAnnotation(e.GetPosition(Root));
        var drawn = _drawingAnnotation;
        _drawingAnnotation = null;
        _isDrawing = false;
        BoardSurface.PreviewAnnotation = null;
        Mouse.Capture(null);

        if (IsWorthKeeping(drawn))
            _undoStack.Push(new AddAnnotationAction<Annotation>(_annotations, drawn, RefreshBoard));
        else
            RefreshBoard();
    }

    /// <summary>
    /// Each wheel event changes thickness by exactly one step, whatever the size of Delta, within
    /// 1–40: at 40 a further step up stays 40. Setting the slider value triggers its ValueChanged
    /// handler, which stores the value for the active tool.
    /// </summary>
    private void Root_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_controlMode)
            return;
        if (_laserActive)
        {
            e.Handled = true;
            return;
        }
        _currentThickness = Math.Clamp(_currentThickness + (e.Delta > 0 ? 1 : -1), 1, 40);
        ThicknessSlider.Value = _currentThickness;
        UpdateHoverCursor(Mouse.GetPosition(Root));
        e.Handled = true;
    }

    /// <summary>
    /// Returns early when nothing is in progress, so an idle call neither releases mouse capture
    /// nor redraws. Otherwise it discards the drag without pushing anything to the undo stack.
    /// </summary>
    private void CancelCurrentDrawing()
    {
        if (!_isDrawing && _drawingAnnotation is null && BoardSurface.PreviewAnnotation is null)
            return;

        _drawingAnnotation = null;
        _isDrawing = false;
        _laserPressed = false;
        BoardSurface.PreviewAnnotation = null;
        Mouse.Capture(null);
        RefreshBoard();
    }

    /// <summary>
    /// Every shape starts degenerate at the press point and grows in ContinueAnnotation. Text,
    /// Number and None return null, because those tools are handled elsewhere or draw nothing.
    /// </summary>
    private Annotation? CreateAnnotation(Point point) => _activeTool switch
    {
        AnnotationTool.Pen => new StrokeAnnotation
        {
            Color = _currentColor,
            Thickness = _currentThickness,
            Points = [point]
        },
        AnnotationTool.Highlight => new StrokeAnnotation
        {
            Color = _currentColor,
            Thickness = _currentThickness * 4,
            Points = [point],
            IsHighlight = true
        },
        AnnotationTool.Arrow => new ArrowAnnotation
        {
            Color = _currentColor,
            Thickness = _currentThickness,
            Start = point,
            End = point,
            Style = ArrowStyle.Solid
        },
        AnnotationTool.Rectangle => new ShapeAnnotation
        {
            Color = _currentColor,
            Thickness = _currentThickness,
            Bounds = new Rect(point, point)
        },
        AnnotationTool.Ellipse => new ShapeAnnotation
        {
            Color = _currentColor,
            Thickness = _currentThickness,
            Bounds = new Rect(point, point),
            IsEllipse = true
        },
        _ => null
    };

    /// <summary>
    /// Strokes append every move point. An arrow's end follows the pointer. Shape bounds are
    /// rebuilt from the fixed anchor, and Rect(Point, Point) normalizes the corners, so dragging up
    /// or left works too.
    /// </summary>
    private void ContinueAnnotation(Point point)
    {
        switch (_drawingAnnotation)
        {
            case StrokeAnnotation stroke:
                stroke.Points.Add(point);
                break;
            case ArrowAnnotation arrow:
                arrow.End = point;
                break;
            case ShapeAnnotation shape:
                shape.Bounds = new Rect(_dragStart, point);
                break;
        }
    }

    /// <summary>
    /// Drops accidental clicks: a stroke needs at least 2 points, an arrow must be longer than 4,
    /// and a shape must exceed 4 in both width and height, so a 10×3 drag is discarded.
    /// </summary>
    private static bool IsWorthKeeping(Annotation annotation) => annotation switch
    {
        StrokeAnnotation stroke => stroke.Points.Count > 1,
        ArrowAnnotation arrow => (arrow.End - arrow.Start).Length > 4,
        ShapeAnnotation shape => shape.Bounds.Width > 4 && shape.Bounds.Height > 4,
        TextAnnotation text => !string.IsNullOrWhiteSpace(text.Text),
        _ => true
    };

    /// <summary>
    /// Places the editor near the click but inside the window. With ActualWidth 1920, an editor 300
    /// wide and a click at x 1800, left becomes min(1800, 1604) = 1604. The top sits 8 below the
    /// click, capped at ActualHeight − 100.
    /// </summary>
    private void ShowTextEditor(Point point)
    {
        _textAnchor = point;
        TextEditBox.Text = "";
        Canvas.SetLeft(TextEditor, Math.Min(point.X, Math.Max(0, ActualWidth - TextEditor.Width - 16)));
        Canvas.SetTop(TextEditor, Math.Min(point.Y + 8, Math.Max(0, ActualHeight - 100)));
        TextEditor.Visibility = Visibility.Visible;
        TextEditBox.Focus();
    }

    /// <summary>
    /// Whitespace-only input just closes the editor. Font size is max(18, 4 × thickness + 12):
    /// thickness 3 gives 24, and thickness 1 gives 16, raised to 18.
    /// </summary>
    private void TextOk_Click(object sender, RoutedEventArgs e)
    {
        var text = TextEditBox.Text.Trim();
        TextEditor.Visibility = Visibility.Collapsed;
        if (string.IsNullOrWhiteSpace(text))
            return;
        var annotation = new TextAnnotation
        {
            Origin = _textAnchor,
            Text = text,
            Color = _currentColor,
            FontSize = Math.Max(18, _currentThickness * 4 + 12)
        };
        _undoStack.Push(new AddAnnotationAction<Annotation>(_annotations, annotation, RefreshBoard));
    }

    private void TextCancel_Click(object sender, RoutedEventArgs e)
    {
        TextEditor.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// While the editor is open, only Escape (cancel) and Enter without Shift (commit) are handled
    /// here, and every other key is left to the text box. Ctrl+` needs Control alone, while the
    /// other Ctrl shortcuts use HasFlag, so extra modifiers still match them. Unmodified digits,
    /// letters and numpad keys pick tools: 0 clears and 2/L toggles the laser.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (TextEditor.Visibility == Visibility.Visible)
        {
            if (e.Key == Key.Escape)
            {
                TextEditor.Visibility = Visibility.Collapsed;
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                TextOk_Click(sender, e);
                e.Handled = true;
            }
            return;
        }
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.OemTilde)
        {
            EnterControlMode();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape)
        {
            // Escape first cancels a drag. Only with no drag in progress does it turn the laser
            // off.
            if (_isDrawing || _drawingAnnotation is not null)
                CancelCurrentDrawing();
            else if (_laserActive)
                LaserButton_Click(sender, e);
            e.Handled = true;
        }
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Delete)
        {
            ClearButton_Click(sender, e);
            e.Handled = true;
        }
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Z)
        {
            UndoButton_Click(sender, e);
            e.Handled = true;
        }
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Y)
        {
            RedoButton_Click(sender, e);
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.None)
        {
            switch (e.Key)
            {
                case Key.D0:
                case Key.NumPad0:
                    ClearButton_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.D1:
                case Key.P:
                case Key.NumPad1:
                    SelectTool(AnnotationTool.Pen);
                    e.Handled = true;
                    break;
                case Key.D3:
                case Key.H:
                case Key.NumPad3:
                    SelectTool(AnnotationTool.Highlight);
                    e.Handled = true;
                    break;
                case Key.D4:
                case Key.A:
                case Key.NumPad4:
                    SelectTool(AnnotationTool.Arrow);
                    e.Handled = true;
                    break;
                case Key.D5:
                case Key.R:
                case Key.NumPad5:
                    SelectTool(AnnotationTool.Rectangle);
                    e.Handled = true;
                    break;
                case Key.D6:
                case Key.E:
                case Key.NumPad6:
                    SelectTool(AnnotationTool.Ellipse);
                    e.Handled = true;
                    break;
                case Key.D7:
                case Key.T:
                case Key.NumPad7:
                    SelectTool(AnnotationTool.Text);
                    e.Handled = true;
                    break;
                case Key.D8:
                case Key.N:
                case Key.NumPad8:
                    SelectTool(AnnotationTool.Number);
                    e.Handled = true;
                    break;
                case Key.D2:
                case Key.L:
                case Key.NumPad2:
                    LaserButton_Click(sender, e);
                    e.Handled = true;
                    break;
            }
        }
    }

    /// <summary>
    /// In control mode Escape is swallowed at the preview stage, so Window_KeyDown never sees it.
    /// Leaving control mode goes through the float window's CancelRequested.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (_controlMode && e.Key == Key.Escape)
        {
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// In control mode, activation is handed to the float window whenever this window loses it.
    /// </summary>
    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        if (!_controlMode)
            return;
        try { _controlFloat?.Activate(); } catch { }
    }

    /// <summary>
    /// Walks up the visual parents from the click source. A match with either toolbar or the text
    /// editor means the click belongs to the UI, not the board.
    /// </summary>
    private bool IsInsideUi(DependencyObject? source)
    {
        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, Toolbar) ||
                ReferenceEquals(current, SubToolbar) ||
                ReferenceEquals(current, TextEditor))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Passed as the afterChange callback to every undo action. It reassigns the shared lists and
    /// forces a redraw.
    /// </summary>
    private void RefreshBoard()
    {
        BoardSurface.Annotations = _annotations;
        BoardSurface.Markers = _markers;
        BoardSurface.InvalidateVisual();
    }

    /// <summary>
    /// Shows the dot at the new point, records a timestamped sample, and starts the fade timer if
    /// it is not already running.
    /// </summary>
    private void AddLaserPoint(Point point)
    {
        BoardSurface.LaserPoint = point;
        _laserTrail.Add(new LaserTrailSample(point, Environment.TickCount64, _laserStrokeId));
        RefreshLaserTrail(point);
        if (!_laserFadeTimer.IsEnabled)
            _laserFadeTimer.Start();
    }

    /// <summary>
    /// Prunes samples past their lifetime and maps each remaining sample to an opacity of 1 − age.
    /// A sample 425 ms old has age 0.5 and opacity 0.5. The timer stops, and the dot disappears,
    /// only when the trail is empty and no press is active.
    /// </summary>
    private void RefreshLaserTrail(Point? currentPoint = null)
    {
        var now = Environment.TickCount64;
        _laserTrail.RemoveAll(p => now - p.Tick > LaserTrailLifetimeMs);
        BoardSurface.LaserTrail = _laserTrail
            .Select(p =>
            {
                var age = Math.Clamp((now - p.Tick) / (double)LaserTrailLifetimeMs, 0, 1);
                return new DrawingBoardSurface.LaserTrailPoint(p.Point, 1 - age, p.StrokeId);
            })
            .ToList();

        if (currentPoint is { } point)
            BoardSurface.LaserPoint = point;
        else if (_laserTrail.Count == 0 && !_laserPressed)
        {
            _laserFadeTimer.Stop();
            BoardSurface.LaserPoint = null;
        }

        BoardSurface.InvalidateVisual();
    }

    /// <summary>
    /// Wipes the trail at once, with no fade, and stops the timer.
    /// </summary>
    private void ClearLaserTrail()
    {
        _laserTrail.Clear();
        _laserFadeTimer.Stop();
        BoardSurface.LaserTrail = [];
        BoardSurface.LaserPoint = null;
        BoardSurface.InvalidateVisual();
    }

    /// <summary>
    /// The marker's size comes from the current thickness through CurrentNumberSize. Calling
    /// UpdateHoverCursor afterwards makes the ghost show the next number straight away.
    /// </summary>
    private void StampNumberAt(Point point)
    {
        var marker = new NumberMarker
        {
            Number = _nextNumber,
            Center = point,
            Size = CurrentNumberSize(),
            Style = NumberStyle.Arabic,
            Color = _currentColor
        };
        _undoStack.Push(new AddAnnotationAction<NumberMarker>(_markers, marker, RefreshBoard));
        _nextNumber = Math.Min(999, _nextNumber + 1);
        UpdateHoverCursor(point);
    }

    private void UpdateUndoRedoButtons()
    {
        UndoButton.IsEnabled = _undoStack.CanUndo;
        RedoButton.IsEnabled = _undoStack.CanRedo;
    }

    /// <summary>
    /// Sets or clears WS_EX_TRANSPARENT in the extended style. It does nothing if the window has no
    /// handle yet.
    /// </summary>
    private void EnableClickThrough(bool enabled)
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
            return;

        var style = GetWindowLongPtr(hwnd, GwlExStyle);
        var value = style.ToInt64();
        if (enabled)
            value |= WsExTransparent;
        else
            value &= ~WsExTransparent;
        SetWindowLongPtr(hwnd, GwlExStyle, new IntPtr(value));
    }

    /// <summary>
    /// IntPtr.Size chooses the entry points below: 64-bit processes call the Ptr variants, and
    /// 32-bit ones call the plain functions, whose int results are widened to IntPtr.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong32(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
    private static extern IntPtr GetWindowLongPtr64(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong32(IntPtr hwnd, int index, int value);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern IntPtr SetWindowLongPtr64(IntPtr hwnd, int index, IntPtr value);

    private static IntPtr GetWindowLongPtr(IntPtr hwnd, int index)
    {
        return IntPtr.Size == 8 ? GetWindowLongPtr64(hwnd, index) : new IntPtr(GetWindowLong32(hwnd, index));
    }

    private static IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value)
    {
        return IntPtr.Size == 8 ? SetWindowLongPtr64(hwnd, index, value) : new IntPtr(SetWindowLong32(hwnd, index, value.ToInt32()));
    }

    /// <summary>
    /// Undoable clear of both lists. The copies in _removedAnnotations and _removedMarkers are
    /// taken when the action is constructed, before anything clears the lists.
    /// </summary>
    private sealed class ClearBoardAction(
        IList<Annotation> annotations,
        IList<NumberMarker> markers,
        Action afterChange) : IUndoableAction
    {
        private readonly IList<Annotation> _annotations = annotations;
        private readonly IList<NumberMarker> _markers = markers;
        private readonly List<Annotation> _removedAnnotations = [.. annotations];
        private readonly List<NumberMarker> _removedMarkers = [.. markers];
        private readonly Action _afterChange = afterChange;

        /// <summary>
        /// Empties the shared lists in place, so BoardSurface, which holds the same instances,
        /// shows an empty board after _afterChange.
        /// </summary>
        public void Redo()
        {
            _annotations.Clear();
            _markers.Clear();
            _afterChange();
        }

        /// <summary>
        /// Restores exactly the snapshot, replacing whatever the lists hold at that moment.
        /// </summary>
        public void Undo()
        {
            _annotations.Clear();
            _markers.Clear();
            foreach (var item in _removedAnnotations)
                _annotations.Add(item);
            foreach (var item in _removedMarkers)
                _markers.Add(item);
            _afterChange();
        }
    }
}
