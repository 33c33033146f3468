/*
 * Drives the capture overlay's tool options: watermark position buttons, the thickness slider,
 * shape toggles, the text background palette, spotlight dimming, the numbering tool, sticker
 * hit-testing and rotation, and the sticker panel. Most handlers copy a control's value into
 * window-level state fields, apply it to the selected annotation when there is one, and then call
 * UpdateOverlay to redraw. The Update* methods work the other way, copying state back into the
 * controls, and UpdateNumberOptionsUi raises a flag while doing so to keep its own ComboBox
 * handler quiet. New number markers and stickers are pushed onto _undoStack as AddAnnotationAction
 * objects whose callbacks reselect the item. Sticker hit tests first turn the pointer back into
 * the sticker's unrotated frame.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelbeRex.Models;
using BelbeRex.Services;

namespace BelbeRex;

public partial class CaptureOverlayWindow
{
    private void ImagePositionButton_Click(object sender, RoutedEventArgs e)
    {
        // Each position button's Tag holds a WatermarkPosition name, so one handler serves all
        // five buttons; a missing or unparsable tag makes the click do nothing.
        if (sender is not ToggleButton { Tag: string tag } || !Enum.TryParse<WatermarkPosition>(tag, out var position)) { return; }
        // Position applies only to Image and DateTime watermarks that have a template; choosing a
        // position also resets the pattern to Single, replacing any other pattern.
        if (_activeWatermarkKind is WatermarkKind.Image or WatermarkKind.DateTime && _activeTemplates.TryGetValue(_activeWatermarkKind, out var template))
        {
            template.Position = position;
            template.Pattern = WatermarkPattern.Single;
            UpdateImagePositionButtons();
            UpdateOverlay();
        }
    }

    private void UpdateImagePositionButtons()
    {
        // Returns early for other watermark kinds. Otherwise the checks below leave exactly one
        // button checked when the position is one of the five, and none when it is another value.
        if (_activeWatermarkKind is not (WatermarkKind.Image or WatermarkKind.DateTime) || !_activeTemplates.TryGetValue(_activeWatermarkKind, out var template)) { return; }
        PosBtnTopLeft.IsChecked = template.Position == WatermarkPosition.TopLeft;
        PosBtnTopRight.IsChecked = template.Position == WatermarkPosition.TopRight;
        PosBtnCenter.IsChecked = template.Position == WatermarkPosition.Center;
        PosBtnBottomLeft.IsChecked = template.Position == WatermarkPosition.BottomLeft;
        PosBtnBottomRight.IsChecked = template.Position == WatermarkPosition.BottomRight;
    }

    // 文字工具：粗细滑块映射为字号（与画笔粗细分离、互不耦合）。其余工具：仍表示线条/绘笔粗细。
    private void ThicknessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The null check below covers the slider firing before ThicknessText exists, which can
        // happen while the XAML is still loading.
        _currentThickness = ThicknessSlider.Value;
        if (ThicknessText is not null)
        {
            // For the Text tool the label shows the derived font size, not the raw slider value.
            // For example, slider 3 shows 22.
            ThicknessText.Text = _activeTool == AnnotationTool.Text
                ? $"{TextFontSizeFor(_currentThickness):0}"
                : $"{_currentThickness:0}";
        }

        if (_activeTool != AnnotationTool.None)
        {
            // Each tool keeps its own remembered thickness; AnnotationTool.None is never stored.
            _toolThickness[_activeTool] = _currentThickness;
        }

        // Only the Text tool changes an existing annotation live; for other tools the new
        // thickness applies to later strokes only.
        if (_activeTool == AnnotationTool.Text && _selectedText is not null)
        {
            _selectedText.FontSize = TextFontSizeFor(_currentThickness);
            UpdateOverlay();
        }
    }

    private static double TextFontSizeFor(double thickness)
    {
        // Linear mapping with a floor: thickness 3 gives 3*4+10 = 22 and thickness 0 gives 10,
        // unless MinTextFontSize is larger.
        return Math.Max(MinTextFontSize, thickness * 4 + 10);
    }

    private void RestoreShapeOptions(AnnotationTool tool)
    {
        // A tool with no stored options gets the default tuple, so all three flags come back
        // false.
        var opts = _toolShapeOptions.GetValueOrDefault(tool);
        _optDashed = opts.Dashed; _optFilled = opts.Filled; _optRounded = opts.Rounded;
        DashToggle.IsChecked = _optDashed;
        FillToggle.IsChecked = _optFilled;
        RoundToggle.IsChecked = _optRounded;
    }

    private void OptionToggle_Click(object sender, RoutedEventArgs e)
    {
        // Only rectangles and ellipses can be filled, so the dash/fill exclusion applies to these
        // two tools only.
        if (_activeTool is AnnotationTool.Rectangle or AnnotationTool.Ellipse)
        {
            // 虚线与填充同区域视觉冲突：勾选其中一个时自动取消另一个（反向亦然）。
            if (sender == DashToggle && DashToggle.IsChecked == true && FillToggle.IsChecked == true) { FillToggle.IsChecked = false; }
            else if (sender == FillToggle && FillToggle.IsChecked == true && DashToggle.IsChecked == true) { DashToggle.IsChecked = false; }
        }

        // Every toggle is re-read whichever one was clicked, so the fields always match the
        // controls after any click.
        _optDashed = DashToggle.IsChecked == true;
        _optFilled = FillToggle.IsChecked == true;
        _optRounded = RoundToggle.IsChecked == true;
        _optMosaicBlock = MosaicRectToggle.IsChecked == true;
        _arrowStyle = ArrowLineToggle.IsChecked == true ? ArrowStyle.Line : ArrowStyle.Solid;
        // Runs before the tuple is stored, so a dash cleared for a solid-head arrow is saved as
        // false.
        UpdateDashEnabled();
        _toolShapeOptions[_activeTool] = (_optDashed, _optFilled, _optRounded);

        // Only the text background toggle affects the selected annotation and the panel layout,
        // since it shows or hides the colour section.
        if (sender == TextBgToggle)
        {
            _textBgEnabled = TextBgToggle.IsChecked == true;
            ApplyTextBgToSelectedText();
            UpdateAnnotationOptionControls();
            UpdateOverlay();
        }
    }

    private void BuildTextBgColorPalette()
    {
        // Each swatch keeps its Color in Tag; the click handler and UpdateTextBgColorSelection
        // both read it back from there.
        foreach (var color in TextBgPaletteColors)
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
            swatch.MouseLeftButtonDown += TextBgColorSwatch_Click;
            TextBgColorPalette.Items.Add(swatch);
        }

        // Highlights the swatch for the current colour straight after the palette is built.
        UpdateTextBgColorSelection();
    }

    private void TextBgColorSwatch_Click(object sender, MouseButtonEventArgs e)
    {
        // Marks the mouse-down handled so it does not bubble on to parent elements.
        e.Handled = true;
        if (sender is not Border { Tag: Color color }) { return; }

        _textBgColor = color;
        ApplyTextBgToSelectedText();
        UpdateTextBgColorSelection();
        UpdateOverlay();
    }

    private void UpdateTextBgColorSelection()
    {
        // Starts from the tool default. When a text annotation with an enabled background is
        // selected, its stored colour wins; a string that fails to parse leaves the default in
        // place.
        var selected = _textBgColor;
        if (_activeTool == AnnotationTool.Text && _selectedText is { BackgroundEnabled: true })
        {
            try { selected = (Color)ColorConverter.ConvertFromString(_selectedText.BackgroundColor); }
            catch { }
        }

        TextBgColorPicker.SelectedColor = selected;
        foreach (var item in TextBgColorPalette.Items)
        {
            if (item is not Border swatch || swatch.Tag is not Color color) { continue; }
            // Only RGB is compared because stored background colours always have alpha FF and
            // opacity is kept separately.
            var isSelected = color.R == selected.R && color.G == selected.G && color.B == selected.B;
            swatch.BorderThickness = isSelected ? new Thickness(2) : new Thickness(1);
            swatch.BorderBrush = new SolidColorBrush(isSelected ? Color.FromRgb(22, 119, 255) : Color.FromRgb(203, 213, 225));
        }
    }

    private void TextBgOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _textBgOpacity = TextBgOpacitySlider.Value;
        if (TextBgOpacityText is not null)
        {
            // The slider value is treated as a fraction, so 0.35 shows as "35%".
            TextBgOpacityText.Text = $"{_textBgOpacity * 100:0}%";
        }

        ApplyTextBgToSelectedText();
        UpdateOverlay();
    }

    private void ApplyTextBgToSelectedText()
    {
        // Only acts while the Text tool is active and a text annotation is selected, so background
        // changes made with nothing selected affect new text only.
        if (_activeTool != AnnotationTool.Text || _selectedText is null) { return; }

        _selectedText.BackgroundEnabled = _textBgEnabled;
        // The colour is stored as an opaque #FFRRGGBB string; transparency comes only from
        // BackgroundOpacity.
        _selectedText.BackgroundColor = $"#FF{_textBgColor.R:X2}{_textBgColor.G:X2}{_textBgColor.B:X2}";
        _selectedText.BackgroundOpacity = _textBgOpacity;
        _selectedText.BackgroundCornerRadius = TextBgCornerRadius;
        _selectedText.BackgroundPadding = TextBgPadding;
    }

    private void ApplyTextBgDefaults(TextAnnotation target)
    {
        // Unlike ApplyTextBgToSelectedText, this writes the current background settings to any
        // given annotation without checking the active tool.
        target.BackgroundEnabled = _textBgEnabled;
        target.BackgroundColor = $"#FF{_textBgColor.R:X2}{_textBgColor.G:X2}{_textBgColor.B:X2}";
        target.BackgroundOpacity = _textBgOpacity;
        target.BackgroundCornerRadius = TextBgCornerRadius;
        target.BackgroundPadding = TextBgPadding;
    }

    // 箭头 block 头为实心填充，“虚线”选项在此无意义 → 仅 line 头时可用，block 头时禁用并取消。
    private void UpdateDashEnabled()
    {
        if (_activeTool == AnnotationTool.Arrow)
        {
            var lineStyle = _arrowStyle == ArrowStyle.Line;
            DashToggle.IsEnabled = lineStyle;
            DashToggle.Opacity = lineStyle ? 1.0 : 0.4;
            // When a solid head disables the toggle, both the checkbox and _optDashed are cleared
            // so a hidden dash state cannot linger.
            if (!lineStyle && DashToggle.IsChecked == true)
            {
                DashToggle.IsChecked = false;
                _optDashed = false;
            }
        }
        else
        {
            // Every tool other than Arrow always gets the toggle fully enabled again.
            DashToggle.IsEnabled = true;
            DashToggle.Opacity = 1.0;
        }
    }

    private void SpotEllipseToggle_Click(object sender, RoutedEventArgs e)
    {
        _spotEllipse = SpotEllipseToggle.IsChecked == true;
    }

    private void DimSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _spotDim = DimSlider.Value;
        // Changing the slider updates every existing spotlight, not just ones drawn later, so all
        // of them share one dim level.
        foreach (var ann in _annotations)
        {
            if (ann is SpotlightAnnotation spot) { spot.DimOpacity = _spotDim; }
        }
        UpdateOverlay();
    }

    private SpotlightAnnotation? HitTestSpotlight(Point point)
    {
        // Searches from the end of the list so the most recently added spotlight, drawn on top,
        // wins where spotlights overlap.
        for (int i = _annotations.Count - 1; i >= 0; i--)
        {
            if (_annotations[i] is SpotlightAnnotation spot && spot.Bounds.Contains(point)) { return spot; }
        }
        return null;
    }

    private void UpdateAnnotationOptionControls()
    {
        var isSpotlight = _activeTool == AnnotationTool.Spotlight;
        var isNumber = _activeTool == AnnotationTool.Number;
        // Spotlight and Number tools replace the general draw options with their own panels, so
        // the method stops after switching panels.
        DrawOptions.Visibility = isSpotlight || isNumber ? Visibility.Collapsed : Visibility.Visible;
        SpotlightOptions.Visibility = isSpotlight ? Visibility.Visible : Visibility.Collapsed;
        NumberOptions.Visibility = isNumber ? Visibility.Visible : Visibility.Collapsed;
        if (isNumber) { UpdateNumberOptionsUi(); }
        if (isSpotlight || isNumber) { return; }

        var isText = _activeTool == AnnotationTool.Text;
        TextBgToggle.Visibility = isText ? Visibility.Visible : Visibility.Collapsed;
        TextBgSep.Visibility = isText ? Visibility.Visible : Visibility.Collapsed;
        // The colour and opacity section appears only for the Text tool, and only while its
        // background is switched on.
        TextBgSection.Visibility = isText && _textBgEnabled ? Visibility.Visible : Visibility.Collapsed;
        if (isText)
        {
            TextBgToggle.IsChecked = _textBgEnabled;
            UpdateTextBgColorSelection();
        }

        DashToggle.Visibility = _activeTool is AnnotationTool.Pen or AnnotationTool.Arrow or AnnotationTool.Rectangle or AnnotationTool.Ellipse ? Visibility.Visible : Visibility.Collapsed;
        FillToggle.Visibility = _activeTool is AnnotationTool.Rectangle or AnnotationTool.Ellipse ? Visibility.Visible : Visibility.Collapsed;
        RoundToggle.Visibility = _activeTool == AnnotationTool.Rectangle ? Visibility.Visible : Visibility.Collapsed;
        ArrowLineToggle.Visibility = _activeTool == AnnotationTool.Arrow ? Visibility.Visible : Visibility.Collapsed;
        MosaicRectToggle.Visibility = _activeTool == AnnotationTool.Mosaic ? Visibility.Visible : Visibility.Collapsed;
        // Rechecked after visibility changes, because switching tools can change whether dash is
        // allowed.
        UpdateDashEnabled();
        var showDrawToggles = _activeTool is AnnotationTool.Pen or AnnotationTool.Arrow or AnnotationTool.Rectangle or AnnotationTool.Ellipse or AnnotationTool.Mosaic;
        ToggleSep.Visibility = showDrawToggles ? Visibility.Visible : Visibility.Collapsed;
        DrawHint.Text = _activeTool is AnnotationTool.Pen ? LocalizationService.T("Cap.Hint.DrawLine") : LocalizationService.T("Cap.Hint.Draw");

        // 马赛克无需调色，只显示粗细。
        ColorSection.Visibility = _activeTool == AnnotationTool.Mosaic ? Visibility.Collapsed : Visibility.Visible;
        ThicknessLabel.Text = _activeTool == AnnotationTool.Text ? LocalizationService.T("Cap.Lbl.Size") : LocalizationService.T("Cap.Lbl.Thickness");
    }

    private void NumberButton_Click(object sender, RoutedEventArgs e)
    {
        // A second click on the active Number tool turns it off.
        if (_activeTool == AnnotationTool.Number) { DeactivateTool(); return; }
        // Closes the text popup and sticker panel first. Each time the tool is entered, counting
        // restarts at 1 with Arabic style and the default red.
        EnterAnnotationTool();
        _nextNumber = 1;
        _numberStyle = NumberStyle.Arabic;
        _numberColor = Color.FromRgb(0xEC, 0x2D, 0x2D);
        _activeTool = AnnotationTool.Number;
        _selectedText = null;
        SyncToolButtonStates();
        UpdateNumberOptionsUi();
        UpdateToolOptionsRowVisibility();
        Cursor = _activeTool == AnnotationTool.Text ? Cursors.IBeam : Cursors.Cross;
    }

    private void NumStyleCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made before the window loads and those caused by UpdateNumberOptionsUi
        // itself setting SelectedItem.
        if (!IsLoaded || _suppressNumStyleEvent) { return; }
        if (NumStyleCombo.SelectedItem is ComboBoxItem { Tag: string tag } && Enum.TryParse<NumberStyle>(tag, out var style))
        {
            _numberStyle = style;
            _nextNumber = 1;   // 切换样式从 1 重新计数，避免一组内出现两种风格
            UpdateNumberOptionsUi();
        }
    }

    private void NumUp_Click(object sender, RoutedEventArgs e)
    {
        // The next number stays within 1 to 999; Up at 999 and Down at 1 leave it unchanged.
        _nextNumber = Math.Min(_nextNumber + 1, 999);
        UpdateNumberOptionsUi();
    }

    private void NumDown_Click(object sender, RoutedEventArgs e)
    {
        _nextNumber = Math.Max(1, _nextNumber - 1);
        UpdateNumberOptionsUi();
    }

    // 把编号工具的当前状态同步到工具条 UI：
    // 写 UI 期间抑制事件，避免回调再改状态。
    private void UpdateNumberOptionsUi()
    {
        // The flag stops NumStyleCombo_Changed from resetting _nextNumber to 1 while the style is
        // being mirrored into the combo box.
        _suppressNumStyleEvent = true;
        foreach (ComboBoxItem item in NumStyleCombo.Items)
        {
            if (item.Tag is string tag && Enum.TryParse<NumberStyle>(tag, out var style) && style == _numberStyle)
            {
                NumStyleCombo.SelectedItem = item;
                break;
            }
        }
        _suppressNumStyleEvent = false;
        // The badge and the overlay preview use the same formatted label, so both show exactly
        // what the next click will place.
        NumPreviewText.Text = NumberMarker.FormatLabel(_nextNumber, _numberStyle);
        NumPreviewBadge.Background = new SolidColorBrush(_numberColor);
        UpdateNumberColorSelection();

        // 预览渲染浮层把当前工具状态按真实比例画出，确保样式变化看得见。
        OverlayView.NumberPreviewColor = _numberColor;
        OverlayView.NumberPreviewLabel = NumberMarker.FormatLabel(_nextNumber, _numberStyle);
        OverlayView.NumberPreviewSize = _numberSize;
        OverlayView.InvalidateVisual();
    }

    private void BuildNumberColorPalette()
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
            swatch.MouseLeftButtonDown += NumberColorSwatch_Click;
            NumberColorPalette.Items.Add(swatch);
        }
    }

    private void NumberColorSwatch_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is Border { Tag: Color color })
        {
            _numberColor = color;
            UpdateNumberOptionsUi();
        }
    }

    private void UpdateNumberColorSelection()
    {
        NumberColorPicker.SelectedColor = _numberColor;
        foreach (var item in NumberColorPalette.Items)
        {
            if (item is not Border swatch || swatch.Tag is not Color color) { continue; }
            // Compares the whole Color including alpha, unlike the text background palette, which
            // compares RGB only.
            var isSelected = color == _numberColor;
            swatch.BorderThickness = isSelected ? new Thickness(2) : new Thickness(1);
            swatch.BorderBrush = isSelected
                ? new SolidColorBrush(Color.FromRgb(22, 119, 255))
                : new SolidColorBrush(Color.FromRgb(203, 213, 225));
        }
    }

    // 选区菜单「插入序号」：按按钮携带的序号在选区中心附近插入编号。
    private void NumberMenuButton_Click(object sender, RoutedEventArgs e)
    {
        // Without a selection there is no centre to place the marker near.
        if (OverlayView.Selection.IsEmpty) { return; }
        if (sender is Button { Tag: int number }) { AddMarker(number); }
    }

    private void StampNumberAt(Point point)
    {
        // The margin is half the marker size, so the whole badge stays inside the selection, not
        // just its centre.
        var clamped = ClampPointToRect(point, OverlayView.Selection, _numberSize / 2);
        var marker = new NumberMarker
        {
            Number = _nextNumber,
            Center = clamped,
            Size = _numberSize,
            Style = _numberStyle,
            Color = _numberColor
        };
        // The number is captured before the push and the counter advanced afterwards, so
        // consecutive clicks place 1, 2, 3 and so on.
        var number = _nextNumber;
        // The marker goes through the undo stack rather than straight into _markers. The callback
        // reselects it only while _markers still contains it, so after an undo the selection
        // clears.
        _undoStack.Push(new AddAnnotationAction<NumberMarker>(_markers, marker, () =>
        {
            _selectedMarker = _markers.Contains(marker) ? marker : null;
            UpdateOverlay();
        }));
        _nextNumber = number + 1;
        UpdateNumberOptionsUi();
    }

    // 在选区中心附近按网格偏移散布放置编号，避免堆叠。
    private void AddMarker(int number)
    {
        var sel = OverlayView.Selection;
        // Offsets repeat every 8 markers. With 3 existing markers the offset is 36, so the marker
        // sits at the selection centre minus 6 on each axis; with 0 it sits 42 up and left of the
        // centre.
        var cycle = _markers.Count % 8;           // 散布周期
        var offset = cycle * 12;                  // 每个 12 px 的网格偏移，避免完全堆叠
        var pos = new Point(sel.Left + sel.Width / 2 + offset - 42, sel.Top + sel.Height / 2 + offset - 42);
        // The margin of 18 is half the fixed size of 36 used below, which keeps the badge inside
        // the selection.
        pos = ClampPointToRect(pos, sel, 18);
        // Unlike StampNumberAt, this uses the number carried by the menu button and does not
        // advance _nextNumber.
        var marker = new NumberMarker { Number = number, Center = pos, Size = 36 };
        _undoStack.Push(new AddAnnotationAction<NumberMarker>(_markers, marker, () => { _selectedMarker = _markers.Contains(marker) ? marker : null; UpdateOverlay(); }));
    }

    private StickerElement? HitTestSticker(Point point)
    {
        // Searches from the last sticker so the topmost one is hit first.
        for (int i = _stickers.Count - 1; i >= 0; i--)
        {
            // 命中整张贴纸矩形即可选中。
            if (_stickers[i].Bounds.Contains(UnrotatePoint(point, _stickers[i].Center, _stickers[i].Rotation))) { return _stickers[i]; }
        }
        return null;
    }

    private static bool IsOnStickerResizeHandle(Point point, StickerElement sticker)
    {
        var localPoint = UnrotatePoint(point, sticker.Center, sticker.Rotation);
        var b = sticker.Bounds;
        const double handleSize = 18;
        // 右下角缩放手柄。
        var resizeHandle = new Rect(b.Right - handleSize / 2, b.Bottom - handleSize / 2, handleSize, handleSize);
        return resizeHandle.Contains(localPoint);
    }

    private static bool IsOnStickerRotateHandle(Point point, StickerElement sticker)
    {
        var localPoint = UnrotatePoint(point, sticker.Center, sticker.Rotation);
        // 以与绘制相同的旋转手柄中心判定。
        var handleCenter = CaptureOverlayView.StickerRotateHandleCenter(sticker.Bounds);
        // Counts as a hit within 10 px of the handle centre, measured after undoing the rotation.
        return (localPoint - handleCenter).Length <= 10;
    }

    internal static double StickerPointerAngle(StickerElement sticker, Point point)
    {
        // Returns degrees in (-180, 180]. Screen Y grows downward, so angles increase clockwise.
        return Math.Atan2(point.Y - sticker.Center.Y, point.X - sticker.Center.X) * 180 / Math.PI;
    }

    internal static double StickerRotationFor(double startRotation, double startPointerAngle, double pointerAngle, bool snap)
    {
        // The pointer's sweep since the drag began is normalised, so crossing the ±180 line does
        // not jump. For example, start 10, pointer 170 then -170 gives delta 20 and raw 30.
        var raw = startRotation + NormalizeAngleDelta(pointerAngle - startPointerAngle);
        // Snapping rounds to the nearest 15°: 37 becomes 30 and 38 becomes 45.
        if (snap) { raw = Math.Round(raw / 15) * 15; }
        // Wraps the result into [0, 360), so -20 becomes 340.
        return (raw % 360 + 360) % 360;
    }

    private static double NormalizeAngleDelta(double degrees)
    {
        // Maps any delta into [-180, 180): 350 gives 170 and then -10, while -350 gives -170,
        // which becomes 190 and then 10.
        var normalized = (degrees + 180) % 360;
        if (normalized < 0) { normalized += 360; }
        return normalized - 180;
    }

    private static Point UnrotatePoint(Point point, Point center, double degrees)
    {
        // Rotates the point by -degrees about the centre, undoing the sticker's rotation. With
        // rotation 90, offset (0, 10) comes back as (10, 0).
        var radians = -degrees * Math.PI / 180;
        var dx = point.X - center.X;
        var dy = point.Y - center.Y;
        return new Point(
            center.X + dx * Math.Cos(radians) - dy * Math.Sin(radians),
            center.Y + dx * Math.Sin(radians) + dy * Math.Cos(radians));
    }

    // 插入贴纸图片：初始尺寸不超过选区的三分之一，且不放大原图。
    private void InsertSticker(BitmapSource image)
    {
        var selection = OverlayView.Selection;
        // Stops for an empty or sub-pixel selection, which would give no useful size limit.
        if (selection.IsEmpty || selection.Width < 1 || selection.Height < 1) { return; }
        // Each limit is a third of the selection, but never below 48.
        var maxWidth = Math.Max(48, selection.Width / 3);
        var maxHeight = Math.Max(48, selection.Height / 3);
        var w = image.Width;
        var h = image.Height;
        // The ratio is capped at 1 so small images keep their size. For example, in a 900x600
        // selection a 600x300 image gets limits 300x200, ratio 0.5, and ends up 300x150.
        var ratio = Math.Min(1.0, Math.Min(maxWidth / w, maxHeight / h));
        w *= ratio;
        h *= ratio;
        var sticker = new StickerElement
        {
            Image = image,
            Width = w,
            Height = h,
            Center = new Point(selection.Left + selection.Width / 2, selection.Top + selection.Height / 2)
        };
        // Placing a sticker ends any active drawing tool; the callback then selects the new
        // sticker while it is still in _stickers.
        DeactivateTool();
        _undoStack.Push(new AddAnnotationAction<StickerElement>(_stickers, sticker, () => { _selectedSticker = _stickers.Contains(sticker) ? sticker : null; UpdateOverlay(); }));
    }

    // 贴纸按钮：打开贴纸面板（搜索由输入框 TextChanged 驱动），再次点击关闭。
    private void StickerButton_Click(object sender, RoutedEventArgs e)
    {
        if (OverlayView.Selection.IsEmpty) { return; }
        // Clicking again while the panel is open closes it.
        if (StickerPanel.Visibility == Visibility.Visible) { CloseStickerPanel(); return; }
        DeactivateTool();
        _selectedSticker = null;
        // Positioned before it becomes visible so it does not appear at its previous location
        // first.
        PositionStickerPanel();
        StickerPanel.Visibility = Visibility.Visible;
        // Starts from the current search text, so reopening shows the last results again.
        RefreshStickerPanel(StickerSearchBox.Text);
        SyncToolButtonStates();
        UpdateOverlay();
        StickerSearchBox.Focus();
    }

    private void CloseStickerPanel()
    {
        // Returns early when already hidden, so repeated calls do not bump the version or resync
        // the buttons.
        if (StickerPanel.Visibility != Visibility.Visible) { return; }
        _stickerLoadVersion++;     // 失效进行中的异步搜索，防止回写复活
        StickerPanel.Visibility = Visibility.Collapsed;
        SyncToolButtonStates();
    }

    // 进入任一标注工具：顶层工具互斥——关闭贴纸面板；
    // 同时旧的文字编辑小窗（TextEditPopup）必须关闭，避免与工具条 Tab 冲突。
    private void EnterAnnotationTool()
    {
        TextEditPopup.IsOpen = false;
        CloseStickerPanel();
        // Redraws only when a sticker was actually deselected.
        if (_selectedSticker is not null) { _selectedSticker = null; UpdateOverlay(); }
    }

    // 浮窗贴在工具条下方、与其左对齐，靠底则向上翻，并限制在窗口范围内。
    private void PositionStickerPanel()
    {
        // Fallback sizes are used when the panel has no explicit size, and the toolbar's position
        // and height fall back to defaults when they are unset or not yet measured.
        var w = double.IsNaN(StickerPanel.Width) ? 450 : StickerPanel.Width;
        var h = double.IsNaN(StickerPanel.Height) ? 480 : StickerPanel.Height;
        var rootW = Root.ActualWidth;
        var rootH = Root.ActualHeight;
        var toolLeft = Canvas.GetLeft(Toolbar);
        var toolTop = Canvas.GetTop(Toolbar);
        if (double.IsNaN(toolLeft)) { toolLeft = 24; }
        if (double.IsNaN(toolTop)) { toolTop = 24; }
        var toolH = Toolbar.ActualHeight > 0 ? Toolbar.ActualHeight : 56;
        var left = toolLeft;
        var top = toolTop + toolH + 6;
        // Flips above the toolbar if the panel would pass 8 px from the bottom. For example, with
        // toolTop 500, toolbar height 56, h 480 and rootH 800, top goes from 562 to 14.
        if (top + h > rootH - 8) { top = toolTop - h - 6; }
        // The inner Max keeps the upper bound at least 8, so a panel wider or taller than the
        // window is pinned at 8 instead of going negative.
        left = Math.Max(8, Math.Min(left, Math.Max(8, rootW - w - 8)));
        top = Math.Max(8, Math.Min(top, Math.Max(8, rootH - h - 8)));
        Canvas.SetLeft(StickerPanel, left);
        Canvas.SetTop(StickerPanel, top);
    }

    private void StickerSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Text changes while the panel is hidden start no search; the next StickerButton_Click
        // refreshes with the current text.
        if (StickerPanel.Visibility != Visibility.Visible) { return; }
        RefreshStickerPanel(StickerSearchBox.Text);
    }
}
