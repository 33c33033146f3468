/*
 * Immutable description of one tray menu row; Separator() sets only IsSeparator, and
 * TrayMenuWindow then draws a line and ignores the other fields.
 */
using System;

namespace BelbeRex;

/// <summary>托盘菜单的一项（或分隔线）。</summary>
public sealed record TrayMenuEntry
{
    public string Label { get; init; } = string.Empty;
    public string? Shortcut { get; init; }
    public Action? Invoke { get; init; }
    public bool IsSeparator { get; init; }
    public bool RedDot { get; init; }
    public string? Glyph { get; init; }
    public string? GlyphColor { get; init; }

    public static TrayMenuEntry Separator() => new() { IsSeparator = true };
}
