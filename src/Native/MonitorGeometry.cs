using System.Runtime.InteropServices;

namespace BelbeRex.Native;

/// <summary>
/// Cursor position and monitor bounds in physical screen coordinates.
/// </summary>
internal static class MonitorGeometry
{
    /// <summary>
    /// With the nearest-monitor flag, a point outside every monitor still maps to the closest one,
    /// so off-screen coordinates return that monitor's bounds.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2;

    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll", EntryPoint = "MonitorFromPoint")]
    private static extern nint MonitorFromPoint(NativePoint point, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitor, ref NativeMonitorInfo info);

    public static ScreenPoint CursorPosition
    {
        get
        {
            // On failure this returns (0, 0), which looks the same as a real cursor at the origin.
            if (!GetCursorPos(out var point)) return default;
            return new ScreenPoint(point.X, point.Y);
        }
    }

    /// <summary>
    /// Bounds of the monitor nearest to the given point; the work area
    /// (without the taskbar) when <paramref name="workArea"/> is set.
    /// Returns an empty rectangle when the monitor cannot be queried.
    /// </summary>
    public static ScreenRect MonitorBoundsAt(int x, int y, bool workArea = false)
    {
        var monitor = MonitorFromPoint(new NativePoint { X = x, Y = y }, MonitorDefaultToNearest);
        // GetMonitorInfo reads Size to tell which structure it was given, so Size must be set
        // before the call.
        var info = new NativeMonitorInfo { Size = Marshal.SizeOf<NativeMonitorInfo>() };
        if (monitor == 0 || !GetMonitorInfo(monitor, ref info)) return default;
        var rect = workArea ? info.Work : info.Monitor;
        // The native rectangle holds edges, so width and height are differences. For example, Left
        // 1920 and Right 3840 give Width 1920.
        return new ScreenRect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
    }

    internal readonly record struct ScreenPoint(int X, int Y);

    internal readonly record struct ScreenRect(int Left, int Top, int Width, int Height)
    {
        public int Right => Left + Width;
        public int Bottom => Top + Height;
    }

    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// The field order matches the native MONITORINFO layout. Reordering the fields breaks
    /// marshalling.
    /// </summary>
    private struct NativeMonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
