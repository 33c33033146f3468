using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelbeRex.Services;

/// <summary>
/// Diagnostics for long-shot stitching. When a stitch fails, its state is
/// written to a temp folder: the buffered frames, every decision event and a
/// small state summary. Throttled to a few failure dumps per process.
/// </summary>
public static class LongShotDiagnostics
{
    public const int MaxFailuresPerSession = 3;
    private static readonly object Gate = new();
    private static int _failures;

    /// <summary>
    /// Whether another failure dump may still be written. Check this before
    /// collecting the state for a dump.
    /// </summary>
    public static bool CanDump { get { lock (Gate) return _failures < MaxFailuresPerSession; } }

    /// <summary>
    /// Write the decision log for a cancelled session: the summary, a blank
    /// line, then every event. Not subject to the failure throttle.
    /// </summary>
    public static string? SaveSessionLog(string summary, IReadOnlyList<string> events)
    {
        try
        {
            // Cancelled logs are written as loose files in the same folder that holds the failure
            // dump folders.
            var dir = Path.Combine(Path.GetTempPath(), "BelbeRex", "long-shot-failures");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-cancelled.log");
            // The empty entry becomes the blank line between the summary and the events once the
            // list is joined.
            var all = new List<string> { summary, "" };
            all.AddRange(events);
            File.WriteAllText(path, string.Join(Environment.NewLine, all), Encoding.UTF8);
            return path;
        }
        catch { return null; }   // best-effort; never throws into the caller
    }

    public static string? SaveFailure(string reason, string detail,
        IReadOnlyList<BufferedFrame> frames, IReadOnlyList<string> events,
        int stitchedHeight, int frameCount)
    {
        // Checking and counting under one lock keeps concurrent failures from writing more than
        // MaxFailuresPerSession dumps. The slot is taken before writing, so a dump that later
        // throws still uses it up.
        lock (Gate)
        {
            if (_failures >= MaxFailuresPerSession) return null;
            _failures++;
        }
        try
        {
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            // Only letters and digits are kept so the reason is a valid folder name. A reason with
            // none of them falls back to "stitch".
            var safeReason = new string(reason.Where(char.IsLetterOrDigit).ToArray());
            var dir = Path.Combine(Path.GetTempPath(), "BelbeRex", "long-shot-failures",
                stamp + "-" + (safeReason.Length == 0 ? "stitch" : safeReason));
            Directory.CreateDirectory(dir);

            // Buffer metadata (one JSON object per line) + the raw BGRA bytes,
            // every frame.
            var manifest = new StringBuilder();
            for (var i = 0; i < frames.Count; i++)
            {
                var f = frames[i];
                // Three-digit padding keeps the names in sort order up to frame 999.
                var file = $"frame-{i:D3}.bgra";   // BGRA bytes, not an image
                File.WriteAllBytes(Path.Combine(dir, file), f.Buf);
                // Each entry ends with '\n' rather than Environment.NewLine, so every line of
                // manifest.jsonl is one JSON object.
                manifest.Append(JsonSerializer.Serialize(new FrameManifestEntry
                {
                    Index = i, File = file, Width = f.Width, Height = f.Height,
                    Stride = f.Stride, Label = f.Label, Delta = f.Delta
                })).Append('\n');
            }
            File.WriteAllText(Path.Combine(dir, "manifest.jsonl"), manifest.ToString(), Encoding.UTF8);
            File.WriteAllText(Path.Combine(dir, "events.log"), string.Join(Environment.NewLine, events), Encoding.UTF8);

            File.WriteAllText(Path.Combine(dir, "state.json"), JsonSerializer.Serialize(new FailureState
            {
                Time = DateTime.Now,
                Reason = reason,
                Detail = detail,
                StitchedHeight = stitchedHeight,
                FrameCount = frameCount,
                AppVersion = typeof(LongShotDiagnostics).Assembly.GetName().Version?.ToString() ?? "",
                Os = Environment.OSVersion.VersionString
            }, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            return dir;
        }
        catch { return null; }   // best-effort; never throws into the caller
    }

    /// <summary>
    /// The keys are written exactly as the attributes spell them, mixed case included. Anything
    /// reading manifest.jsonl depends on these names.
    /// </summary>
    private sealed class FrameManifestEntry
    {
        [JsonPropertyName("index")] public int Index { get; init; }
        [JsonPropertyName("file")] public string File { get; init; } = "";
        [JsonPropertyName("Width")] public int Width { get; init; }
        [JsonPropertyName("Height")] public int Height { get; init; }
        [JsonPropertyName("Stride")] public int Stride { get; init; }
        [JsonPropertyName("Label")] public string Label { get; init; } = "";
        [JsonPropertyName("Delta")] public int Delta { get; init; }
    }

    private sealed class FailureState
    {
        [JsonPropertyName("time")] public DateTime Time { get; init; }
        [JsonPropertyName("reason")] public string Reason { get; init; } = "";
        [JsonPropertyName("detail")] public string Detail { get; init; } = "";
        [JsonPropertyName("stitchedHeight")] public int StitchedHeight { get; init; }
        [JsonPropertyName("frameCount")] public int FrameCount { get; init; }
        [JsonPropertyName("appVersion")] public string AppVersion { get; init; } = "";
        [JsonPropertyName("os")] public string Os { get; init; } = "";
    }

    /// <summary>One retained stitched-bottom frame snapshot.</summary>
    public readonly record struct BufferedFrame(byte[] Buf, int Width, int Height, int Stride,
        string Label, int Delta);
}
