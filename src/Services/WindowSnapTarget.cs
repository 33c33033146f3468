using System.Windows;

namespace BelbeRex.Services;

/// <summary>
/// 截图吸附候选：一个窗口（顶层窗或其子窗）的矩形。
/// TopLevel 为所属顶层窗（顶层窗自身 Handle == TopLevel），ZOrder 越小越靠前。
/// </summary>
public sealed record WindowSnapTarget(nint Handle, Rect Bounds, string Title, nint TopLevel, int ZOrder);
