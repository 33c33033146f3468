/*
 * Turns launch at sign-in on or off through a value under the current user's Run registry key that
 * holds the quoted path of the running executable. The reading properties return false or an empty
 * string on any error, and TrySet reports failure through its result instead of throwing.
 */
using Microsoft.Win32;

namespace BelbeRex.Services;

/// <summary>
/// Windows 開機自啟登錄檔。值為執行檔的完整路徑（含引號）。
/// </summary>
public static class AutoStartService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "BelbeRex";

    /// <summary>
    /// True for any non-blank value, even one that points at a different executable.
    /// </summary>
    public static bool IsEnabled
    {
        get
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
                string? value = key?.GetValue(ValueName) as string;
                return !string.IsNullOrWhiteSpace(value);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>目前登錄檔存的值（無則空字串）。</summary>
    public static string CurrentValue
    {
        get
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
                return key?.GetValue(ValueName) as string ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// CreateSubKey opens the Run key or creates it if missing. Disabling when no value exists
    /// still returns true.
    /// </summary>
    public static bool TrySet(bool enabled)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            if (key == null)
            {
                return false;
            }

            if (enabled)
            {
                string? exe = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(exe))
                {
                    return false;
                }

                // Quotes keep a path that contains spaces as one command.
                key.SetValue(ValueName, $"\"{exe}\"");
            }
            else
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
