/*
 * Plays the temporary MP4 of a finished recording in a loop and lets the user save it or copy it
 * to the clipboard as MP4, GIF or WebP. Save asks for a target path, produces the file, remembers
 * the folder, puts the file on the clipboard, selects it in Explorer and closes the window. Copy
 * writes to a BelbeRex folder under the temp directory and keeps the window open. GIF and WebP
 * need ffmpeg: if it is missing, declined or its download fails, an MP4 is written instead. While
 * either operation runs, the busy flag blocks re-entry and closing. On close, the player is
 * released and the temporary MP4 is deleted.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BelbeRex.Models;
using BelbeRex.Services;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using Path = System.IO.Path;
using File = System.IO.File;
using Directory = System.IO.Directory;

namespace BelbeRex
{
    /// <summary>
    /// 录屏完成后弹出的预览窗口：可选 MP4 / GIF / WebP，保存或复制到剪贴板。
    /// </summary>
    public partial class RecordingPreviewWindow : Window
    {
        /// <summary>
        /// Source of every save and copy, and deleted when the window closes.
        /// </summary>
        private readonly string _tempMp4;
        private readonly WatermarkSettings _settings;
        /// <summary>
        /// Used only to persist the remembered save folder after a successful save.
        /// </summary>
        private readonly SettingsStore _store = new();
        /// <summary>
        /// While true, the buttons are disabled and Closing is cancelled, so Cleanup cannot delete
        /// the source file during a copy or conversion.
        /// </summary>
        private bool _busy;

        public RecordingPreviewWindow(string tempMp4, WatermarkSettings settings)
        {
            _tempMp4 = tempMp4;
            _settings = settings;
            InitializeComponent();
            // The source is set only after load. If setting it fails, the error is logged and the
            // window stays open without playback.
            Loaded += (_, _) =>
            {
                try { Player.Source = new Uri(_tempMp4); Player.Play(); }
                catch (Exception ex) { CrashLogger.Log(ex, "RecPreview.Load"); }
            };
            Closing += (_, e) => e.Cancel = _busy;
            Closed += (_, _) => Cleanup();
        }

        /// <summary>
        /// Rewinding when playback ends makes the preview loop.
        /// </summary>
        private void Player_MediaEnded(object sender, RoutedEventArgs e)
        {
            Player.Position = TimeSpan.Zero;
            Player.Play();
        }

        private void Replay_Click(object sender, RoutedEventArgs e)
        {
            Player.Position = TimeSpan.Zero;
            Player.Play();
        }

        /// <summary>
        /// Index 1 maps to GIF and 2 to WebP. Any other index, including -1 when nothing is
        /// selected, falls back to MP4.
        /// </summary>
        private string SelectedExt() => FormatCombo.SelectedIndex switch
        {
            1 => ".gif",
            2 => ".webp",
            _ => ".mp4"
        };

        /// <summary>
        /// Passing no status clears the status line.
        /// </summary>
        private void SetBusy(bool busy, string? status = null)
        {
            _busy = busy;
            SaveButton.IsEnabled = !busy;
            CopyButton.IsEnabled = !busy;
            DiscardButton.IsEnabled = !busy;
            ReplayButton.IsEnabled = !busy;
            FormatCombo.IsEnabled = !busy;
            StatusText.Text = status ?? "";
        }

        /// <summary>
        /// The folder is chosen in order: the last folder used, then the configured default, then
        /// the user's Videos folder. A folder that no longer exists is skipped.
        /// </summary>
        private string ResolveSaveDir()
        {
            if (!string.IsNullOrWhiteSpace(_settings.LastSaveDirectory)
                && Directory.Exists(_settings.LastSaveDirectory))
            {
                return _settings.LastSaveDirectory;
            }
            if (!string.IsNullOrWhiteSpace(_settings.DefaultSaveDirectory)
                && Directory.Exists(_settings.DefaultSaveDirectory))
            {
                return _settings.DefaultSaveDirectory;
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            string ext = SelectedExt();
            string filter = ext switch
            {
                ".gif" => "GIF|*.gif",
                ".webp" => "WebP|*.webp",
                _ => "MP4|*.mp4"
            };
            var dlg = new SaveFileDialog
            {
                Title = LocalizationService.T("Rec.SaveTitle"),
                Filter = filter,
                FileName = $"BelbeRex_{DateTime.Now:yyyyMMdd_HHmmss}{ext}",
                InitialDirectory = ResolveSaveDir()
            };
            // Cancelling the dialog returns before anything is made busy.
            if (dlg.ShowDialog(this) != true) return;
            string target = dlg.FileName;

            SetBusy(true, LocalizationService.T("Rec.Preview.Working"));
            // The returned path can differ from the chosen one. For example, "clip.gif" becomes
            // "clip.mp4" when ffmpeg is unavailable, so every later step uses the returned path.
            try { PausePreviewForFileOperation(); target = await ProduceAsync(target, ext); }
            catch (Exception ex)
            {
                CrashLogger.Log(ex, "RecPreview.Save");
                MessageBox.Show(this, ex.Message, LocalizationService.T("Rec.Title"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                SetBusy(false);
                return;
            }
            try
            {
                // A path with no directory part yields "" and leaves the remembered folder
                // unchanged.
                string dir = Path.GetDirectoryName(target) ?? "";
                if (!string.IsNullOrEmpty(dir))
                {
                    _settings.LastSaveDirectory = dir;
                    OutputService.LastSaveDirectory = dir;
                    _store.Save(_settings);
                }
            }
            catch { /* 记忆保存失败不影响主流程 */ }
            // 同时把文件放进剪贴板（CF_HDROP）：Ctrl+V 可直接粘贴发送
            TrySetClipboardFile(target);
            OpenInExplorerSelect(target);
            // The flag is cleared before Close, because the Closing handler would otherwise cancel
            // it.
            _busy = false;
            Close();
        }

        private async void Copy_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            string ext = SelectedExt();
            SetBusy(true, LocalizationService.T("Rec.Preview.Working"));
            string outPath;
            try
            {
                PausePreviewForFileOperation();
                string tempDir = Path.Combine(Path.GetTempPath(), "BelbeRex");
                // The name includes the time to the second. A second copy in the same second
                // reuses the name, and the existing file is replaced.
                outPath = Path.Combine(tempDir,
                    $"BelbeRex_{DateTime.Now:yyyyMMdd_HHmmss}{ext}");
                Directory.CreateDirectory(tempDir);
                if (ext == ".mp4")
                {
                    await CopyMp4Async(outPath);
                }
                else if (await EnsureFfmpegAsync())
                {
                    await VideoConverter.ConvertAsync(_tempMp4, outPath, ext, _settings.RecordingQuality);
                }
                else
                {
                    // Without ffmpeg the copy falls back to an MP4 with the same base name.
                    outPath = Path.ChangeExtension(outPath, ".mp4");
                    await CopyMp4Async(outPath);
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Log(ex, "RecPreview.Copy");
                MessageBox.Show(this, ex.Message, LocalizationService.T("Rec.Title"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                SetBusy(false);
                return;
            }
            TrySetClipboardFile(outPath);
            SetBusy(false, LocalizationService.T("Rec.Preview.Copied"));
        }

        /// <summary>
        /// Applies the same three-way choice as Copy_Click: MP4 is copied directly, other formats
        /// are converted, and when ffmpeg cannot be made available an MP4 is written next to the
        /// target instead.
        /// </summary>
        private async Task<string> ProduceAsync(string target, string ext)
        {
            if (ext == ".mp4")
            {
                await CopyMp4Async(target);
                return target;
            }
            if (!await EnsureFfmpegAsync())
            {
                // Without ffmpeg the recording is saved as MP4.
                string mp4 = Path.ChangeExtension(target, ".mp4");
                await CopyMp4Async(mp4);
                return mp4;
            }
            await VideoConverter.ConvertAsync(_tempMp4, target, ext, _settings.RecordingQuality);
            return target;
        }

        /// <summary>
        /// Pausing is best-effort: any exception from the player is ignored so the file operation
        /// still proceeds.
        /// </summary>
        private void PausePreviewForFileOperation()
        {
            try
            {
                Player.Pause();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The copy runs on a worker thread so the window stays responsive. The target directory is
        /// created if needed, and an existing file is replaced.
        /// </summary>
        private Task CopyMp4Async(string target) => Task.Run(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(_tempMp4, target, overwrite: true);
        });

        private async Task<bool> EnsureFfmpegAsync()
        {
            // An ffmpeg already found returns true with no prompt. Otherwise a download is offered
            // only when settings supply a URL.
            if (VideoConverter.FindFfmpeg() != null) return true;
            string url = !string.IsNullOrWhiteSpace(_settings.FfmpegDownloadUrl)
                ? _settings.FfmpegDownloadUrl
                : "";
            if (string.IsNullOrWhiteSpace(url))
            {
                MessageBox.Show(this, LocalizationService.T("Rec.NoFfmpeg"),
                    LocalizationService.T("Rec.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            var ask = MessageBox.Show(this, LocalizationService.T("Rec.FfmpegAsk"),
                LocalizationService.T("Rec.Title"),
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ask != MessageBoxResult.Yes) return false;
            try
            {
                // The Progress instance is created on the UI thread, so its callback can set the
                // text. The fraction is shown as a rounded percentage, for example 0.375 as "38%".
                var progress = new Progress<double>(p =>
                    StatusText.Text = $"{LocalizationService.T("Rec.Downloading")} {p * 100:0}%");
                await VideoConverter.EnsureFfmpegAsync(url, progress);
                StatusText.Text = LocalizationService.T("Rec.Preview.Working");
                return true;
            }
            catch (Exception ex)
            {
                // A failed download is logged and reported as a fallback to MP4, not as an error.
                CrashLogger.Log(ex, "RecPreview.Ffmpeg");
                MessageBox.Show(this, LocalizationService.T("Rec.FfmpegFallbackMp4"),
                    LocalizationService.T("Rec.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
        }

        private void Discard_Click(object sender, RoutedEventArgs e) => Close();

        private void TrySetClipboardFile(string path)
        {
            try
            {
                // Failures are only logged, so saving or copying still counts as done.
                Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { path });
            }
            catch (Exception ex) { CrashLogger.Log(ex, "RecPreview.Clipboard"); }
        }

        private static void OpenInExplorerSelect(string path)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + path + "\"",
                    UseShellExecute = true
                });
            }
            catch { /* 打开资源管理器失败忽略 */ }
        }

        /// <summary>
        /// The player is stopped, closed and detached from its source before the temporary MP4 is
        /// deleted. The two steps have separate try blocks, so the delete is still attempted if the
        /// player part throws.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                Player.Stop();
                Player.Close();
                Player.Source = null;
            }
            catch { /* 播放器未初始化就关窗 */ }
            try
            {
                if (File.Exists(_tempMp4)) File.Delete(_tempMp4);
            }
            catch { }
        }
    }
}
