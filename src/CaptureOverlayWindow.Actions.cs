/*
 * Handles the capture overlay's actions: the sticker library panel, undo and redo, copy, save,
 * pin, long screenshot, recording, the extra tools menu and the keyboard shortcuts. Copy, save,
 * pin and the extra tools each render the current selection with RenderSelectedImage. They then
 * put the result on the clipboard, on disk or in PinResult, and close the overlay; a failed
 * render, copy or save leaves the overlay open instead. The sticker panel is rebuilt
 * asynchronously, and the _stickerLoadVersion counter makes a newer rebuild stop any older one
 * still running. Sticker changes go into _settings and are persisted through _settingsStore before
 * the panel is refreshed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BelbeRex.Models;
using BelbeRex.Services;
using System.Threading.Tasks;
using OutputService = BelbeRex.Services.OutputService;
using ClipboardImageService = BelbeRex.Services.ClipboardImageService;

namespace BelbeRex;

public partial class CaptureOverlayWindow
{
    private void AddStickerImage_Click(object sender, RoutedEventArgs e)
    {
        // The paid-feature check comes first, so a locked user only sees the upgrade prompt and
        // never the file dialog.
        if (!LicenseService.IsFeatureUnlocked(PaidFeature.CustomStickers))
        {
            UpgradePromptService.Show(this, PaidFeature.CustomStickers);
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = LocalizationService.T("Cap.Sticker.Add"),
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp",
            Multiselect = true
        };

        // ShowDialog returns a nullable bool, so cancelling (false) and having no result (null)
        // both end here without touching the settings.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        foreach (var path in dialog.FileNames)
        {
            try
            {
                // Each file is imported on its own, so one unreadable or failing file is logged
                // and skipped while the rest of the selection is still added.
                var importedPath = _settingsStore.ImportStickerImage(path);
                _settings.StickerImages.Add(importedPath);
            }
            catch (Exception ex)
            {
                CrashLogger.Log(ex, "AddSticker");
            }
        }

        // Settings are saved once after the loop, even when every import failed, and the panel is
        // rebuilt with the current search text so the filter stays applied.
        _settingsStore.Save(_settings);
        RefreshStickerPanel(StickerSearchBox.Text);
    }

    /// <summary>
    /// This is async void because it is called fire-and-forget from click handlers; the try block
    /// below logs decode failures, which would otherwise surface on the dispatcher.
    /// </summary>
    private async void RefreshStickerPanel(string? filter)
    {
        // Each call takes a new version number, and every await below is followed by a comparison
        // with the field. For example, typing two letters quickly gives version 6 and then 7; the
        // first call sees 7 != 6 after its next await and returns, so only the latest filter fills
        // the panel.
        var version = ++_stickerLoadVersion;
        StickerWrap.Children.Clear();
        // Yielding at Background priority lets the cleared panel and pending input render before
        // the enumeration and decoding start; the panel-closed and window-hidden checks then skip
        // work nobody will see.
        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        if (version != _stickerLoadVersion || !IsVisible || StickerPanel.Visibility != Visibility.Visible)
        {
            return;
        }

        // Collect the matching sticker entries first; images are decoded later.
        var entries = EnumerateLibraryStickers()
            .Where(e => string.IsNullOrWhiteSpace(filter) ||
                        e.Name.Contains(filter!, StringComparison.OrdinalIgnoreCase) ||
                        e.Pack.Contains(filter!, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        // Decode thumbnails in batches of ten off the UI thread.
        try
        {
            // Chunk(10) groups the entries so that a panel of 35 stickers is decoded as 10, 10, 10
            // and 5, with a UI pass after each group.
            foreach (var batch in entries.Chunk(10))
            {
                // Built-in entries (CustomPath null) are loaded from a pack URI made of the pack
                // name and file name; custom entries are read from disk with LoadFileImage, whose
                // bitmaps are frozen so they can be used on the UI thread after Task.Run returns.
                var decoded = await Task.Run(() => batch.Select(e =>
                    (e.Name, e.Pack, e.CustomPath, Image: e.CustomPath == null
                        ? GetOrLoadStickerBitmap("pack://application:,,,/" + e.Pack + "/" + e.Name, e.CustomPath)
                        : LoadFileImage(e.CustomPath))).ToArray());

                // The state may have changed while the batch was decoding on a worker thread, so
                // it is checked again before any control is created.
                if (version != _stickerLoadVersion || !IsVisible || StickerPanel.Visibility != Visibility.Visible)
                {
                    return;
                }

                foreach (var (name, source, customPath, image) in decoded)
                {
                    // Entries whose image failed to load are skipped without a button, so the
                    // panel can show fewer stickers than were enumerated.
                    if (image == null)
                    {
                        continue;
                    }

                    // The same bitmap backs two Image controls: a small preview inside the 72 by
                    // 72 button and a 200 by 200 preview in the hover card.
                    var preview = new Image
                    {
                        Source = image,
                        Stretch = System.Windows.Media.Stretch.Uniform
                    };
                    System.Windows.Media.RenderOptions.SetBitmapScalingMode(preview, System.Windows.Media.BitmapScalingMode.HighQuality);
                    var cardPreview = new Image
                    {
                        Source = image,
                        Width = 200,
                        Height = 200,
                        Margin = new Thickness(0),
                        Stretch = System.Windows.Media.Stretch.Uniform
                    };
                    System.Windows.Media.RenderOptions.SetBitmapScalingMode(cardPreview, System.Windows.Media.BitmapScalingMode.HighQuality);
                    var hoverCard = new Border
                    {
                        Background = System.Windows.Media.Brushes.White,
                        BorderBrush = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(203, 209, 218)),
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(10),
                        CornerRadius = new CornerRadius(8),
                        Child = cardPreview,
                        Effect = new System.Windows.Media.Effects.DropShadowEffect
                        {
                            BlurRadius = 14,
                            ShadowDepth = 2,
                            Direction = 270,
                            Opacity = 0.2,
                            Color = System.Windows.Media.Colors.Black
                        }
                    };
                    // Children.Count is the index the new button will take, so every fifth button
                    // (index 4, 9, 14 and so on) gets no right margin; this lines up with five
                    // buttons per row.
                    var button = new Button
                    {
                        Width = 72,
                        Height = 72,
                        Margin = new Thickness(0, 0, StickerWrap.Children.Count % 5 == 4 ? 0 : 12, 12),
                        Padding = new Thickness(6),
                        Content = preview,
                        Background = System.Windows.Media.Brushes.White,
                        BorderBrush = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(226, 230, 235)),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        ToolTip = new ToolTip
                        {
                            Content = hoverCard,
                            Padding = new Thickness(8),
                            BorderThickness = new Thickness(0),
                            Background = System.Windows.Media.Brushes.Transparent,
                            Placement = System.Windows.Controls.Primitives.PlacementMode.Top
                        }
                    };
                    // The sticker name becomes the automation name, since the button's only
                    // content is an image.
                    System.Windows.Automation.AutomationProperties.SetName(button, name);
                    ToolTipService.SetInitialShowDelay(button, 280);
                    ToolTipService.SetBetweenShowDelay(button, 80);
                    ToolTipService.SetShowDuration(button, 12000);
                    // The lambda captures this row's image, so a click inserts exactly the bitmap
                    // that was shown, with no reload.
                    button.Click += (_, _) =>
                    {
                        CloseStickerPanel();
                        InsertSticker(image);
                    };

                    // Right-click custom stickers to move them to the front or delete them
                    // from the library (built-in packs stay untouched).
                    if (!string.IsNullOrWhiteSpace(customPath))
                    {
                        // The path is copied into a local so each menu item's handler keeps the
                        // path of its own sticker.
                        var path = customPath;
                        var menu = new ContextMenu();
                        var moveFront = new MenuItem
                        {
                            Header = LocalizationService.T("Cap.Sticker.MoveFirst")
                        };
                        moveFront.Click += (_, _) => MoveCustomStickerToFront(path);
                        var deleteItem = new MenuItem
                        {
                            Header = LocalizationService.T("Common.Delete")
                        };
                        deleteItem.Click += (_, _) => DeleteCustomSticker(path);
                        menu.Items.Add(moveFront);
                        menu.Items.Add(new Separator());
                        menu.Items.Add(deleteItem);
                        button.ContextMenu = menu;
                    }

                    // Buttons are added in enumeration order: built-in packs first, then custom
                    // stickers in the order set by EnumerateLibraryStickers.
                    StickerWrap.Children.Add(button);
                }

                // Let the batch paint before decoding the next one.
                await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                // After the yield the panel may have been closed or a newer refresh started, so
                // the loop stops before decoding the next batch.
                if (version != _stickerLoadVersion || !IsVisible || StickerPanel.Visibility != Visibility.Visible)
                {
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "StickerThumbnails");
        }
    }

    /// <summary>Built-in sticker filenames, paired with pack + optional custom path.</summary>
    private IEnumerable<(string Name, string Pack, string? CustomPath)> EnumerateLibraryStickers()
    {
        // Built-in stickers are yielded lazily per kind, and the Pack value is the kind name that
        // RefreshStickerPanel puts into the pack URI.
        foreach (var kind in StickerLibraryService.BuiltInKinds)
        {
            foreach (var name in StickerLibraryService.EnumerateBuiltIn(kind))
            {
                yield return (name, kind, null);
            }
        }

        // Custom paths are sorted by their position in FrontStickerImages, and paths not in that
        // list get int.MaxValue. OrderBy is stable, so those keep their stored order: with
        // StickerImages [a, b, c] and FrontStickerImages [c, a], the result is c, a, b.
        foreach (var path in (_settings.StickerImages ?? new List<string>()).OrderBy(p => _settings.FrontStickerImages.IndexOf(p) is var i and >= 0 ? i : int.MaxValue))
        {
            // Paths that are blank or whose file no longer exists are dropped here without being
            // removed from the settings.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                yield return (Path.GetFileName(path), "Custom", path);
            }
        }
    }

    /// <summary>
    /// Only paths still in the library can be moved, so a stale menu item from an older panel build
    /// does nothing.
    /// </summary>
    private void MoveCustomStickerToFront(string path)
    {
        if (!_settings.StickerImages.Contains(path))
        {
            return;
        }

        // Removing before inserting at index 0 keeps the front list free of duplicates; a sticker
        // moved twice simply ends up first again.
        _settings.FrontStickerImages.Remove(path);
        _settings.FrontStickerImages.Insert(0, path);
        _settingsStore.Save(_settings);
        RefreshStickerPanel(StickerSearchBox.Text);
    }

    private void DeleteCustomSticker(string path)
    {
        if (!_settings.StickerImages.Contains(path))
        {
            return;
        }

        // The path is removed from both lists before the stored file is deleted, so the ordering
        // list never keeps a path that is no longer in the library.
        _settings.StickerImages.Remove(path);
        _settings.FrontStickerImages.Remove(path);
        _settingsStore.DeleteStickerImage(path);
        _settingsStore.Save(_settings);
        RefreshStickerPanel(StickerSearchBox.Text);
    }

    private static System.Windows.Media.Imaging.BitmapSource? LoadPackImage(string uri)
    {
        try
        {
            // OnLoad reads the whole image during EndInit, and Freeze makes the bitmap immutable
            // so it can cross threads. Any failure, such as a bad URI or a missing resource,
            // returns null instead of throwing.
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(uri);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    private static System.Windows.Media.Imaging.BitmapSource? LoadFileImage(string? path)
    {
        try
        {
            // File.Exists returns false for null, so a null path also ends here with null before
            // the null-forgiving Uri constructor below is reached.
            if (!File.Exists(path))
            {
                return null;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the file fully at EndInit, so the file is not kept open afterwards;
            // PreservePixelFormat keeps the source's pixel format instead of letting WPF convert
            // it.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            bitmap.UriSource = new Uri(path!);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    private void UndoButton_Click(object sender, RoutedEventArgs e)
    {
        _undoStack.Undo();
    }

    private void RedoButton_Click(object sender, RoutedEventArgs e)
    {
        _undoStack.Redo();
    }

    /// <summary>
    /// Keeps the toolbar buttons in step with the undo stack, whether the change came from a
    /// button, a shortcut or a newly pushed action.
    /// </summary>
    private void OnUndoStackChanged()
    {
        UndoButton.IsEnabled = _undoStack.CanUndo;
        RedoButton.IsEnabled = _undoStack.CanRedo;
    }

    /// <summary>
    /// Called by the copy button and by the Enter and Ctrl+C shortcuts. The overlay closes only
    /// after the clipboard write succeeds; an empty render or a failed copy leaves it open.
    /// </summary>
    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        _captureSourceKey = "History.Src.Copy";
        var bitmap = RenderSelectedImage();
        if (bitmap == null)
        {
            return;
        }

        if (!TryCopyCapture(bitmap))
        {
            return;
        }
        // Auto-save runs only after a successful copy, and its failure is logged inside the helper
        // without stopping the close.
        TryAutoSaveSilent(bitmap);
        Close();
    }

    /// <summary>
    /// Copy the capture to the clipboard. A failure is shown and false returned,
    /// so that the caller keeps the capture open and the copy can be tried again.
    /// </summary>
    private bool TryCopyCapture(BitmapSource bitmap)
    {
        try
        {
            ClipboardImageService.SetImage(bitmap);
            return true;
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "Copy");
            MessageBox.Show(this, ex.Message, LocalizationService.T("History.Src.Copy"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Returns false both when auto-save is off and when saving fails, and never shows UI, so copy
    /// and tool switching are not interrupted.
    /// </summary>
    private bool TryAutoSaveSilent(BitmapSource bitmap)
    {
        if (!_settings.AutoSaveAfterCapture)
        {
            return false;
        }

        try
        {
            // Always use the system Pictures folder at copy time.
            var picturesFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            // The file path is built from the settings with the Pictures folder passed in; the
            // JPEG quality setting is passed on to the encoder.
            var filePath = OutputService.BuildDefaultFilePath(_settings, picturesFolder);
            OutputService.Save(bitmap, filePath, _settings.JpgQuality);
            return true;
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "AutoSave");
            return false;
        }
    }

    /// <summary>
    /// Saving writes either through the quick path or through the dialog, then copies to the
    /// clipboard and closes. The overlay stays open only when the render is empty, the dialog is
    /// cancelled or the dialog save fails.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        _captureSourceKey = "History.Src.Save";
        var bitmap = RenderSelectedImage();
        if (bitmap == null)
        {
            return;
        }

        // "Save" = silent quick-save when AutoSave is on and a default folder
        // exists; otherwise falls back to the dialog so the user can pick a path.
        var quickSave = _settings.AutoSaveAfterCapture &&
                        !string.IsNullOrWhiteSpace(_settings.DefaultSaveDirectory) &&
                        System.IO.Directory.Exists(_settings.DefaultSaveDirectory);

        // If the quick save throws, quickSave is reset to false so the same click falls through to
        // the dialog rather than losing the capture.
        if (quickSave)
        {
            try
            {
                var picturesFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                var filePath = OutputService.BuildDefaultFilePath(_settings, picturesFolder);
                OutputService.Save(bitmap, filePath, _settings.JpgQuality);
            }
            catch (Exception ex)
            {
                CrashLogger.Log(ex, "SilentSave");
                quickSave = false;
            }
        }

        if (!quickSave)
        {
            // The dialog's name and filter follow the configured format: with SaveFormat.Jpg the
            // filter index is 2 (JPEG, since WPF filter indexes start at 1), otherwise 1 (PNG).
            var ext = OutputService.GetExtensionFor(_settings.DefaultSaveFormat);
            var defaultName = OutputService.FormatFileName(
                _settings.FileNamePattern,
                DateTime.Now);
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = LocalizationService.T("Common.Save"),
                Filter = "PNG|*.png|JPEG|*.jpg",
                FileName = defaultName + ext,
                FilterIndex = _settings.DefaultSaveFormat == SaveFormat.Jpg ? 2 : 1,
                InitialDirectory = ResolveInitialSaveDirectory()
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            try
            {
                // The file name the user chose is passed unchanged, so the extension they typed or
                // picked decides what OutputService writes.
                OutputService.Save(bitmap, dialog.FileName, _settings.JpgQuality);
            }
            catch (Exception ex)
            {
                // The capture stays open so that another path can be chosen.
                CrashLogger.Log(ex, "Save");
                MessageBox.Show(this, ex.Message, LocalizationService.T("Common.Save"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Persist the chosen directory so next capture opens here.
            try
            {
                // GetDirectoryName returns null or empty for a bare root or a name without a
                // folder; in that case nothing is remembered.
                var dir = Path.GetDirectoryName(dialog.FileName);
                if (!string.IsNullOrEmpty(dir))
                {
                    _settings.LastSaveDirectory = dir;
                    // The directory is stored both in settings, which persist, and in
                    // OutputService's static field, which ResolveInitialSaveDirectory checks as a
                    // separate fallback.
                    OutputService.LastSaveDirectory = dir;
                    _settingsStore.Save(_settings);
                }
            }
            catch
            {
                // Ignore persistence failures; next save just re-prompts.
            }
        }

        try
        {
            // Save = "export-like" workflow from editor, also copies to clipboard
            // so the user doesn't have to press C separately.
            ClipboardImageService.SetImage(bitmap);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "AutoCopy");
            MessageBox.Show(this, ex.Message, LocalizationService.T("History.Src.Copy"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // The overlay closes even when the clipboard copy failed, because the image was already
        // written to disk.
        Close();
    }

    /// <summary>
    /// Decide where the Save dialog should open. Priority:
    /// 1. user-configured default (explicit preference, overrides others)
    /// 2. last directory stored in settings
    /// 3. directory remembered by the output service
    /// 4. OS Pictures folder
    /// </summary>
    private string? ResolveInitialSaveDirectory()
    {
        if (!string.IsNullOrWhiteSpace(_settings.DefaultSaveDirectory) &&
            Directory.Exists(_settings.DefaultSaveDirectory))
        {
            return _settings.DefaultSaveDirectory;
        }

        if (!string.IsNullOrWhiteSpace(_settings.LastSaveDirectory) &&
            Directory.Exists(_settings.LastSaveDirectory))
        {
            return _settings.LastSaveDirectory;
        }

        // Directory remembered at runtime by the output service.
        if (!string.IsNullOrWhiteSpace(OutputService.LastSaveDirectory) &&
            Directory.Exists(OutputService.LastSaveDirectory))
        {
            return OutputService.LastSaveDirectory;
        }

        // When no remembered or configured folder exists, the dialog opens in the user's Pictures
        // folder.
        return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
    }

    /// <summary>
    /// Pin hands its result to the owner through PinResult, PinResultLocation and _wasPinned, all
    /// set before Close so they can be read once the window has closed.
    /// </summary>
    private void PinButton_Click(object sender, RoutedEventArgs e)
    {
        _captureSourceKey = "History.Src.Pin";
        var bitmap = RenderSelectedImage();
        if (bitmap == null)
        {
            return;
        }

        // Place the pin window at the top-left of the selection.
        PinResultLocation = GetSelectionScreenPixelLocation(); // physical pixels, correct across mixed-DPI monitors
        PinResult = bitmap;
        _wasPinned = true;
        Close();
    }

    /// <summary>
    /// Programmatic pin trigger; behaves like the pin button.
    /// </summary>
    public void RequestPin()
    {
        PinButton_Click(this, new RoutedEventArgs());
    }

    private void LongShotButton_Click(object sender, RoutedEventArgs e)
    {
        // With no selection there is nothing to scroll-capture, so the overlay stays as it is.
        if (OverlayView.Selection.IsEmpty)
        {
            return;
        }

        var selection = OverlayView.Selection;
        // The overlay is hidden rather than closed while the long screenshot runs, so it does not
        // cover the area being captured while this window is still passed as the dialog's owner.
        Hide();
        var longScreenshot = new LongScreenshotWindow(selection, this);
        // Only a true dialog result with a non-null bitmap is copied, recorded and offered for
        // saving; cancelling goes straight to Close below.
        if (longScreenshot.ShowDialog() == true)
        {
            var resultBitmap = longScreenshot.Result;
            if (resultBitmap != null)
            {
                try
                {
                    ClipboardImageService.SetImage(resultBitmap);
                }
                catch (Exception ex)
                {
                    CrashLogger.Log(ex, "LongShot.Copy");
                    MessageBox.Show(ex.Message, LocalizationService.T("History.Src.Copy"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // History is recorded even if the clipboard copy failed, so the long screenshot is
                // not lost before the save prompt.
                AddLongScreenshotHistory(resultBitmap, selection);

                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = LocalizationService.T("Common.Save"),
                    Filter = "PNG|*.png|JPEG|*.jpg",
                    FileName = $"BelbeRex_{DateTime.Now:yyyyMMdd_HHmmss}.png",
                    InitialDirectory = ResolveInitialSaveDirectory()
                };

                if (dialog.ShowDialog() == true)
                {
                    System.Windows.Media.Imaging.BitmapEncoder encoder;
                    // Only a name ending in .jpg (any case) gets JPEG at quality 95; a .jpeg, .png
                    // or any other extension is written as PNG.
                    if (!Path.GetExtension(dialog.FileName).Equals(".jpg", StringComparison.OrdinalIgnoreCase))
                    {
                        encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    }
                    else
                    {
                        encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 95 };
                    }
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(resultBitmap));
                    try
                    {
                        // The using declaration disposes the stream at the end of the try block,
                        // so the file handle is released even when encoding throws.
                        using var fileStream = System.IO.File.Create(dialog.FileName);
                        encoder.Save(fileStream);
                    }
                    catch (Exception ex)
                    {
                        // The image is already on the clipboard and in the history.
                        CrashLogger.Log(ex, "LongScreenshot.Save");
                        MessageBox.Show(ex.Message, LocalizationService.T("Common.Save"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }
        // Close is reached on every path, whether the dialog was accepted, cancelled or the save
        // failed.
        Close();
    }

    private void AddLongScreenshotHistory(System.Windows.Media.Imaging.BitmapSource resultBitmap, Rect selection)
    {
        if (!_settings.EnableScreenshotHistory)
        {
            return;
        }

        try
        {
            // X and Y add the selection offset to the window position and round, so Left 100 and
            // selection X 20.6 give X 121. W and H come from the result bitmap's pixel size, which
            // for a long screenshot can be taller than the selection. Elements is 0 because the
            // stitched image carries no annotations.
            var entry = new Models.HistoryEntry
            {
                Time = DateTime.Now,
                X = (int)Math.Round(Left + selection.X),
                Y = (int)Math.Round(Top + selection.Y),
                W = resultBitmap.PixelWidth,
                H = resultBitmap.PixelHeight,
                Elements = 0,
                SourceKey = "History.Src.Long"
            };
            Services.HistoryStore.Shared.Enqueue(resultBitmap, entry);
        }
        catch (Exception ex)
        {
            Services.CrashLogger.Log(ex, "History.LongShot");
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void RecordButton_Click(object sender, RoutedEventArgs e)
    {
        if (OverlayView.Selection.IsEmpty)
        {
            return;
        }

        var selection = OverlayView.Selection; // capture before Close clears it
        // The event delegate is read into a local before Close, so the call after Close goes to
        // the handlers that were subscribed when the button was pressed.
        var record = RecordingRequested;
        Close();
        record?.Invoke(selection);
    }

    private void MoreToolsButton_Click(object sender, RoutedEventArgs e)
    {
        MoreToolsPopup.IsOpen = !MoreToolsPopup.IsOpen;
    }

    private void MoreToolsSubtitle_Click(object sender, RoutedEventArgs e)
    {
        CompleteCaptureAndOpen(SubtitleBarRequested);
    }

    private void MoreToolsBatch_Click(object sender, RoutedEventArgs e)
    {
        CompleteCaptureAndOpen(BatchWatermarkRequested);
    }

    private void MoreToolsBoard_Click(object sender, RoutedEventArgs e)
    {
        CompleteCaptureAndOpen(DrawingBoardRequested);
    }

    /// <summary>
    /// Confirm the current selection before opening another tool: copy the
    /// rendered capture to the clipboard (+ silent-save if AutoSave is enabled)
    /// so the region isn't lost when we swap surfaces, then invoke the callback.
    /// </summary>
    private void CompleteCaptureAndOpen(Action? callback)
    {
        // The popup is closed first so it does not stay open over whatever the callback opens.
        MoreToolsPopup.IsOpen = false;

        if (!OverlayView.Selection.IsEmpty)
        {
            var bitmap = RenderSelectedImage();
            if (bitmap != null)
            {
                // A failed copy keeps the overlay open and skips the callback, so the user can
                // retry before the selection is gone. A null render or an empty selection still
                // closes and opens the tool.
                if (!TryCopyCapture(bitmap))
                {
                    return;
                }
                TryAutoSaveSilent(bitmap);
            }
        }

        Close();
        callback?.Invoke();
    }

    /// <summary>
    /// Preview handling runs before ordinary KeyDown handlers, so anything marked handled here does
    /// not reach Window_KeyDown. With an empty selection every key falls through to Window_KeyDown.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);

        // When the text-edit popup is open, let it own keyboard focus cleanly.
        if (TextEditPopup.IsOpen || OverlayView.Selection.IsEmpty)
        {
            return;
        }

        // Delete removes the selected text annotation while the text tool is active,
        // unless a TextBox owns the focus.
        if (e.Key == Key.Delete &&
            Keyboard.FocusedElement is not TextBox &&
            _activeTool == AnnotationTool.Text)
        {
            // The selection is copied into a local so the undo callback checks this annotation
            // even if _selectedText changes later.
            var existingText = _selectedText;
            if (existingText != null && _annotations.Contains(existingText))
            {
                // The callback given to the action clears _selectedText only when that annotation
                // is no longer in the list (after removal, not after an undo that restores it),
                // then redraws.
                _undoStack.Push(new RemoveAnnotationAction<Annotation>(
                    _annotations,
                    existingText,
                    () =>
                    {
                        if (!_annotations.Contains(existingText))
                        {
                            if (_selectedText == existingText)
                            {
                                _selectedText = null;
                            }
                        }
                        UpdateOverlay();
                    }));
                e.Handled = true;
                return;
            }
        }

        // Enter copies the annotated selection, same as the copy button.
        if (e.Key == Key.Enter)
        {
            // Enter is marked handled here, so while the selection exists it copies once and is
            // not also handled by the Enter branch in Window_KeyDown.
            CopyButton_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        // Escape closes the overlay.
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Keys are checked in a fixed order: magnifier keys, then text popup, Escape, undo and redo,
    /// copy, save, pin, Enter, Delete, tool letters and finally arrow nudging. Each earlier branch
    /// returns, so, for example, C while the magnifier shows copies a color and never reaches
    /// Ctrl+C.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Color picker: Shift toggles the hex/rgb format, C copies the pixel
        // color under the cursor.
        if (OverlayView.MagnifierPoint is { } magnifierPoint)
        {
            // Shift is ignored while a selection is being dragged, so holding it during a drag
            // does not switch the color format.
            if ((e.Key == Key.LeftShift || e.Key == Key.RightShift) && !_isSelecting)
            {
                OverlayView.MagnifierHex = !OverlayView.MagnifierHex;
                OverlayView.InvalidateVisual();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.C)
            {
                var hover = OverlayView.GetColorAt(magnifierPoint);
                // A pixel of R 255, G 128, B 0 is copied as "#FF8000" in hex mode and as "rgb(255,
                // 128, 0)" otherwise.
                var text = OverlayView.MagnifierHex
                    ? $"#{hover.R:X2}{hover.G:X2}{hover.B:X2}"
                    : $"rgb({hover.R}, {hover.G}, {hover.B})";
                try
                {
                    Clipboard.SetText(text);
                }
                catch
                {
                    // Clipboard may be locked momentarily; harmless.
                }
                // The toast is shown even when the clipboard call threw.
                ShowColorCopiedToast();
                e.Handled = true;
                return;
            }
        }

        // While the text popup is open, only Escape is handled here: it closes the popup.
        if (TextEditPopup.IsOpen)
        {
            // Every other key returns unhandled here, so the popup's text box receives it and
            // overlay shortcuts do not fire while typing.
            if (e.Key == Key.Escape)
            {
                TextEditPopup.IsOpen = false;
                e.Handled = true;
            }
            return;
        }

        // Standard overlay keys are handled here rather than in key bindings,
        // which drawing handlers can swallow.
        if (e.Key == Key.Escape)
        {
            Close();
            return;
        }

        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

        // Undo / Redo.
        if (ctrl && e.Key == Key.Z && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            _undoStack.Undo();
            e.Handled = true;
            return;
        }

        if (ctrl &&
            (e.Key == Key.Y ||
             (e.Key == Key.Z && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))))
        {
            _undoStack.Redo();
            e.Handled = true;
            return;
        }

        if (ctrl && e.Key == Key.C)
        {
            CopyButton_Click(this, new RoutedEventArgs());
            return;
        }

        if (ctrl && e.Key == Key.S)
        {
            SaveButton_Click(this, new RoutedEventArgs());
            return;
        }

        // F3 and F4 both pin the selection.
        if (e.Key == Key.F3 || e.Key == Key.F4)
        {
            PinButton_Click(this, new RoutedEventArgs());
            return;
        }

        // Enter copies, but only when a selection exists.
        if (e.Key == Key.Enter || e.Key == Key.Return)
        {
            // With no selection, Enter falls through to the checks below instead of copying.
            if (!OverlayView.Selection.IsEmpty)
            {
                CopyButton_Click(this, new RoutedEventArgs());
                return;
            }
        }

        if (e.Key == Key.Delete)
        {
            // First try to delete a selected sticker
            if (_selectedSticker != null)
            {
                // The sticker is copied into a local so the undo callback tests this sticker. The
                // callback clears the selection only while it is absent from _stickers, so a later
                // undo that restores it does not lose the selection twice.
                var sticker = _selectedSticker;
                _undoStack.Push(new RemoveAnnotationAction<StickerElement>(
                    _stickers, sticker, () =>
                    {
                        if (!_stickers.Contains(sticker))
                        {
                            _selectedSticker = null;
                        }
                        UpdateOverlay();
                    }));
                e.Handled = true;
                return;
            }
            // Markers are checked only when no sticker is selected, so one Delete press removes at
            // most one item.
            if (_selectedMarker != null)
            {
                var marker = _selectedMarker;
                _undoStack.Push(new RemoveAnnotationAction<NumberMarker>(
                    _markers, marker, () =>
                    {
                        if (_markers.Count == 0 || !_markers.Contains(marker))
                        {
                            _selectedMarker = null;
                        }
                        UpdateOverlay();
                    }));
                return;
            }
        }

        // Letter shortcuts switch the active tool once a selection exists.
        if (!ctrl &&
            !OverlayView.Selection.IsEmpty &&
            !(Keyboard.FocusedElement is System.Windows.Controls.TextBox))
        {
            switch (e.Key)
            {
                case Key.P: SelectTool(AnnotationTool.Pen);       e.Handled = true; return;
                case Key.H: SelectTool(AnnotationTool.Highlight); e.Handled = true; return;
                case Key.A: SelectTool(AnnotationTool.Arrow);     e.Handled = true; return;
                case Key.R: SelectTool(AnnotationTool.Rectangle); e.Handled = true; return;
                case Key.E: SelectTool(AnnotationTool.Ellipse);   e.Handled = true; return;
                case Key.M: SelectTool(AnnotationTool.Mosaic);    e.Handled = true; return;
                case Key.T: SelectTool(AnnotationTool.Text);      e.Handled = true; return;
            }
        }

        // Arrow keys nudge the selection.
        if (!OverlayView.Selection.IsEmpty && TryMoveSelectionByKeyboard(e.Key, Keyboard.Modifiers))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Transient "颜色已复制" pill near the magnifier (color picker mode), so a C
    /// copy gives feedback without closing the overlay. Auto-hides.
    /// </summary>
    private void ShowColorCopiedToast()
    {
        OverlayView.ShowColorCopied = true;
        OverlayView.InvalidateVisual();
        // The timer is created once and reused for later copies.
        _colorToastTimer ??= new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1500)
        };
        // Removing the handler before adding it keeps exactly one subscription however many times
        // the toast is shown.
        _colorToastTimer.Tick -= ColorToastTick;
        _colorToastTimer.Tick += ColorToastTick;
        // Stopping before starting restarts the 1500 ms interval, so a second copy within that
        // time keeps the toast up for a full interval from the latest copy.
        _colorToastTimer.Stop();
        _colorToastTimer.Start();
    }

    private void ColorToastTick(object? sender, EventArgs e)
    {
        // The timer is stopped on its first tick, so it works as a one-shot hide until the next
        // copy starts it again.
        _colorToastTimer?.Stop();
        OverlayView.ShowColorCopied = false;
        OverlayView.InvalidateVisual();
    }
}
