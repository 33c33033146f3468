/*
 * Maps toolbar theme ids to an accent color and a pressed color, sending any unknown or blank id
 * to the default palette.
 */
using System.Windows.Media;

namespace BelbeRex.Services;

/// <summary>
/// 截图工具条主题色（蓝 / 紫 / 粉 / 橙 / 绿）。
/// </summary>
public static partial class ToolbarTheme
{
    // Theme ids: "default" keeps the normal toolbar icons; every other id is a folder
    // under /Assets/Toolbar/themes/. The older names are aliases of the same ids.
    public const string Default = "default";
    public const string Blue = "blue";
    public const string Pink = "pink";
    public const string Orange = "orange";
    public const string Purple = "purple";
    public const string Green = "green";
    public const string SteamClassic = Default;
    public const string Auto = Default;
    public const string Dark = Blue;
    public const string DarkGreen = Green;
    public const string DarkOrange = Orange;
    public const string DarkPurple = Purple;
    public const string DarkRed = Pink;

    /// <summary>
    /// Lookup ignores case but the caller's spelling is returned, e.g. "PINK" comes back as "PINK"
    /// and still resolves to the pink colors, while null, " " or "red" become "default".
    /// </summary>
    public static string Normalize(string? theme)
    {
        if (string.IsNullOrWhiteSpace(theme) || !Palette.ContainsKey(theme))
        {
            return SteamClassic;
        }

        return theme;
    }

    /// <summary>
    /// Normalize runs first, so these indexers never miss a key.
    /// </summary>
    public static Color Accent(string theme) => Palette[Normalize(theme)].Accent;

    public static Color AccentPressed(string theme) => Palette[Normalize(theme)].Pressed;

    /// <summary>
    /// Default and Blue share the same pair, and the alias constants are the same strings, so Dark
    /// or Auto need no entries of their own.
    /// </summary>
    private static readonly Dictionary<string, (Color Accent, Color Pressed)> Palette =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [SteamClassic] = (Color.FromRgb(22, 119, 255), Color.FromRgb(14, 85, 200)),
            [Blue] = (Color.FromRgb(22, 119, 255), Color.FromRgb(14, 85, 200)),
            [Pink] = (Color.FromRgb(236, 95, 168), Color.FromRgb(206, 61, 137)),
            [Orange] = (Color.FromRgb(255, 138, 22), Color.FromRgb(219, 110, 0)),
            [Purple] = (Color.FromRgb(139, 92, 246), Color.FromRgb(111, 62, 224)),
            [Green] = (Color.FromRgb(34, 197, 94), Color.FromRgb(21, 158, 71)),
        };
}
