using System.Windows;
using System.Windows.Media;

namespace BelbeRex.Services;

/// <summary>
/// Tints the tray menu's accent rows with the user's toolbar theme by swapping
/// two solid brushes in the application resources.
/// </summary>
public static class MenuTheme
{
    public const string AccentKey = "MenuAccentBrush";
    public const string AccentPressedKey = "MenuAccentPressedBrush";

    /// <summary>
    /// Swap the accent brushes to match the saved theme. Falls back to the
    /// default theme when the settings cannot be loaded.
    /// </summary>
    public static void Apply()
    {
        // Without a running WPF application there are no resources to update.
        if (Application.Current is null) return;

        string theme;
        // Any failure while loading the settings falls back to the default theme instead of
        // leaving the old brushes.
        try { theme = new SettingsStore().Load().ToolbarTheme; }
        catch { theme = ToolbarTheme.Default; }

        // The brushes are frozen, so retheming replaces the resource entries instead of changing a
        // brush.
        Application.Current.Resources[AccentKey] = Brush(ToolbarTheme.Accent(theme));
        Application.Current.Resources[AccentPressedKey] = Brush(ToolbarTheme.AccentPressed(theme));
    }

    private static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Freezing makes the brush immutable and usable from any thread.
        brush.Freeze();
        return brush;
    }
}
