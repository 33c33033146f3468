using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BelbeRex.Models;
using BelbeRex.Services;
using Rect = System.Windows.Rect;
using Point = System.Windows.Point;

namespace BelbeRex;
public partial class CaptureOverlayWindow : Window
{
    /// <summary>
    /// Fills NumberGrid with twenty buttons labelled 1 to 20. Clearing the grid first means a
    /// second call replaces the buttons instead of adding another twenty.
    /// </summary>
    private void BuildNumberButtons()
    {
        NumberGrid.Children.Clear();
        for (int i = 1; i <= 20; i++)
        {
            // Each button stores its number as an int in Tag, so the one shared handler can read
            // which number was picked without parsing Content.
            var btn = new System.Windows.Controls.Button
            {
                Content = i.ToString(),
                Tag = i,
                Width = 34,
                Height = 30,
                Margin = new Thickness(2)
            };
            // All twenty buttons share this handler, and only Tag tells them apart.
            btn.Click += NumberMenuButton_Click;
            NumberGrid.Children.Add(btn);
        }
    }

    /// <summary>
    /// Preview events tunnel before Root's own handlers run. A press on Toolbar or StickerPanel
    /// closes the text edit popup. A press anywhere else leaves it open, and
    /// Root_MouseLeftButtonDown then ignores that press.
    /// </summary>
    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseDown(e);
        if (TextEditPopup.IsOpen && e.OriginalSource is DependencyObject src && IsInsideToolbar(src))
            TextEditPopup.IsOpen = false;
    }

    /// <summary>
    /// Picks one operation for the press, in priority order: double-click copy, erasing, tool
    /// actions (marker, text handle, text, spotlight, stamp or new annotation), then sticker,
    /// marker and selection-edge actions when no tool is active, and finally a possible new
    /// selection. Each branch sets the state that Root_MouseMove acts on and that
    /// Root_MouseLeftButtonUp clears. Mouse.Capture(Root) keeps move and up events arriving after
    /// the pointer leaves Root.
    /// </summary>
    private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (TextEditPopup.IsOpen) return;
        var node = e.OriginalSource as DependencyObject;
        if (node != null && IsInsideToolbar(node)) return;
        // IsInsidePopup is true for a non-null element whose visual parents never reach Root, such
        // as popup content in its own visual tree. Presses there are left alone.
        if (IsInsidePopup(node)) return;
        var rawPoint = e.GetPosition(Root);
        // Gives the window keyboard focus after a canvas press.
        Focus();

        // A double-click inside the selection with no tool reuses the Copy button's handler.
        if (e.ClickCount == 2 && !OverlayView.Selection.IsEmpty && OverlayView.Selection.Contains(rawPoint) && _activeTool == AnnotationTool.None)
        {
            CopyButton_Click(this, new RoutedEventArgs());
            return;
        }

        // The eraser is tested before the general tool branch so that a press erases at once and
        // never starts an annotation.
        if (!OverlayView.Selection.IsEmpty && _activeTool == AnnotationTool.Eraser && OverlayView.Selection.Contains(rawPoint))
        {
            _isErasing = true;
            Mouse.Capture(Root);
            EraseAt(rawPoint);
            return;
        }

        if (!OverlayView.Selection.IsEmpty && _activeTool != AnnotationTool.None && OverlayView.Selection.Contains(rawPoint))
        {
            // 工具激活时：先尝试抓取已有元素操作，再开始新的绘制。
            var markerHit = HitTestMarker(rawPoint);
            // An existing marker under the pointer wins over every tool, so markers can be dragged
            // without switching tools.
            if (markerHit != null)
            {
                _selectedMarker = markerHit;
                _isDraggingMarker = true;
                _lastPoint = rawPoint;
                Mouse.Capture(Root);
                UpdateOverlay();
                return;
            }
            if (_activeTool == AnnotationTool.Text)
            {
                // Handles are only tested on a single click on an already selected text. A
                // double-click skips them and reaches HitTestText below, which opens the editor.
                if (_selectedText != null && e.ClickCount == 1)
                {
                    var handle = HitTestTextHandle(rawPoint);
                    if (handle != TextHandle.None)
                    {
                        // Writes the box centre into _textOpCenter. Rotation in Root_MouseMove
                        // measures the pointer angle around this point.
                        SelectedTextBox(out _textOpCenter);
                        if (handle == TextHandle.Rotate)
                            _textRotating = true;
                        else
                            BeginTextResize(handle, rawPoint);
                        Mouse.Capture(Root);
                        return;
                    }
                }
                var textHit = HitTestText(rawPoint);
                if (textHit != null)
                {
                    _selectedText = textHit;
                    if (e.ClickCount == 2)
                        ShowTextEditPopup(textHit.Origin, textHit);
                    else
                    {
                        // Ctrl only records the source and the press point. The clone is made in
                        // Root_MouseMove once the pointer passes DragThreshold, so a Ctrl-click
                        // without movement adds nothing.
                        if (Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
                        {
                            _textCopySource = textHit;
                            _textCopyStart = rawPoint;
                        }
                        else
                            _draggingText = textHit;
                        _lastPoint = rawPoint;
                        Mouse.Capture(Root);
                    }
                    UpdateOverlay();
                    return;
                }
                // A Text press on empty space drops the current text selection, then falls through
                // to the stamp or annotation step below.
                _selectedText = null;
            }
            if (_activeTool == AnnotationTool.Spotlight)
            {
                // With the Spotlight tool, pressing on an existing spotlight drags it instead of
                // starting a new one.
                var spotlightHit = HitTestSpotlight(rawPoint);
                if (spotlightHit != null)
                {
                    _draggingSpotlight = spotlightHit;
                    _lastPoint = rawPoint;
                    Mouse.Capture(Root);
                    return;
                }
            }
            // A number stamp is placed on press. Every other tool starts an annotation here,
            // extends it in Root_MouseMove and finishes it in FinishAnnotation on release.
            if (_activeTool == AnnotationTool.Number)
                StampNumberAt(rawPoint);
            else
                StartAnnotation(rawPoint);
            return;
        }

        // With no tool active, sticker handles come first, then the sticker body, markers and the
        // selection edges. The handles are only tested for the sticker that is already selected.
        if (!OverlayView.Selection.IsEmpty)
        {
            // 没有工具时，优先操作贴纸元素。
            if (_selectedSticker != null && IsOnStickerRotateHandle(rawPoint, _selectedSticker))
            {
                _isRotatingSticker = true;
                // Rotation keeps the rotation at press and the last pointer angle.
                // StickerRotationFor combines them with each new pointer angle.
                _stickerOpStartRotation = _selectedSticker.Rotation;
                _stickerOpStartPoint = rawPoint;
                _stickerRotateLastAngle = StickerPointerAngle(_selectedSticker, rawPoint);
                Mouse.Capture(Root);
                return;
            }

            if (_selectedSticker != null && IsOnStickerResizeHandle(rawPoint, _selectedSticker))
            {
                _isResizingSticker = true;
                // The bounds at press are kept so resizing in Root_MouseMove grows from a fixed
                // top-left corner.
                _stickerOpStartBounds = _selectedSticker.Bounds;
                _stickerOpStartPoint = rawPoint;
                Mouse.Capture(Root);
                return;
            }

            var stickerHit = HitTestSticker(rawPoint);
            if (stickerHit != null)
            {
                _selectedSticker = stickerHit;
                _isDraggingSticker = true;
                _lastPoint = rawPoint;
                Mouse.Capture(Root);
                UpdateOverlay();
                return;
            }

            // A press off every sticker deselects the current one, then goes on to test markers.
            if (_selectedSticker != null)
            {
                _selectedSticker = null;
                UpdateOverlay();
            }
            {
                var markerHit = HitTestMarker(rawPoint);
                if (markerHit != null)
                {
                    _selectedMarker = markerHit;
                    _isDraggingMarker = true;
                    _lastPoint = rawPoint;
                    Mouse.Capture(Root);
                    UpdateOverlay();
                    return;
                }
            }

            // The selection at press and the press point are stored. Root_MouseMove rebuilds the
            // selection from these plus the total drag vector, not step by step. The toolbar stays
            // hidden until release.
            var hit = HitTestSelection(rawPoint);
            if (hit != SelectionHit.None)
            {
                _activeHit = hit;
                _operationStartSelection = OverlayView.Selection;
                _isAdjustingSelection = true;
                _dragStart = rawPoint;
                _lastPoint = rawPoint;
                Toolbar.Visibility = Visibility.Hidden;
                Mouse.Capture(Root);
                UpdateCursor(hit);
                return;
            }
            // A press inside an existing selection that hits nothing leaves everything as it is. A
            // new drag selection cannot start while a selection exists.
            return;
        }

        // With no selection, a press only arms selecting. Root_MouseMove turns it into a drag past
        // DragThreshold; otherwise release selects a snap target or a monitor.
        _mouseDownForSelection = true;
        _isSelecting = false;
        _dragStart = rawPoint;
        _lastPoint = rawPoint;
        if (OverlayView.Selection.IsEmpty)
        {
            // Keeps the snap target hovered at press time. Small moves under the threshold can
            // still change the hover target, and release prefers this saved one.
            _mouseDownSnapTarget = _hoverSnapTarget;
            Toolbar.Visibility = Visibility.Hidden;
        }
        Mouse.Capture(Root);
    }

    /// <summary>
    /// Serves the first active operation, each with an early return, so only one runs per move.
    /// When nothing is active it updates the hover cursor, brush ring, number preview or snap
    /// highlight.
    /// </summary>
    private void Root_MouseMove(object sender, MouseEventArgs e)
    {
        var point = e.GetPosition(Root);

        // 文字复制拖动：原文字保持不动，复制出的新文字跟随鼠标
        if (_textCopySource != null)
        {
            // Under the threshold no copy exists yet, and the original stays where it is.
            if ((point - _textCopyStart).Length <= DragThreshold)
                return;
            // Clearing _textCopySource makes this block run once per drag. Resetting _lastPoint to
            // the press point lets the drag step below move the copy by the whole offset since
            // press: a press at (100,50) and a move at (106,50) shift it by 6.
            var copy = (TextAnnotation)_textCopySource.Clone();
            _textCopySource = null;
            _undoStack.Push(new AddAnnotationAction<Annotation>(_annotations, copy, () => UpdateOverlay()));
            _selectedText = copy;
            _draggingText = copy;
            _lastPoint = _textCopyStart;
        }
        if (_draggingText != null)
        {
            // Moves text in steps: each event adds only the change since the last point.
            var delta = point - _lastPoint;
            _draggingText.Origin += delta;
            _lastPoint = point;
            UpdateOverlay();
            return;
        }

        if (_textRotating && _selectedText != null)
        {
            // Atan2 gives the pointer angle around the centre in degrees, with 0 pointing right.
            // Adding 90 makes a pointer straight above the centre read 0: atan2(-1,0) is -90, plus
            // 90 gives 0.
            var angle = Math.Atan2(point.Y - _textOpCenter.Y, point.X - _textOpCenter.X) * 180d / Math.PI + 90d;
            // Normalizes into [0,360). For example, -30 becomes ((-30 % 360) + 360) % 360 = 330.
            _selectedText.Rotation = ((angle % 360d) + 360d) % 360d;
            UpdateOverlay();
            return;
        }

        if (_textResizing && _selectedText != null)
        {
            // Projects the pointer offset from the fixed point onto the offset saved at start, as
            // a dot product divided by its squared length. The denominator is at least 1. A start
            // vector of (40,30) gives 2500; a pointer offset of (80,60) gives 5000/2500 = 2, so a
            // 24 pt start font becomes 48.
            var denom = Math.Max(1, _textResizeStartVector.LengthSquared);
            var projection = (point - _textResizeFixedPoint) * _textResizeStartVector / denom;
            // The result is clamped to 8–400, so dragging past the fixed point (a negative
            // projection) gives 8.
            _selectedText.FontSize = Math.Clamp(_textOpStartFont * projection, 8, 400);
            // The box size changes with the font, so the text is repositioned from the handle and
            // the fixed point.
            KeepTextResizeAnchorFixed(_selectedText, _textResizeHandle, _textResizeFixedPoint);
            UpdateOverlay();
            return;
        }

        if (_draggingSpotlight != null)
        {
            var delta = point - _lastPoint;
            // A spotlight keeps its size and moves by the step delta. Unlike markers and stickers,
            // it is not clamped to the selection.
            _draggingSpotlight.Bounds = new Rect(_draggingSpotlight.Bounds.TopLeft + delta,
                _draggingSpotlight.Bounds.Size);
            _lastPoint = point;
            UpdateOverlay();
            return;
        }

        // Erases at every move along the path and keeps the eraser ring under the pointer.
        if (_isErasing)
        {
            EraseAt(point);
            TryShowBrushCursor(point);
            _lastPoint = point;
            return;
        }
        if (_isDrawingAnnotation)
        {
            ContinueAnnotation(point);
            _lastPoint = point;
            TryShowBrushCursor(point);
            return;
        }
        if (_isDraggingMarker && _selectedMarker != null)
        {
            var delta = point - _lastPoint;
            // The clamp gets half the marker size as its second argument; stickers pass a fixed 4.
            _selectedMarker.Center = ClampToSelection(_selectedMarker.Center + delta, _selectedMarker.Size / 2);
            _lastPoint = point;
            UpdateOverlay();
            return;
        }

        if (_isDraggingSticker && _selectedSticker != null)
        {
            var delta = point - _lastPoint;
            _selectedSticker.Center = ClampToSelection(_selectedSticker.Center + delta, 4);
            _lastPoint = point;
            UpdateOverlay();
            return;
        }

        if (_isRotatingSticker && _selectedSticker != null)
        {
            // The Shift state is passed on each move, so pressing or releasing Shift in mid-drag
            // changes the result at once.
            _selectedSticker.Rotation = StickerRotationFor(_stickerOpStartRotation, _stickerRotateLastAngle,
                StickerPointerAngle(_selectedSticker, point), Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
            UpdateOverlay();
            return;
        }

        if (_isResizingSticker && _selectedSticker != null)
        {
            // Keeps the start aspect ratio, with the height divisor at least 1. Width comes only
            // from pointer X minus the start left edge and is at least 16. The centre is rebuilt
            // from the start top-left, which stays fixed. Start 200x100 at left 50, pointer X 350:
            // width 300, height 150, centre X 200.
            var aspectRatio = _stickerOpStartBounds.Height / Math.Max(1, _stickerOpStartBounds.Width);
            var newWidth  = Math.Max(16, point.X - _stickerOpStartBounds.Left);
            var newHeight = Math.Max(16, newWidth * aspectRatio);
            _selectedSticker.Width  = newWidth;
            _selectedSticker.Height = newHeight;
            _selectedSticker.Center = new System.Windows.Point(
                _stickerOpStartBounds.Left + newWidth  / 2,
                _stickerOpStartBounds.Top  + newHeight / 2);
            UpdateOverlay();
            return;
        }

        if (_isAdjustingSelection)
        {
            // Uses the total vector since the press against the selection at press. Markers are
            // then shifted by the change between the old and the clamped new rectangle.
            var vector = point - _dragStart;
            var previousSelection = OverlayView.Selection;
            var nextSelection = AdjustSelection(_operationStartSelection, vector, _activeHit);
            OverlayView.Selection = ClampSelection(nextSelection);
            MoveMarkersForSelectionChange(previousSelection, OverlayView.Selection, _activeHit);
            OverlayView.MagnifierPoint = point;
            PositionToolbar();
            UpdateOverlay();
            return;
        }

        // The first move past the threshold clears the selection content and starts a zero-size
        // rectangle at the press point.
        if (_mouseDownForSelection && !_isSelecting && (point - _dragStart).Length > DragThreshold)
        {
            _isSelecting = true;
            _hoverSnapTarget = null;
            ClearSelectionContent();
            OverlayView.Selection = new Rect(_dragStart, _dragStart);
            Toolbar.Visibility = Visibility.Hidden;
        }

        if (_isSelecting)
        {
            var startPoint = _dragStart;
            bool shiftSquare = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            // Rebuilt on every move from the fixed press point, so drags in any direction work.
            // Shift is passed to square the rectangle.
            OverlayView.Selection = MakeSelectionRect(startPoint, point, shiftSquare);
            OverlayView.MagnifierPoint = point;
            UpdateOverlay();
            return;
        }

        // Idle with no selection: snap highlight, crosshair and magnifier follow the pointer.
        if (OverlayView.Selection.IsEmpty)
        {
            ClearBrushCursor();
            UpdateHoverSnap(point);
            Cursor = System.Windows.Input.Cursors.Cross;
            OverlayView.MagnifierPoint = point;
            OverlayView.InvalidateVisual();
        }
        else
        if (_activeTool != AnnotationTool.None && OverlayView.Selection.Contains(point))
        {
            if (_activeTool == AnnotationTool.Number)
            {
                // The system cursor is hidden because the preview marker is drawn at the pointer
                // with the next label, colour and size.
                Cursor = System.Windows.Input.Cursors.None;
                OverlayView.NumberPreviewCenter = point;
                OverlayView.NumberPreviewLabel = NumberMarker.FormatLabel(_nextNumber, _numberStyle);
                OverlayView.NumberPreviewColor = _numberColor;
                OverlayView.NumberPreviewSize = _numberSize;
                ClearBrushCursor(); OverlayView.InvalidateVisual();
            }
            else if (_activeTool == AnnotationTool.Text)
            {
                if (_selectedText != null)
                {
                    var handle = HitTestTextHandle(point);
                    if (handle != TextHandle.None) { Cursor = CursorForTextHandle(handle); ClearBrushCursor(); }
                    else Cursor = HitTestText(point) != null ? System.Windows.Input.Cursors.SizeAll : System.Windows.Input.Cursors.IBeam;
                }
                else Cursor = HitTestText(point) != null ? System.Windows.Input.Cursors.SizeAll : System.Windows.Input.Cursors.IBeam;
                ClearBrushCursor();
            }
            else if (_activeTool == AnnotationTool.Spotlight)
            {
                Cursor = HitTestSpotlight(point) != null ? System.Windows.Input.Cursors.SizeAll : System.Windows.Input.Cursors.Cross;
                ClearBrushCursor();
            }
            else if (!TryShowBrushCursor(point))
                Cursor = _activeTool == AnnotationTool.Eraser ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Cross;
        }
        else if (_activeTool == AnnotationTool.None && !OverlayView.Selection.IsEmpty && _selectedSticker != null
            && IsOnStickerRotateHandle(point, _selectedSticker))
        {
            Cursor = System.Windows.Input.Cursors.ScrollAll; // ↻，提示可以拖动手柄旋转
            ClearBrushCursor();
        }
        else if (_activeTool == AnnotationTool.None && !OverlayView.Selection.IsEmpty && _selectedSticker != null
            && IsOnStickerResizeHandle(point, _selectedSticker))
        {
            Cursor = System.Windows.Input.Cursors.SizeNWSE; // 斜双箭头，表示贴纸可缩放
            ClearBrushCursor();
        }
        else if (_activeTool == AnnotationTool.None && !OverlayView.Selection.IsEmpty && HitTestSticker(point) != null)
        {
            Cursor = System.Windows.Input.Cursors.SizeAll; // 贴纸悬停，四箭头表示可拖动
            ClearBrushCursor();
        }
        else
        {
            // Fallback: drops any brush ring and number preview, then takes the cursor from the
            // selection hit test, such as edge or body.
            ClearBrushCursor();
            if (OverlayView.NumberPreviewCenter != null) { OverlayView.NumberPreviewCenter = null; OverlayView.InvalidateVisual(); }
            UpdateCursor(HitTestSelection(point));
        }
    }

    /// <summary>
    /// Lists the six tools that get a brush ring sized from thickness.
    /// </summary>
    private static bool IsDrawingTool(AnnotationTool tool)
        => tool is AnnotationTool.Pen or AnnotationTool.Rectangle
                  or AnnotationTool.Ellipse or AnnotationTool.Arrow or AnnotationTool.Highlight or AnnotationTool.Mosaic;

    /// <summary>
    /// Highlight is four times the thickness. Mosaic is four times with a minimum of 8. Other tools
    /// use the thickness itself. A thickness of 1 gives Highlight 4 and Mosaic 8.
    /// </summary>
    private double CurrentBrushDiameter() => _activeTool switch
    {
        AnnotationTool.Highlight => _currentThickness * 4,
        AnnotationTool.Mosaic => Math.Max(8, _currentThickness * 4),
        _ => _currentThickness
    };

    /// <summary>在画布上把绘制/橡皮用的落点画成与实际笔触一致的光标圈；没有工具时清掉。</summary>
    private bool TryShowBrushCursor(Point point)
    {
        // The eraser ring always has radius 13 and mosaic style, whatever the thickness. Returning
        // true tells callers not to set another cursor.
        if (_activeTool == AnnotationTool.Eraser && !OverlayView.Selection.IsEmpty
            && OverlayView.Selection.Contains(point))
        {
            Cursor = System.Windows.Input.Cursors.None;
            OverlayView.BrushCursor = point;
            OverlayView.BrushCursorRadius = 13;
            OverlayView.BrushCursorMosaic = true;
            OverlayView.InvalidateVisual();
            return true;
        }

        if (IsDrawingTool(_activeTool) && !OverlayView.Selection.IsEmpty && OverlayView.Selection.Contains(point))
        {
            Cursor = System.Windows.Input.Cursors.None;
            OverlayView.BrushCursor = point;
            // The radius is half the diameter but never below 2, so thin pens still show a ring.
            OverlayView.BrushCursorRadius = Math.Max(2, CurrentBrushDiameter() / 2);
            OverlayView.BrushCursorColor = _currentColor;
            OverlayView.BrushCursorMosaic = _activeTool == AnnotationTool.Mosaic;
            OverlayView.InvalidateVisual();
            return true;
        }
        ClearBrushCursor();
        return false;
    }

    private void ClearBrushCursor()
    {
        // Only invalidates when a ring was showing, which avoids a redraw on every idle move.
        if (OverlayView.BrushCursor != null) { OverlayView.BrushCursor = null; OverlayView.InvalidateVisual(); }
    }

    /// <summary>
    /// Ends the active operation in much the same priority as Root_MouseMove and releases capture.
    /// Rotation, resize, drags and erasing end with no further change.
    /// </summary>
    private void Root_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_textRotating || _textResizing)
        {
            _textRotating = false;
            _textResizing = false;
            Mouse.Capture(null);
            return;
        }
        // _textCopySource still being set means a Ctrl-click without a drag; clearing it means no
        // copy is made.
        if (_draggingText != null || _textCopySource != null)
        {
            _draggingText = null;
            _textCopySource = null;
            Mouse.Capture(null);
            return;
        }
        if (_draggingSpotlight != null)
        {
            _draggingSpotlight = null;
            Mouse.Capture(null);
            return;
        }

        if (_isErasing)
        {
            _isErasing = false;
            Mouse.Capture(null);
            return;
        }

        if (_isDrawingAnnotation)
        {
            FinishAnnotation();
            Mouse.Capture(null);
            return;
        }

        if (_isDraggingMarker)
        {
            _isDraggingMarker = false;
            Mouse.Capture(null);
            return;
        }

        if (_isDraggingSticker || _isResizingSticker || _isRotatingSticker)
        {
            _isDraggingSticker  = false;
            _isResizingSticker  = false;
            _isRotatingSticker  = false;
            Mouse.Capture(null);
            UpdateOverlay();
            return;
        }

        if (_isAdjustingSelection)
        {
            _isAdjustingSelection = false;
            _activeHit = SelectionHit.None;
            OverlayView.MagnifierPoint = null;
            Mouse.Capture(null);
            // An adjusted selection smaller than MinSelectionSize in either dimension is dropped,
            // along with the toolbar.
            if (OverlayView.Selection.Width < MinSelectionSize || OverlayView.Selection.Height < MinSelectionSize)
            {
                OverlayView.Selection = Rect.Empty;
                Toolbar.Visibility = Visibility.Hidden;
            }
            else
            {
                Toolbar.Visibility = Visibility.Visible;
                PositionToolbar();
            }
            UpdateOverlay();
            return;
        }

        // A press without a drag selects the target saved at press, else the current hover target,
        // else the monitor under the pointer.
        if (_mouseDownForSelection && !_isSelecting)
        {
            _mouseDownForSelection = false;
            Mouse.Capture(null);
            var snap = _mouseDownSnapTarget ?? _hoverSnapTarget;
            _mouseDownSnapTarget = null;
            if (snap != null)
            {
                SelectRect(snap.Bounds);
                return;
            }
            var point = e.GetPosition(Root);
            var rect = MonitorRectAt(point);
            SelectRect(rect);
            return;
        }

        // A release with no pending press or drag does nothing.
        if (!_isSelecting) return;
        _mouseDownForSelection = false;
        _isSelecting = false;
        Mouse.Capture(null);
        var finalRect = OverlayView.Selection;
        // A dragged rectangle under the minimum size is dropped instead of being selected.
        if (finalRect.Width < MinSelectionSize || finalRect.Height < MinSelectionSize)
        {
            OverlayView.Selection = Rect.Empty;
            Toolbar.Visibility = Visibility.Hidden;
            UpdateOverlay();
            return;
        }
        SelectRect(finalRect);
    }

    /// <summary>
    /// With a tool active, right-press only deactivates the tool. It flags the click as used so the
    /// matching release does not close the overlay.
    /// </summary>
    private void Root_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        _rightClickUsedByTool = false;
        if (_activeTool != AnnotationTool.None)
        {
            DeactivateTool();   // 右键 = 关闭工具（马克笔 / 橡皮 / 贴纸 / 水印），不关闭截图
            _rightClickUsedByTool = true;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Right-release closes the overlay only when nothing has been created yet. Releases used by a
    /// tool, over tool bars, or during selecting or adjusting are ignored.
    /// </summary>
    private void Root_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_rightClickUsedByTool)
        {
            _rightClickUsedByTool = false;
            e.Handled = true;
            return;
        }
        if (IsInsideToolBars(e.OriginalSource as DependencyObject)) return;
        if (_mouseDownForSelection || _isSelecting || _isAdjustingSelection) return;   // 正在划选时的右键不退出
        if (HasUserDoneNothing())
        {
            CrashLogger.Note("Capture", "右键取消截图（此时没有任何标注/贴纸/序号/水印）");
            Close();
            e.Handled = true;
        }
    }

    /// <summary>当前会话是否还没有画过任何有效内容（标注/序号/水印都没有）。</summary>
    private bool HasUserDoneNothing()
        => !_undoStack.CanUndo && _annotations.Count == 0 && _markers.Count == 0 && _stickers.Count == 0
           && _activeTemplates.Count == 0;

    /// <summary>判断某个元素是不是工具栏或它的子树（用于右键不抢工具栏的事件）。</summary>
    private bool IsInsideToolBars(DependencyObject? node)
    {
        // Walks up the visual parents; a null node returns false. This one includes SubBar, while
        // IsInsideToolbar does not.
        for (var cur = node; cur != null; cur = VisualTreeHelper.GetParent(cur))
            if (cur == Toolbar || cur == SubBar || cur == StickerPanel)
                return true;
        return false;
    }

    private bool IsInsidePopup(DependencyObject? node)
    {
        // A null node counts as outside, so a press with no source element is still handled.
        if (node == null) return false;
        for (var cur = node; cur != null; cur = VisualTreeHelper.GetParent(cur))
            if (cur == Root)
                return false;
        return true;
    }

    private bool IsInsideToolbar(DependencyObject? node)
    {
        // Matches only Toolbar and StickerPanel, so presses on SubBar are not treated as toolbar
        // presses by the left-button paths.
        for (var cur = node; cur != null; cur = VisualTreeHelper.GetParent(cur))
            if (cur == Toolbar || cur == StickerPanel)
                return true;
        return false;
    }

    /// <summary>
    /// The wheel acts on the first match only: selected text, selected sticker with no tool, a
    /// marker, number size, tool thickness, then watermark scale. Without a selection it does
    /// nothing.
    /// </summary>
    private void Root_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (OverlayView.Selection.IsEmpty) return;
        var point = e.GetPosition(Root);
        if (_activeTool == AnnotationTool.Text && _selectedText != null)
        {
            if (Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))
                _selectedText.Rotation = (_selectedText.Rotation + (e.Delta > 0 ? 5 : -5)) % 360;
            else
            {
                var old = _selectedText.FontSize;
                var nextFont = Math.Clamp(old + (e.Delta > 0 ? 2 : -2), MinTextFontSize, MaxTextFontSize);
                _selectedText.FontSize = nextFont;
                // Keeps the slider in step with the font as (font - 10) / 4, clamped to its range;
                // font 30 gives 5.
                ThicknessSlider.Value = Math.Clamp((nextFont - 10) / 4,
                    ThicknessSlider.Minimum, ThicknessSlider.Maximum);
            }
            UpdateOverlay(); return;
        }
        if (_selectedSticker != null && _activeTool == AnnotationTool.None)
        {
            var sticker = _selectedSticker;
            var center = sticker.Center;
            var aspectRatio = sticker.Height / Math.Max(1, sticker.Width);
            var maxWidth = Math.Max(16, OverlayView.Selection.Width);
            // Scales width by 10% per notch between 16 and the selection width, with a floor of
            // 16. Height follows the ratio and the centre is clamped again: 100 becomes 110 or 90.
            var newWidth = Math.Clamp(sticker.Width * (e.Delta > 0 ? 1.1 : 0.9), 16, maxWidth);
            sticker.Width = newWidth;
            sticker.Height = newWidth * aspectRatio;
            sticker.Center = ClampToSelection(center, 4);
            UpdateOverlay();
            return;
        }
        // Uses the selected marker, or else the one under the pointer, and selects it. Size
        // changes by 4 within 18–120. With the Number tool it also becomes the size for new
        // stamps.
        var marker = _selectedMarker ?? HitTestMarker(point);
        if (marker != null)
        {
            _selectedMarker = marker;
            marker.Size = Math.Clamp(marker.Size + (e.Delta > 0 ? 4 : -4), 18, 120);
            marker.Center = ClampToSelection(marker.Center, marker.Size / 2);
            if (_activeTool == AnnotationTool.Number) { _numberSize = marker.Size; UpdateNumberOptionsUi(); }
            UpdateOverlay();
            return;
        }
        if (_activeTool == AnnotationTool.Number)
        {
            // With no marker involved, adjusts the stamp size and moves the preview to the
            // pointer.
            _numberSize = Math.Clamp(_numberSize + (e.Delta > 0 ? 4 : -4), 18, 120);
            UpdateNumberOptionsUi();
            OverlayView.NumberPreviewCenter = point; OverlayView.InvalidateVisual(); return;
        }
        if (_activeTool != AnnotationTool.None)
        {
            // Changes thickness by 1 through the slider within its range, then redraws the brush
            // ring at the pointer.
            var thickness = Math.Clamp(_currentThickness + (e.Delta > 0 ? 1 : -1),
                ThicknessSlider.Minimum, ThicknessSlider.Maximum);
            ThicknessSlider.Value = thickness;
            TryShowBrushCursor(point);
            return;
        }
        if (_activeWatermarkKind != WatermarkKind.None && _activeTemplates.TryGetValue(_activeWatermarkKind, out var template))
        {
            // Scales the active watermark template by 0.08 per notch, within 0.3 to 4.
            var step = e.Delta > 0 ? 0.08 : -0.08;
            template.Scale = Math.Clamp(template.Scale + step, 0.3, 4);
            UpdateOverlay();
        }
    }
}
