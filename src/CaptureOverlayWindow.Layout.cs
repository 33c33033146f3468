/*
 * Handles the capture overlay once a region is chosen: picking annotation tools, hit-testing the
 * selection, text boxes, number markers and window snap targets, and turning the selection into an
 * OCR request or a composited result bitmap. Positions shared by these methods are overlay DIPs.
 * Screenshot pixels are reached with a scale of screenshot pixel size over
 * ActualWidth/ActualHeight, and monitor rectangles in physical pixels are mapped back through the
 * DPI scale and the window's Left/Top. After changing the shared lists or selection fields,
 * callers run UpdateOverlay so OverlayView redraws from the new state.
 */
using BelbeRex.Models;
using BelbeRex.Native;
using BelbeRex.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelbeRex;

public partial class CaptureOverlayWindow
{
    /// <summary>
    /// Choosing the tool that is already active toggles it off through DeactivateTool. Otherwise
    /// annotation mode is entered, the tool's saved shape options are restored, and the colour is
    /// reset to the same red on every switch before the palette, buttons, options row and cursor
    /// are synced.
    /// </summary>
    private void SelectTool(AnnotationTool tool)
    {
        if (_activeTool == tool) { DeactivateTool(); return; }
        EnterAnnotationTool();
        _activeTool = tool;
        RestoreShapeOptions(tool);                       // 形状粗细/虚线/圆角/马赛克 切回该工具的保存值
        // A selected text box is kept only when switching to the Text tool, so its handles are not
        // left showing under a drawing tool.
        if (tool != AnnotationTool.Text) _selectedText = null;
        _currentColor = Color.FromRgb(236, 45, 45);
        UpdateColorPaletteSelection();
        SyncToolButtonStates();
        UpdateToolOptionsRowVisibility();
        Cursor = tool == AnnotationTool.Text ? Cursors.IBeam : Cursors.Cross;
    }

    /// <summary>
    /// Image and DateTime have their own template lists; any other kind value, including unlisted
    /// ones, falls through to TextTemplates.
    /// </summary>
    private List<WatermarkTemplate> TemplatesForKind(WatermarkKind kind) => kind switch
    {
        WatermarkKind.Image => _settings.ImageTemplates,
        WatermarkKind.DateTime => _settings.DateTimeTemplates,
        _ => _settings.TextTemplates
    };

    /// <summary>选区 OCR：裁出原图截图本身（无批注参与），交给当前 Provider。</summary>
    private async void OcrButton_Click(object sender, RoutedEventArgs e)
    {
        // The crop is taken from the raw screenshot, so OCR never sees annotations or watermarks;
        // a null crop ends the handler silently.
        var cropped = CropSelectionRaw();
        if (cropped is null) return;

        // A coordinator is built per click from the current settings; when no provider is
        // available the overlay stays open, because the return comes before Close.
        var coordinator = new Services.Ocr.OcrCoordinator(_settings);
        if (!coordinator.AnyAvailable)
        {
            MessageBox.Show(this, LocalizationService.T("Ocr.NoLang"), LocalizationService.T("Ocr.Title"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The finally block restores the arrow cursor whether recognition succeeds or throws.
        Cursor = Cursors.Wait;
        Services.Ocr.OcrResult ocr;
        try
        {
            ocr = await coordinator.RecognizeAsync(cropped);
        }
        catch (Exception ex)
        {
            // An exception escaping an async void handler would be rethrown on the dispatcher, so
            // it is logged here and turned into an empty result instead.
            CrashLogger.Log(ex, "Ocr");
            ocr = new Services.Ocr.OcrResult();   // Empty：交给下方提示分支
        }
        finally
        {
            Cursor = Cursors.Arrow;
        }

        // 识别结束后先关闭截图层，再给出结果。
        Close();

        // —— 版面还原：按阅读顺序分行分列、推断缩进、可选硬折行
        Services.Ocr.OcrLayout layout = ocr.Blocks.Count > 0
            ? Services.Ocr.OcrLayoutFormatter.Format(ocr.Blocks, Services.Ocr.OcrLayoutSettings.FromSettings(_settings))
            : Services.Ocr.OcrLayout.Empty;
        // Formatted layout text is preferred; when there were no blocks or formatting produced
        // nothing, the provider's own plain text is used, and a null there becomes empty so table
        // text can be appended.
        string text = layout.IsEmpty ? ocr.PlainText : layout.PlainText;
        text ??= string.Empty;

        // —— 表格：附在正文之后
        foreach (var table in ocr.Tables)
        {
            // Each non-blank table is appended with a blank line before it only when text already
            // exists, and trailing whitespace is trimmed. Example: "abc" plus tables "|a|\n" and
            // "|b|" gives "abc\n\n|a|\n\n|b|".
            if (string.IsNullOrWhiteSpace(table.Markdown)) continue;
            if (text.Length > 0) text += "\n\n";
            text += table.Markdown.TrimEnd();
        }

        // Emptiness is judged from the OCR result, not from the assembled text. The overlay is
        // already closed here, so the message box below is shown without an owner.
        if (ocr.IsEmpty)
        {
            // Any failure value other than BlankImage or ProviderError, including no failure at
            // all, maps to the generic "Ocr.Empty" message.
            string key = ocr.Failure switch
            {
                Services.Ocr.OcrFailure.BlankImage => "Ocr.Fail.Blank",
                Services.Ocr.OcrFailure.ProviderError => "Ocr.Fail.Error",
                _ => "Ocr.Empty",
            };
            // 留痕：为什么没识别出来
            Services.CrashLogger.Note("Ocr",
                $"空结果 failure={ocr.Failure} | {Services.Ocr.OcrImageProbe.Describe(cropped)} | " +
                $"lang={_settings.OcrLanguage} | cloud={coordinator.CloudAvailable} | error={ocr.Error}");
            string emptyHint = LocalizationService.T(key);
            // Provider 出错时：弹窗直接带上错误消息，用户不必去翻日志就能知道原因。
            if (ocr.Failure == Services.Ocr.OcrFailure.ProviderError &&
                !string.IsNullOrWhiteSpace(ocr.Error))
                emptyHint += "\n\n" + ocr.Error;

            MessageBox.Show(emptyHint, LocalizationService.T("Ocr.Title"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // 纯文本进剪贴板
        try { Clipboard.SetText(text); } catch { /* 剪贴板被独占时静默：文字还在结果窗可复制 */ }

        // Clipboard text has already been set; the result window receives the crop, the full
        // result and the same coordinator, so it works from this recognition run.
        var resultWindow = new OcrResultWindow(cropped, ocr, coordinator, _settings, _settingsStore);
        resultWindow.Show();
        resultWindow.Activate();
    }

    /// <summary>
    /// Scale is screenshot pixels per overlay DIP. Example: a 3840-pixel-wide screenshot under a
    /// 1920-DIP window gives scaleX 2, so a 100-DIP-wide selection crops 200 pixels. Math.Max(1, …)
    /// avoids dividing by zero before layout has set ActualWidth.
    /// </summary>
    private BitmapSource? CropSelectionRaw()
    {
        double scaleX = _screenshot.PixelWidth / Math.Max(1, ActualWidth);
        double scaleY = _screenshot.PixelHeight / Math.Max(1, ActualHeight);
        return WatermarkRenderer.Crop(_screenshot, OverlayView.Selection, scaleX, scaleY);
    }

    /// <summary>
    /// 选区成图：按选区把原图 + 马赛克/批注/贴纸/水印烧进同一位图，写进 ResultImage。
    /// 列表来自运行态：`_annotations`（含文本与马赛克/高亮）、`_markers`、`_stickers`、`_activeTemplates`，
    /// 最终绘制走 WatermarkRenderer.RenderFinalImage。
    /// </summary>
    private RenderTargetBitmap? RenderSelectedImage()
    {
        // 覆盖层视口(WPF px, DIP) ↔ 截屏物理像素 的缩放比。
        if (OverlayView.Selection.IsEmpty || OverlayView.Selection.Width < 1 || OverlayView.Selection.Height < 1) return null;
        // A selection smaller than one DIP on either side has already returned null above, so no
        // bitmap is rendered for it.
        double scaleX = _screenshot.PixelWidth / Math.Max(1, ActualWidth);
        double scaleY = _screenshot.PixelHeight / Math.Max(1, ActualHeight);
        // Templates are copied into a new list, while markers, annotations and stickers are passed
        // as the live lists. The corner radius is 12 when RoundedScreenshot is on and 0 otherwise.
        var result = WatermarkRenderer.RenderFinalImage(
            _screenshot, OverlayView.Selection, scaleX, scaleY,
            _activeTemplates.Values.ToList(), _markers, _annotations, _stickers, _settings.RoundedScreenshot ? 12 : 0);
        // ResultImage and ResultLocation are written even when rendering returned null.
        ResultImage = result;
        ResultLocation = GetSelectionScreenPixelLocation(scaleX, scaleY);
        // 开启截图历史时，成图写入历史留档。
        if (result is not null && _settings.EnableScreenshotHistory)
        {
            try
            {
                // The history position is window Left/Top plus the selection offset, in DIPs
                // rounded to int, unlike ResultLocation, which is in physical pixels. Width and
                // height come from the rendered bitmap, and Elements counts annotations, markers
                // and stickers together.
                var entry = new HistoryEntry
                {
                    Time = DateTime.Now,
                    X = (int)Math.Round(Left + OverlayView.Selection.X),
                    Y = (int)Math.Round(Top + OverlayView.Selection.Y),
                    W = result.PixelWidth, H = result.PixelHeight,
                    Elements = _annotations.Count + _markers.Count + _stickers.Count,
                    SourceKey = _captureSourceKey,
                };
                // A failing history write is logged under "History.Hook" and does not stop the
                // image being returned.
                HistoryStore.Shared.Enqueue(result, entry);
            }
            catch (Exception ex) { CrashLogger.Log(ex, "History.Hook"); }
        }
        return result;
    }

    /// <summary>选区左上角的**真实屏幕物理像素**（给保存对话框定位用）。</summary>
    private ScreenPixelPoint GetSelectionScreenPixelLocation(double? scaleX = null, double? scaleY = null)
    {
        // Scales passed by RenderSelectedImage are reused; otherwise they are recomputed the same
        // way. The pixel offset is added to the virtual screen origin, which is negative when
        // monitors sit left of or above the primary. Example: origin Left -1920, selection X 100,
        // sx 1.5 gives -1920 + 150 = -1770.
        double sx = scaleX ?? _screenshot.PixelWidth / Math.Max(1, ActualWidth);
        double sy = scaleY ?? _screenshot.PixelHeight / Math.Max(1, ActualHeight);
        var virtualScreen = ScreenCaptureService.VirtualScreenBounds();
        var rect = OverlayView.Selection;
        return new ScreenPixelPoint(
            virtualScreen.Left + (int)Math.Round(rect.X * sx),
            virtualScreen.Top + (int)Math.Round(rect.Y * sy));
    }

    /// <summary>
    /// Markers, stickers and annotations are handed over as the same list instances; templates get
    /// a fresh snapshot. InvalidateVisual at the end makes OverlayView redraw from these values.
    /// </summary>
    private void UpdateOverlay()
    {
        OverlayView.ActiveTemplates = _activeTemplates.Values.ToList();
        OverlayView.Markers = _markers;
        OverlayView.Stickers = _stickers;
        OverlayView.SelectedSticker = _selectedSticker;
        OverlayView.Annotations = _annotations;               // 让 OnRender 绘制文本
        OverlayView.SelectedMarker = _selectedMarker;
        OverlayView.HoverSnapRect = _hoverSnapTarget?.Bounds ?? Rect.Empty;   // 无吸附目标 = Rect.Empty 清掉高亮框
        OverlayView.HoverSnapTitle = _hoverSnapTarget?.Title;
        // With no tool active the hint is null; ToolHintFor returns an empty string for tools it
        // does not list.
        OverlayView.ToolHint = _activeTool == AnnotationTool.None ? null : ToolHintFor(_activeTool);

        // 文本选中框（当前工具=文字 且有选中）
        if (_activeTool == AnnotationTool.Text && _selectedText is not null && !string.IsNullOrEmpty(_selectedText.Text))
        {
            // The selection frame is shown only when the Text tool is active and the selected text
            // is non-empty; in every other case it is cleared with Rect.Empty.
            var size = MeasureTextAnnotation(_selectedText);
            OverlayView.SelectedTextRect = new Rect(_selectedText.Origin, size);
            OverlayView.SelectedTextRotation = _selectedText.Rotation;
        }
        else OverlayView.SelectedTextRect = Rect.Empty;

        OverlayView.InvalidateVisual();
    }

    private static string ToolHintFor(AnnotationTool tool) => tool switch
    {
        AnnotationTool.Pen => LocalizationService.T("Cap.Tool.Pen"),
        AnnotationTool.Highlight => LocalizationService.T("Cap.Tool.Highlight"),
        AnnotationTool.Arrow => LocalizationService.T("Cap.Tool.Arrow"),
        AnnotationTool.Rectangle => LocalizationService.T("Cap.Tool.Rect"),
        AnnotationTool.Ellipse => LocalizationService.T("Cap.Tool.Ellipse"),
        AnnotationTool.Mosaic => LocalizationService.T("Cap.Tool.Mosaic"),
        AnnotationTool.Text => LocalizationService.T("Cap.Tool.TextHint"),
        _ => string.Empty
    };

    /// <summary>
    /// When no owner window is found, best stays null and the snap highlight is cleared.
    /// </summary>
    private void UpdateHoverSnap(Point point)
    {
        // 先确定光标所在的最前顶层窗，再只在它的候选（子叶 + UIA 容器）里挑面积最小者。
        IntPtr owner = ResolveOwnerWindow(point);
        WindowSnapTarget? best = null;
        double bestArea = double.MaxValue;

        // 1) 顶层窗（整窗 + 子叶）：属于 owner 且光标在其 Bounds 内 → 面积最小即最深子叶。
        if (owner != IntPtr.Zero)
        {
            foreach (var t in _snapTargets)
            {
                // Only candidates belonging to the owner window and containing the cursor count,
                // and the smallest area wins. Example: an 800×600 window and a 200×30 child both
                // containing the point give areas 480000 and 6000, so the child is picked.
                if (t.TopLevel != owner) continue;
                if (!t.Bounds.Contains(point)) continue;
                double area = t.Bounds.Width * t.Bounds.Height;
                if (area < bestArea) { bestArea = area; best = t; }
            }

            // 2) UIA 容器候选（弹出菜单/右键菜单/下拉等）：属于 owner 且光标在其内 → 同样面积比较选最小。
            //    锁保护：扫描线程会改写 _uiaTargets，并发读取会抛
            //    InvalidOperationException（集合已修改）。
            lock (_uiaLock)
            {
                // UIA rectangles compete against the same bestArea, so a smaller popup or menu
                // beats any window leaf. A winner is wrapped in a new target with a zero handle
                // and empty title, with owner as its top-level window.
                foreach (var r in _uiaTargets)
                {
                    var bounds = r.Bounds;
                    if (r.Handle != owner) continue;
                    if (!bounds.Contains(point)) continue;
                    double area = bounds.Width * bounds.Height;
                    if (area < bestArea) { bestArea = area; best = new WindowSnapTarget(IntPtr.Zero, bounds, "", owner, 0); }
                }
            }
        }

        // When the chosen target compares equal to the current one, nothing is redrawn.
        if (best == _hoverSnapTarget) return;
        _hoverSnapTarget = best;
        UpdateOverlay();
    }

    /// <summary>返回光标所在、且有矩形的“最前面可见”顶层窗：
    /// 在包含光标的顶层窗里取 Z-order 最小者。</summary>
    private IntPtr ResolveOwnerWindow(Point point)
    {
        // Only top-level entries (Handle equal to TopLevel) that contain the point are considered,
        // and the lowest ZOrder wins. With equal ZOrder the first one found is kept, because >=
        // skips later ties; with no match IntPtr.Zero is returned.
        IntPtr owner = IntPtr.Zero;
        int ownerZ = int.MaxValue;
        foreach (var t in _snapTargets)
        {
            if (t.Handle != t.TopLevel) continue;   // 父级窗体项（Handle==TopLevel）即该活窗口本身；子叶不参与判定
            if (!t.Bounds.Contains(point)) continue;
            if (t.ZOrder >= ownerZ) continue;        // 只保留 Z 序更靠前者
            ownerZ = t.ZOrder;
            owner = t.TopLevel;
        }
        return owner;
    }

    /// <summary>
    /// Content from the previous selection is cleared before the clamped new rectangle is
    /// installed. The toolbar is made visible before PositionToolbar measures it, since a collapsed
    /// WPF element measures to zero size.
    /// </summary>
    private void SelectRect(Rect rect)
    {
        ClearSelectionContent();
        _hoverSnapTarget = null;                    // 新选区出来了，旧吸附候选作废
        OverlayView.MagnifierPoint = null;
        OverlayView.Selection = ClampSelection(rect);
        Toolbar.Visibility = Visibility.Visible;
        UpdateToolOptionsRowVisibility();
        PositionToolbar();
        Cursor = Cursors.Arrow;
        UpdateOverlay();
    }

    /// <summary>清空当前选区里面的所有内容（标注/贴纸/文本/撤销），但保留选区本身。
    /// 换选区或退回初态时调，防止上一个选区的内容串进来（见 SelectRect）。</summary>
    private void ClearSelectionContent()
    {
        // The undo stack is cleared too, so undo cannot bring back items from an earlier
        // selection; active watermark templates are not touched.
        _markers.Clear();
        _annotations.Clear();
        _stickers.Clear();
        _selectedSticker = null;
        _selectedMarker = null;
        _selectedText = null;
        _undoStack.Clear();
    }

    private void PositionToolbar()
    {
        Rect selection = OverlayView.Selection;
        // Measuring with infinite space gives the toolbar's natural size; if that is under 1, the
        // last arranged size is used instead.
        Toolbar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double width = Toolbar.DesiredSize.Width;
        double height = Toolbar.DesiredSize.Height;
        if (width < 1) width = Toolbar.ActualWidth;
        if (height < 1) height = Toolbar.ActualHeight;

        Rect monitor = GetSelectionMonitorBounds(selection);
        // The upper bound is raised to at least the lower bound so Math.Clamp, which throws when
        // min exceeds max, still works for a toolbar wider than the monitor. Example: monitor
        // 0–1920, width 600, selection.Left 1500 gives max 1312, so left is 1312.
        double left = Math.Clamp(selection.Left, monitor.Left + 8d, Math.Max(monitor.Left + 8d, monitor.Right - width - 8d));
        double top = selection.Bottom + 8d;
        // Example: monitor bottom 1080, selection bottom 1000, height 60: 1068 + 60 passes 1072,
        // so the toolbar goes above at selection.Top - 68; if that is above monitor.Top + 8, it is
        // pinned inside the monitor bottom at 1012.
        if (top + height > monitor.Bottom - 8d)
        {
            // 选区底部没空间时，把工具栏放到选区顶边外；
            // 再不够就夹到屏底内侧（宁可压住选区，也不把工具栏甩到下一屏）。
            top = selection.Top - height - 8d;
            if (top < monitor.Top + 8d) top = Math.Max(monitor.Top + 8d, monitor.Bottom - height - 8d);
        }
        Canvas.SetLeft(Toolbar, left);
        Canvas.SetTop(Toolbar, top);
    }

    // —— 工具栏可拖动：按住工具栏任意非按钮区拖动，标注时手不遮画面 ——
    private void Toolbar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Start positions are taken in Root coordinates, and the mouse is captured so moves beyond
        // the toolbar still reach it while dragging.
        if (IsToolbarDragBlocked(e.OriginalSource as DependencyObject)) return;  // 按钮/下拉/子栏：让按钮自己点，不拖
        _isDraggingToolbar = true;
        _toolbarDragStart = e.GetPosition(Root);
        _toolbarStart = new Point(Canvas.GetLeft(Toolbar), Canvas.GetTop(Toolbar));
        Toolbar.CaptureMouse();
        e.Handled = true;
    }

    private void Toolbar_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDraggingToolbar) return;
        // The drag offset from the press point is added to the toolbar's starting position, and
        // MoveToolbarTo clamps the result.
        var d = e.GetPosition(Root) - _toolbarDragStart;
        MoveToolbarTo(_toolbarStart.X + d.X, _toolbarStart.Y + d.Y);
        e.Handled = true;
    }

    private void Toolbar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingToolbar) return;
        _isDraggingToolbar = false;
        // Capture is released only when a drag was actually in progress.
        Toolbar.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>拖动到目标坐标，夹逼在选区所在显示器内。</summary>
    private void MoveToolbarTo(double left, double top)
    {
        Toolbar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double w = Toolbar.DesiredSize.Width > 1 ? Toolbar.DesiredSize.Width : Toolbar.ActualWidth;
        double h = Toolbar.DesiredSize.Height > 1 ? Toolbar.DesiredSize.Height : Toolbar.ActualHeight;
        // With no selection, the whole overlay is the bounding area instead of one monitor.
        Rect monitor = OverlayView.Selection.IsEmpty
            ? new Rect(0, 0, ActualWidth, ActualHeight)
            : GetSelectionMonitorBounds(OverlayView.Selection);
        // Both axes keep an 8-DIP margin, with the same max-at-least-min guard that
        // PositionToolbar uses.
        left = Math.Clamp(left, monitor.Left + 8d, Math.Max(monitor.Left + 8d, monitor.Right - w - 8d));
        top = Math.Clamp(top, monitor.Top + 8d, Math.Max(monitor.Top + 8d, monitor.Bottom - h - 8d));
        Canvas.SetLeft(Toolbar, left);
        Canvas.SetTop(Toolbar, top);
    }

    /// <summary>点击起点是工具栏上的按钮 / 下拉框 / 选项子栏 → 不拖（让控件自己处理）。</summary>
    private static bool IsToolbarDragBlocked(DependencyObject? source)
    {
        // The walk starts at the clicked element and goes all the way up; any button, slider,
        // combo box, text box or element named SubBar on the way blocks the drag.
        for (DependencyObject? n = source; n is not null; n = ParentOf(n))
        {
            if (n is System.Windows.Controls.Primitives.ButtonBase or Slider or ComboBox or TextBox) return true;
            if (n is FrameworkElement fe && fe.Name == nameof(SubBar)) return true;
        }
        return false;
    }

    private static DependencyObject? ParentOf(DependencyObject node)
    {
        // VisualTreeHelper.GetParent throws for elements that are not visuals, such as text
        // content, and then the logical parent is used.
        try { return VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node); }
        catch { return LogicalTreeHelper.GetParent(node); }
    }

    /// <summary>光标所在的显示器矩形（overlay 视口坐标，DPI 感知）。以光标为中心的选区
    /// 双维度超出单屏时，用它把选区夹进光标所在那一块屏，避免菜单/工具栏被拽到另一块。</summary>
    private Rect MonitorRectAt(Point overlayPoint)
    {
        try
        {
            // The overlay point is made a screen DIP with Left/Top, then a physical pixel with the
            // DPI scale, and the monitor's pixel rectangle is mapped back the same way. Example:
            // scale 1.5, Left 0, point (400,300) gives pixel (600,450); a 2880×1620 monitor at the
            // origin becomes Rect(0,0,1920,1080). An empty result or any failure falls back to the
            // whole overlay.
            var dpi = VisualTreeHelper.GetDpi(this);
            int px = (int)((Left + overlayPoint.X) * dpi.DpiScaleX);
            int py = (int)((Top + overlayPoint.Y) * dpi.DpiScaleY);
            var m = MonitorGeometry.MonitorBoundsAt(px, py, false);
            if (m.Width <= 0 || m.Height <= 0) throw new InvalidOperationException("MonitorBoundsAt failed");
            return new Rect(m.Left / dpi.DpiScaleX - Left, m.Top / dpi.DpiScaleY - Top,
                m.Width / dpi.DpiScaleX, m.Height / dpi.DpiScaleY);
        }
        catch { return new Rect(0, 0, ActualWidth, ActualHeight); }
    }

    /// <summary>选区中心所在显示器的矩形（overlay 视口坐标，DPI 感知），用于把工具栏夹在同一块屏内。</summary>
    private Rect GetSelectionMonitorBounds(Rect selectionOverlay)
    {
        try
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            // The monitor is found from the selection centre rather than a corner, so a selection
            // spanning two screens is matched to the one holding its middle.
            double centerX = Left + selectionOverlay.Left + selectionOverlay.Width / 2;
            double centerY = Top + selectionOverlay.Top + selectionOverlay.Height / 2;
            int px = (int)(centerX * dpi.DpiScaleX);
            int py = (int)(centerY * dpi.DpiScaleY);
            var m = MonitorGeometry.MonitorBoundsAt(px, py, true);
            if (m.Width <= 0 || m.Height <= 0) throw new InvalidOperationException("MonitorBoundsAt failed");
            return new Rect(m.Left / dpi.DpiScaleX - Left, m.Top / dpi.DpiScaleY - Top,
                m.Width / dpi.DpiScaleX, m.Height / dpi.DpiScaleY);
        }
        catch { return new Rect(0, 0, ActualWidth, ActualHeight); }
    }

    /// <summary>
    /// The caller must ensure a text is selected. The measured box is padded 4 DIPs sideways and 3
    /// vertically, and its centre is the pivot for rotation and handle tests.
    /// </summary>
    private Rect SelectedTextBox(out Point center)
    {
        var size = MeasureTextAnnotation(_selectedText!);
        var box = new Rect(_selectedText!.Origin, size);
        box.Inflate(4, 3);
        center = new Point(box.Left + box.Width / 2, box.Top + box.Height / 2);
        return box;
    }

    /// <summary>
    /// Unrotate turns a point by -deg around the centre and RotatePoint by +deg, so each undoes the
    /// other. Example: centre (0,0), deg 90: Unrotate maps (0,10) to (10,0), and RotatePoint maps
    /// (10,0) back to (0,10).
    /// </summary>
    private static Point Unrotate(Point p, Point center, double deg)
    {
        double r = -deg * Math.PI / 180;
        double dx = p.X - center.X, dy = p.Y - center.Y;
        return new Point(center.X + dx * Math.Cos(r) - dy * Math.Sin(r), center.Y + dx * Math.Sin(r) + dy * Math.Cos(r));
    }

    /// <summary>
    /// The cursor is first moved into the text's unrotated frame. The rotate handle sits 22 DIPs
    /// above the box top and is tested first with a 9-DIP radius; corners use an 8-DIP square,
    /// checked in the order TopLeft, TopRight, BottomLeft, BottomRight.
    /// </summary>
    private TextHandle HitTestTextHandle(Point screenPoint)
    {
        if (_selectedText is null) return TextHandle.None;
        var box = SelectedTextBox(out var center);
        var local = Unrotate(screenPoint, center, _selectedText.Rotation);
        var rotatePoint = new Point(center.X, box.Top - 22);
        // 旋转把手：反旋转到局部坐标后按 9px 半径命中
        if ((local - rotatePoint).Length <= 9) return TextHandle.Rotate;
        const double radius = 8;
        if (Math.Abs(local.X - box.Left) <= radius && Math.Abs(local.Y - box.Top) <= radius) return TextHandle.TopLeft;
        if (Math.Abs(local.X - box.Right) <= radius && Math.Abs(local.Y - box.Top) <= radius) return TextHandle.TopRight;
        if (Math.Abs(local.X - box.Left) <= radius && Math.Abs(local.Y - box.Bottom) <= radius) return TextHandle.BottomLeft;
        if (Math.Abs(local.X - box.Right) <= radius && Math.Abs(local.Y - box.Bottom) <= radius) return TextHandle.BottomRight;
        return TextHandle.None;
    }

    /// <summary>
    /// The starting font size is recorded, the opposite corner's screen position becomes the fixed
    /// anchor, and the vector from the anchor to the dragged corner is stored. If that vector is
    /// shorter than 1 DIP, the pointer position gives the vector instead, so the stored vector is
    /// not near zero.
    /// </summary>
    private void BeginTextResize(TextHandle handle, Point point)
    {
        if (_selectedText is null) return;
        _textResizing = true;
        _textResizeHandle = handle;
        _textOpStartFont = _selectedText.FontSize;
        var box = SelectedTextBox(out var center);
        // 缩放按对角把手驱动：整体等比，依 Snap & Sketch 的文本框手柄手感。
        var moving = TextHandlePoint(box, handle);
        var opposite = TextHandlePoint(box, OppositeTextHandle(handle));
        _textResizeFixedPoint = RotatePoint(opposite, center, _selectedText.Rotation);
        _textResizeStartVector = RotatePoint(moving, center, _selectedText.Rotation) - _textResizeFixedPoint;
        if (_textResizeStartVector.LengthSquared < 1d) _textResizeStartVector = point - _textResizeFixedPoint;
    }

    /// <summary>缩放对角：拖一哪角，建立锚点（对角不动）；旋转后坐标系下算。</summary>
    private static TextHandle OppositeTextHandle(TextHandle handle) => handle switch
    {
        TextHandle.TopLeft => TextHandle.BottomRight,
        TextHandle.TopRight => TextHandle.BottomLeft,
        TextHandle.BottomLeft => TextHandle.TopRight,
        TextHandle.BottomRight => TextHandle.TopLeft,
        _ => TextHandle.None
    };

    private static Cursor CursorForTextHandle(TextHandle handle) => handle switch
    {
        TextHandle.TopLeft or TextHandle.BottomRight => Cursors.SizeNWSE,
        TextHandle.TopRight or TextHandle.BottomLeft => Cursors.SizeNESW,
        TextHandle.Rotate => Cursors.ScrollAll,
        _ => Cursors.Arrow
    };

    /// <summary>
    /// Handles other than the four corners, such as Rotate or None, map to the box centre.
    /// </summary>
    private static Point TextHandlePoint(Rect box, TextHandle handle) => handle switch
    {
        TextHandle.TopLeft => box.TopLeft,
        TextHandle.TopRight => box.TopRight,
        TextHandle.BottomLeft => box.BottomLeft,
        TextHandle.BottomRight => box.BottomRight,
        _ => TextCenter(box)
    };

    private static Point TextCenter(Rect box) => new(box.Left + box.Width / 2, box.Top + box.Height / 2);

    private static Point RotatePoint(Point p, Point center, double deg)
    {
        double r = deg * Math.PI / 180;
        double dx = p.X - center.X, dy = p.Y - center.Y;
        return new Point(center.X + dx * Math.Cos(r) - dy * Math.Sin(r), center.Y + dx * Math.Sin(r) + dy * Math.Cos(r));
    }

    /// <summary>
    /// After the font size changes, the box is measured again, the opposite corner is rotated into
    /// screen space, and Origin is moved by the gap to the recorded anchor. Example: anchor
    /// (100,100), corner now at (104,97), so Origin moves by (-4,+3). The box is measured from
    /// _selectedText, so text should be that same annotation.
    /// </summary>
    private void KeepTextResizeAnchorFixed(TextAnnotation text, TextHandle movingHandle, Point fixedScreenPoint)
    {
        // 缩放按对角把手驱动：对角不动，拖角跟随。
        var opposite = OppositeTextHandle(movingHandle);
        var box = SelectedTextBox(out var center);
        var fixedLocal = TextHandlePoint(box, opposite);
        var currentRotated = RotatePoint(fixedLocal, center, text.Rotation);
        text.Origin += fixedScreenPoint - currentRotated;
    }

    /// <summary>命中文本（顺序末尾为后贴）。从新到旧遍历，避免与同一矩形覆盖。</summary>
    private TextAnnotation? HitTestText(Point point)
    {
        // The walk runs from the newest annotation back, so the topmost text wins. Non-text and
        // empty entries are skipped, and the test uses the unrotated box grown 6 DIPs on every
        // side.
        for (int i = _annotations.Count - 1; i >= 0; i--)
        {
            if (_annotations[i] is not TextAnnotation t || string.IsNullOrEmpty(t.Text)) continue;
            var size = MeasureTextAnnotation(t);
            var rect = new Rect(t.Origin, size);
            rect.Inflate(6, 6);
            if (rect.Contains(point)) return t;
        }
        return null;
    }

    /// <summary>用 FormattedText 测量文本大小。</summary>
    private static Size MeasureTextAnnotation(TextAnnotation text)
    {
        // The size is measured in SemiBold normal style with the current UI culture and
        // pixelsPerDip 1.0; the resulting width and height size every text box and hit test in
        // this file.
        var typeface = new Typeface(new FontFamily(text.FontFamily), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        var formatted = new FormattedText(text.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, text.FontSize, Brushes.Black, 1.0);
        return new Size(formatted.Width, formatted.Height);
    }

    private NumberMarker? HitTestMarker(Point point)
    {
        // Newest markers are tested first. A hit is a distance of at most half the size plus 8;
        // example: size 24 at (50,50) accepts points up to 20 DIPs away.
        for (int i = _markers.Count - 1; i >= 0; i--)
        {
            var candidate = _markers[i];
            if ((point - candidate.Center).Length <= candidate.Size / 2 + 8)
            {
                return candidate;
            }
        }

        return null;
    }

    private SelectionHit HitTestSelection(Point point)
    {
        var rect = OverlayView.Selection;
        if (rect.IsEmpty) return SelectionHit.None;

        // Corners are checked before edges, an edge counts only within the selection's span plus
        // the tolerance, and points inside the rectangle otherwise mean Move. A point just outside
        // an edge but within HandleHitSize still counts as that edge.
        bool nearLeft = Math.Abs(point.X - rect.Left) <= HandleHitSize;
        bool nearRight = Math.Abs(point.X - rect.Right) <= HandleHitSize;
        bool nearTop = Math.Abs(point.Y - rect.Top) <= HandleHitSize;
        bool nearBottom = Math.Abs(point.Y - rect.Bottom) <= HandleHitSize;
        bool inX = point.X >= rect.Left - HandleHitSize && point.X <= rect.Right + HandleHitSize;
        bool inY = point.Y >= rect.Top - HandleHitSize && point.Y <= rect.Bottom + HandleHitSize;

        if (nearLeft && nearTop) return SelectionHit.TopLeft;
        if (nearRight && nearTop) return SelectionHit.TopRight;
        if (nearLeft && nearBottom) return SelectionHit.BottomLeft;
        if (nearRight && nearBottom) return SelectionHit.BottomRight;
        if (nearLeft && inY) return SelectionHit.Left;
        if (nearRight && inY) return SelectionHit.Right;
        if (nearTop && inX) return SelectionHit.Top;
        if (nearBottom && inX) return SelectionHit.Bottom;
        return rect.Contains(point) ? SelectionHit.Move : SelectionHit.None;
    }
}
