using BelbeRex.Models;
using ScreenRecorderLib;

namespace BelbeRex.Services;

/// <summary>
/// One recording of a screen region to MP4 through ScreenRecorderLib. Completed and Failed may be
/// raised on any thread.
/// </summary>
public sealed class RecordingService : IDisposable
{
    private Recorder? _recorder;
    private bool _disposed;

    public event Action<string>? Completed;
    public event Action<string>? Failed;

    /// <summary>
    /// Reports Idle before Start and after Dispose.
    /// </summary>
    public RecorderStatus Status => _recorder?.Status ?? RecorderStatus.Idle;

    /// <summary>Keeps a window (the control bar, the frame) out of the recording.</summary>
    public void ExcludeWindow(IntPtr hwnd)
    {
        if (hwnd != IntPtr.Zero)
            Recorder.SetExcludeFromCapture(hwnd, true);
    }

    /// <summary>Starts recording the region, given in physical virtual-desktop pixels.</summary>
    public void Start(int x, int y, int width, int height, bool systemAudio, bool microphone,
        RecordingQuality quality, string outputPath)
    {
        // The H.264 encoder takes even frame sizes only.
        width &= ~1;
        // Clearing the low bit rounds odd sizes down, so 1281x721 records 1280x720.
        height &= ~1;
        // Presets are (framerate, encoder quality): High 60/90, Small 24/50, anything else 30/70.
        var (framerate, videoQuality) = quality switch
        {
            RecordingQuality.High => (60, 90),
            RecordingQuality.Small => (24, 50),
            _ => (30, 70),
        };

        // All displays together span the virtual desktop, whose top-left is the origin of SourceRect.
        var desktop = ScreenCaptureService.VirtualScreenBounds();
        // Every display is a source, so a region spanning monitors is cut from one shared canvas.
        var sources = new List<RecordingSourceBase>(Recorder.GetDisplays());
        // SourceRect is relative to the virtual desktop's top-left, which can be negative. With a
        // desktop left of -1920, x = -1000 maps to 920.
        var options = new RecorderOptions
        {
            SourceOptions = new SourceOptions { RecordingSources = sources },
            OutputOptions = new OutputOptions
            {
                SourceRect = new ScreenRect(x - desktop.Left, y - desktop.Top, width, height),
                OutputFrameSize = new ScreenSize(width, height),
            },
            AudioOptions = new AudioOptions
            {
                IsAudioEnabled = systemAudio || microphone,
                IsOutputDeviceEnabled = systemAudio,
                IsInputDeviceEnabled = microphone,
            },
            VideoEncoderOptions = new VideoEncoderOptions { Framerate = framerate, Quality = videoQuality },
        };

        _recorder = Recorder.CreateRecorder(options);
        // These handlers run on the recorder's thread, so subscribers must marshal to the UI
        // themselves.
        _recorder.OnRecordingComplete += (_, e) => Completed?.Invoke(e.FilePath);
        _recorder.OnRecordingFailed += (_, e) => Failed?.Invoke(e.Error);
        _recorder.Record(outputPath);
    }

    public void Pause() => _recorder?.Pause();

    public void Resume() => _recorder?.Resume();

    /// <summary>Ends the recording; Completed follows once the file is written.</summary>
    public void Stop() => _recorder?.Stop();

    public void Dispose()
    {
        // Repeat calls do nothing.
        if (_disposed)
            return;
        _disposed = true;
        _recorder?.Dispose();
        _recorder = null;
    }
}
