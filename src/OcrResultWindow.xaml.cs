/*
 * Shows a captured image crop next to its recognized text and links the two both ways. The
 * constructor stores the crop, result, coordinator and optional settings, and OnLoaded wires the
 * overlay events. ApplyLayout then builds _layout and fills ResultBox. Caret moves, selections and
 * hovering in the text highlight the matching row's bounds on the overlay and scroll them into
 * view; clicks or a marquee on the overlay copy that row's text and select it. The flags
 * _updatingText, _linkValid and _showingTranslation gate this linking: programmatic writes to the
 * box set _updatingText, while hand edits or a shown translation turn linking off until
 * ApplyLayout runs or the source text is restored. Changing the language re-runs recognition
 * through the coordinator, and translation, copy, export and a self-clearing status line complete
 * the actions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BelbeRex.Controls;
using BelbeRex.Services;
using BelbeRex.Services.Ocr;

namespace BelbeRex
{
    /// <summary>
    /// OCR result editing window.
    /// Provides result refinement, image-text region mapping, translation preview, and copy/export.
    /// </summary>
    public partial class OcrResultWindow : Window
    {
        /// <summary>
        /// Crop being shown. ScrollRectIntoView scales row bounds by _zoom alone, so overlay and
        /// row coordinates are treated as pixels of this bitmap. Its pixel size also decides
        /// SideBySide.
        /// </summary>
        private readonly BitmapSource _crop;
        private readonly OcrCoordinator _coordinator;
        private readonly BelbeRex.Models.WatermarkSettings _settings;
        private readonly SettingsStore _store;
        /// <summary>
        /// Not readonly because ReRecognizeAsync replaces it whenever a new recognition returns a
        /// non-empty result.
        /// </summary>
        private OcrResult _result;

        /// <summary>
        /// Maps character offsets in the box to row bounds in the image, via RowAt and RowOf. Its
        /// offsets hold only while the box contains the text ApplyLayout wrote.
        /// </summary>
        private OcrLayout _layout = OcrLayout.Empty;
        /// <summary>
        /// Line-layout text only. It is the text sent for translation, so table Markdown is never
        /// translated.
        /// </summary>
        private string _sourceText = string.Empty;
        /// <summary>
        /// Line text plus appended table Markdown, exactly as last written to the box. It is put
        /// back when switching away from a translation.
        /// </summary>
        private string _displayedText = string.Empty;
        private OcrLayoutSettings _layoutSettings;
        /// <summary>
        /// Set around every programmatic assignment to ResultBox.Text, so TextChanged and
        /// SelectionChanged can tell those writes apart from user edits.
        /// </summary>
        private bool _updatingText;
        /// <summary>
        /// Keeps a second re-recognition from starting while one is still awaited.
        /// </summary>
        private bool _busy;
        private bool _showingTranslation;
        /// <summary>
        /// Cached translation of the current result; null means none fetched yet. It is cleared
        /// when recognition is re-run.
        /// </summary>
        private string _translatedText;

        /// <summary>
        /// True until OnLoaded finishes, so ApplyShowImage does not write the initial checkbox
        /// state back to settings.
        /// </summary>
        private bool _loading = true;
        private DispatcherTimer _statusTimer;
        /// <summary>
        /// False after a hand edit or while a translation is shown. It becomes true again in
        /// ApplyLayout and when switching back to the source text.
        /// </summary>
        private bool _linkValid = true;
        /// <summary>
        /// Last character offset used for linking, so mouse moves over the same character do
        /// nothing. -1 forces the next offset to be processed.
        /// </summary>
        private int _lastLinkIndex = -1;

        /// <summary>
        /// For example, a 300x800 or 500x500 crop goes side by side, while an 800x300 crop keeps
        /// the image above the text.
        /// </summary>
        private bool SideBySide => _crop.PixelWidth <= _crop.PixelHeight;
        /// <summary>
        /// While true, resizing the scroll viewer refits the image. Ctrl+wheel zooming sets it
        /// false.
        /// </summary>
        private bool _autoFit = true;
        /// <summary>
        /// Scale applied to ImageHost. SetZoom clamps it to 0.1–8, and ApplyFit never sets it above
        /// 1.
        /// </summary>
        private double _zoom = 1.0;
        private const double PaneSplitterSize = 10;
        /// <summary>
        /// Pane sizes remembered when the image is hidden, and restored when it is shown again.
        /// </summary>
        private GridLength _savedImageRow = new GridLength(2, GridUnitType.Star);
        private GridLength _savedImageColumn = new GridLength(2, GridUnitType.Star);

        /// <summary>
        /// settings and store may be null. In that case nothing is persisted, and settings is
        /// passed to OcrLayoutSettings.FromSettings as given.
        /// </summary>
        public OcrResultWindow(BitmapSource crop, OcrResult result,
            OcrCoordinator coordinator,
            BelbeRex.Models.WatermarkSettings settings = null,
            SettingsStore store = null)
        {
            _crop = crop;
            _result = result;
            _coordinator = coordinator;
            _settings = settings;
            _store = store;
            _layoutSettings = OcrLayoutSettings.FromSettings(settings);

            // ConfigurePaneLayout must follow InitializeComponent because it rearranges named grid
            // elements. Work that needs real sizes waits for Loaded.
            InitializeComponent();
            ConfigurePaneLayout();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Places the image and text panes side by side for tall or square captures, so both stay visible together.
        /// Wide captures keep the default arrangement with the image above the text.
        /// </summary>
        private void ConfigurePaneLayout()
        {
            // On a narrow pane, a left-anchored image gets its left part clipped when zooming; anchor at center instead.
            ImageHost.HorizontalAlignment = HorizontalAlignment.Center;
            // Centering both axes keeps a crop smaller than the viewport in the middle of the
            // pane. SetZoom accounts for this when computing the centering offset.
            ImageHost.VerticalAlignment = VerticalAlignment.Center;
            if (!SideBySide)
            {
                return;
            }

            // Side by side, the grid becomes one row: the image row takes all the height, and the
            // splitter and text rows collapse to zero.
            ImageRow.MinHeight = 0;
            ImageRow.Height = new GridLength(1, GridUnitType.Star);
            SplitRow.Height = new GridLength(0);
            TextRow.MinHeight = 0;
            TextRow.Height = new GridLength(0);

            // Side by side, the text takes more space to read (CJK lines are long), so its ratio is slightly larger
            TextColumn.Width = new GridLength(3, GridUnitType.Star);
            TextColumn.MinWidth = 240;
            // With the image column at 2* and the text column at 3*, a 1000-pixel grid minus the
            // 10-pixel splitter gives the image about 396 pixels and the text about 594.
            ImageColumn.Width = _savedImageColumn;
            ImageColumn.MinWidth = 160;
            SplitColumn.Width = new GridLength(PaneSplitterSize);

            // Removing and reinserting the column definitions puts the image column at index 0 and
            // the splitter at index 1, matching the Grid.SetColumn calls below.
            Grid.SetRow(TextPane, 0);
            ContentGrid.ColumnDefinitions.Remove(ImageColumn);
            ContentGrid.ColumnDefinitions.Insert(0, ImageColumn);
            ContentGrid.ColumnDefinitions.Remove(SplitColumn);
            ContentGrid.ColumnDefinitions.Insert(1, SplitColumn);

            Grid.SetColumn(ImagePane, 0);
            Grid.SetColumn(TextPane, 2);
            Grid.SetRow(PaneSplitter, 0);
            Grid.SetColumn(PaneSplitter, 1);
            PaneSplitter.Width = PaneSplitterSize;
            // NaN clears any fixed height, so the splitter stretches the full height of the single
            // row.
            PaneSplitter.Height = double.NaN;
            PaneSplitter.VerticalAlignment = VerticalAlignment.Stretch;
            PaneSplitter.ResizeDirection = GridResizeDirection.Columns;
            PaneSplitter.Cursor = Cursors.SizeWE;
        }

    #region Initialization

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Host and overlay are sized to the crop's pixel dimensions, so overlay coordinates
            // line up with image pixels before the zoom transform scales both.
            ImageHost.Width = _crop.PixelWidth;
            ImageHost.Height = _crop.PixelHeight;

            CropImage.Source = _crop;
            Overlay.Width = _crop.PixelWidth;
            Overlay.Height = _crop.PixelHeight;
            Overlay.BlockClicked += OnBlockClicked;
            Overlay.BlockDoubleClicked += OnBlockDoubleClicked;
            Overlay.MarqueeCompleted += OnMarqueeCompleted;

            // Re-fit as the window (or pane) is resized while in fit mode; a manually chosen zoom level is kept.
            ImageScroll.SizeChanged += (_, _) => { if (_autoFit) ApplyFit(); };

            // With no settings, the image is shown by default.
            ShowImageCheck.IsChecked = _settings?.OcrShowOriginalImage ?? true;
            // Passing false, and _loading still being true, keeps this initial apply from saving
            // settings.
            ApplyShowImage(false);

            // Translation is possible only through the cloud or when the result already carries a
            // translation.
            TranslateBallButton.IsEnabled = _coordinator.CloudAvailable || _result.Translation != null;

            ApplyLayout(false);
            UpdateLangLabel();
            // Cleared only after the first layout, so later toggles of the image checkbox are
            // persisted.
            _loading = false;

            // This may return early if the viewport has not been measured yet. The SizeChanged
            // handler above refits once it has a size.
            ApplyFit();
            ResultBox.Focus();
            ResultBox.CaretIndex = 0;
        }

        /// <summary>
        /// Re-lays out the text using the current layout settings and refreshes the textbox and highlight regions.
        /// When keepCaret is <c>true</c> (e.g., after toggling a layout option), the caret is restored; otherwise a previous selection is restored if it still fits.
        /// </summary>
        private void ApplyLayout(bool keepCaret)
        {
            // Captured before the text is replaced, because assigning Text resets the caret and
            // the selection.
            var keepIndex = ResultBox.CaretIndex;
            var selStart = ResultBox.SelectionStart;
            var selLength = ResultBox.SelectionLength;

            // When any table has Markdown, table blocks are left out of the line layout so their
            // content is not shown twice. Otherwise all blocks, tables included, go through the
            // layout.
            var lineBlocks = _result.Tables.Any(t => !string.IsNullOrWhiteSpace(t.Markdown))
                ? _result.Blocks.Where(b => b.Kind != OcrBlockKind.Table).ToList()
                : _result.Blocks;
            // No blocks gives an empty layout, which makes the text fall back to the result's
            // plain text below.
            _layout = lineBlocks.Count > 0
                ? OcrLayoutFormatter.Format(lineBlocks, _layoutSettings)
                : OcrLayout.Empty;

            // Fallback text has trailing whitespace trimmed, and a null PlainText becomes empty.
            _sourceText = _layout.IsEmpty ? _result.PlainText?.TrimEnd() ?? string.Empty : _layout.PlainText;
            var displayed = _sourceText;
            // Show tables as Markdown after the line layout so that row/column alignment is not disturbed.
            foreach (var t in _result.Tables)
            {
                if (string.IsNullOrWhiteSpace(t.Markdown))
                {
                    continue;
                }
                // The blank-line separator is added only when something comes before it. For
                // example, source "abc" with two Markdown tables gives "abc\n\nT1\n\nT2". Row
                // offsets stay valid because the tables come after the layout text.
                if (displayed.Length > 0)
                {
                    displayed += "\n\n";
                }
                displayed += t.Markdown.TrimEnd();
            }
            _displayedText = displayed;
            // Without the guard, this assignment would fire TextChanged and mark the links invalid
            // right after they were rebuilt.
            _updatingText = true;
            try
            {
                ResultBox.Text = displayed;
            }
            finally
            {
                _updatingText = false;
            }

            // The source text now stands in the box, so the translation toggle goes back with it.
            if (_showingTranslation)
            {
                _showingTranslation = false;
                TranslateBallButton.Content = LocalizationService.T("Ocr.TransBall");
            }
            _linkValid = true;
            _lastLinkIndex = -1;
            // Example: caret at 40 and new text of 30 characters. The caret is not restored; a
            // selection that still fits is used, otherwise the caret goes to 0.
            if (keepCaret && keepIndex <= displayed.Length)
            {
                ResultBox.CaretIndex = keepIndex;
            }
            else if (selLength > 0 && selStart + selLength <= displayed.Length)
            {
                ResultBox.Select(selStart, selLength);
            }
            else
            {
                ResultBox.CaretIndex = 0;
            }

            // The overlay receives every block, including tables left out of the line layout, so
            // they can still be clicked on the image.
            Overlay.SetBlocks(_result.Blocks, _crop.PixelWidth);
            Overlay.SetShowBoxes(_layoutSettings.ShowBoxes);
            // Brings the highlight in line with wherever the caret ended up.
            UpdateLinkFromText(ResultBox.CaretIndex);
        }

        /// <summary>
        /// Opens the text layout menu. Changes take effect immediately and are persisted to settings.
        /// </summary>
        private void Layout_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = LayoutButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
            // The Merge item is inverted: checked means paragraphs are not merged, so its setter
            // stores the negation.
            menu.Items.Add(CreateLayoutItem("Ocr.Layout.Merge", !_layoutSettings.MergeParagraphs, v => _layoutSettings.MergeParagraphs = !v));
            menu.Items.Add(CreateLayoutItem("Ocr.Layout.Spaces", _layoutSettings.RemoveCjkSpaces, v => _layoutSettings.RemoveCjkSpaces = v));
            menu.Items.Add(CreateLayoutItem("Ocr.Layout.Order", _layoutSettings.VisualOrder, v => _layoutSettings.VisualOrder = v));
            menu.Items.Add(CreateLayoutItem("Ocr.Layout.Boxes", _layoutSettings.ShowBoxes, v => _layoutSettings.ShowBoxes = v));
            menu.Items.Add(new Separator());
            var reset = new MenuItem { Header = LocalizationService.T("Ocr.Layout.Reset") };
            reset.Click += (_, _) =>
            {
                // Reset replaces all options with a fresh OcrLayoutSettings, saves it, and re-lays
                // out while keeping the caret.
                _layoutSettings = new OcrLayoutSettings();
                PersistLayout();
                ApplyLayout(true);
                Flash(LocalizationService.T("Ocr.Layout.ResetDone"));
            };
            menu.Items.Add(reset);
            menu.IsOpen = true;
        }

        /// <summary>
        /// Builds a checkable item that stays open, so several options can be toggled in one visit.
        /// Each click saves the settings and re-lays out at once.
        /// </summary>
        private MenuItem CreateLayoutItem(string key, bool isChecked, Action<bool> setter)
        {
            var item = new MenuItem
            {
                Header = LocalizationService.T(key),
                IsCheckable = true,
                IsChecked = isChecked,
                StaysOpenOnClick = true
            };
            item.Click += (_, _) =>
            {
                setter(item.IsChecked);
                PersistLayout();
                ApplyLayout(true);
            };
            return item;
        }

        /// <summary>
        /// Does nothing without settings. With settings but no store, the values are copied into
        /// settings but not saved.
        /// </summary>
        private void PersistLayout()
        {
            if (_settings == null)
            {
                return;
            }
            _layoutSettings.ApplyTo(_settings);
            _store?.Save(_settings);
        }

        /// <summary>
        /// Shows the corresponding image region for the row containing the current caret/given character offset.
        /// Does not take effect when the text has been edited by hand (the offsets then no longer match).
        /// </summary>
        private void UpdateLinkFromText(int offset)
        {
            // Offsets mean nothing while a translation is shown or after edits, so any highlight
            // is cleared instead.
            if (_showingTranslation || !_linkValid || _layout.Rows.Count == 0)
            {
                Overlay.SetHighlight(null);
                return;
            }

            // An offset outside every row, such as inside appended table Markdown, finds no row
            // and clears the highlight.
            var row = _layout.RowAt(offset);
            if (row == null)
            {
                Overlay.SetHighlight(null);
                return;
            }

            Overlay.SetHighlight(row.Bounds);
            ScrollRectIntoView(row.Bounds);
        }

        /// <summary>
        /// Hovering over the text highlights the corresponding image region (only when the character offset under the mouse changes).
        /// </summary>
        private void ResultBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (_showingTranslation || !_linkValid || _layout.Rows.Count == 0)
            {
                return;
            }

            // With snapToText true, the nearest character is returned. A negative value means no
            // character applies.
            var offset = ResultBox.GetCharacterIndexFromPoint(e.GetPosition(ResultBox), true);
            // Hovering within one character would otherwise re-highlight and re-scroll on every
            // mouse move.
            if (offset < 0 || offset == _lastLinkIndex)
            {
                return;
            }

            _lastLinkIndex = offset;
            UpdateLinkFromText(offset);
        }

        /// <summary>
        /// Mouse up/key up (caret movement/selection ends) updates the link, handling clicking or selecting within text with no surrounding movement.
        /// </summary>
        private void ResultBox_CaretMoved(object sender, RoutedEventArgs e)
        {
            if (_showingTranslation || !_linkValid)
            {
                return;
            }

            // Recording the caret offset means a later hover over the same character is skipped.
            _lastLinkIndex = ResultBox.CaretIndex;
            UpdateLinkFromText(_lastLinkIndex);
        }

        /// <summary>
        /// A selection change, whether it comes from a keyboard or a mouse drag, means the user has started dealing with a region,
        /// so the link must be updated; otherwise a long select-and-copy would lose the corresponding image anchor for most of its length.
        /// </summary>
        private void ResultBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Selection changes caused by programmatic text writes are ignored through
            // _updatingText.
            if (_updatingText || _showingTranslation || !_linkValid)
            {
                return;
            }
            UpdateLinkFromText(ResultBox.SelectionStart);
        }

        /// <summary>
        /// Offsets are meaningless once the text is edited by hand, so the highlight is cleared.
        /// </summary>
        private void ResultBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updatingText)
            {
                return;
            }
            // Linking stays off until ApplyLayout runs again or the source text is restored from a
            // translation.
            _linkValid = false;
            Overlay.SetHighlight(null);
        }

        private void OnBlockClicked(OcrBlock block)
        {
            // Click highlights the row, copies its text and selects the matching text range.
            var row = _layout.RowOf(block);
            // A block with no layout row is highlighted by its own rectangle.
            var bounds = row?.Bounds ?? new Rect(block.X, block.Y, block.W, block.H);
            Overlay.SetHighlight(bounds);

            var lineText = row?.Text;
            // Copies the row text, or the block text when the row is missing or blank. "Copied" is
            // shown only if CopyText reports success.
            if (CopyText((string.IsNullOrWhiteSpace(lineText) ? block.Text : lineText)))
            {
                Flash(LocalizationService.T("Ocr.Copied"));
            }

            // The text is selected only when the box still holds the laid-out text whose offsets
            // the row refers to.
            if (row == null || _showingTranslation || !_linkValid)
            {
                return;
            }
            // Range check against the current box text. A row running past its end is not
            // selected.
            if (row.TextLength <= 0 || row.TextStart < 0 || row.TextStart + row.TextLength > ResultBox.Text.Length)
            {
                return;
            }
            ResultBox.Focus();
            ResultBox.Select(row.TextStart, row.TextLength);
            var line = ResultBox.GetLineIndexFromCharacterIndex(row.TextStart);
            if (line >= 0)
            {
                ResultBox.ScrollToLine(line);
            }
            // Matches the hover cache to the selection start, so hovering there again does not
            // re-link.
            _lastLinkIndex = row.TextStart;
        }

        /// <summary>
        /// Double-click only copies the row's text; it does not move the selection.
        /// </summary>
        private void OnBlockDoubleClicked(OcrBlock block)
        {
            var row = _layout.RowOf(block);
            var lineText = row?.Text;
            if (CopyText((string.IsNullOrWhiteSpace(lineText) ? block.Text : lineText)))
            {
                Flash(LocalizationService.T("Ocr.Copied"));
            }
        }

        /// <summary>
        /// Copies the text of every distinct row touched by the marquee, one per line. For example,
        /// blocks A and B in row R1 plus block C with no row give "R1 text\nC text".
        /// </summary>
        private void OnMarqueeCompleted(IReadOnlyList<OcrBlock> blocks)
        {
            var sb = new StringBuilder();
            var rows = new HashSet<OcrLayoutRow>();
            foreach (var block in blocks)
            {
                var row = _layout.RowOf(block);
                // Add runs only for blocks that have a row, so blocks without a row are never
                // deduplicated and each adds its own text.
                if (row != null && !rows.Add(row))
                {
                    continue;
                }
                var lineText = row?.Text ?? block.Text;
                if (string.IsNullOrWhiteSpace(lineText))
                {
                    continue;
                }
                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }
                sb.Append(lineText);
            }
            // Nothing copyable means no clipboard write and no status message.
            if (sb.Length == 0)
            {
                return;
            }
            if (CopyText(sb.ToString()))
            {
                Flash(LocalizationService.T("Ocr.Copied"));
            }
        }

    #endregion

    #region Image Display (zoom to fit / scroll to zoom)

        private void ShowImage_Changed(object sender, RoutedEventArgs e)
        {
            ApplyShowImage(persist: true);
        }

        /// <summary>
        /// Shows/hides the image pane. Side by side this resizes the image column; otherwise the image row.
        /// Hiding also collapses the splitter so that no gap is left.
        /// </summary>
        private void ApplyShowImage(bool persist)
        {
            // A null checkbox state is treated as hidden.
            var show = ShowImageCheck.IsChecked ?? false;
            if (SideBySide)
            {
                // The size is saved only when hiding a visible pane, so hiding twice does not
                // overwrite it with the zero size.
                if (!show && ImagePane.Visibility == Visibility.Visible)
                {
                    _savedImageColumn = ImageColumn.Width;
                }
                ImageColumn.MinWidth = show ? 160 : 0;
                ImageColumn.Width = show ? _savedImageColumn : new GridLength(0);
                SplitColumn.Width = new GridLength(show ? PaneSplitterSize : 0);
            }
            else
            {
                if (!show && ImagePane.Visibility == Visibility.Visible)
                {
                    _savedImageRow = ImageRow.Height;
                }
                ImageRow.MinHeight = show ? 110 : 0;
                ImageRow.Height = show ? _savedImageRow : new GridLength(0);
                SplitRow.Height = new GridLength(show ? PaneSplitterSize : 0);
            }
            ImagePane.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            PaneSplitter.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

            if (show)
            {
                // Showing the image returns to fit mode. The fit is queued at Loaded priority so
                // it runs after layout has measured the restored pane.
                _autoFit = true;
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(ApplyFit));
            }
            // Settings are not written during initialization.
            if (!persist || _loading || _settings == null)
            {
                return;
            }
            _settings.OcrShowOriginalImage = show;
            _store?.Save(_settings);
        }

        /// <summary>
        /// Ctrl + scroll wheel zooms around the mouse position.
        /// </summary>
        private void ImageScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Without Ctrl, the wheel is left to the ScrollViewer for normal scrolling.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                return;
            }
            e.Handled = true;
            // One notch up from 100% gives 115%; one notch down gives about 87%. Repeated notches
            // multiply, so two notches up give about 132%.
            var factor = e.Delta > 0 ? 1.15 : 1.0 / 1.15;
            SetZoom(_zoom * factor, e.GetPosition(ImageScroll));
        }

        /// <summary>
        /// The zoom button returns to fit mode (1:1 when the pane has room, otherwise shrunk to fit).
        /// </summary>
        private void Zoom_Click(object sender, RoutedEventArgs e)
        {
            _autoFit = true;
            ApplyFit();
        }

        /// <summary>
        /// Fits the image into the pane: 1:1 when it fits, otherwise shrunk to fit both width and height; never enlarged.
        /// </summary>
        private void ApplyFit()
        {
            // The early return covers a viewport not yet measured, 1 pixel or less. The
            // SizeChanged handler or the queued call retries later.
            var viewportWidth = ImageScroll.ViewportWidth;
            var viewportHeight = ImageScroll.ViewportHeight;
            if (viewportWidth <= 1 || viewportHeight <= 1 || _crop.PixelWidth <= 0 || _crop.PixelHeight <= 0)
            {
                return;
            }

            // The 2-pixel margin avoids scrollbars. Example: viewport 802x402 and crop 1600x400
            // give 0.5 and 1.0, so the zoom is 0.5.
            var fitWidth = (viewportWidth - 2) / _crop.PixelWidth;
            var fitHeight = (viewportHeight - 2) / _crop.PixelHeight;
            _zoom = Math.Min(1.0, Math.Min(fitWidth, fitHeight));
            ApplyZoomTransform();
            // A fit always starts at the top-left of the image.
            ImageScroll.ScrollToHorizontalOffset(0);
            ImageScroll.ScrollToVerticalOffset(0);
        }

        /// <summary>
        /// Sets the zoom ratio and keeps the given point within the pane unchanged (used for Ctrl + wheel).
        /// </summary>
        private void SetZoom(double zoom, Point anchorInViewport)
        {
            // Changes below 0.0001, such as a wheel notch at a clamp limit, return early without
            // touching the layout or the auto-fit flag.
            zoom = Math.Clamp(zoom, 0.1, 8);
            if (Math.Abs(_zoom - zoom) < 0.0001)
            {
                return;
            }

            // The anchor is converted to unscaled host coordinates before the zoom changes, so it
            // names the same image point afterwards.
            var anchorInHost = ImageScroll.TranslatePoint(anchorInViewport, ImageHost);
            _zoom = zoom;
            _autoFit = false;
            ApplyZoomTransform();
            // Forces a layout pass so the scroll extent reflects the new scale before the offsets
            // are set.
            ImageScroll.UpdateLayout();
            // A centered image smaller than the viewport sits at half the leftover space, and that
            // gap must be added to the offset.
            var centeredX = ImageHost.HorizontalAlignment == HorizontalAlignment.Center
                ? Math.Max(0, (ImageScroll.ViewportWidth - _crop.PixelWidth * zoom) / 2)
                : 0;
            var centeredY = ImageHost.VerticalAlignment == VerticalAlignment.Center
                ? Math.Max(0, (ImageScroll.ViewportHeight - _crop.PixelHeight * zoom) / 2)
                : 0;
            // Example: host point x=100 at zoom 2, no centering gap, mouse at viewport x=50. The
            // offset becomes 150, keeping that image point under the mouse.
            ImageScroll.ScrollToHorizontalOffset(anchorInHost.X * zoom + centeredX - anchorInViewport.X);
            ImageScroll.ScrollToVerticalOffset(anchorInHost.Y * zoom + centeredY - anchorInViewport.Y);
        }

        private void ApplyZoomTransform()
        {
            // A LayoutTransform rather than a RenderTransform makes the ScrollViewer's extent grow
            // with the zoom, so the scrollbars cover the whole image.
            ImageHost.LayoutTransform = new ScaleTransform(_zoom, _zoom);
            // The fit label is prefixed only in auto-fit mode. For example, zoom 0.5 shows the fit
            // text followed by 50%.
            ZoomButton.Content = _autoFit
                ? $"{LocalizationService.T("Ocr.ZoomFit")} {Math.Round(_zoom * 100)}%"
                : $"{Math.Round(_zoom * 100)}%";
        }

        /// <summary>
        /// Scrolls the given image region into view (vertically centered) without changing the zoom level.
        /// </summary>
        private void ScrollRectIntoView(Rect bounds)
        {
            // An empty Rect has no position, so there is nothing to scroll to.
            if (bounds.IsEmpty || _crop.PixelWidth <= 0)
            {
                return;
            }

            var view = new Rect(ImageScroll.HorizontalOffset, ImageScroll.VerticalOffset,
                ImageScroll.ViewportWidth, ImageScroll.ViewportHeight);
            if (view.Width <= 1 || view.Height <= 1)
            {
                return;
            }

            // Row bounds are scaled to the zoomed extent, with each side kept at least 1 pixel so
            // Contains stays meaningful for degenerate rows.
            var rect = new Rect(bounds.X * _zoom, bounds.Y * _zoom,
                Math.Max(1, bounds.Width * _zoom), Math.Max(1, bounds.Height * _zoom));
            // A row already fully visible causes no scrolling, which keeps the view steady while
            // the caret moves within visible rows.
            if (view.Contains(rect))
            {
                return;
            }

            // Centers the row vertically. Example: row top 600, height 40, view height 300 gives
            // offset 470.
            ImageScroll.ScrollToVerticalOffset(rect.Top + rect.Height / 2 - view.Height / 2);
            // The horizontal offset changes only when the row is wider than the view, in which
            // case its left edge is aligned.
            if (rect.Width > view.Width)
            {
                ImageScroll.ScrollToHorizontalOffset(rect.Left);
            }
        }

    #endregion

    #region Language and re-recognition

        private void UpdateLangLabel()
        {
            // The provider name and language belong to two separate fields: the former indicates where the recognition came from, the latter is the option actually used, or the language auto-detected from the text.
            string provider;
            // Matching is done on the lowercased name; a null provider falls to the default case,
            // which uses FromCloud.
            switch (_result.Provider?.ToLowerInvariant())
            {
                case "paddle":
                    provider = LocalizationService.T("Ocr.Local");
                    break;
                case "xfyun":
                    provider = LocalizationService.T("Ocr.Xfyun");
                    break;
                case "baidu":
                    provider = LocalizationService.T("Ocr.Baidu");
                    break;
                default:
                    provider = _result.FromCloud ? LocalizationService.T("Ocr.Cloud") : LocalizationService.T("Ocr.Offline");
                    break;
            }
            // Precedence: the saved setting, then the detected language, then "auto". A setting
            // present but null still falls through to the detected language.
            var selected = _settings?.OcrLanguage ?? _result.DetectedLang ?? "auto";
            string lang;
            // Any code not listed here, including "auto", shows the automatic label.
            switch (selected)
            {
                case "zh":
                    lang = LocalizationService.T("Ocr.Lang.Zh");
                    break;
                case "en":
                    lang = LocalizationService.T("Ocr.Lang.En");
                    break;
                case "ja":
                    lang = LocalizationService.T("Ocr.Lang.Ja");
                    break;
                case "ko":
                    lang = LocalizationService.T("Ocr.Lang.Ko");
                    break;
                default:
                    lang = LocalizationService.T("Ocr.Lang.Auto");
                    break;
            }

            LangLabel.Text = $"{LocalizationService.T("Ocr.Lang")}: {lang} · {provider}";
        }

        private void Lang_Click(object sender, RoutedEventArgs e)
        {
            // Without settings there is nowhere to keep the choice, so no menu opens.
            if (_settings == null)
            {
                return;
            }
            var menu = new ContextMenu { PlacementTarget = LangButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
            string[] opts = { "auto", "zh", "en", "ja", "ko" };
            foreach (var opt in opts)
            {
                var item = new MenuItem
                {
                    Header = LocalizationService.T("Ocr.Lang." + (opt == "auto" ? "Auto" : char.ToUpperInvariant(opt[0]) + opt.Substring(1))),
                    IsCheckable = true,
                    IsChecked = string.Equals(_settings.OcrLanguage, opt, StringComparison.OrdinalIgnoreCase)
                };
                var target = opt;
                item.Click += async (_, _) =>
                {
                    // Picking the language already selected does nothing, so no recognition is
                    // re-run.
                    if (string.Equals(_settings.OcrLanguage, target, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    // The choice is saved and labelled before recognition starts, so it sticks
                    // even if recognition fails or is skipped.
                    _settings.OcrLanguage = target;
                    _store?.Save(_settings);
                    UpdateLangLabel();
                    await ReRecognizeAsync();
                };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        private async Task ReRecognizeAsync()
        {
            // Skipped while busy or when no recognizer is available. The language choice already
            // saved stays in place.
            if (_busy || !_coordinator.AnyAvailable)
            {
                return;
            }
            _busy = true;
            LangButton.IsEnabled = false;
            Cursor = Cursors.Wait;
            Flash(LocalizationService.T("Ocr.Processing"));
            try
            {
                var result = await _coordinator.RecognizeAsync(_crop);
                // An empty result keeps the previous result and text rather than blanking the
                // window.
                if (!result.IsEmpty)
                {
                    // A new result invalidates the cached translation and the translated view, and
                    // the layout is rebuilt without keeping the caret.
                    _result = result;
                    _showingTranslation = false;
                    _translatedText = null;
                    TranslateBallButton.Content = LocalizationService.T("Ocr.TransBall");
                    ApplyLayout(false);
                    UpdateLangLabel();
                    TranslateBallButton.IsEnabled = _coordinator.CloudAvailable || _result.Translation != null;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and reported through the status line with the empty-result
                // message.
                CrashLogger.Log(ex, "Ocr.ReRecognize");
                Flash(LocalizationService.T("Ocr.Empty"));
            }
            finally
            {
                // These run even after an exception, so the language button and cursor always come
                // back.
                _busy = false;
                LangButton.IsEnabled = true;
                Cursor = Cursors.Arrow;
            }
        }

    #endregion

    #region Translation and Copy/Export

        private async void Translate_Click(object sender, RoutedEventArgs e)
        {
            // Switching back restores the text written by the last ApplyLayout, discarding any
            // edits made to the box, and turns linking back on.
            if (_showingTranslation)
            {
                _updatingText = true;
                try
                {
                    ResultBox.Text = _displayedText;
                }
                finally
                {
                    _updatingText = false;
                }
                TranslateBallButton.Content = LocalizationService.T("Ocr.TransBall");
                _showingTranslation = false;
                _linkValid = true;
                _lastLinkIndex = -1;
                UpdateLinkFromText(ResultBox.CaretIndex);
                return;
            }

            // A translation delivered with the recognition result is used before any cloud
            // request.
            if (_translatedText == null)
            {
                var inline = _result.Translation;
                if (inline != null)
                {
                    _translatedText = inline.Text;
                }
            }

            if (_translatedText == null)
            {
                if (!_coordinator.CloudAvailable)
                {
                    Flash(LocalizationService.T("Ocr.TranslateNA"));
                    return;
                }
                TranslateBallButton.IsEnabled = false;
                Flash(LocalizationService.T("Ocr.Translating"));
                try
                {
                    // Only the line-layout text is sent to the coordinator's default target
                    // language, not the appended table Markdown.
                    var translation = await _coordinator.TranslateAsync(_sourceText, _coordinator.DefaultTranslateTarget);
                    _translatedText = translation?.Text;
                }
                catch (Exception ex)
                {
                    CrashLogger.Log(ex, "Ocr.Translate");
                    _translatedText = null;
                }
                finally
                {
                    TranslateBallButton.IsEnabled = true;
                }

                // A null or blank translation is treated as unavailable, and the box keeps the
                // source text.
                if (string.IsNullOrWhiteSpace(_translatedText))
                {
                    Flash(LocalizationService.T("Ocr.TranslateNA"));
                    return;
                }
            }

            _updatingText = true;
            try
            {
                ResultBox.Text = _translatedText;
            }
            finally
            {
                _updatingText = false;
            }
            _showingTranslation = true;
            // The translated text has no row offsets, so linking stays off until the source text
            // comes back.
            _linkValid = false;
            Overlay.SetHighlight(null);
            TranslateBallButton.Content = LocalizationService.T("Ocr.TransBallBack");
            // An empty message clears the "Translating" status immediately, without starting the
            // timer.
            Flash(string.Empty);
        }

        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            // If text is selected, copy just that portion (to copy only part); otherwise copy everything
            if (CopyText(string.IsNullOrEmpty(ResultBox.SelectedText) ? ResultBox.Text : ResultBox.SelectedText))
            {
                Flash(LocalizationService.T("Ocr.Copied"));
            }
        }

        /// <summary>
        /// Pins the captured image in a new pinned window. The image is passed directly, so text the user
        /// has just copied from this window stays on the clipboard.
        /// </summary>
        private void Pin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The crop goes straight to the pinned window, so the clipboard is not used.
                var pin = new PinWindow(_crop);
                pin.Show();
                pin.Activate();
            }
            catch (Exception ex)
            {
                CrashLogger.Log(ex, "Ocr.Pin");
            }
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Use the button as the PlacementTarget so the menu is anchored at it instead of appearing at the mouse position
            if (sender is Button button && button.ContextMenu != null)
            {
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.IsOpen = true;
            }
        }

        private void ExportTxt_Click(object sender, RoutedEventArgs e)
        {
            ExportTo("txt");
        }

        private void ExportMd_Click(object sender, RoutedEventArgs e)
        {
            ExportTo("md");
        }

        private void ExportTo(string ext)
        {
            // A shown translation is exported from the cache. Otherwise the box text is exported,
            // including any hand edits.
            var content = _showingTranslation && _translatedText != null ? _translatedText : ResultBox.Text;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = LocalizationService.T("Ocr.Export"),
                Filter = ext == "md" ? "Markdown|*.md" : "Text|*.txt",
                FileName = $"ocr_{DateTime.Now:yyyyMMdd_HHmmss}.{ext}"
            };
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }
            try
            {
                // UTF8Encoding(true) writes a byte-order mark at the start of the file.
                File.WriteAllText(dlg.FileName, content, new UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                CrashLogger.Log(ex, "Ocr.Export");
                MessageBox.Show(this, ex.Message, LocalizationService.T("Ocr.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Returns true for null or empty text without touching the clipboard, so callers still
        /// show "Copied". It returns false only when the clipboard call throws, and then shows the
        /// exception message instead.
        /// </summary>
        private bool CopyText(string text)
        {
            try
            {
                if (!string.IsNullOrEmpty(text))
                {
                    Clipboard.SetText(text);
                }
                return true;
            }
            catch (Exception ex)
            {
                Flash(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// An empty message clears the status and returns. Any timer already running still fires
        /// later and clears again, which does no harm.
        /// </summary>
        private void Flash(string message)
        {
            StatusText.Text = message;
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            if (_statusTimer == null)
            {
                // The timer is created lazily on the first non-empty message and reused
                // afterwards.
                _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
            }
            _statusTimer.Stop();
            // Removing the handler before adding it keeps exactly one ClearStatus attached,
            // however many times Flash runs.
            _statusTimer.Tick -= ClearStatus;
            _statusTimer.Tick += ClearStatus;
            // Stopping and restarting resets the countdown, so each new message stays for the full
            // 1.6 seconds.
            _statusTimer.Start();
        }

        /// <summary>
        /// Stops the timer so each Flash clears the status only once.
        /// </summary>
        private void ClearStatus(object sender, EventArgs e)
        {
            StatusText.Text = string.Empty;
            _statusTimer?.Stop();
        }

    #endregion
    }
}
