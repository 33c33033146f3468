/*
 * Makes a short clip with the ffmpeg that VideoConverter.FindFfmpeg locates, converts it with
 * ConvertAsync, and checks the output file's signature. xUnit creates a new instance for each
 * test, so each test gets its own temp directory, which Dispose deletes with everything in it.
 */
using System.Diagnostics;
using System.Text;
using BelbeRex.Models;
using BelbeRex.Services;
using Xunit;

namespace BelbeRex.Tests;

public class VideoConverterTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("belberex-video-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A one-second moving test pattern, as a recording would be: H.264 in MP4.</summary>
    string MakeClip()
    {
        var clip = Path.Combine(_dir, "rec.mp4");
        var start = new ProcessStartInfo(VideoConverter.FindFfmpeg()!) { RedirectStandardError = true };
        // The lavfi testsrc source generates the moving pattern without an input file; "-v error"
        // keeps stderr to errors only.
        foreach (var argument in new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc=duration=1:size=320x240:rate=15", "-pix_fmt", "yuv420p", clip })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Stderr is read to its end before WaitForExit so a full pipe cannot block ffmpeg; on
        // failure that text becomes the assertion message.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
        return clip;
    }

    [Fact]
    public async Task RecordingBecomesALoopingGif()
    {
        var output = Path.Combine(_dir, "out.gif");
        await VideoConverter.ConvertAsync(MakeClip(), output, ".gif", RecordingQuality.Standard);

        // ASCII turns each byte into exactly one character, so string offsets equal byte offsets.
        var text = Encoding.ASCII.GetString(File.ReadAllBytes(output));
        Assert.StartsWith("GIF89a", text);
        Assert.Contains("NETSCAPE2.0", text);   // the loop extension
    }

    [Fact]
    public async Task RecordingBecomesAnAnimatedWebp()
    {
        var output = Path.Combine(_dir, "out.webp");
        await VideoConverter.ConvertAsync(MakeClip(), output, ".webp", RecordingQuality.Small);

        var text = Encoding.ASCII.GetString(File.ReadAllBytes(output));
        Assert.StartsWith("RIFF", text);
        // A RIFF file keeps its size in bytes 4 to 7 and its form type in bytes 8 to 11; an ANIM
        // chunk marks an animated WebP.
        Assert.Equal("WEBP", text[8..12]);
        Assert.Contains("ANIM", text);
    }

    [Fact]
    public async Task FailedConversionThrowsWithFfmpegsError()
    {
        var broken = Path.Combine(_dir, "broken.mp4");
        File.WriteAllText(broken, "not a video");
        var output = Path.Combine(_dir, "out.gif");

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => VideoConverter.ConvertAsync(broken, output, ".gif", RecordingQuality.High));
        // The exception must carry ffmpeg's own error text, and no partial output file may be left
        // behind.
        Assert.Contains("Invalid data", ex.Message);
        Assert.False(File.Exists(output));
    }
}
