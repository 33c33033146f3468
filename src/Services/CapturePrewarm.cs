namespace BelbeRex.Services;

/// <summary>
/// Keeps the capture path warm: called at start, on a timer, before each capture and after resume.
/// Never blocks the caller; the first run also configures the process for a responsive capture.
/// </summary>
internal static class CapturePrewarm
{
    private static int _configured;

    public static void Run()
    {
        Task.Run(() =>
        {
            // Only the first call to get here configures the process, even when several runs
            // overlap.
            if (Interlocked.Exchange(ref _configured, 1) == 0)
                ProcessMemoryOptimizer.Configure();
            ScreenCaptureService.WarmUp();
        });
    }
}
