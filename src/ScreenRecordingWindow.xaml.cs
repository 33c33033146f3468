/*
 * Drives a region screen recording from a small control bar. It outlines the selected area with a
 * click-through border, counts down 3-2-1, then starts a recording service with the selection
 * converted to device pixels. The Completed and Failed events of the service are sent back to the
 * UI thread. Three flags (_restartRequested, _cancelled, _finishing) decide whether a finished
 * file is deleted, re-armed for a new take, or opened in a preview window. Every exit path goes
 * through CloseAll, which tears down the overlays and disposes the service off the UI thread.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using BelbeRex.Models;
using BelbeRex.Services;
using ScreenRecorderLib;

namespace BelbeRex;

public partial class ScreenRecordingWindow : Window
{
    /// <summary>
    /// Selection rectangle in overlay DIPs, read as an offset from the virtual screen's top-left.
    /// </summary>
    private readonly Rect _selectionInOverlay;
    private readonly WatermarkSettings _settings;
    private readonly SettingsStore _settingsStore = new();

    private RecordingService _service = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    private string _outputPath = "";
    private Window? _frame;
    private Window? _countdownWindow;
    private TextBlock? _countdownText;

    /// <summary>
    /// Selection in physical device pixels, filled by ComputeDeviceRect on Loaded and passed to
    /// Start.
    /// </summary>
    private int _devX, _devY, _devW, _devH;
    private int _elapsedSeconds;
    private bool _paused;
    private bool _cancelled;
    /// <summary>
    /// Set by Restart before stopping so OnCompleted discards the file and re-arms instead of
    /// previewing.
    /// </summary>
    private bool _restartRequested;
    /// <summary>
    /// Guards FinishAndStop so Stop is issued at most once per take; cleared again on Start and on
    /// reset.
    /// </summary>
    private bool _finishing;

    internal const double FrameThickness = 2.5;
    internal const double FrameGap = 3.0;

    public ScreenRecordingWindow(Rect selectionInOverlay, WatermarkSettings settings)
    {
        _selectionInOverlay = selectionInOverlay;
        _settings = settings;
        InitializeComponent();
        // Index order 0 High, 1 Standard, 2 Small must match SelectedQuality; unknown values fall
        // back to Standard.
        QualityCombo.SelectedIndex = _settings.RecordingQuality switch
        {
            RecordingQuality.High => 0,
            RecordingQuality.Small => 2,
            _ => 1,
        };
        _timer.Tick += Timer_Tick;
        Loaded += Window_Loaded;
        Closed += (_, _) => CleanupFrame();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Order matters: the device rect and frame depend only on the selection, while PositionBar
        // needs this window laid out.
        ComputeDeviceRect();
        CreateRegionFrame();
        PositionBar();
        AttachRecordingServiceEvents();
    }

    private void AttachRecordingServiceEvents()
    {
        // The service may raise these off the UI thread, so handlers are marshalled through the
        // Dispatcher before touching controls.
        _service.Completed += path => Dispatcher.BeginInvoke(() => OnCompleted(path));
        _service.Failed += err => Dispatcher.BeginInvoke(() => OnFailed(err));
    }

    // physical device pixels (screen-relative) for ScreenRecorderLib
    private void ComputeDeviceRect()
    {
        var bounds = ScreenCaptureService.VirtualScreenBounds();
        // Ratio of physical pixels to DIPs; Math.Max avoids dividing by zero. Example: bounds 3840
        // wide over 1920 DIPs gives 2, so selection X 100 becomes bounds.Left + 200.
        var scaleX = bounds.Width / Math.Max(1, SystemParameters.VirtualScreenWidth);
        var scaleY = bounds.Height / Math.Max(1, SystemParameters.VirtualScreenHeight);
        _devX = bounds.Left + (int)Math.Round(_selectionInOverlay.X * scaleX);
        _devY = bounds.Top + (int)Math.Round(_selectionInOverlay.Y * scaleY);
        _devW = (int)Math.Round(_selectionInOverlay.Width * scaleX);
        _devH = (int)Math.Round(_selectionInOverlay.Height * scaleY);
    }

    private (double left, double top, double width, double height) SelectionScreenDip()
    {
        // Shifts overlay-relative coordinates by the virtual screen origin, so negative origins on
        // left or top monitors are handled.
        var left = SystemParameters.VirtualScreenLeft + _selectionInOverlay.X;
        var top = SystemParameters.VirtualScreenTop + _selectionInOverlay.Y;
        return (left, top, _selectionInOverlay.Width, _selectionInOverlay.Height);
    }

    // Click-through recording border (recorder excludes this window)
    private void CreateRegionFrame()
    {
        var (left, top, width, height) = SelectionScreenDip();
        _frame = ShowRegionFrame(left, top, width, height, Color.FromRgb(0xE0, 0x35, 0x2B));
    }

    // Click-through border just outside a region in screen DIPs (also the long screenshot's frame).
    internal static Window ShowRegionFrame(double left, double top, double width, double height, Color color)
    {
        // The window is grown by thickness plus gap on each side so the border sits outside the
        // region. Example: width 400 gives 400 + (2.5 + 3) * 2 = 411, and Left = left - 5.5.
        var frame = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            IsHitTestVisible = false,
            Left = left - FrameThickness - FrameGap,
            Top = top - FrameThickness - FrameGap,
            Width = width + (FrameThickness + FrameGap) * 2,
            Height = height + (FrameThickness + FrameGap) * 2,
            Content = new System.Windows.Controls.Border
            {
                BorderBrush = new SolidColorBrush(color),
                BorderThickness = new Thickness(FrameThickness),
                Background = Brushes.Transparent,
            },
        };
        frame.Show();
        // Must come after Show, because MakeClickThrough does nothing until the window has a
        // handle.
        MakeClickThrough(frame);
        return frame;
    }

    // Control bar below region
    private void PositionBar()
    {
        UpdateLayout();
        var (left, top, width, height) = SelectionScreenDip();
        // Falls back to 320x46 if layout has not yet produced a size.
        var barW = ActualWidth > 1 ? ActualWidth : 320;
        var barH = ActualHeight > 1 ? ActualHeight : 46;

        var screenLeft = SystemParameters.VirtualScreenLeft;
        var screenTop = SystemParameters.VirtualScreenTop;
        var screenRight = screenLeft + SystemParameters.VirtualScreenWidth;
        var screenBottom = screenTop + SystemParameters.VirtualScreenHeight;

        // Centres the bar under the region. Example: left 100, width 400, barW 320 gives x = 140.
        var x = left + (width - barW) / 2;
        var y = top + height + FrameThickness + FrameGap + 8;
        // If the bar would run off the bottom of the virtual screen, it flips above the frame; if
        // that is above the top, it pins 8 DIPs below the screen top.
        if (y + barH > screenBottom)
            y = top - FrameThickness - FrameGap - 8 - barH;
        if (y < screenTop) y = screenTop + 8;

        // Clamps x so the bar keeps a 4 DIP margin from both virtual screen edges.
        x = Math.Max(screenLeft + 4, Math.Min(x, screenRight - barW - 4));

        Left = x;
        Top = y;
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        var systemAudio = SystemAudioToggle.IsChecked == true;
        var mic = MicToggle.IsChecked == true;
        var quality = SelectedQuality();
        _settings.RecordingQuality = quality;
        // A failed settings save is ignored so recording can still start.
        try { _settingsStore.Save(_settings); } catch { }

        _outputPath = BuildOutputPath();
        _cancelled = false;
        _restartRequested = false;
        _finishing = false;

        StartButton.Visibility = Visibility.Collapsed;
        RecordingPanel.Visibility = Visibility.Visible;
        // All controls stay disabled through the countdown and are enabled only after Start
        // succeeds.
        PauseButton.IsEnabled = false;
        RestartButton.IsEnabled = false;
        StopButton.IsEnabled = false;
        SystemAudioToggle.IsEnabled = false;
        MicToggle.IsEnabled = false;
        QualityCombo.IsEnabled = false;

        TimerText.Text = "00:00";
        PositionBar();
        // The bar and frame windows are registered for exclusion before the countdown and again
        // once the recorder has started.
        _service.ExcludeWindow(new WindowInteropHelper(this).Handle);
        if (_frame != null) _service.ExcludeWindow(new WindowInteropHelper(_frame).Handle);

        // 3-2-1 countdown: the recorder is started only after it.
        await ShowCountdownAsync();
        // Cancel during the countdown goes through CloseAll, which hides the window; this check
        // then prevents starting a recorder for a closed window.
        if (_cancelled || !IsVisible) return;

        try
        {
            _service.Start(_devX, _devY, _devW, _devH, systemAudio, mic, quality, _outputPath);
        }
        catch (Exception ex)
        {
            // A synchronous start error takes the same path as the Failed event: a message, then
            // close.
            OnFailed(ex.Message);
            return;
        }

        _service.ExcludeWindow(new WindowInteropHelper(this).Handle);
        if (_frame != null) _service.ExcludeWindow(new WindowInteropHelper(_frame).Handle);

        // Elapsed time is counted by the UI timer, not taken from the recorder, and starts after
        // the countdown.
        _elapsedSeconds = 0;
        _paused = false;
        PauseButton.IsEnabled = true;
        RestartButton.IsEnabled = true;
        StopButton.IsEnabled = true;
        UpdateTimerText();
        _timer.Start();
    }

    private void PauseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_paused)
        {
            _service.Resume();
            _paused = false;
            // Toggles the icon glyph and colours the dot grey while paused; the timer skips ticks
            // while _paused is set.
            PauseButton.Content = '\uE769'.ToString();
            RecDot.Fill = new SolidColorBrush(Color.FromRgb(0xE0, 0x35, 0x2B));
        }
        else
        {
            _service.Pause();
            _paused = true;
            PauseButton.Content = '\uE768'.ToString();
            RecDot.Fill = System.Windows.Media.Brushes.Gray;
        }
    }

    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        FinishAndStop();
    }

    private void RestartButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignored unless a recording is active or paused, so a restart cannot be requested before
        // Start or during saving.
        if (_service.Status is not (RecorderStatus.Recording or RecorderStatus.Paused))
            return;
        _restartRequested = true;
        FinishAndStop();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // With no active recording (before Start or during the countdown), Cancel closes
        // immediately instead of waiting for a Completed event.
        if (_service.Status is RecorderStatus.Recording or RecorderStatus.Paused)
        {
            _cancelled = true;
            FinishAndStop();
        }
        else
        {
            CloseAll();
        }
    }

    private void FinishAndStop()
    {
        if (_finishing) return;
        _finishing = true;
        _timer.Stop();
        TimerText.Text = LocalizationService.T("Rec.Saving");
        PauseButton.IsEnabled = false;
        RestartButton.IsEnabled = false;
        StopButton.IsEnabled = false;
        // Stop is asynchronous; the outcome arrives later through Completed or Failed, and the
        // flags set by the caller decide what OnCompleted does.
        _service.Stop();
    }

    private async void OnCompleted(string path)
    {
        // Restart is checked before cancel; both discard the file, but only restart keeps the
        // window open.
        if (_restartRequested)
        {
            TryDelete(path);
            ResetForNewTake();
            return;
        }

        if (_cancelled)
        {
            TryDelete(path);
            CloseAll();
            return;
        }

        if (!File.Exists(path))
        {
            CloseAll();
            return;
        }

        // The file is waited on before the preview opens it; the red border is removed first so it
        // does not remain over the preview.
        await WaitForStableFileAsync(path);
        CleanupFrame();
        try
        {
            var preview = new RecordingPreviewWindow(path, _settings);
            preview.Show();
        }
        catch (Exception ex)
        {
            // If the preview cannot be created, the error is logged and the temporary file
            // removed, and the window still closes.
            CrashLogger.Log(ex, "OpenRecPreview");
            TryDelete(path);
        }
        CloseAll();
    }

    /// <summary>
    /// Waits until the recorded file can be opened and its size has stopped changing.
    /// </summary>
    private static async Task WaitForStableFileAsync(string path)
    {
        var lastLength = -1L;
        var stableCount = 0;
        // Polls at most 25 times, 120 ms apart (about 3 s), then returns even if the file never
        // settled.
        for (var attempt = 0; attempt < 25; attempt++)
        {
            try
            {
                var info = new FileInfo(path);
                if (info.Exists && info.Length > 0)
                {
                    // Opening with FileShare.Read fails while another handle still has write
                    // access, so the catch resets the stability count.
                    using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { }

                    if (info.Length == lastLength)
                    {
                        // Needs two consecutive reads matching the last length, so at least three
                        // reads of the same non-zero size.
                        if (++stableCount >= 2)
                            break;
                    }
                    else
                    {
                        stableCount = 0;
                        lastLength = info.Length;
                    }
                }
            }
            catch
            {
                stableCount = 0;
            }

            await Task.Delay(120);
        }
    }

    private static void TryDelete(string path)
    {
        // Errors are swallowed because deletion is best-effort cleanup of a temporary file.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private void OnFailed(string error)
    {
        _timer.Stop();
        MessageBox.Show(LocalizationService.T("Rec.FailFmt", error),
            LocalizationService.T("Rec.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        CloseAll();
    }

    private RecordingQuality SelectedQuality() => QualityCombo.SelectedIndex switch
    {
        0 => RecordingQuality.High,
        2 => RecordingQuality.Small,
        _ => RecordingQuality.Standard,
    };

    private void ResetForNewTake()
    {
        _timer.Stop();
        CleanupCountdown();
        // A fresh service gets new event handlers; the old one is disposed on a worker thread so
        // the UI does not block.
        var old = _service;
        _service = new RecordingService();
        AttachRecordingServiceEvents();
        _ = Task.Run(() => { try { old.Dispose(); } catch { } });
        _elapsedSeconds = 0;
        _paused = false;
        _cancelled = false;
        _restartRequested = false;
        _finishing = false;
        // All per-take state is returned to its pre-Start values so StartButton_Click can run
        // again on the same window.
        _outputPath = "";
        TimerText.Text = "00:00";
        PauseButton.Content = '\uE769'.ToString();
        RecDot.Fill = new SolidColorBrush(Color.FromRgb(0xE0, 0x35, 0x2B));

        StartButton.Visibility = Visibility.Visible;
        RecordingPanel.Visibility = Visibility.Collapsed;
        PauseButton.IsEnabled = false;
        RestartButton.IsEnabled = false;
        StopButton.IsEnabled = false;
        SystemAudioToggle.IsEnabled = true;
        MicToggle.IsEnabled = true;
        QualityCombo.IsEnabled = true;
        PositionBar();
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        // Ticks during pause are skipped, so the display shows recorded time only, in whole
        // seconds.
        if (_paused) return;
        _elapsedSeconds++;
        UpdateTimerText();
    }

    private void UpdateTimerText()
    {
        var ts = TimeSpan.FromSeconds(_elapsedSeconds);
        // Hours appear only when needed. Example: 125 s shows 02:05 and 3725 s shows 1:02:05.
        TimerText.Text = ts.Hours > 0
            ? ts.ToString(@"h\:mm\:ss")
            : ts.ToString(@"mm\:ss");
    }

    private static string BuildOutputPath()
    {
        // Files go to a subfolder of the temp directory; a failure to create it is ignored here.
        var dir = Path.Combine(Path.GetTempPath(), "BelbeRex");
        try { Directory.CreateDirectory(dir); } catch { }
        // The name has one-second resolution, so two takes started in the same second get the same
        // path.
        return Path.Combine(dir, $"belberex_rec_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");
    }

    private void CloseAll()
    {
        _timer.Stop();
        CleanupCountdown();
        CleanupFrame();
        // Dispose the recorder off the UI thread so closing doesn't block.
        var svc = _service;
        // Captures the current service before Close so the background dispose targets this take's
        // instance.
        _ = Task.Run(() => { try { svc.Dispose(); } catch { } });
        Close();
    }

    private void CleanupFrame()
    {
        // Nulls the field after closing so the call from the Closed handler and earlier calls are
        // harmless repeats.
        if (_frame != null)
        {
            try { _frame.Close(); } catch { }
            _frame = null;
        }
    }

    // --- 3-2-1 countdown ---

    private async Task ShowCountdownAsync()
    {
        // Shows 3, 2, 1 for 850 ms each (about 2.55 s), stopping early if the take is cancelled or
        // the window is hidden.
        for (var number = 3; number >= 1; number--)
        {
            ShowCountdownNumber(number);
            await Task.Delay(850);
            if (_cancelled || !IsVisible)
                break;
        }
        CleanupCountdown();
    }

    private void ShowCountdownNumber(int number)
    {
        // The overlay window is created on the first number and reused; later numbers only change
        // the text.
        if (_countdownWindow == null)
        {
            var (left, top, width, height) = SelectionScreenDip();
            _countdownText = new TextBlock
            {
                Text = number.ToString(),
                Foreground = Brushes.White,
                FontSize = 64,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            // Covers exactly the selection in DIPs and is click-through; it is closed before the
            // recorder starts.
            _countdownWindow = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                IsHitTestVisible = false,
                Left = left,
                Top = top,
                Width = width,
                Height = height,
                Content = new Grid
                {
                    Children =
                    {
                        new System.Windows.Controls.Border
                        {
                            Width = 120,
                            Height = 120,
                            CornerRadius = new CornerRadius(60),
                            Background = new SolidColorBrush(Color.FromArgb(0x96, 0x0F, 0x17, 0x2A)),
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                            VerticalAlignment = System.Windows.VerticalAlignment.Center,
                            Child = _countdownText,
                        },
                    },
                },
            };
            _countdownWindow.Show();
            MakeClickThrough(_countdownWindow);
        }

        if (_countdownText != null)
            _countdownText.Text = number.ToString();
    }

    private void CleanupCountdown()
    {
        if (_countdownWindow != null)
        {
            try { _countdownWindow.Close(); } catch { }
            _countdownWindow = null;
            _countdownText = null;
        }
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

    /// <summary>
    /// Standard Win32 extended-style index and flags; WS_EX_TRANSPARENT with WS_EX_LAYERED lets
    /// mouse input pass through to windows beneath.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_LAYERED = 0x80000;

    internal static void MakeClickThrough(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // Returns without change if the window has no handle yet, so callers must Show it first.
        if (hwnd == IntPtr.Zero)
            return;
        var exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_TRANSPARENT | WS_EX_LAYERED);
    }
}
