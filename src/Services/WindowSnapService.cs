using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace BelbeRex.Services;

/// <summary>
/// 枚举可见窗口作为截图吸附候选：矩形为屏幕物理像素，顺序由前到后（Z 序）。
/// </summary>
public static class WindowSnapService
{
    private const int DwmwaExtendedFrameBounds = 9;
    private const int DwmwaCloaked = 14;

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint parent, EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out NativeRect rect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int maxCount);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out NativeRect value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    /// <summary>可见顶层窗（由前到后），不含 exclude。</summary>
    public static IReadOnlyList<nint> TopLevelWindows(nint exclude)
    {
        var windows = new List<nint>();
        EnumWindows((hwnd, _) =>
        {
            if (hwnd != exclude && IsShown(hwnd))
                windows.Add(hwnd);
            return true;
        }, 0);
        return windows;
    }

    /// <summary>只含顶层窗的吸附候选（快速，先用它占位）。</summary>
    public static IReadOnlyList<WindowSnapTarget> CaptureTopLevelTargets(nint exclude)
    {
        var targets = new List<WindowSnapTarget>();
        var windows = TopLevelWindows(exclude);
        for (var z = 0; z < windows.Count; z++)
        {
            var hwnd = windows[z];
            if (TryGetFrameBounds(hwnd, out var bounds))
                targets.Add(new WindowSnapTarget(hwnd, bounds, TitleOf(hwnd), hwnd, z));
        }
        return targets;
    }

    /// <summary>顶层窗及其全部可见子窗的吸附候选。</summary>
    public static IReadOnlyList<WindowSnapTarget> CaptureTargets(nint exclude)
    {
        var targets = new List<WindowSnapTarget>();
        foreach (var top in CaptureTopLevelTargets(exclude))
        {
            targets.Add(top);
            EnumChildWindows(top.Handle, (child, _) =>
            {
                if (IsWindowVisible(child) && GetWindowRect(child, out var r) && r.Right > r.Left && r.Bottom > r.Top)
                    targets.Add(new WindowSnapTarget(child, r.ToRect(), TitleOf(child), top.Handle, top.ZOrder));
                return true;
            }, 0);
        }
        return targets;
    }

    // 可见、未最小化、未被 DWM 隐藏（后台 UWP 窗口等）。
    private static bool IsShown(nint hwnd)
    {
        if (!IsWindowVisible(hwnd) || IsIconic(hwnd))
            return false;
        return DwmGetWindowAttribute(hwnd, DwmwaCloaked, out int cloaked, sizeof(int)) != 0 || cloaked == 0;
    }

    // DWM 的真实边框（不含透明阴影边）；取不到时退回 GetWindowRect。
    private static bool TryGetFrameBounds(nint hwnd, out Rect bounds)
    {
        if (DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, out NativeRect r, Marshal.SizeOf<NativeRect>()) != 0
            && !GetWindowRect(hwnd, out r))
        {
            bounds = Rect.Empty;
            return false;
        }
        bounds = r.ToRect();
        return r.Right > r.Left && r.Bottom > r.Top;
    }

    private static string TitleOf(nint hwnd)
    {
        var text = new StringBuilder(256);
        GetWindowText(hwnd, text, text.Capacity);
        return text.ToString();
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public readonly Rect ToRect() => new(Left, Top, Math.Max(0, Right - Left), Math.Max(0, Bottom - Top));
    }
}
