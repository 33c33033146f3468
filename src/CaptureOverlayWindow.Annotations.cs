/*
 * Handles the overlay window's annotation editing, the watermark panel and the tool buttons.
 * Drawing runs in three steps: StartAnnotation builds a preview object from the active tool and
 * its current options, ContinueAnnotation reshapes that object on each pointer move, and
 * FinishAnnotation either discards it or pushes an AddAnnotationAction onto _undoStack. The three
 * steps share _drawingAnnotation, _dragStart and OverlayView.PreviewAnnotation, and
 * ContinueAnnotation does nothing until StartAnnotation has set them. Erasing and clicking use hit
 * tests against stickers, markers and annotations. The watermark handlers keep one cloned template
 * per kind in _activeTemplates, track the kind being edited in _activeWatermarkKind, and keep the
 * template combo, the opacity slider and the options row in step with them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.TextFormatting;
using BelbeRex.Models;
using BelbeRex.Services;

namespace BelbeRex
{
    public partial class CaptureOverlayWindow
    {
        /// <summary>
        /// Builds the annotation for the active tool at the press point, with zero size or a single
        /// point, and stores it as the in-progress preview. The Text tool only opens the text popup
        /// and returns, so it sets no drag state and captures no mouse.
        /// </summary>
        private void StartAnnotation(Point point)
        {
            Annotation? annotation = null;
            switch (_activeTool)
            {
                case AnnotationTool.Pen:
                    annotation = new StrokeAnnotation
                    {
                        Color = _currentColor,
                        Thickness = _currentThickness,
                        Points = [ point ],
                        Dashed = _optDashed
                    };
                    break;
                case AnnotationTool.Highlight:
                    // A highlight stroke is four times the chosen thickness, so thickness 3 gives
                    // a 12-wide band.
                    annotation = new StrokeAnnotation
                    {
                        Color = _currentColor,
                        Thickness = _currentThickness * 4,
                        Points = [ point ],
                        IsHighlight = true
                    };
                    break;
                case AnnotationTool.Arrow:
                    annotation = new ArrowAnnotation
                    {
                        Color = _currentColor,
                        Thickness = _currentThickness,
                        Start = point,
                        End = point,
                        Dashed = _optDashed,
                        Style = _arrowStyle
                    };
                    break;
                case AnnotationTool.Rectangle:
                    // A rounded rectangle always gets a corner radius of 14 whatever the
                    // thickness; when the option is off the radius is 0.
                    annotation = new ShapeAnnotation
                    {
                        Color = _currentColor,
                        Thickness = _currentThickness,
                        Bounds = new Rect(point, point),
                        IsEllipse = false,
                        Dashed = _optDashed,
                        Filled = _optFilled,
                        CornerRadius = _optRounded ? 14 : 0
                    };
                    break;
                case AnnotationTool.Ellipse:
                    annotation = new ShapeAnnotation
                    {
                        Color = _currentColor,
                        Thickness = _currentThickness,
                        Bounds = new Rect(point, point),
                        IsEllipse = true,
                        Dashed = _optDashed,
                        Filled = _optFilled
                    };
                    break;
                case AnnotationTool.Mosaic:
                    // The mosaic is either a dragged block (Bounds) or a brushed path (Points). In
                    // both cases CellSize is four times the thickness with a floor of 10, so
                    // thickness 2 gives 10 and thickness 5 gives 20.
                    if (_optMosaicBlock)
                    {
                        annotation = new MosaicAnnotation
                        {
                            Thickness = _currentThickness,
                            CellSize = Math.Max(10, _currentThickness * 4),
                            IsBlock = true,
                            Bounds = new Rect(point, point)
                        };
                    }
                    else
                    {
                        annotation = new MosaicAnnotation
                        {
                            Thickness = _currentThickness,
                            Points = [ point ],
                            CellSize = Math.Max(10, _currentThickness * 4)
                        };
                    }
                    break;
                case AnnotationTool.Spotlight:
                    annotation = new SpotlightAnnotation
                    {
                        Bounds = new Rect(point, point),
                        IsEllipse = _spotEllipse,
                        DimOpacity = _spotDim
                    };
                    break;
                case AnnotationTool.Text:
                    ShowTextEditPopup(point);
                    return;
            }

            // Tools with no case in the switch, such as Eraser and Number, leave annotation null
            // and start no drag here.
            if (annotation is null)
                return;

            _drawingAnnotation = annotation;
            _isDrawingAnnotation = true;
            OverlayView.PreviewAnnotation = annotation;
            _dragStart = point;
            _lastPoint = point;
            // Capturing the mouse on Root keeps move and release events coming to this window
            // while the drag is under way, even if the pointer leaves Root.
            Mouse.Capture(Root);
            UpdateOverlay();
        }

        /// <summary>
        /// Reshapes the in-progress annotation toward the pointer, which is first clamped to the
        /// selection. Shift changes strokes, arrows and rectangles or ellipses. Spotlights and
        /// block mosaics ignore Shift.
        /// </summary>
        private void ContinueAnnotation(Point point)
        {
            if (_drawingAnnotation is null)
                return;

            var clamped = ClampToSelection(point, padding: 0);
            var shiftHeld = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

            switch (_drawingAnnotation)
            {
                case StrokeAnnotation stroke:
                    if (shiftHeld)
                    {
                        // Holding Shift turns the stroke into a single straight two-point segment
                        // from the press point, snapped to 45 degrees. If Shift is released later,
                        // new points are appended after that segment.
                        var snapped = SnapToAngle(_dragStart, clamped);
                        stroke.Points.Clear();
                        stroke.Points.Add(_dragStart);
                        stroke.Points.Add(snapped);
                    }
                    else
                    {
                        stroke.Points.Add(clamped);
                    }
                    break;
                case ArrowAnnotation arrow:
                    // The arrow is anchored at Start, which StartAnnotation set equal to
                    // _dragStart.
                    arrow.End = shiftHeld ? SnapToAngle(arrow.Start, clamped) : clamped;
                    break;
                case ShapeAnnotation shape:
                    shape.Bounds = MakeSelectionRect(_dragStart, clamped, shiftHeld);
                    break;
                case SpotlightAnnotation spot:
                    // NormalizeRect is given the press point and the current point, so dragging up
                    // or to the left works as well.
                    spot.Bounds = NormalizeRect(_dragStart, clamped);
                    break;
                case MosaicAnnotation mosaic:
                    if (mosaic.IsBlock)
                        mosaic.Bounds = NormalizeRect(_dragStart, clamped);
                    else
                        mosaic.Points.Add(clamped);
                    break;
            }

            UpdateOverlay();
        }

        /// <summary>
        /// Ends the current drag. _isDrawingAnnotation is cleared before the null check, so the
        /// flag is reset even when no annotation was in progress.
        /// </summary>
        private void FinishAnnotation()
        {
            _isDrawingAnnotation = false;
            if (_drawingAnnotation is null)
                return;

            var a = _drawingAnnotation;
            _drawingAnnotation = null;
            // The preview is cleared in both outcomes. An annotation judged too small is dropped,
            // and UpdateOverlay is still called so its preview disappears from the screen.
            OverlayView.PreviewAnnotation = null;

            if (IsAnnotationValid(a))
                _undoStack.Push(new AddAnnotationAction<Annotation>(_annotations, a, UpdateOverlay));
            else
                UpdateOverlay();
        }

        /// <summary>
        /// Rejects annotations too small to matter, so a plain click leaves nothing behind. For
        /// example, an arrow from (0,0) to (3,3) has length 4.24 and is kept, but one to (2,2) has
        /// length 2.83 and is dropped. A stroke needs at least two points. Any type not listed is
        /// invalid.
        /// </summary>
        private static bool IsAnnotationValid(Annotation annotation) => annotation switch
        {
            StrokeAnnotation s => s.Points.Count > 1,
            MosaicAnnotation m => m.IsBlock ? m.Bounds.Width > 4 && m.Bounds.Height > 4 : m.Points.Count > 0,
            ArrowAnnotation a => (a.End - a.Start).Length > 4,
            ShapeAnnotation sh => sh.Bounds.Width > 2 && sh.Bounds.Height > 2,
            SpotlightAnnotation sp => sp.Bounds.Width > 6 && sp.Bounds.Height > 6,
            TextAnnotation t => !string.IsNullOrWhiteSpace(t.Text),
            _ => false,
        };

        /// <summary>
        /// Rotates the end point to the nearest multiple of 45 degrees around start and keeps the
        /// drag distance. For example, from (0,0) to (10,3) the angle is 0.29 rad, which is 0.37
        /// steps and rounds to 0, so the result is (10.44, 0).
        /// </summary>
        private static Point SnapToAngle(Point start, Point end)
        {
            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            var angle = Math.Atan2(dy, dx);
            const double step = Math.PI / 4; // 45°
            var snapped = Math.Round(angle / step) * step;
            var length = Math.Sqrt(dx * dx + dy * dy);
            return new Point(start.X + length * Math.Cos(snapped), start.Y + length * Math.Sin(snapped));
        }

        /// <summary>
        /// Removes one item under the point, in priority order: sticker, then number marker, then
        /// annotation. Each removal goes through _undoStack.
        /// </summary>
        private void EraseAt(Point point)
        {
            var sticker = HitTestSticker(point);
            if (sticker is not null)
            {
                _undoStack.Push(new RemoveAnnotationAction<StickerElement>(_stickers, sticker, () =>
                {
                    // The callback clears the sticker selection only if the sticker is absent from
                    // _stickers at the moment it runs. When the sticker is back in the list, the
                    // selection is kept.
                    if (!_stickers.Contains(sticker))
                        _selectedSticker = null;
                    UpdateOverlay();
                }));
                return;
            }

            // Both hit tests run, but a marker always wins over an annotation at the same point.
            var marker = HitTestMarker(point);
            var annotation = HitTestAnnotation(point);

            if (marker is not null)
            {
                _undoStack.Push(new RemoveAnnotationAction<NumberMarker>(_markers, marker, () =>
                {
                    if (!_markers.Contains(marker))
                        _selectedMarker = null;
                    UpdateOverlay();
                }));
            }
            else if (annotation is not null)
            {
                _undoStack.Push(new RemoveAnnotationAction<Annotation>(_annotations, annotation, UpdateOverlay));
            }
        }

        /// <summary>
        /// Scans newest first, so where annotations overlap the one added last is returned.
        /// </summary>
        private Annotation? HitTestAnnotation(Point point)
        {
            for (int i = _annotations.Count - 1; i >= 0; i--)
            {
                if (HitTestOneAnnotation(_annotations[i], point))
                    return _annotations[i];
            }
            return null;
        }

        /// <summary>
        /// Tests a single annotation with a tolerance that depends on its type.
        /// </summary>
        private static bool HitTestOneAnnotation(Annotation a, Point p)
        {
            switch (a)
            {
                // Text with an empty string skips this case because of the when guard. The text's
                // measured box is grown by 6 on each side before the test.
                case TextAnnotation t when !string.IsNullOrEmpty(t.Text):
                    var textRect = new Rect(t.Origin, MeasureTextAnnotation(t));
                    textRect.Inflate(6, 6);
                    return textRect.Contains(p);
                case StrokeAnnotation s:
                    // Distance is measured to the recorded points only, not to the segments
                    // between them. The radius is the thickness, with a floor of 6.
                    return s.Points.Any(pt => (pt - p).Length <= Math.Max(6, s.Thickness));
                case MosaicAnnotation m:
                    return m.IsBlock ? m.Bounds.Contains(p) : m.Points.Any(pt => (pt - p).Length <= Math.Max(10, m.CellSize));
                case ArrowAnnotation arrow:
                    return DistanceToSegment(p, arrow.Start, arrow.End) <= Math.Max(8, arrow.Thickness * 2);
                case ShapeAnnotation shape:
                    // A filled shape is hit anywhere inside. An outline is hit only on a band of
                    // width 2×tolerance around its edge, and ellipses use the same rectangular
                    // band.
                    if (shape.Filled)
                        return shape.Bounds.Contains(p);
                    var tolerance = Math.Max(6, shape.Thickness);
                    var outer = shape.Bounds;
                    // Example: 100×50 bounds with thickness 3 give a tolerance of 6, so outer is
                    // 112×62 and inner is 88×38. If the bounds are smaller than 2×tolerance, WPF's
                    // Inflate makes inner Empty, so the whole outer rectangle counts as a hit.
                    outer.Inflate(tolerance, tolerance);
                    var inner = shape.Bounds;
                    inner.Inflate(-tolerance, -tolerance);
                    return outer.Contains(p) && !inner.Contains(p);
                case SpotlightAnnotation spot:
                    return spot.Bounds.Contains(p);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the distance from p to the closest point on segment ab. Vector times Vector is
        /// the dot product here.
        /// </summary>
        private static double DistanceToSegment(Point p, Point a, Point b)
        {
            var ab = b - a;
            var lenSq = ab.LengthSquared;
            // A segment of near-zero length is treated as the single point a, which avoids
            // dividing by zero.
            if (lenSq < 1e-6)
                return (p - a).Length;
            // The projection parameter is clamped to [0,1] so that points past either end measure
            // to the end point. For example, a=(0,0), b=(10,0) and p=(15,3) give t=1.5, clamped to
            // 1, and a distance of 5.83.
            var t = Math.Clamp((p - a) * ab / lenSq, 0, 1);
            var proj = a + ab * t;
            return (p - proj).Length;
        }

        /// <summary>
        /// Opens the text popup just below the point. Tag carries the annotation being edited, or
        /// null for a new one, and that is how TextEditOk_Click tells an edit from a new text.
        /// </summary>
        private void ShowTextEditPopup(Point overlayPoint, TextAnnotation? existing = null)
        {
            _textPopupAnchor = overlayPoint;
            TextEditBox.Text = existing?.Text ?? "";
            TextEditBox.Tag = existing;

            var screenPoint = PointToScreen(overlayPoint);
            TextEditPopup.HorizontalOffset = screenPoint.X;
            TextEditPopup.VerticalOffset = screenPoint.Y + 4;
            TextEditPopup.IsOpen = true;
            TextEditBox.Focus();
            TextEditBox.SelectAll();
        }

        /// <summary>
        /// Closes the popup and returns focus to the window before checking the text, so blank
        /// input ends the edit without changing anything.
        /// </summary>
        private void TextEditOk_Click(object sender, RoutedEventArgs e)
        {
            var text = TextEditBox.Text;
            TextEditPopup.IsOpen = false;
            Focus();

            if (string.IsNullOrWhiteSpace(text))
                return;

            // An edit changes the existing annotation in place and takes the current color and
            // font size. It pushes nothing onto _undoStack.
            if (TextEditBox.Tag is TextAnnotation existing)
            {
                existing.Text = text;
                existing.Color = _currentColor;
                existing.FontSize = TextFontSizeFor(_currentThickness);
                ApplyTextBgDefaults(existing);
                UpdateOverlay();
                return;
            }

            // New text is placed at the anchor saved by ShowTextEditPopup, is added through the
            // undo stack and becomes the selected text.
            var annotation = new TextAnnotation
            {
                Color = _currentColor,
                Thickness = _currentThickness,
                FontSize = TextFontSizeFor(_currentThickness),
                Origin = _textPopupAnchor,
                Text = text
            };
            ApplyTextBgDefaults(annotation);
            _undoStack.Push(new AddAnnotationAction<Annotation>(_annotations, annotation, UpdateOverlay));
            _selectedText = annotation;
            UpdateOverlay();
        }

        private void TextEditCancel_Click(object sender, RoutedEventArgs e)
        {
            TextEditPopup.IsOpen = false;
            Focus();
        }

        // ── 水印面板 ──

        private void TextWatermarkButton_Click(object sender, RoutedEventArgs e)
            => ToggleWatermarkKind(WatermarkKind.Text);
        /// <summary>
        /// Each watermark button toggles its own kind.
        /// </summary>
        private void ImageWatermarkButton_Click(object sender, RoutedEventArgs e)
            => ToggleWatermarkKind(WatermarkKind.Image);
        private void DateWatermarkButton_Click(object sender, RoutedEventArgs e)
            => ToggleWatermarkKind(WatermarkKind.DateTime);

        /// <summary>
        /// A click moves through three states: a kind that is active and current is removed and
        /// nothing is current; a kind that is active but not current becomes current; an inactive
        /// kind gets a clone of its first template and becomes current. Removing a kind leaves no
        /// kind current, even if other kinds are still active.
        /// </summary>
        private void ToggleWatermarkKind(WatermarkKind kind)
        {
            // 水印和工具互斥：开启水印时退出标注工具。
            if (_activeTool != AnnotationTool.None)
                DeactivateTool();

            if (_activeTemplates.ContainsKey(kind) && _activeWatermarkKind == kind)
            {
                _activeTemplates.Remove(kind);
                _activeWatermarkKind = WatermarkKind.None;
            }
            else if (_activeTemplates.ContainsKey(kind))
            {
                _activeWatermarkKind = kind;
            }
            else
            {
                // A kind with no templates is ignored, and no button, combo or overlay refresh
                // happens.
                var templates = TemplatesForKind(kind);
                if (templates.Count == 0)
                    return; // 该种类没有模板，忽略
                // The clone is the object that the opacity slider edits later, so those changes
                // don't reach the object returned by TemplatesForKind.
                _activeTemplates[kind] = templates[0].Clone();
                _activeWatermarkKind = kind;
            }
            // The refresh calls run after the state change so the buttons, combo, slider and
            // options row all read the new state.
            UpdateWatermarkButtonStates();
            RefreshTemplateCombo();
            UpdateOpacitySlider();
            UpdateToolOptionsRowVisibility();
            UpdateOverlay();
        }

        /// <summary>
        /// A button shows as selected whenever its kind has an active template, whether or not that
        /// kind is the current one.
        /// </summary>
        private void UpdateWatermarkButtonStates()
        {
            TextWatermarkButton.IsSelected = _activeTemplates.ContainsKey(WatermarkKind.Text);
            ImageWatermarkButton.IsSelected = _activeTemplates.ContainsKey(WatermarkKind.Image);
            DateWatermarkButton.IsSelected = _activeTemplates.ContainsKey(WatermarkKind.DateTime);
        }

        /// <summary>
        /// Rebuilds the combo for the current kind. The suppression flag stops the changes made
        /// here from reaching TemplateCombo_SelectionChanged.
        /// </summary>
        private void RefreshTemplateCombo()
        {
            _suppressTemplateComboEvent = true;
            if (_activeWatermarkKind == WatermarkKind.None)
            {
                TemplateCombo.ItemsSource = null;
                _suppressTemplateComboEvent = false;
                return;
            }
            // Without the WatermarkTemplates unlock only the first template is listed. The "add"
            // entry is always appended last.
            int visibleCount = LicenseService.IsFeatureUnlocked(PaidFeature.WatermarkTemplates) ? int.MaxValue : 1;
            var items = TemplatesForKind(_activeWatermarkKind)
                .Take(visibleCount)
                .Select(template => new WatermarkTemplateComboItem
                {
                    Name = template.Name,
                    Template = template
                })
                .ToList();
            items.Add(new WatermarkTemplateComboItem
            {
                Name = LocalizationService.T("Cap.Wm.Add"),
                IsAddNew = true
            });
            TemplateCombo.ItemsSource = items;
            if (_activeTemplates.TryGetValue(_activeWatermarkKind, out var active))
            {
                // The active template is matched by Id, because the active one is a clone and not
                // the listed object. If no Id matches, the first real template is chosen instead.
                TemplateCombo.SelectedItem = items.FirstOrDefault(item => item.Template?.Id == active.Id)
                    ?? items.FirstOrDefault(item => item.Template is not null);
            }
            else
            {
                TemplateCombo.SelectedIndex = 0;
            }
            _suppressTemplateComboEvent = false;
        }

        /// <summary>
        /// Loads the current template's opacity into the slider. If the value changes,
        /// OpacitySlider_ValueChanged writes that same value back.
        /// </summary>
        private void UpdateOpacitySlider()
        {
            if (_activeWatermarkKind != WatermarkKind.None
                && _activeTemplates.TryGetValue(_activeWatermarkKind, out var tpl))
                OpacitySlider.Value = tpl.Opacity;
        }

        /// <summary>
        /// Selecting a template replaces the active clone for its kind, which discards any opacity
        /// change made on the old clone.
        /// </summary>
        private void TemplateCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_suppressTemplateComboEvent
                || TemplateCombo.SelectedItem is not WatermarkTemplateComboItem item)
                return;
            // The "add" row is never left selected: the previous selection is restored before the
            // editor opens.
            if (item.IsAddNew)
            {
                RestoreActiveTemplateSelection();
                OpenAddWatermarkTemplate();
                return;
            }
            if (item.Template is not { } template)
                return;
            _activeTemplates[template.Kind] = template.Clone();
            _activeWatermarkKind = template.Kind;
            UpdateOpacitySlider();
            UpdateToolOptionsRowVisibility();
            UpdateOverlay();
        }

        /// <summary>
        /// The try/finally resets the suppression flag on both exit paths, including the early
        /// return.
        /// </summary>
        private void RestoreActiveTemplateSelection()
        {
            _suppressTemplateComboEvent = true;
            try
            {
                if (_activeTemplates.TryGetValue(_activeWatermarkKind, out var active)
                    && TemplateCombo.Items.OfType<WatermarkTemplateComboItem>()
                        .FirstOrDefault(item => item.Template?.Id == active.Id) is { } activeItem)
                {
                    TemplateCombo.SelectedItem = activeItem;
                    return;
                }
                TemplateCombo.SelectedIndex = 0;
            }
            finally
            {
                _suppressTemplateComboEvent = false;
            }
        }

        /// <summary>
        /// Without the unlock it shows the upgrade prompt instead. Otherwise it opens the settings
        /// window without blocking and points it at the current kind.
        /// </summary>
        private void OpenAddWatermarkTemplate()
        {
            if (_activeWatermarkKind == WatermarkKind.None)
                return;
            if (!LicenseService.IsFeatureUnlocked(PaidFeature.WatermarkTemplates))
            {
                UpgradePromptService.Show(this, PaidFeature.WatermarkTemplates);
                return;
            }
            // The kind is captured before the window opens and is passed to FocusWatermarkEditor.
            var editingKind = _activeWatermarkKind;
            var wnd = new SettingsWindow(_settingsStore, _settings) { Owner = this };
            // On save, cloned copies of the three template lists replace those in _settings and
            // the combo is rebuilt. The clones already in _activeTemplates are not replaced.
            wnd.SettingsSaved += updated =>
            {
                _settings.TextTemplates = updated.TextTemplates.Select(template => template.Clone()).ToList();
                _settings.ImageTemplates = updated.ImageTemplates.Select(template => template.Clone()).ToList();
                _settings.DateTimeTemplates = updated.DateTimeTemplates.Select(template => template.Clone()).ToList();
                RefreshTemplateCombo();
            };
            wnd.Show();
            wnd.FocusWatermarkEditor(editingKind, addNew: true);
        }

        /// <summary>
        /// Only the active clone of the current kind receives the opacity.
        /// </summary>
        private void OpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_activeWatermarkKind == WatermarkKind.None
                || !_activeTemplates.TryGetValue(_activeWatermarkKind, out var tpl))
                return;
            tpl.Opacity = OpacitySlider.Value;
            UpdateOverlay();
        }

        // ── 工具按钮 ──

        private void ToolButton_Click(object sender, RoutedEventArgs e)
        {
            // The tool comes from the button's string Tag. A missing Tag or a Tag that is not an
            // enum name is ignored.
            if (sender is not ToolIconButton { Tag: string tag })
                return;

            if (!Enum.TryParse<AnnotationTool>(tag, out var tool))
                return;

            // Clicking the button of the active tool turns it off.
            if (_activeTool == tool)
            {
                DeactivateTool();
            }
            else
            {
                EnterAnnotationTool();
                _activeTool = tool;
                RestoreShapeOptions(tool);
                // Only the Text tool keeps the current text selection.
                if (tool != AnnotationTool.Text)
                    _selectedText = null;
                _selectedMarker = null;
                _isDraggingMarker = false;
                // Tools without a saved thickness start at 3. The color is reset to the same fixed
                // RGB value every time a different tool is chosen.
                _currentThickness = _toolThickness.TryGetValue(tool, out var th) ? th : 3;
                ThicknessSlider.Value = _currentThickness;
                _currentColor = Color.FromRgb(236, 45, 45);
                UpdateColorPaletteSelection();
                OverlayView.NumberPreviewCenter = null;
                SyncToolButtonStates();
                UpdateToolOptionsRowVisibility();
                Cursor = _activeTool == AnnotationTool.Text ? Cursors.IBeam : Cursors.Cross;
            }
        }

        /// <summary>
        /// Returns to no tool. It closes the text popup and clears the text and marker selections,
        /// the brush cursor and the number preview. It repaints with InvalidateVisual instead of
        /// UpdateOverlay.
        /// </summary>
        private void DeactivateTool()
        {
            TextEditPopup.IsOpen = false;
            _activeTool = AnnotationTool.None;
            _selectedText = null;
            _selectedMarker = null;
            _isDraggingMarker = false;
            SyncToolButtonStates();
            UpdateToolOptionsRowVisibility();
            ClearBrushCursor();
            OverlayView.NumberPreviewCenter = null;
            OverlayView.InvalidateVisual();
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Exactly one tool button is selected, or none when no tool is active. The sticker button
        /// follows the sticker panel's visibility instead.
        /// </summary>
        private void SyncToolButtonStates()
        {
            PenToolButton.IsSelected = _activeTool == AnnotationTool.Pen;
            HighlightToolButton.IsSelected = _activeTool == AnnotationTool.Highlight;
            ArrowToolButton.IsSelected = _activeTool == AnnotationTool.Arrow;
            RectToolButton.IsSelected = _activeTool == AnnotationTool.Rectangle;
            EllipseToolButton.IsSelected = _activeTool == AnnotationTool.Ellipse;
            MosaicToolButton.IsSelected = _activeTool == AnnotationTool.Mosaic;
            TextToolButton.IsSelected = _activeTool == AnnotationTool.Text;
            SpotlightToolButton.IsSelected = _activeTool == AnnotationTool.Spotlight;
            EraserToolButton.IsSelected = _activeTool == AnnotationTool.Eraser;
            NumberButton.IsSelected = _activeTool == AnnotationTool.Number;
            
            // 贴纸按钮的选中状态根据面板可见性
            StickerButton.IsSelected = StickerPanel.Visibility == Visibility.Visible;
        }

        /// <summary>
        /// 选项行随当前激活的模式切换显隐：
        ///   标注工具激活（橡皮擦除外）→ 选项行 = 工具选项行
        ///   水印种类激活 → 选项行 = 水印选项行
        ///   都未激活 → 隐藏
        /// </summary>
        private void UpdateToolOptionsRowVisibility()
        {
            // An active tool takes precedence over the watermark. For example, with the Eraser
            // active and a text watermark current, the sub bar is collapsed, because watermark
            // options show only when no tool is active and the Eraser has no options.
            bool annotationActive = _activeTool != AnnotationTool.None;
            bool watermarkActive = _activeWatermarkKind != WatermarkKind.None;
            bool annotationSubBarActive = annotationActive && _activeTool != AnnotationTool.Eraser;
            bool watermarkSubBarActive = !annotationActive && watermarkActive;

            SubBar.Visibility = annotationSubBarActive || watermarkSubBarActive
                ? Visibility.Visible
                : Visibility.Collapsed;
            AnnotationOptions.Visibility = annotationSubBarActive ? Visibility.Visible : Visibility.Collapsed;
            if (AnnotationOptions.Visibility == Visibility.Visible)
                UpdateAnnotationOptionControls();

            WatermarkOptions.Visibility = watermarkSubBarActive ? Visibility.Visible : Visibility.Collapsed;
            // Position buttons are shown for image and date watermarks, and color choices for text
            // and date watermarks, so date shows both.
            ImagePositionOptions.Visibility = !annotationActive
                && (_activeWatermarkKind == WatermarkKind.Image || _activeWatermarkKind == WatermarkKind.DateTime)
                ? Visibility.Visible : Visibility.Collapsed;
            WatermarkColorOptions.Visibility = !annotationActive
                && (_activeWatermarkKind == WatermarkKind.Text || _activeWatermarkKind == WatermarkKind.DateTime)
                ? Visibility.Visible : Visibility.Collapsed;
            if (ImagePositionOptions.Visibility == Visibility.Visible)
                UpdateImagePositionButtons();
            if (WatermarkColorOptions.Visibility == Visibility.Visible)
                UpdateWatermarkColorSelection();

            // 工具栏宽度随切换会变化，主动重算以免边缘溢出。
            if (!OverlayView.Selection.IsEmpty)
                Dispatcher.BeginInvoke(new Action(PositionToolbar), System.Windows.Threading.DispatcherPriority.Render);
        }
    }
}
