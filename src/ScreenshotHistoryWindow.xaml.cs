/*
 * Shows saved screenshot history as a paged gallery of thumbnail cards built in code, with
 * preview, copy to clipboard, save-as and delete actions on each card. Every change goes through
 * Refresh, which rebuilds the whole gallery. Filter and page-size changes, page buttons, deletes
 * and the store's Changed notifications all call it. Refresh reloads the store list, drops stale
 * selections, applies the date filter, clamps the page index and builds the cards again. Without
 * the UnlimitedHistory feature, only the five newest entries are usable, and the rest show dimmed
 * with an unlock badge. Checked ids persist across pages and drive the batch delete button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelbeRex.Models;
using BelbeRex.Services;

namespace BelbeRex;

/// <summary>最近截图：缩略图画廊，支持「使用 / 另存 / 删除」。</summary>
public partial class ScreenshotHistoryWindow : Window
{
    private readonly HistoryStore _store;
    /// <summary>
    /// Ids checked on any page, kept across page and filter changes until deleted, cleared, or
    /// pruned by Refresh when the entry no longer exists.
    /// </summary>
    private readonly HashSet<string> _selectedIds = new();
    /// <summary>
    /// Starting value only; PageSize_Changed replaces it from the selected combo item's Tag.
    /// </summary>
    private int _pageSize = 20;
    private int _pageIndex;
    /// <summary>
    /// True while the Loaded handler sets the initial combo selections, so Filter_Changed and
    /// PageSize_Changed return early and only one Refresh runs at startup.
    /// </summary>
    private bool _loading;

    /// <summary>应用内通知保存、删除或恢复历史时用于即时刷新列表。</summary>
    public void RefreshHistory()
    {
        // Before Loaded there is nothing to refresh, and Loaded does its own first Refresh;
        // passing false keeps the current scroll position.
        if (IsLoaded)
            Refresh(false);
    }

    /// <summary>注册到历史服务的通知入口，窗口关闭时注销，避免关闭后的旧窗口继续收事件。</summary>
    private void Store_Changed(object? sender, EventArgs e)
    {
        // Avoids queuing work onto a dispatcher that is shutting down.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;

        // Queues the refresh onto this window's dispatcher, so the handler works whichever thread
        // raises Changed.
        Dispatcher.BeginInvoke(RefreshHistory);
    }
    public ScreenshotHistoryWindow(HistoryStore store)
    {
        _store = store;
        InitializeComponent();
        _store.Changed += Store_Changed;
        // Unsubscribes on close so the store stops calling back into a closed window.
        Closed += (_, _) => _store.Changed -= Store_Changed;
        Loaded += (_, _) =>
        {
            _loading = true;
            BuildDateFilter();
            // Because _loading is still set, PageSize_Changed returns early here and _pageSize
            // keeps its initial 20 until the user picks another size.
            PageSizeCombo.SelectedIndex = 0;
            _loading = false;
            Refresh(true);
        };
    }

    /// <summary>
    /// ApplyDateFilter switches on the Tag, not the localized text: "0" means all, "today" means
    /// the calendar day, and "7" and "30" are day counts.
    /// </summary>
    private void BuildDateFilter()
    {
        DateFilter.Items.Add(new ComboBoxItem { Content = LocalizationService.T("History.Date.All"), Tag = "0" });
        DateFilter.Items.Add(new ComboBoxItem { Content = LocalizationService.T("History.Date.Today"), Tag = "today" });
        DateFilter.Items.Add(new ComboBoxItem { Content = LocalizationService.T("History.Date.7"), Tag = "7" });
        DateFilter.Items.Add(new ComboBoxItem { Content = LocalizationService.T("History.Date.30"), Tag = "30" });
        DateFilter.SelectedIndex = 0;
    }

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        _pageIndex = 0;
        Refresh(true);
    }

    private void PageSize_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // A missing or unparsable tag leaves the previous page size, but the page still resets to
        // the first.
        if (PageSizeCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag && int.TryParse(tag, out var n))
            _pageSize = n;
        _pageIndex = 0;
        Refresh(true);
    }

    private void Refresh(bool scrollToTop = false)
    {
        Gallery.Children.Clear();
        var all = _store.List();
        // Drops ids of entries removed elsewhere, so the batch delete count only covers entries
        // that still exist.
        _selectedIds.RemoveWhere(id => all.All(e => e.Id != id));
        var filtered = ApplyDateFilter(all);

        // For example, 45 filtered entries at 20 per page gives ceiling(2.25) = 3 pages; with 0
        // entries Max keeps it at 1, so the clamp range stays valid.
        var totalPages = Math.Max(1, (int)Math.Ceiling(filtered.Count / (double)_pageSize));
        // Clamping lets NextPage_Click increment without checks and handles a shrinking list:
        // index 2 after deletes leave 2 pages becomes 1.
        _pageIndex = Math.Clamp(_pageIndex, 0, totalPages - 1);
        var page = filtered.Skip(_pageIndex * _pageSize).Take(_pageSize).ToList();

        // The count reflects every stored entry, not just those passing the date filter.
        CountText.Text = LocalizationService.T("History.Count", all.Count);
        EmptyHint.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        PageText.Text = filtered.Count == 0 ? "" : $"第 {_pageIndex + 1} 页 / 共 {totalPages} 页";
        PrevButton.IsEnabled = _pageIndex > 0;
        NextButton.IsEnabled = _pageIndex < totalPages - 1;
        UpdateBatchDeleteButton();

        var hasPro = LicenseService.IsFeatureUnlocked(PaidFeature.UnlimitedHistory);
        // The free set is the five newest entries of the whole list, chosen before filtering and
        // paging, so a filtered page can show only locked cards.
        var freeUsable = all.OrderByDescending(x => x.Time).Take(5).Select(x => x.Id).ToHashSet();

        foreach (var e in page)
        {
            var usable = hasPro || freeUsable.Contains(e.Id);
            Gallery.Children.Add(BuildCard(e, usable));
        }

        if (scrollToTop)
            GalleryScroll.ScrollToTop();
    }

    private List<HistoryEntry> ApplyDateFilter(List<HistoryEntry> list)
    {
        // With no selection the tag defaults to "0", which returns the list unfiltered.
        var tag = (DateFilter.SelectedItem as ComboBoxItem)?.Tag as string ?? "0";
        // "today" compares calendar dates, while "7" and "30" are rolling windows from the current
        // time: at 15:00, "7" keeps entries from 15:00 seven days earlier onward.
        return tag switch
        {
            "today" => list.Where(e => e.Time.Date == DateTime.Today).ToList(),
            "7"     => list.Where(e => e.Time >= DateTime.Now.AddDays(-7)).ToList(),
            "30"    => list.Where(e => e.Time >= DateTime.Now.AddDays(-30)).ToList(),
            _       => list,
        };
    }

    private Border BuildCard(HistoryEntry e, bool usable)
    {
        // Only the thumbnail loads here; the full image is loaded on demand by PreviewEntry,
        // UseEntry and SaveEntry.
        var thumb = _store.LoadThumb(e);
        // 只有允许使用的记录才触发完整编辑图还原；锁定卡片仍保持轻量缩略图。
        var img = new Image
        {
            Source = thumb,
            Stretch = Stretch.Uniform,
            Height = 120,
            Opacity = usable ? 1.0 : 0.3,
        };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);

        var imageHost = new Grid
        {
            Height = 120,
            Margin = new Thickness(0, 0, 0, 8),
            Cursor = Cursors.Hand
        };
        // Clicks that start inside the selection checkbox are ignored, so toggling selection does
        // not open a preview. Setting Handled stops the click from bubbling to the locked card's
        // own handler, so the prompt opens once.
        imageHost.MouseLeftButtonUp += (_, args) =>
        {
            if (IsInsideCheckBox(args.OriginalSource as DependencyObject))
                return;
            if (usable)
                PreviewEntry(e);
            else
                ShowProPrompt();
            args.Handled = true;
        };
        imageHost.Children.Add(img);

        // The Tag carries the entry id so the shared SelectionCheck_Changed handler knows which
        // entry was toggled.
        var selectionCheck = new CheckBox
        {
            IsChecked = _selectedIds.Contains(e.Id),
            Tag = e.Id,
            Width = 24,
            Height = 24,
            Margin = new Thickness(6),
            Padding = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Background = Brushes.White,
            Cursor = Cursors.Hand,
            ToolTip = LocalizationService.T("History.Select")
        };
        // The handlers are attached after IsChecked is set in the initializer, so restoring the
        // checked state does not re-enter the handler.
        selectionCheck.Checked += SelectionCheck_Changed;
        selectionCheck.Unchecked += SelectionCheck_Changed;

        // Locked cards get a translucent dark layer with a centered unlock badge, stacked above
        // the image in the same Grid.
        if (!usable)
        {
            imageHost.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(70, 15, 15, 20)),
                Child = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(0x16, 0x77, 0xFF)),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(12, 5, 12, 5),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = LocalizationService.T("History.Unlock"),
                        Foreground = Brushes.White,
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                    }
                }
            });
        }

        // Added last so it draws above the image and the lock overlay and stays clickable.
        imageHost.Children.Add(selectionCheck);

        var meta = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        meta.Children.Add(Line(e.Time.ToString("yyyy-MM-dd HH:mm:ss"), "#111827", true));
        meta.Children.Add(Line($"{LocalizationService.T("History.Size")}: {e.W} x {e.H}", "#334155", false));
        // SourceKey is itself passed through the localizer as a key.
        meta.Children.Add(Line($"{LocalizationService.T("History.Src")}: {LocalizationService.T(e.SourceKey)}    {LocalizationService.T("History.Elements")}: {e.Elements}", "#475569", false));

        var btns = new StackPanel { Orientation = Orientation.Horizontal };
        // Locked entries keep a delete button, so they can still be removed without unlocking.
        if (usable)
        {
            btns.Children.Add(MakeBtn("History.Use", () => UseEntry(e)));
            btns.Children.Add(MakeBtn("History.Save", () => SaveEntry(e)));
            btns.Children.Add(MakeBtn("History.Delete", () => DeleteEntry(e)));
        }
        else
        {
            btns.Children.Add(MakeBtn("History.UnlockBtn", ShowProPrompt));
            btns.Children.Add(MakeBtn("History.Delete", () => DeleteEntry(e)));
        }

        var panel = new StackPanel();
        panel.Children.Add(imageHost);
        panel.Children.Add(meta);
        panel.Children.Add(btns);

        var card = new Border
        {
            Width = 270,
            Margin = new Thickness(0, 0, 10, 14),
            Padding = new Thickness(10),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE4, 0xE7, 0xEC)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = panel
        };

        if (!usable)
        {
            card.Cursor = Cursors.Hand;
            // Any click on a locked card opens the upgrade prompt, except clicks that come from
            // the selection checkbox.
            card.MouseLeftButtonUp += (_, args) =>
            {
                if (!IsInsideCheckBox(args.OriginalSource as DependencyObject))
                    ShowProPrompt();
            };
        }
        return card;
    }

    private void SelectionCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores senders that are not a CheckBox with a string id in Tag.
        if (sender is not CheckBox check || check.Tag is not string id) return;
        if (check.IsChecked == true)
            _selectedIds.Add(id);
        else
            _selectedIds.Remove(id);
        UpdateBatchDeleteButton();
        // Marks the routed Checked/Unchecked event handled so it stops bubbling.
        e.Handled = true;
    }

    private void UpdateBatchDeleteButton()
    {
        // Returns early if the named button is not available.
        if (BatchDeleteButton is null) return;
        BatchDeleteButton.IsEnabled = _selectedIds.Count > 0;
        BatchDeleteButton.Content = _selectedIds.Count > 0
            ? LocalizationService.T("History.DeleteSelectedCount", _selectedIds.Count)
            : LocalizationService.T("History.DeleteSelected");
    }

    private static bool IsInsideCheckBox(DependencyObject? source)
    {
        // Walks up the visual tree from the click source and returns true at the first CheckBox
        // ancestor.
        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is CheckBox)
                return true;
        }
        return false;
    }

    private void PreviewEntry(HistoryEntry e)
    {
        // If the full image cannot be loaded, it shows a warning and the overlay stays hidden.
        var full = _store.LoadFull(e);
        if (full is null) { MessageBox.Show(this, LocalizationService.T("History.LoadFail"), LocalizationService.T("History.Title"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        PreviewImage.Source = full;
        PreviewScroll.ScrollToTop();
        PreviewTitle.Text = $"{LocalizationService.T("History.Preview")}  {e.W} x {e.H}";
        PreviewOverlay.Visibility = Visibility.Visible;
    }

    private void HidePreview()
    {
        PreviewOverlay.Visibility = Visibility.Collapsed;
        // Clearing the source drops the overlay's reference to the full-size image.
        PreviewImage.Source = null;
    }

    private void ClosePreview_Click(object sender, RoutedEventArgs e) => HidePreview();

    private void PreviewOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => HidePreview();

    /// <summary>
    /// Clicks inside the preview panel are marked handled so they do not reach the overlay and
    /// close it; only backdrop clicks close the preview.
    /// </summary>
    private void PreviewPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        // Escape closes an open preview first; only a second Escape closes the window.
        if (PreviewOverlay.Visibility == Visibility.Visible)
            HidePreview();
        else
            Close();
        e.Handled = true;
    }

    /// <summary>
    /// The color string is parsed through ColorConverter into a new brush for each line.
    /// </summary>
    private static TextBlock Line(string text, string color, bool bold) => new()
    {
        Text = text,
        FontSize = bold ? 14 : 12.5,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)),
        Margin = new Thickness(0, 1, 0, 1),
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    private Button MakeBtn(string key, Action onClick)
    {
        var b = new Button
        {
            Content = LocalizationService.T(key),
            Height = 28,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0, 0, 6, 0),
            Cursor = Cursors.Hand
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>把完整图放进剪贴板（不自动打开编辑器，由用户自己 Ctrl+V 或再开截图）。</summary>
    private void UseEntry(HistoryEntry e)
    {
        var full = _store.LoadFull(e);
        if (full is null) { MessageBox.Show(this, LocalizationService.T("History.LoadFail"), LocalizationService.T("History.Title"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        try
        {
            ClipboardImageService.SetImage(full);
            CountText.Text = LocalizationService.T("History.Copied");
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "History.Use");
            MessageBox.Show(this, ex.Message, LocalizationService.T("History.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SaveEntry(HistoryEntry e)
    {
        var full = _store.LoadFull(e);
        // Unlike preview and use, a failed load returns here without a message.
        if (full is null) return;

        // The suggested name always ends in .png. The start folder is the last save folder when it
        // is non-blank and still exists, otherwise the user's Pictures folder.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = LocalizationService.T("History.Save"),
            Filter = "PNG|*.png|JPEG|*.jpg",
            FileName = $"BelbeRex_{e.Time:yyyyMMdd_HHmmss}.png",
            InitialDirectory = !string.IsNullOrWhiteSpace(OutputService.LastSaveDirectory)
                && System.IO.Directory.Exists(OutputService.LastSaveDirectory)
                ? OutputService.LastSaveDirectory
                : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            OutputService.Save(full, dlg.FileName, 95);
            var dir = System.IO.Path.GetDirectoryName(dlg.FileName);
            // The folder is remembered only after Save returns without throwing.
            if (!string.IsNullOrEmpty(dir)) OutputService.LastSaveDirectory = dir;
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "History.Save");
            MessageBox.Show(this, ex.Message, LocalizationService.T("History.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void DeleteEntry(HistoryEntry e)
    {
        // Removed from the selection before deleting, so the batch delete count never includes a
        // deleted entry.
        _selectedIds.Remove(e.Id);
        _store.Delete(e.Id);
        Refresh(true);
    }

    private void BatchDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedIds.Count == 0) return;
        var result = MessageBox.Show(this, LocalizationService.T("History.DeleteSelectedConfirm", _selectedIds.Count),
            LocalizationService.T("History.Title"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        // The whole selection set is passed in and cleared only after the store call returns.
        _store.DeleteMany(_selectedIds);
        _selectedIds.Clear();
        Refresh(true);
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(this, LocalizationService.T("History.ClearConfirm"), LocalizationService.T("History.Title"),
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;
        _store.Clear();
        _selectedIds.Clear();
        // Resets to the first page, since the list is now empty.
        _pageIndex = 0;
        Refresh(true);
    }

    private void PrevPage_Click(object sender, RoutedEventArgs e)
    {
        if (_pageIndex <= 0) return;
        _pageIndex--;
        Refresh(true);
    }

    private void NextPage_Click(object sender, RoutedEventArgs e)
    {
        // No upper bound check is needed here; Refresh clamps the index to the last page.
        _pageIndex++;
        Refresh(true);
    }

    /// <summary>
    /// Both locked-card clicks and the unlock button route here, always for the UnlimitedHistory
    /// feature.
    /// </summary>
    private void ShowProPrompt() => UpgradePromptService.Show(this, PaidFeature.UnlimitedHistory);
}
