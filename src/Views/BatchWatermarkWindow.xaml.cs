/*
 * Manages a list of source image paths and stamps one chosen watermark template onto each image,
 * saving the results as PNG or JPG in an output folder. Paths arrive through the file and folder
 * dialogs or from outside via AddSources, and every route goes through AddPaths, which skips
 * duplicates and applies the license limit. The preview and the final save share
 * RenderWatermarked, so both read the same selected template and size slider. Start_Click
 * processes a snapshot of the list one file at a time and awaits a short delay after each file so
 * progress can repaint.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using BelbeRex.Models;
using BelbeRex.Services;

namespace BelbeRex;

/// <summary>
/// Пакетна обробка фото з тими самими 3 типами водяних знаків із шаблонів.
/// Вивід тільки PNG або JPG (OutputService вибирає кодек за розширенням).
/// Розмір водяного знака масштабується до ширини кожного конкретного зображення.
/// </summary>
public partial class BatchWatermarkWindow : Window
{
    /// <summary>
    /// Only AddFolder_Click uses this list; extensions are lowercased before the lookup, so ".JPG"
    /// also matches.
    /// </summary>
    private static readonly string[] SupportedExtensions =
        { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp" };

    /// <summary>
    /// Bound to FileList, and every change refreshes the count label; AddPaths keeps the paths
    /// unique, ignoring case.
    /// </summary>
    private readonly ObservableCollection<SourceImage> _files = [];

    public BatchWatermarkWindow(WatermarkSettings settings)
    {
        InitializeComponent();
        FileList.ItemsSource = _files;
        // An empty collection raises no event, so the count is also set explicitly at the end of
        // the constructor.
        _files.CollectionChanged += (_, _) => UpdateCount();

        // Лімітуємо шаблони так само, як у головному вікні (Community).
        bool templatesLocked = !LicenseService.IsFeatureUnlocked(PaidFeature.WatermarkTemplates);
        var templates = new List<TemplateItem>();
        // When templates are locked, Take(1) keeps only the first template of each kind, so at
        // most three entries appear; otherwise int.MaxValue takes them all.
        foreach (var t in settings.TextTemplates.Take(templatesLocked ? 1 : int.MaxValue))
            templates.Add(new TemplateItem { Display = "[" + LocalizationService.T("Cap.Lbl.Text") + "] " + t.Name, Template = t });
        foreach (var t in settings.ImageTemplates.Take(templatesLocked ? 1 : int.MaxValue))
            templates.Add(new TemplateItem { Display = "[" + LocalizationService.T("Cap.Lbl.Image") + "] " + t.Name, Template = t });
        foreach (var t in settings.DateTimeTemplates.Take(templatesLocked ? 1 : int.MaxValue))
            templates.Add(new TemplateItem { Display = "[" + LocalizationService.T("Cap.Lbl.Date") + "] " + t.Name, Template = t });
        TemplateCombo.ItemsSource = templates;
        if (templates.Count > 0) TemplateCombo.SelectedIndex = 0;

        UpdateCount();
    }

    /// <summary>
    /// Null when the combo is empty or nothing is selected; UpdatePreview and Start_Click both
    /// check this before rendering.
    /// </summary>
    private WatermarkTemplate? SelectedTemplate => (TemplateCombo.SelectedItem as TemplateItem)?.Template;

    private void UpdateCount() => CountText.Text = LocalizationService.T("Batch.Count", _files.Count);

    // ---------- Файли ----------

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = LocalizationService.T("Batch.AddFiles"),
            Multiselect = true,
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|All files|*.*"
        };
        // No license check here: AddPaths enforces the one-file limit.
        if (dlg.ShowDialog(this) == true) AddPaths(dlg.FileNames);
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        if (!LicenseService.IsFeatureUnlocked(PaidFeature.BatchWatermark))
        {
            ShowProPrompt();
            return;
        }
        var dlg = new OpenFolderDialog { Title = LocalizationService.T("Batch.AddFolder") };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // EnumerateFiles is lazy and scans no subfolders, so access errors surface while
            // AddPaths iterates, which still happens inside this try.
            var files = Directory.EnumerateFiles(dlg.FolderName, "*.*", SearchOption.TopDirectoryOnly)
                .Where(f => SupportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
            AddPaths(files);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "Batch.AddFolder");
        }
    }

    /// <summary>Додає файли до списку джерел.</summary>
    public void AddSources(IEnumerable<string> paths) => AddPaths(paths);

    private void AddPaths(IEnumerable<string> paths)
    {
        // Snapshot of the current paths; strings are compared as given, ignoring case, with no
        // path normalisation.
        var existing = _files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Для non-Pro додаємо тільки одне зображення на всю сесію пакетної програми.
        int limit = LicenseService.IsFeatureUnlocked(PaidFeature.BatchWatermark) ? int.MaxValue : 1;
        bool limitHit = false;
        foreach (string p in paths)
        {
            if (existing.Contains(p)) continue;
            // Duplicates are skipped before this check, so re-adding the same file never prompts.
            // Example: locked, one file already listed, two new paths give no additions and one
            // prompt.
            if (_files.Count >= limit) { limitHit = true; break; }
            existing.Add(p);
            _files.Add(new SourceImage { Path = p });
        }

        // Auto-selects the first file so a preview shows without an extra click.
        if (FileList.SelectedItem is null && _files.Count > 0)
            FileList.SelectedIndex = 0;

        if (limitHit) ShowProPrompt();
    }

    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first because removing items from _files changes SelectedItems
        // during enumeration.
        foreach (var item in FileList.SelectedItems.Cast<SourceImage>().ToList())
            _files.Remove(item);
    }

    private void FileList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Delete — видалити вибране. Ctrl+A — вибрати все.
        if (e.Key == Key.Delete)
        {
            // Reuses the button handler; e.Handled keeps the list from also processing the key.
            RemoveSelected_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            FileList.SelectAll();
            e.Handled = true;
        }
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        _files.Clear();
        // Reset by hand, because UpdatePreview returns early when nothing is selected and would
        // leave the old image.
        PreviewImage.Source = null;
        PreviewHint.Visibility = Visibility.Visible;
    }

    // ---------- Preview / Параметри ----------

    private void FileList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePreview();
    private void Template_Changed(object sender, SelectionChangedEventArgs e) => UpdatePreview();

    private void Size_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // SizeText can still be null while the XAML is loading and the slider sets its first
        // value.
        if (SizeText is not null) SizeText.Text = $"{SizeSlider.Value:0.0}x";
        UpdatePreview();
    }

    private void ChooseOutput_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = LocalizationService.T("Batch.OutDir") };
        // Pre-fills the dialog only with a folder that still exists.
        if (!string.IsNullOrWhiteSpace(OutputBox.Text) && Directory.Exists(OutputBox.Text))
            dlg.InitialDirectory = OutputBox.Text;
        if (dlg.ShowDialog(this) == true)
            OutputBox.Text = dlg.FolderName;
    }

    private void UpdatePreview()
    {
        var src = FileList.SelectedItem as SourceImage;
        // Returns without touching the current preview, so it keeps showing the last render.
        if (src is null || SelectedTemplate is null) return;

        try
        {
            // The preview decodes at 900 px width, and the watermark scale is derived from that
            // same width, so its proportions match the full-size output.
            var rendered = RenderWatermarked(src.Path, previewMaxWidth: 900);
            PreviewImage.Source = rendered;
            PreviewHint.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "Batch.Preview");
            PreviewImage.Source = null;
            PreviewHint.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Накладає обраний водяний знак на зображення і повертає композитний BitmapSource —
    /// і для превʼю (з обмеженням по ширині), і для збереження (в оригінальному розмірі).
    /// </summary>
    private BitmapSource RenderWatermarked(string path, int previewMaxWidth = 0)
    {
        // With previewMaxWidth at 0 the image loads at its native size, which is the case for
        // saving.
        var source = LoadImage(path, previewMaxWidth);
        int w = source.PixelWidth;
        int h = source.PixelHeight;

        // The null-forgiving operator relies on both callers checking SelectedTemplate first.
        var template = ScaleTemplateForImage(SelectedTemplate!, w);

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawImage(source, new Rect(0, 0, w, h));
            WatermarkRenderer.DrawWatermark(dc, new Rect(0, 0, w, h), template);
        }

        // At 96 DPI one device-independent unit equals one pixel, so the w×h rectangles above map
        // to the image pixels one to one.
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>Завантажити зображення; decodeWidth &gt; 0 включає decode-downscale (тільки для превʼю).</summary>
    private static BitmapSource LoadImage(string path, int decodeWidth)
    {
        var bm = new BitmapImage();
        bm.BeginInit();
        // OnLoad reads the whole file during EndInit, so the source file is not kept open after
        // loading.
        bm.CacheOption = BitmapCacheOption.OnLoad;
        bm.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        if (decodeWidth > 0) bm.DecodePixelWidth = decodeWidth;
        bm.UriSource = new Uri(path);
        bm.EndInit();
        bm.Freeze();
        return bm;
    }

    /// <summary>
    /// Водяний знак проектований під ширину 1000 пікселів вихідного макета;
    /// домножуємо його Scale на (ширина зображення / 1000) і на Size-множник.
    /// </summary>
    private WatermarkTemplate ScaleTemplateForImage(WatermarkTemplate template, int imageWidth)
    {
        // Example: a 3000 px image with the slider at 1.0 gives 3.0; a 200 px image at 0.3 gives
        // 0.06, which is clamped to 0.1. Working on a clone leaves the stored template unchanged.
        double sizeFactor = Math.Max(0.1, imageWidth / 1000.0 * SizeSlider.Value);
        var t = template.Clone();
        t.Scale *= sizeFactor;
        return t;
    }

    // ---------- Запуск ----------

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        string title = LocalizationService.T("Batch.Title");
        // Без Pro пакетна обробка доступна лише для одного файлу.
        if (_files.Count > 1 && !LicenseService.IsFeatureUnlocked(PaidFeature.BatchWatermark))
        {
            UpgradePromptService.Show(this, PaidFeature.BatchWatermark);
            return;
        }
        if (_files.Count == 0)
        {
            MessageBox.Show(this, LocalizationService.T("Batch.NeedFiles"), title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (SelectedTemplate is null)
        {
            MessageBox.Show(this, LocalizationService.T("Batch.NeedTemplate"), title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        string outputDir = OutputBox.Text;
        if (string.IsNullOrWhiteSpace(outputDir) || !Directory.Exists(outputDir))
        {
            MessageBox.Show(this, LocalizationService.T("Batch.NeedOutDir"), title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Any state other than JPG checked, including null, produces PNG.
        string ext = JpgRadio.IsChecked == true ? ".jpg" : ".png";
        string suffix = SuffixBox.Text?.Trim() ?? "";
        StartButton.IsEnabled = false;
        Progress.Value = 0;
        // A snapshot, because the list can still be edited while the loop awaits.
        var files = _files.ToList();
        // Holds only the target names chosen in this run; files already on disk are not checked.
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int total = files.Count, ok = 0, fail = 0;

        for (int i = 0; i < total; i++)
        {
            var src = files[i];
            try
            {
                // Якщо вивід у ту саму папку, що й джерело — суфікс усе одно потрібен, інакше перезапис.
                string sfx = suffix;
                // Example: the source is in the output folder and the suffix is blank, so "a.png"
                // would be written as "a_BelbeRex.png" with PNG output.
                if (string.Equals(Path.GetDirectoryName(src.Path), outputDir, StringComparison.OrdinalIgnoreCase) && sfx.Length == 0)
                    sfx = "_BelbeRex";

                string newName = Path.GetFileNameWithoutExtension(src.Path) + sfx + ext;
                string target = Path.Combine(outputDir, newName);
                // Example: "a.png" and "a.jpg" both map to "a.jpg" with JPG output; the second one
                // becomes "a_1.jpg", and a third becomes "a_2.jpg".
                for (int n = 1; !targets.Add(target); n++)
                    target = Path.Combine(outputDir, $"{Path.GetFileNameWithoutExtension(newName)}_{n}{ext}");
                // Renders at full resolution, with no previewMaxWidth.
                var rendered = RenderWatermarked(src.Path);
                OutputService.Save(rendered, target, jpgQuality: 92);
                ok++;
            }
            catch (Exception ex)
            {
                CrashLogger.Log(ex, "Batch.Process");
                // The file is counted as failed and the loop moves on to the next file.
                fail++;
            }

            // Example: after file 3 of 8, progress is 37.5.
            Progress.Value = (i + 1) * 100.0 / total;
            StatusText.Text = LocalizationService.T("Batch.Progress", i + 1, total, ok, fail);

            // Дозволяємо UI намалюватись і залишатись відгукливим.
            await System.Threading.Tasks.Task.Delay(1);
        }

        StatusText.Text = LocalizationService.T("Batch.Done", ok, fail);
        // Re-enabled only after the loop, which blocks a second run from starting while one is in
        // progress.
        StartButton.IsEnabled = true;

        if (MessageBox.Show(this, LocalizationService.T("Batch.DonePrompt", ok, fail),
                title, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            try
            {
                // The folder path is quoted so Explorer receives it as one argument even when it
                // contains spaces.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + outputDir + "\"",
                    UseShellExecute = true
                });
            }
            catch { }
        }
    }

    /// <summary>Single place for the batch-only lock prompt.</summary>
    private void ShowProPrompt() => UpgradePromptService.Show(this, PaidFeature.BatchWatermark);

    public sealed class SourceImage
    {
        public required string Path { get; init; }
        /// <summary>
        /// Derived from Path for display; it returns an empty string when Path ends with a
        /// separator.
        /// </summary>
        public string Name => System.IO.Path.GetFileName(Path);
    }

    public sealed class TemplateItem
    {
        public required string Display { get; init; }
        public required WatermarkTemplate Template { get; init; }
        /// <summary>
        /// ToString returns the label, so the combo shows Display text without needing an item
        /// template.
        /// </summary>
        public override string ToString() => Display;
    }
}
