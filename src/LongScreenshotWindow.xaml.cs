/*
 * Grabs a fixed screen region repeatedly and hands each settled picture to a stitcher, showing
 * progress in this panel. On load, the selection is converted once to physical pixels, a
 * click-through border is drawn around it, and the panel is placed beside it and kept out of the
 * grabs. Every 120 ms the region is captured on a worker thread and compared with the previous
 * grab. Only the first stable grab after a change is stitched, and the stitcher's decision then
 * updates the preview and status, or ends the loop. Finish and Cancel both set the shared stop
 * flag and await the loop before reading the stitcher, so no stitch is still running while the
 * result is built.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelbeRex.Services;

namespace BelbeRex;

/// <summary>
/// Long (scrolling) screenshot: while the user scrolls the content under the selection, the region
/// is grabbed again and again; every settled frame goes to the stitcher and the panel beside the
/// selection shows the tail of the result. ShowDialog() is true on finish, with the image in Result.
/// </summary>
public partial class LongScreenshotWindow : Window
{
    /// <summary>
    /// Delay between grabs. Stability is judged between consecutive grabs, so this also sets how
    /// long the picture must stay still before it is stitched.
    /// </summary>
    private const int CaptureIntervalMs = 120;
    /// <summary>
    /// Shared with the recording frame, so the panel offset in PositionPanel clears the border
    /// drawn by ShowRegionFrame.
    /// </summary>
    private const double FrameThickness = ScreenRecordingWindow.FrameThickness;
    private const double FrameGap = ScreenRecordingWindow.FrameGap;
    private const double PanelGap = 8.0;
    /// <summary>
    /// Display affinity passed to SetWindowDisplayAffinity in Window_Loaded.
    /// </summary>
    private const uint WdaExcludeFromCapture = 0x11;

    /// <summary>
    /// Selection in the overlay's device-independent units, relative to the overlay's top-left
    /// corner; both the pixel rectangle and the screen-DIP rectangle are derived from it.
    /// </summary>
    private readonly Rect _selectionInOverlay;
    private readonly Window _overlay;
    private readonly ScrollStitcher _stitcher = new();
    /// <summary>
    /// Timestamped line per stitch decision; written out with failure dumps and with the session
    /// log on cancel.
    /// </summary>
    private readonly List<string> _events = [];

    private Window? _frame;
    private Task? _captureLoop;
    private bool _stopped;
    /// <summary>
    /// Last frame the stitcher accepted, kept so a Gap dump can include the picture from before the
    /// break.
    /// </summary>
    private byte[]? _lastAdded;
    /// <summary>
    /// Capture region in physical virtual-desktop pixels, set once in ComputeDeviceRect before the
    /// loop starts and then read by the worker-thread captures.
    /// </summary>
    private int _devX, _devY, _devW, _devH;
    private int _frameIndex;

    public LongScreenshotWindow(Rect selectionInOverlay, Window overlay)
    {
        _selectionInOverlay = selectionInOverlay;
        _overlay = overlay;
        InitializeComponent();
        StatusText.Text = LocalizationService.T("LongShot.Hint");
        Loaded += Window_Loaded;
        // Closing by any route, including the title bar, stops the loop at its next check and
        // removes the border window.
        Closed += (_, _) =>
        {
            _stopped = true;
            _frame?.Close();
        };
    }

    public BitmapSource? Result { get; private set; }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Must run before the loop starts, because every grab reads the device rectangle; affinity
        // is set here because the window handle exists once the window is loaded.
        ComputeDeviceRect();
        CreateRegionFrame();
        PositionPanel();
        // The panel may have to overlap the region; keep it out of the grabs.
        SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, WdaExcludeFromCapture);
        // Not awaited here; StopCaptureAsync awaits this task so a stop waits for the current
        // iteration to end.
        _captureLoop = CaptureLoopAsync();
    }

    // Overlay DIPs to physical virtual-desktop pixels, as the overlay crops its screenshot.
    private void ComputeDeviceRect()
    {
        var bounds = ScreenCaptureService.VirtualScreenBounds();
        // Example: a 3840x2160 virtual screen under an overlay 1920x1080 DIPs in size gives scale
        // 2, so a selection at (100, 50) of 300x200 becomes (Left+200, Top+100) with size 600x400
        // pixels; Max(1, …) guards a zero overlay size and keeps the region at least one pixel.
        var scaleX = bounds.Width / Math.Max(1, _overlay.ActualWidth);
        var scaleY = bounds.Height / Math.Max(1, _overlay.ActualHeight);
        _devX = bounds.Left + (int)Math.Round(_selectionInOverlay.X * scaleX);
        _devY = bounds.Top + (int)Math.Round(_selectionInOverlay.Y * scaleY);
        _devW = Math.Max(1, (int)Math.Round(_selectionInOverlay.Width * scaleX));
        _devH = Math.Max(1, (int)Math.Round(_selectionInOverlay.Height * scaleY));
    }

    /// <summary>
    /// Selection in screen DIPs, offset by the overlay's position; used for the border and for
    /// panel placement, not for capture.
    /// </summary>
    private Rect SelectionScreenDip() => new(
        _overlay.Left + _selectionInOverlay.X, _overlay.Top + _selectionInOverlay.Y,
        _selectionInOverlay.Width, _selectionInOverlay.Height);

    // Click-through border just outside the grabbed region.
    private void CreateRegionFrame()
    {
        var selection = SelectionScreenDip();
        _frame = ScreenRecordingWindow.ShowRegionFrame(selection.Left, selection.Top, selection.Width, selection.Height,
            Color.FromRgb(0x25, 0x63, 0xEB));
    }

    // Beside the selection (right, else left, else over its right edge), as tall as it within limits.
    private void PositionPanel()
    {
        var selection = SelectionScreenDip();
        var screenLeft = SystemParameters.VirtualScreenLeft;
        var screenTop = SystemParameters.VirtualScreenTop;
        var screenRight = screenLeft + SystemParameters.VirtualScreenWidth;
        var screenBottom = screenTop + SystemParameters.VirtualScreenHeight;
        // Distance from the selection edge to the panel: the border thickness, its gap, and the
        // panel's own gap.
        var outset = FrameThickness + FrameGap + PanelGap;

        // Height follows the selection but stays at least 240 DIPs and at most the screen height
        // less a gap on each side; the inner Max keeps the upper bound from dropping below 240,
        // where Math.Clamp would throw.
        Height = Math.Clamp(selection.Height, 240, Math.Max(240, SystemParameters.VirtualScreenHeight - 2 * PanelGap));
        // The right side is tried first. If the panel would pass the right edge, it moves to the
        // left side. If that also leaves the screen, it is pinned just inside the right edge, over
        // the selection.
        var x = selection.Right + outset;
        if (x + Width > screenRight)
            x = selection.Left - outset - Width;
        if (x < screenLeft)
            x = screenRight - Width - PanelGap;
        Left = x;
        // Aligned with the selection's top but held a gap inside the screen's top and bottom;
        // because Max is applied last, the top bound wins when the panel is taller than the
        // screen.
        Top = Math.Max(screenTop + PanelGap, Math.Min(selection.Top, screenBottom - Height - PanelGap));
    }

    private async Task CaptureLoopAsync()
    {
        // The first grab has nothing to compare with and is never stable, so stitching can start
        // with the second grab at the earliest.
        byte[]? previous = null;
        var settledStitched = false;   // the picture now on screen was already given to the stitcher
        while (!_stopped)
        {
            // Checking again after the delay lets a stop during the wait end the loop without
            // another grab.
            await Task.Delay(CaptureIntervalMs);
            if (_stopped)
                return;

            byte[] frame;
            int stride;
            bool stable;
            try
            {
                // Taken as a local so the worker lambda compares with this iteration's previous
                // frame while previous is reassigned below.
                var last = previous;
                (frame, stride, stable) = await Task.Run(() =>
                {
                    var bytes = ScreenCaptureService.CaptureRegionBgra(_devX, _devY, _devW, _devH, out var rowStride);
                    return (bytes, rowStride, last != null && FrameStability.IsStable(last, bytes, rowStride));
                });
            }
            catch (Exception ex)
            {
                // A capture failure is logged and shown, and it ends the loop; the window stays
                // open, so Finish still builds from what was stitched before.
                CrashLogger.Log(ex, "LongShot.Capture");
                StatusText.Text = LocalizationService.T("LongShot.CaptureFailedFmt", ex.Message);
                return;
            }
            previous = frame;

            // Scrolling is still going on: wait for the picture to settle, then stitch it once.
            if (!stable)
            {
                settledStitched = false;
                continue;
            }
            // Example: the grabs unstable, unstable, stable, stable, stable are stitched only at
            // the third one; the next unstable grab re-arms the flag.
            if (settledStitched)
                continue;
            settledStitched = true;

            // Stitching runs on a worker thread; the await resumes on the UI thread, so OnStitched
            // can update the controls.
            var result = await Task.Run(() => _stitcher.TryAddRaw(frame, _devW, _devH, stride));
            if (!OnStitched(result, frame, stride))
                return;
        }
    }

    /// <summary>Acts on one stitch decision; false ends the capture.</summary>
    private bool OnStitched(ScrollStitcher.StitchResult result, byte[] frame, int stride)
    {
        // Counts stitch decisions, not grabs; it only labels the log lines.
        _frameIndex++;
        _events.Add($"{DateTime.Now:HH:mm:ss.fff} frame {_frameIndex}: {result}, delta {_stitcher.LastAcceptedDelta}, " +
            $"height {_stitcher.StitchedHeight}, frames {_stitcher.FrameCount}, fixed {_stitcher.FixedBands}");
        switch (result)
        {
            case ScrollStitcher.StitchResult.Added:
                _lastAdded = frame;
                PreviewImage.Source = _stitcher.BuildPreviewTail(_devH);
                StatusText.Text = LocalizationService.T("LongShot.HeightFmt", _stitcher.StitchedHeight);
                return true;
            case ScrollStitcher.StitchResult.Rewound:
                StatusText.Text = LocalizationService.T("LongShot.Rewound");
                return true;
            case ScrollStitcher.StitchResult.Gap:
                // The new view does not overlap the last stitched one; scrolling back a little recovers.
                StatusText.Text = LocalizationService.T("LongShot.Gap");
                SaveFailure("Gap", frame, stride);
                return true;
            case ScrollStitcher.StitchResult.LimitReached:
                StatusText.Text = LocalizationService.T("LongShot.Limit");
                // Ends the loop but leaves the window open, so Finish still returns what was
                // stitched.
                return false;
            // Any other decision keeps capturing without changing the UI.
            default:
                return true;
        }
    }

    private void SaveFailure(string reason, byte[] frame, int stride)
    {
        // Without dumps enabled, a Gap shows only in the status text.
        if (!LongShotDiagnostics.CanDump)
            return;
        var frames = new List<LongShotDiagnostics.BufferedFrame>();
        // The last accepted frame goes first, tagged with its accepted delta; the rejected frame
        // follows with delta 0.
        if (_lastAdded != null)
            frames.Add(new(_lastAdded, _devW, _devH, stride, "last-added", _stitcher.LastAcceptedDelta));
        frames.Add(new(frame, _devW, _devH, stride, reason, 0));
        var path = LongShotDiagnostics.SaveFailure(reason, Summary(), frames, _events,
            _stitcher.StitchedHeight, _stitcher.FrameCount);
        // The saved path goes into the event log, so later dumps and the cancel log point to it.
        if (path != null)
            _events.Add("diagnostics: " + path);
    }

    private string Summary() =>
        $"region {_devX},{_devY} {_devW}x{_devH}; frames {_stitcher.FrameCount}; height {_stitcher.StitchedHeight}";

    private async Task StopCaptureAsync()
    {
        // Both buttons are disabled first, so a second click cannot start another stop while the
        // loop is awaited.
        FinishButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        _stopped = true;
        if (_captureLoop != null)
            await _captureLoop;
    }

    private async void FinishButton_Click(object sender, RoutedEventArgs e)
    {
        await StopCaptureAsync();
        // Built only after the loop has ended; setting DialogResult closes the window and makes
        // ShowDialog return true.
        Result = _stitcher.BuildResult();
        DialogResult = true;
    }

    private async void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        await StopCaptureAsync();
        // Only a cancel writes the session log; Finish writes none.
        LongShotDiagnostics.SaveSessionLog("cancelled: " + Summary(), _events);
        DialogResult = false;
    }

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
}
