using System.IO;

namespace BelbeRex.Services;

public static class OutputService
{
    public static string? LastSaveDirectory { get; set; }

    public static string FormatFileName(string pattern, DateTime now)
    {
        // A blank pattern or "date_time" gives a timestamp with milliseconds, so names saved
        // within the same second still differ.
        if (string.IsNullOrWhiteSpace(pattern) || pattern == "date_time") return now.ToString("yyyy-MM-dd_HH-mm-ss-fff");

        var result = pattern;
        var start = 0;
        // Each {token} is used as a DateTime format string. A token that throws is kept as literal
        // text without its braces, and an unclosed '{' ends the scan.
        while ((start = result.IndexOf('{', start)) != -1)
        {
            var end = result.IndexOf('}', start);
            if (end < 0) break;

            var token = result.Substring(start + 1, end - start - 1);
            string replacement;
            try
            {
                replacement = now.ToString(token);
            }
            catch
            {
                replacement = token;
            }

            result = result.Substring(0, start) + replacement + result.Substring(end + 1);
            // Scanning resumes after the inserted text, so braces inside the replacement are not
            // parsed as tokens.
            start += replacement.Length;
        }

        // Characters invalid in file names, such as ':' from a time format, become '_'.
        foreach (var ch in Path.GetInvalidFileNameChars())
        {
            result = result.Replace(ch, '_');
        }

        return result;
    }

    public static string GetExtensionFor(BelbeRex.Models.SaveFormat format)
    {
        return format switch
        {
            BelbeRex.Models.SaveFormat.Jpg => ".jpg",
            _ => ".png",
        };
    }

    public static System.Windows.Media.Imaging.BitmapEncoder CreateEncoderFor(string filePath, int jpgQuality)
    {
        var ext = Path.GetExtension(filePath);
        // Both .jpg and .jpeg select JPEG. Any other extension, including none, gives PNG.
        if (string.Equals(ext, ".jpg", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(ext, ".jpeg", StringComparison.OrdinalIgnoreCase))
        {
            // Quality is clamped to 30–100.
            return new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = Math.Clamp(jpgQuality, 30, 100) };
        }
        return new System.Windows.Media.Imaging.PngBitmapEncoder();
    }

    public static string BuildDefaultFilePath(BelbeRex.Models.WatermarkSettings settings, string fallbackDirectory)
    {
        // A configured directory is used only if it already exists. The fallback is created when
        // missing.
        var dir = !string.IsNullOrWhiteSpace(settings.DefaultSaveDirectory) && Directory.Exists(settings.DefaultSaveDirectory)
            ? settings.DefaultSaveDirectory
            : fallbackDirectory;
        Directory.CreateDirectory(dir);

        var baseName = FormatFileName(settings.FileNamePattern, DateTime.Now);
        var ext = GetExtensionFor(settings.DefaultSaveFormat);
        var candidate = Path.Combine(dir, baseName + ext);
        var n = 1;
        // _1, _2 and so on are appended until a name is free.
        while (File.Exists(candidate))
        {
            candidate = Path.Combine(dir, $"{baseName}_{n}{ext}");
            n++;
        }
        return candidate;
    }

    public static void Save(System.Windows.Media.Imaging.BitmapSource bitmap, string filePath, int jpgQuality)
    {
        var encoder = CreateEncoderFor(filePath, jpgQuality);
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        // File.Create overwrites an existing file.
        using (var fs = File.Create(filePath))
        {
            encoder.Save(fs);
        }
    }
}
