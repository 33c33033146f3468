using System.Windows.Media;

namespace BelbeRex.Services;

/// <summary>
/// 截图工具条主题色（蓝 / 紫 / 粉 / 橙 / 绿）。
/// </summary>
public static partial class ToolbarTheme
{
    public static string Normalize(string? theme)
    {
        if (string.IsNullOrWhiteSpace(theme) || !Palette.ContainsKey(theme))
        {
            return SteamClassic;
        }

        return theme;
    }

    public static Color Accent(string theme) => Palette[Normalize(theme)].Accent;

    public static Color AccentPressed(string theme) => Palette[Normalize(theme)].Pressed;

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
