/*
 * Adds and removes per-user context-menu verbs for image files by writing keys under
 * HKCU\Software\Classes for several shell association keys. Register writes both verbs under each
 * target: display text, the running exe as icon, and a command that launches the exe with a flag
 * and the clicked file's path. IsRegistered and NeedsRefresh probe only the first target's
 * watermark verb. Unregister deletes both verbs under every target.
 */
using Microsoft.Win32;

namespace BelbeRex.Services;

/// <summary>
/// Adds the watermark and pin verbs to image context menus under HKCU (no administrator required).
/// </summary>
public static class ShellIntegrationService
{
    public const string LaunchArg = "--watermark";
    public const string LaunchArgPin = "--pin";

    const string MenuKey = "BelbeRex.AddWatermark";
    const string PinMenuKey = "BelbeRex.Pin";

    /// <summary>
    /// Each entry receives both the watermark and the pin verb.
    /// </summary>
    static readonly string[] TargetKeys =
    {
        "SystemFileAssociations\\image\\shell",
        "SystemFileAssociations\\PhotosReader\\shell",
        "SystemFileAssociations\\PhotoViewer.FileAssoc.Tiff\\shell",
        "SystemFileAssociations\\Windows.TIFF\\shell",
        "SystemFileAssociations\\System.Media.CameraRaw\\shell",
        "SystemFileAssociations\\Windows.svg\\shell"
    };

    static string KeyPath(string targetKey, string verbKey) =>
        "Software\\Classes\\" + targetKey + "\\" + verbKey;

    public static bool IsRegistered()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath(TargetKeys[0], MenuKey));
            // Only the first target's watermark verb is checked, so the other keys are assumed to
            // match it.
            return key is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>True when the registered verb points at a different exe path (e.g. after an install move).</summary>
    public static bool NeedsRefresh(string exe)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath(TargetKeys[0], MenuKey) + "\\command");
            string? current = key?.GetValue(null) as string;
            // A missing key or empty command gives false, so this is true only when a command
            // exists and does not contain the current exe path, compared as a case-insensitive
            // substring.
            return !string.IsNullOrEmpty(current) && !current.Contains(exe, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static bool Register(string watermarkText, string pinText)
    {
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
        {
            // Without a known exe path, no command could be built, so nothing is written.
            return false;
        }

        try
        {
            // If a write throws partway, earlier targets stay registered and the method returns
            // false.
            foreach (string target in TargetKeys)
            {
                RegisterVerb(target, MenuKey, watermarkText, LaunchArg, exe);
                RegisterVerb(target, PinMenuKey, pinText, LaunchArgPin, exe);
            }

            return true;
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "Shell integration register failed");
            return false;
        }
    }

    static void RegisterVerb(string targetKey, string verbKey, string text, string arg, string exe)
    {
        using RegistryKey verb = Registry.CurrentUser.CreateSubKey(KeyPath(targetKey, verbKey));
        verb.SetValue(null, text);
        // ",0" selects the first icon resource in the exe.
        verb.SetValue("Icon", $"\"{exe}\",0");

        using RegistryKey command = verb.CreateSubKey("command");
        // For example, "\"...\\BelbeRex.exe\" --pin \"%1\""; the shell puts the clicked file's
        // path in place of %1.
        command.SetValue(null, $"\"{exe}\" {arg} \"%1\"");
    }

    public static void Unregister()
    {
        foreach (string target in TargetKeys)
        {
            foreach (string verb in new[] { MenuKey, PinMenuKey })
            {
                try
                {
                    // Each key has its own try so one failure does not stop the rest, and keys
                    // that are already missing are skipped without error.
                    Registry.CurrentUser.DeleteSubKeyTree(KeyPath(target, verb), throwOnMissingSubKey: false);
                }
                catch (Exception ex)
                {
                    CrashLogger.Log(ex, "Shell integration unregister failed");
                }
            }
        }
    }
}
