/*
 * Shows a screenshot across the whole virtual screen so a region can be selected and annotated,
 * and this part sets up the window, the toolbar theme, window snap targets and the color palettes.
 * The constructor wires the screenshot, undo stack, palettes and theme, and loading the window
 * first builds a quick top-level snap list, then replaces it from a background scan and starts a
 * UI Automation scan into a lock-guarded list. Shape and text color live in _currentColor, while
 * watermark color is kept as a "#FFRRGGBB" string on the active template, and any color picked by
 * hand is written back to the settings.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BelbeRex.Models;
using BelbeRex.Services;
using BelbeRex.Services.Ocr;
using MessageBox = System.Windows.MessageBox;

namespace BelbeRex;

public partial class CaptureOverlayWindow : Window
{
    /// <summary>
    /// The same bitmap feeds both ScreenImage and OverlayView, so both show identical pixels.
    /// </summary>
    private readonly BitmapSource _screenshot;
    private readonly WatermarkSettings _settings;
    private readonly SettingsStore _settingsStore;
    private readonly List<NumberMarker> _markers = [];
    private readonly List<Annotation> _annotations = [];
    /// <summary>
    /// Only the Text and DateTime entries are touched by the color handlers below; a kind with no
    /// entry ignores color changes.
    /// </summary>
    private readonly Dictionary<WatermarkKind, WatermarkTemplate> _activeTemplates = new();
    private readonly UndoStack _undoStack = new();
    /// <summary>
    /// Replaced as a whole list (never mutated in place), first with top-level windows on load and
    /// then with the fuller scan; bounds are already converted to overlay coordinates.
    /// </summary>
    private IReadOnlyList<WindowSnapTarget> _snapTargets = Array.Empty<WindowSnapTarget>();
    /// <summary>
    /// Filled from a thread-pool task under _uiaLock, so any access from the UI thread must take
    /// the same lock.
    /// </summary>
    private readonly List<(Rect Bounds, nint Handle)> _uiaTargets = new();
    private readonly object _uiaLock = new();
    private int _stickerLoadVersion;

    private Point _dragStart;
    private Point _lastPoint;
    private Rect _operationStartSelection;
    private SelectionHit _activeHit = SelectionHit.None;
    private bool _mouseDownForSelection;
    private bool _isSelecting;
    private bool _isAdjustingSelection;
    private bool _isDraggingMarker;
    private NumberMarker? _selectedMarker;
    private StickerElement? _selectedSticker;
    private bool _isDraggingSticker;
    private bool _isResizingSticker;
    private bool _isRotatingSticker;
    private Rect _stickerOpStartBounds;
    private Point _stickerOpStartPoint;
    private double _stickerOpStartRotation;
    private double _stickerRotateLastAngle;
    private readonly List<StickerElement> _stickers = [];
    private WindowSnapTarget? _hoverSnapTarget;
    private WatermarkKind _activeWatermarkKind = WatermarkKind.None;
    private AnnotationTool _activeTool = AnnotationTool.None;
    private bool _optDashed;
    private bool _optFilled;
    private bool _optRounded;
    private bool _optMosaicBlock;
    private ArrowStyle _arrowStyle = ArrowStyle.Solid;
    private bool _textBgEnabled = false;
    private const double TextBgCornerRadius = 6;
    private const double TextBgPadding = 4;
    private bool _spotEllipse;
    private SpotlightAnnotation? _draggingSpotlight;
    private NumberStyle _numberStyle = NumberStyle.Arabic;
    private bool _suppressNumStyleEvent;
    private const double DragThreshold = 4;
    private const double HandleHitSize = 8;
    private const double MinSelectionSize = 8;
    private Annotation? _drawingAnnotation;
    private bool _isDrawingAnnotation;
    private bool _isErasing;
    private const double MinTextFontSize = 14;
    private const double MaxTextFontSize = 170;
    private Services.WindowSnapTarget? _mouseDownSnapTarget;
    private bool _suppressTemplateComboEvent;
    private bool _wasPinned;
    private bool _isDraggingToolbar;
    private Point _toolbarDragStart;
    private Point _toolbarStart;

    private bool _rightClickUsedByTool;

     public static Action<Rect>? RecordingRequested;
     public static Action? SubtitleBarRequested;
     public static Action? BatchWatermarkRequested;
     public static Action? DrawingBoardRequested;
    private DispatcherTimer? _colorToastTimer;
     private TextAnnotation? _draggingText;
    private TextAnnotation? _textCopySource;
    private Point _textCopyStart;
    private TextAnnotation? _selectedText;
    private bool _textResizing;
    private bool _textRotating;
    private TextHandle _textResizeHandle;
    private double _textOpStartFont;
    private Point _textOpCenter;
    private Point _textResizeFixedPoint;
    private Vector _textResizeStartVector;
    private Point _textPopupAnchor;
    /// <summary>
    /// Same red as the default number color below, so shapes and numbers start matching.
    /// </summary>
    private Color _currentColor = Color.FromRgb(0xEC, 0x2D, 0x2D);
    private double _currentThickness = 3;
    private readonly Dictionary<AnnotationTool, double> _toolThickness = new();
    private readonly Dictionary<AnnotationTool, (bool Dashed, bool Filled, bool Rounded)> _toolShapeOptions = new();
    private Color _textBgColor = Color.FromRgb(0, 0, 0);
    private double _textBgOpacity = 0.6;
    private double _spotDim = 0.55;
    private int _nextNumber = 1;
    private double _numberSize = 36;
    private Color _numberColor = Color.FromRgb(0xEC, 0x2D, 0x2D);
    private string _captureSourceKey = "History.Src.Copy";

    /// <summary>
    /// InitializeComponent must run first because every later call uses named XAML elements. The
    /// palettes are built before WireColorPickers, which may then overwrite the pickers'
    /// SelectedColor with the saved custom color, so the "+" swatches show the last custom pick
    /// while palette borders still highlight _currentColor. The OCR warm-up task is not awaited.
    /// </summary>
    public CaptureOverlayWindow(BitmapSource screenshot, WatermarkSettings settings, SettingsStore settingsStore)
    {
        _screenshot = screenshot;
        _settings = settings;
        _settingsStore = settingsStore;

        InitializeComponent();
        ScreenImage.Source = _screenshot;
        OverlayView.Screenshot = _screenshot;
        _undoStack.Changed += OnUndoStackChanged;
        BuildColorPalette();
        BuildWatermarkColorPalette();
        BuildTextBgColorPalette();
        WireColorPickers();
        BuildNumberColorPalette();
        BuildNumberButtons();
        ApplyToolbarTheme();
        PaddleLocalOcrProvider.WarmUpAsync();
    }

    /// <summary>
    /// Reports the flag kept in _wasPinned.
    /// </summary>
    public bool PinRequested => _wasPinned;
    public BitmapSource? PinResult { get; private set; }
    public ScreenPixelPoint? PinResultLocation { get; private set; }

    public BitmapSource? ResultImage { get; private set; }
    public ScreenPixelPoint? ResultLocation { get; private set; }

    /// <summary>按设置的主题配色工具栏（选中变更色 + 各主题图标替换）。</summary>
    private void ApplyToolbarTheme()
    {
        // The accent brush is frozen so one instance can be shared by every toolbar button.
        var theme = ToolbarTheme.Normalize(_settings.ToolbarTheme);
        var accentBrush = new SolidColorBrush(ToolbarTheme.Accent(theme));
        accentBrush.Freeze();

        // FindToolbarButtons walks the logical tree, so buttons nested in panels are included.
        foreach (var button in FindToolbarButtons(Toolbar))
        {
            button.SelectedBackground = accentBrush;

            if (ReferenceEquals(button, MoreToolsButton))
            {
                // “更多”按钮自身按主题取图标
                var moreIconId = MoreToolsThemeIconIds.TryGetValue(theme, out var id) ? id : 1;
                button.NormalIcon = LoadToolbarIcon($"/Assets/Toolbar/more/{moreIconId}.png");
                button.SelectedIcon = LoadToolbarIcon("/Assets/Toolbar/more/2.png");
            }
            else
            {
                // The id comes from the file name of the icon currently assigned, so this expects
                // the numbered icons set in XAML; buttons whose icon name is not a number keep
                // their icon unchanged.
                var iconId = TryGetToolbarIconId(button);
                if (iconId is not null)
                {
                    // Themed art is used only for ids below 24 and a non-default theme; for
                    // example id 7 under theme "x" loads themes/x/8.png, while id 24 always loads
                    // normal/24.png.
                    var normalPath = theme == "default" || iconId >= 24
                        ? $"/Assets/Toolbar/normal/{iconId}.png"
                        : $"/Assets/Toolbar/themes/{theme}/{MapThemeToolbarIconId(iconId.Value)}.png";
                    button.NormalIcon = LoadToolbarIcon(normalPath);
                }
            }
        }
    }

    /// <summary>
    /// Converts a normal icon number to the themed set's numbering: 5 to 22 shift up by one (5
    /// becomes 6, 22 becomes 23), 23 wraps to 5, and all others such as 3 stay the same.
    /// </summary>
    private static int MapThemeToolbarIconId(int normalIconId) => normalIconId switch
    {
        >= 5 and <= 22 => normalIconId + 1,
        23 => 5,
        _ => normalIconId
    };

    private static ImageSource LoadToolbarIcon(string packPath)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        var uriText = packPath.StartsWith("pack://", StringComparison.OrdinalIgnoreCase)
            ? packPath
            : "pack://application:,,," + (packPath.StartsWith('/') ? packPath : "/" + packPath);
        bitmap.UriSource = new Uri(uriText, UriKind.Absolute);
        // OnLoad decodes the image during EndInit, and Freeze then makes the bitmap immutable and
        // usable from any thread.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private static int? TryGetToolbarIconId(ToolIconButton button)
    {
        var source = button.NormalIcon as BitmapImage;
        // Prefers the BitmapImage's original URI string, falls back to ToString, and ends with an
        // empty string, which parses to null.
        var raw = source?.UriSource?.OriginalString ?? button.NormalIcon?.ToString() ?? string.Empty;
        var file = raw.Replace('\\', '/');
        var slashIndex = file.LastIndexOf('/');
        // For "/Assets/Toolbar/normal/12.png" this leaves "12.png", the dot strip leaves "12", and
        // the result is 12.
        file = slashIndex < 0 ? file : file[(slashIndex + 1)..];
        var dotIndex = file.LastIndexOf('.');
        // A name that starts with a dot, such as ".png", is left whole and fails to parse.
        if (dotIndex > 0)
            file = file[..dotIndex];
        return int.TryParse(file, out var id) ? id : null;
    }

    /// <summary>
    /// A lazy depth-first walk that yields a matching button and then still descends into its
    /// children.
    /// </summary>
    private static IEnumerable<ToolIconButton> FindToolbarButtons(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is ToolIconButton button)
                yield return button;

            foreach (var nested in FindToolbarButtons(child))
                yield return nested;
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Covers all monitors; on a multi-monitor layout VirtualScreenLeft or Top can be negative.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        Activate();
        Focus();
        Cursor = Cursors.Cross;
        OpacitySlider.Value = 0.25;
        ThicknessSlider.Value = _currentThickness;
        var selfHandle = new WindowInteropHelper(this).Handle;
        // The area starts at 0,0 because it is compared with bounds already converted to overlay
        // coordinates, and targets wholly outside it are dropped.
        var screenArea = new Rect(0, 0, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // This quick synchronous pass gives snapping something to use at once; the own window is
        // excluded so the overlay never snaps to itself.
        _snapTargets = WindowSnapService.CaptureTopLevelTargets(selfHandle)
            .Where(target => target.Handle != selfHandle)
            .Select(target => target with { Bounds = ScreenRectToOverlayRect(target.Bounds) })
            .Where(target => target.Bounds.IntersectsWith(screenArea))
            .ToList();
        // Not awaited; the full list replaces this one once the background scan finishes.
        LoadSnapTargetsAsync(selfHandle, screenArea);
    }

    /// <summary>
    /// Being async void, an exception escaping here would be raised on the dispatcher, so the whole
    /// body is caught and logged instead.
    /// </summary>
    private async void LoadSnapTargetsAsync(IntPtr selfHandle, Rect screenArea)
    {
        try
        {
            // The costly scan runs on the thread pool, and the await resumes on the UI thread, so
            // _snapTargets and window properties are used on that thread afterwards.
            var targets = await Task.Run(() => WindowSnapService.CaptureTargets(selfHandle));
            // If the overlay was closed while the scan ran, the results are discarded and the UI
            // Automation scan is not started.
            if (!IsVisible)
                return;

            // 用完整的吸附目标列表替换顶层占位列表
            _snapTargets = targets
                .Where(target => target.Handle != selfHandle)
                .Select(target => target with { Bounds = ScreenRectToOverlayRect(target.Bounds) })
                .Where(target => target.Bounds.IntersectsWith(screenArea))
                .ToList();
            // Started only after the full native list is in place.
            StartUiaScan(selfHandle, screenArea);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "NativeSnapScan");
        }
    }

    private void StartUiaScan(IntPtr selfHandle, Rect screenArea)
    {
        try
        {
                // The device transform, Left, Top and the window list are read here on the UI
                // thread because the background task must not touch the window; with no
                // presentation source the identity matrix is used.
                PresentationSource? source = PresentationSource.FromVisual(this);
                var fromDevice = source?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
                var offsetX = Left;
                var offsetY = Top;
                var windows = WindowSnapService.TopLevelWindows(selfHandle);
                _ = Task.Run(() =>
                {
                    var found = UiaSnapScanner.Scan(windows, fromDevice, offsetX, offsetY, screenArea);
                    // Clear and AddRange happen under one lock, so a reader holding the lock sees
                    // either the old list or the complete new one.
                    lock (_uiaLock)
                    {
                        _uiaTargets.Clear();
                        _uiaTargets.AddRange(found);
                    }
                });
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "UiaScan");
        }
    }

    private void BuildColorPalette()
    {
        // Each swatch carries its Color in Tag, which is what the click handler reads back.
        foreach (var c in PaletteColors)
        {
            var swatch = new Border
            {
                Width = 18,
                Height = 18,
                Margin = new Thickness(2, 0, 2, 0),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(c),
                Cursor = Cursors.Hand,
                Tag = c,
            };
            swatch.MouseLeftButtonDown += ColorSwatch_Click;
            ColorPalette.Items.Add(swatch);
        }
        UpdateColorPaletteSelection();
    }

    private void UpdateColorPaletteSelection()
    {
        // Keeps the custom picker showing the current color as well.
        ShapeColorPicker.SelectedColor = _currentColor;
        foreach (var item in ColorPalette.Items)
        {
            if (item is not Border b) continue;
            if (b.Tag is not Color c) continue;
            // The swatch equal to _currentColor gets a 2px blue border and all others a 1px grey
            // one; a custom color not in PaletteColors leaves every swatch unhighlighted.
            b.BorderThickness = c == _currentColor ? new Thickness(2) : new Thickness(1);
            b.BorderBrush = c == _currentColor
                ? new SolidColorBrush(Color.FromRgb(0x16, 0x77, 0xFF))
                : new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1));
        }
    }

    private void ColorSwatch_Click(object sender, MouseButtonEventArgs e)
    {
        // Marked handled so the mouse-down does not also bubble to ancestor elements.
        e.Handled = true;
        if (sender is Border { Tag: Color c })
        {
            _currentColor = c;
            UpdateColorPaletteSelection();

            // 选中文字时颜色变更应用到选中文字
            if (_activeTool == AnnotationTool.Text && _selectedText is not null)
            {
                _selectedText.Color = c;
                UpdateOverlay();
            }
            if (_activeTool == AnnotationTool.Number)
                UpdateNumberOptionsUi();
        }
    }

    private void BuildWatermarkColorPalette()
    {
        foreach (var c in PaletteColors)
        {
            // No selection is highlighted here; UpdateWatermarkColorSelection does that.
            var swatch = new Border
            {
                Width = 18,
                Height = 18,
                Margin = new Thickness(2, 0, 2, 0),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(c),
                Cursor = Cursors.Hand,
                Tag = c,
            };
            swatch.MouseLeftButtonDown += WatermarkColorSwatch_Click;
            WatermarkColorPalette.Items.Add(swatch);
        }
    }

    private void WireColorPickers()
    {
        // 上次手动选的自定义颜色同步到所有“＋”色块
        if (TryParseColor(_settings.LastCustomColor, out var saved))
        {
            ShapeColorPicker.SelectedColor = saved;
            WatermarkColorPicker.SelectedColor = saved;
            NumberColorPicker.SelectedColor = saved;
            TextBgColorPicker.SelectedColor = saved;
        }

        // Behaves like a palette swatch click, and also stores the color as the last custom color.
        ShapeColorPicker.ColorPicked += color =>
        {
            _currentColor = color;
            UpdateColorPaletteSelection();

            if (_activeTool == AnnotationTool.Text && _selectedText is not null)
            {
                _selectedText.Color = color;
                UpdateOverlay();
            }
            if (_activeTool == AnnotationTool.Number)
                UpdateNumberOptionsUi();
            RememberCustomColor(color);
        };

        WatermarkColorPicker.ColorPicked += color =>
        {
            // Color is applied only for Text and DateTime watermarks that have a template, but the
            // pick is remembered in either case.
            if ((_activeWatermarkKind == WatermarkKind.Text || _activeWatermarkKind == WatermarkKind.DateTime)
                && _activeTemplates.TryGetValue(_activeWatermarkKind, out var template))
            {
                template.Foreground = $"#FF{color.R:X2}{color.G:X2}{color.B:X2}";
                UpdateWatermarkColorSelection();
                UpdateOverlay();
            }
            RememberCustomColor(color);
        };

        // Changes only the number color, leaving _currentColor alone.
        NumberColorPicker.ColorPicked += color =>
        {
            _numberColor = color;
            UpdateNumberOptionsUi();
            RememberCustomColor(color);
        };

        TextBgColorPicker.ColorPicked += color =>
        {
            _textBgColor = color;
            ApplyTextBgToSelectedText();
            UpdateTextBgColorSelection();
            UpdateOverlay();
            RememberCustomColor(color);
        };
    }

    private void RememberCustomColor(Color color)
    {
        // Stored with a forced opaque alpha; RGB(0xEC, 0x2D, 0x2D) becomes "#FFEC2D2D". This
        // updates the in-memory settings only.
        _settings.LastCustomColor = $"#FF{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    private static bool TryParseColor(string? hex, out Color color)
    {
        // Black is the out value on every failure path, so callers must check the return value.
        color = Colors.Black;
        if (string.IsNullOrWhiteSpace(hex))
            return false;

        try
        {
            // ColorConverter accepts hex forms and named colors; any parse exception yields false.
            color = (Color)ColorConverter.ConvertFromString(hex);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void WatermarkColorSwatch_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is Border { Tag: Color c }
            && (_activeWatermarkKind == WatermarkKind.Text || _activeWatermarkKind == WatermarkKind.DateTime)
            && _activeTemplates.TryGetValue(_activeWatermarkKind, out var template))
        {
            // The template stores color as a "#FFRRGGBB" string, the same format the selection
            // check compares against.
            template.Foreground = $"#FF{c.R:X2}{c.G:X2}{c.B:X2}";
            UpdateWatermarkColorSelection();
            UpdateOverlay();
        }
    }

    private void UpdateWatermarkColorSelection()
    {
        string? current = null;
        if ((_activeWatermarkKind == WatermarkKind.Text || _activeWatermarkKind == WatermarkKind.DateTime)
            && _activeTemplates.TryGetValue(_activeWatermarkKind, out var template))
            current = template.Foreground;

        // The picker follows the template color even when it matches no palette swatch.
        if (TryParseColor(current, out var color))
            WatermarkColorPicker.SelectedColor = color;

        foreach (var item in WatermarkColorPalette.Items)
        {
            if (item is not Border b) continue;
            if (b.Tag is not Color c) continue;
            // Matching is a case-insensitive string compare against the "#FF" form, so a
            // foreground saved as "#EC2D2D" updates the picker but highlights no swatch.
            var selected = string.Equals($"#FF{c.R:X2}{c.G:X2}{c.B:X2}", current, StringComparison.OrdinalIgnoreCase);
            b.BorderThickness = selected ? new Thickness(2) : new Thickness(1);
            b.BorderBrush = selected
                ? new SolidColorBrush(Color.FromRgb(0x16, 0x77, 0xFF))
                : new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1));
        }
    }
}
