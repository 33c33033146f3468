/*
 * Defines watermark kinds, placement positions, single-or-repeat layouts and text styles.
 */
namespace BelbeRex.Models;

/// <summary>水印类型。</summary>
public enum WatermarkKind { None, Text, Image, DateTime }

/// <summary>
/// Five anchor spots: the four corners plus the center.
/// </summary>
public enum WatermarkPosition { TopLeft, TopRight, Center, BottomLeft, BottomRight }

/// <summary>水印排布样式。</summary>
public enum WatermarkPattern { Single, Repeat }

/// <summary>文字水印样式。</summary>
public enum WatermarkTextStyle { Simple, Badge, CrossLines }
