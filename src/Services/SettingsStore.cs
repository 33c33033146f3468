/*
 * Keeps the app's per-user state under the roaming AppData folder: settings as indented JSON in
 * settings.json, imported watermark images in Upload, and sticker images in Stickers. Load reads
 * the file, repairs it through Normalize and writes it straight back, so every migration and clamp
 * is saved on the next start. Save also runs Normalize before writing, so the file never holds raw
 * unvalidated values. Normalize can call EnsureSeededWatermarkImage, which copies a bundled logo
 * into Upload and points image templates with missing files at it.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Resources;
using BelbeRex.Models;

namespace BelbeRex.Services;

/// <summary>
/// Persists state under AppData/BelbeRex.
/// </summary>
public sealed partial class SettingsStore
{
    /// <summary>
    /// Used for both reading and writing; only indentation differs from the serializer defaults, so
    /// property names in the file must match the model exactly.
    /// </summary>
    readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string AppDirectory { get; }
    public string UploadDirectory { get; }
    public string StickerDirectory { get; }
    public string SettingsPath { get; }

    public SettingsStore()
    {
        // %APPDATA%\BelbeRex ：AppData 根为 Roaming 标识符。
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Upload, Stickers and settings.json all derive from this folder, so moving it moves all
        // stored state together.
        AppDirectory = Path.Combine(appData, "BelbeRex");
        UploadDirectory = Path.Combine(AppDirectory, "Upload");
        StickerDirectory = Path.Combine(AppDirectory, "Stickers");
        SettingsPath = Path.Combine(AppDirectory, "settings.json");
    }

    /// <summary>
    /// Copies an external image into the Stickers folder and returns the stored path.
    /// </summary>
    public string ImportStickerImage(string sourcePath)
    {
        // Created here because Load and Save only create the app and Upload folders.
        Directory.CreateDirectory(StickerDirectory);
        string extension = Path.GetExtension(sourcePath);
        // The random name keeps imports from colliding; for example "cat.PNG" becomes Stickers\
        // plus 32 hex digits plus ".PNG", keeping the source's extension as given.
        string destination = Path.Combine(StickerDirectory, $"{Guid.NewGuid():N}{extension}");
        File.Copy(sourcePath, destination, overwrite: true);
        return destination;
    }

    /// <summary>
    /// Removes a cached sticker file. No-op if the file is missing
    /// or lies outside the Stickers folder.
    /// </summary>
    public void DeleteStickerImage(string? path)
    {
        try
        {
            // Trimming the trailing separator and then adding exactly one makes the prefix match
            // only paths inside the folder, not a sibling such as "Stickers2".
            string root = Path.GetFullPath(StickerDirectory).TrimEnd(Path.DirectorySeparatorChar);
            string prefix = root + Path.DirectorySeparatorChar;
            // A null or malformed path makes GetFullPath throw, which lands in the catch, so such
            // input does nothing.
            string? full = Path.GetFullPath(path!);
            // Compared case-insensitively to match Windows path rules; files that are already gone
            // are skipped.
            if (full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && File.Exists(full))
            {
                File.Delete(full);
            }
        }
        catch
        {
            // Best-effort cleanup only.
        }
    }

    /// <summary>
    /// Always returns usable settings and always rewrites settings.json, even when nothing changed.
    /// </summary>
    public WatermarkSettings Load()
    {
        Directory.CreateDirectory(AppDirectory);
        Directory.CreateDirectory(UploadDirectory);
        if (!File.Exists(SettingsPath))
        {
            // Fresh install: write the defaults to disk.
            WatermarkSettings initial = WatermarkDefaults.Create();
            Save(initial);
            return initial;
        }

        try
        {
            // A file holding the JSON literal null deserializes to null, which Normalize replaces
            // with defaults.
            WatermarkSettings? settings = JsonSerializer.Deserialize<WatermarkSettings>(File.ReadAllText(SettingsPath), JsonOptions);
            WatermarkSettings result = Normalize(settings);
            // Saving right away persists the one-shot migration flags so they do not run again
            // next time.
            Save(result);
            return result;
        }
        catch
        {
            // Any exception from reading, parsing, normalizing or saving discards the stored file
            // and replaces it with defaults.
            WatermarkSettings fallback = WatermarkDefaults.Create();
            Save(fallback);
            return fallback;
        }
    }

    public void Save(WatermarkSettings settings)
    {
        Directory.CreateDirectory(AppDirectory);
        Directory.CreateDirectory(UploadDirectory);
        // Normalize changes the passed object in place and returns that same instance, so the
        // caller's settings also see the clamped values.
        WatermarkSettings normalized = Normalize(settings);
        string json = JsonSerializer.Serialize(normalized, JsonOptions);
        File.WriteAllText(SettingsPath, json);
    }

    public string ImportWatermarkImage(string sourcePath)
    {
        // Same copy scheme as sticker import, but into Upload, where image watermark templates
        // point.
        Directory.CreateDirectory(UploadDirectory);
        string extension = Path.GetExtension(sourcePath);
        string destination = Path.Combine(UploadDirectory, $"{Guid.NewGuid():N}{extension}");
        File.Copy(sourcePath, destination, overwrite: true);
        return destination;
    }

    /// <summary>Copies the bundled logo into Upload on first run; used as the default image watermark.</summary>
    string EnsureSeededWatermarkImage()
    {
        // A fixed file name means the logo is copied once and later calls reuse the existing copy.
        string destination = Path.Combine(UploadDirectory, WatermarkDefaults.SeedImageFile);
        if (!File.Exists(destination))
        {
            try
            {
                // A null result or any exception leaves the seed file absent, which the final
                // check reports as an empty string.
                StreamResourceInfo? resource = Application.GetResourceStream(new Uri(WatermarkDefaults.SeedImageResourceUri));
                if (resource is not null)
                {
                    using Stream source = resource.Stream;
                    using FileStream target = File.Create(destination);
                    source.CopyTo(target);
                }
            }
            catch
            {
                // Leave blank; templates keep their current image path.
            }
        }

        // Empty tells Normalize to leave image paths untouched.
        return File.Exists(destination) ? destination : string.Empty;
    }

    WatermarkSettings Normalize(WatermarkSettings? settings)
    {
        settings ??= WatermarkDefaults.Create();
        // One-shot migration: keep OCR line breaks by default.
        if (!settings.OcrLineBreaksDefaultApplied)
        {
            // The flag is saved with the settings, so merging is forced off only once and a later
            // user choice survives.
            settings.OcrMergeParagraphs = false;
            settings.OcrLineBreaksDefaultApplied = true;
        }

        // Installs that never set the preference get auto-start on by default.
        if (!settings.AutoStartPreferenceSet)
        {
            // Repeated on every normalize until AutoStartPreferenceSet becomes true, so AutoStart
            // stays on until the user sets the preference.
            settings.AutoStart = true;
        }

        // Each empty list gets the first template from a fresh default set, so every kind has at
        // least one template.
        if (settings.TextTemplates.Count == 0)
        {
            settings.TextTemplates.Add(WatermarkDefaults.Create().TextTemplates[0]);
        }

        if (settings.ImageTemplates.Count == 0)
        {
            settings.ImageTemplates.Add(WatermarkDefaults.Create().ImageTemplates[0]);
        }

        string seededImage = EnsureSeededWatermarkImage();
        if (!string.IsNullOrEmpty(seededImage))
        {
            foreach (WatermarkTemplate template in settings.ImageTemplates)
            {
                // For example, an image template whose file was deleted from disk is redirected to
                // the seeded logo.
                if (string.IsNullOrWhiteSpace(template.ImagePath) || !File.Exists(template.ImagePath))
                {
                    template.ImagePath = seededImage;
                }
            }
        }

        if (settings.DateTimeTemplates.Count == 0)
        {
            settings.DateTimeTemplates.Add(WatermarkDefaults.Create().DateTimeTemplates[0]);
        }

        // Any language value other than English is treated as Chinese.
        string uiLanguage = settings.Language == LocalizationService.English
            ? LocalizationService.English
            : LocalizationService.Chinese;
        foreach (WatermarkTemplate template in settings.TextTemplates)
        {
            // The name is localized first, so the factory-name check below sees the localized
            // form.
            template.Name = WatermarkDefaults.LocalizeDefaultName(WatermarkKind.Text, template.Name, uiLanguage);
            bool isFactoryName = WatermarkDefaults.IsFactoryDefaultName(WatermarkKind.Text, template.Name);
            // The body is retranslated only while both the name and the text are unedited factory
            // values, so switching language updates untouched defaults and keeps custom text.
            if (isFactoryName && IsWatermarkDefaultBodyText(template.Text))
            {
                template.Text = WatermarkDefaults.LocalizeDefaultText(uiLanguage);
            }

            // Only factory-named templates still at exactly the legacy grey change colour, and
            // only before the flag is set below.
            if (!settings.WatermarkRedDefaultApplied && isFactoryName &&
                string.Equals(template.Foreground, LegacyDefaultForeground, StringComparison.OrdinalIgnoreCase))
            {
                template.Foreground = DefaultForeground;
            }
        }
        // Mark the migration done so later color choices are kept.
        settings.WatermarkRedDefaultApplied = true;

        // One-shot migration: reset the shipped tilted image default to flat.
        foreach (WatermarkTemplate template in settings.ImageTemplates)
        {
            template.Name = WatermarkDefaults.LocalizeDefaultName(WatermarkKind.Image, template.Name, uiLanguage);
            // All six values must match the shipped tilted default; if the user changed any one of
            // them, the rotation is kept.
            if (WatermarkDefaults.IsFactoryDefaultName(WatermarkKind.Image, template.Name) &&
                template.Rotation == -28 &&
                template.Pattern == WatermarkPattern.Repeat &&
                template.Position == WatermarkPosition.BottomRight &&
                Math.Abs(template.Opacity - 0.55) < 0.001 &&
                Math.Abs(template.Scale - 1.0) < 0.001)
            {
                template.Rotation = 0;
            }
        }

        foreach (WatermarkTemplate template in settings.DateTimeTemplates)
        {
            template.Name = WatermarkDefaults.LocalizeDefaultName(WatermarkKind.DateTime, template.Name, uiLanguage);
        }

        // Chaining the three lists applies these repairs and clamps to every template of every
        // kind.
        foreach (WatermarkTemplate template in settings.TextTemplates
                     .Concat(settings.ImageTemplates)
                     .Concat(settings.DateTimeTemplates))
        {
            if (string.IsNullOrWhiteSpace(template.Id))
            {
                template.Id = Guid.NewGuid().ToString("N");
            }

            if (string.IsNullOrWhiteSpace(template.Name))
            {
                template.Name = "Untitled";
            }

            // Out-of-range values are pulled to the nearest bound: Spacing 10 becomes 24 and
            // FontSize 200 becomes 120.
            template.Opacity = Math.Clamp(template.Opacity, 0, 1);
            template.Scale = Math.Clamp(template.Scale, 0.2, 5);
            template.Spacing = Math.Clamp(template.Spacing, 24, 600);
            template.Stagger = Math.Clamp(template.Stagger, 0, 400);
            template.FontSize = Math.Clamp(template.FontSize, 8, 120);
            // Chinese date markers become dashes, so "yyyy年MM月dd日 HH:mm" becomes "yyyy-MM-dd
            // HH:mm".
            template.DateTimeFormat = (template.DateTimeFormat ?? string.Empty)
                .Replace("年", "-")
                .Replace("月", "-")
                .Replace("日", "")
                .Trim();
            // A null format, or one that is empty after the replacements and trim, falls back to
            // the default.
            if (string.IsNullOrWhiteSpace(template.DateTimeFormat))
            {
                template.DateTimeFormat = WatermarkDefaults.DefaultDateTimeFormat;
            }
        }

        if (string.IsNullOrWhiteSpace(settings.OcrLanguage))
        {
            settings.OcrLanguage = "zh-Hans-CN";
        }

        // Fill in hotkeys missing from older settings files.
        settings.CaptureHotkeyPrimary ??= HotkeyBinding.F1Default();
        settings.CaptureHotkeySecondary ??= HotkeyBinding.CtrlAltADefault();
        settings.PinHotkey ??= HotkeyBinding.F3Default();
        // Any value outside these six, such as an undefined number read from the file, resets to
        // Auto.
        if (settings.ToolbarTheme != ToolbarTheme.Auto &&
            settings.ToolbarTheme != ToolbarTheme.Dark &&
            settings.ToolbarTheme != ToolbarTheme.DarkGreen &&
            settings.ToolbarTheme != ToolbarTheme.DarkOrange &&
            settings.ToolbarTheme != ToolbarTheme.DarkPurple &&
            settings.ToolbarTheme != ToolbarTheme.DarkRed)
        {
            settings.ToolbarTheme = ToolbarTheme.Auto;
        }

        // For example, a quality of 10 is raised to 30.
        settings.JpgQuality = Math.Clamp(settings.JpgQuality, 30, 100);
        if (!Enum.IsDefined(settings.RecordingQuality))
        {
            settings.RecordingQuality = RecordingQuality.Standard;
        }

        // Migrate legacy default file name patterns to date_time.
        if (string.IsNullOrWhiteSpace(settings.FileNamePattern))
        {
            settings.FileNamePattern = "date_time";
        }
        else if (settings.FileNamePattern == "BelbeRex_{date}_{time}" ||
                 settings.FileNamePattern == "BelbeRex_{yyyyMMdd_HHmmss}")
        {
            settings.FileNamePattern = "date_time";
        }

        return settings;
    }

    // Colour of the factory text template before the red default, and the red default itself.
    const string LegacyDefaultForeground = "#FF333333";
    const string DefaultForeground = "#FFEC2D2D";

    /// <summary>True for the factory body text of the text template, in either language.</summary>
    static bool IsWatermarkDefaultBodyText(string? text) =>
        text == WatermarkDefaults.LocalizeDefaultText(LocalizationService.English) ||
        text == WatermarkDefaults.LocalizeDefaultText(LocalizationService.Chinese);
}
