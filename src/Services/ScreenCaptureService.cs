using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelbeRex.Native;

namespace BelbeRex.Services;

/// <summary>
/// GDI capture of the screen in physical pixels (the process is per-monitor DPI aware).
/// </summary>
internal static class ScreenCaptureService
{
    private const int SmXVirtualScreen = 76;
    private const int SmYVirtualScreen = 77;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;
    /// <summary>
    /// SrcCopy is the plain copy raster op. CaptureBlt makes BitBlt include layered windows.
    /// </summary>
    private const uint SrcCopy = 0x00CC0020;
    private const uint CaptureBlt = 0x40000000;

    /// <summary>
    /// WarmUp skips, rather than waits, when another warm-up holds the gate.
    /// </summary>
    private static readonly object WarmUpGate = new();

    /// <summary>Bounds of the whole virtual desktop in physical pixels.</summary>
    public static MonitorGeometry.ScreenRect VirtualScreenBounds() => new(
        GetSystemMetrics(SmXVirtualScreen),
        GetSystemMetrics(SmYVirtualScreen),
        GetSystemMetrics(SmCxVirtualScreen),
        GetSystemMetrics(SmCyVirtualScreen));

    /// <summary>The whole virtual desktop, one pixel per physical pixel, frozen.</summary>
    public static BitmapSource CaptureVirtualScreen()
    {
        var bounds = VirtualScreenBounds();
        var pixels = CaptureRegionBgra(bounds.Left, bounds.Top, bounds.Width, bounds.Height, out var stride);
        // Bgr32 ignores the alpha byte. 96 DPI keeps one image pixel per physical pixel.
        var bitmap = BitmapSource.Create(bounds.Width, bounds.Height, 96, 96, PixelFormats.Bgr32, null, pixels, stride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// A region of the screen (physical pixels, virtual-desktop coordinates) as top-down BGRA rows.
    /// </summary>
    public static byte[] CaptureRegionBgra(int x, int y, int width, int height, out int stride)
    {
        // 32-bit rows need no padding, so a 1920-wide region has a 7680-byte stride.
        stride = width * 4;
        var pixels = new byte[stride * height];
        // The DC for window 0 covers the whole screen, and x and y may be negative on the virtual
        // desktop.
        var screenDc = GetDC(0);
        var memoryDc = CreateCompatibleDC(screenDc);
        var bitmap = CreateCompatibleBitmap(screenDc, width, height);
        var previous = SelectObject(memoryDc, bitmap);
        try
        {
            if (!BitBlt(memoryDc, 0, 0, width, height, screenDc, x, y, SrcCopy | CaptureBlt))
                throw new InvalidOperationException("BitBlt failed: " + Marshal.GetLastWin32Error());

            // The bitmap is deselected before GetDIBits, which requires that it is not selected
            // into a DC.
            SelectObject(memoryDc, previous);
            var header = new BitmapInfoHeader
            {
                Size = Marshal.SizeOf<BitmapInfoHeader>(),
                Width = width,
                Height = -height, // top-down rows
                Planes = 1,
                BitCount = 32
            };
            // Compression 0 is BI_RGB and usage 0 is DIB_RGB_COLORS.
            if (GetDIBits(memoryDc, bitmap, 0, (uint)height, pixels, ref header, 0) == 0)
                throw new InvalidOperationException("GetDIBits failed");
            for (var i = 3; i < pixels.Length; i += 4)
                pixels[i] = 255; // GDI leaves the alpha byte 0
        }
        finally
        {
            // Runs on every path, including a BitBlt failure, and releases all four GDI objects.
            SelectObject(memoryDc, previous);
            DeleteObject(bitmap);
            DeleteDC(memoryDc);
            ReleaseDC(0, screenDc);
        }

        return pixels;
    }

    /// <summary>Runs the capture path once on a single pixel so the first real capture is quick.</summary>
    public static void WarmUp()
    {
        if (!Monitor.TryEnter(WarmUpGate)) return;
        try
        {
            var bounds = VirtualScreenBounds();
            // Failures are swallowed because warm-up is best effort.
            CaptureRegionBgra(bounds.Left, bounds.Top, 1, 1, out _);
        }
        catch
        {
        }
        finally
        {
            Monitor.Exit(WarmUpGate);
        }
    }

    /// <summary>
    /// Field order and sizes mirror BITMAPINFOHEADER (40 bytes), and Size must hold that size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hwnd, nint hdc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleBitmap(nint hdc, int width, int height);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hdc, nint obj);

    /// <summary>
    /// SetLastError lets the BitBlt failure message carry the Win32 error.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool BitBlt(nint hdcDest, int xDest, int yDest, int width, int height, nint hdcSrc, int xSrc, int ySrc, uint rop);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint hdc, nint bitmap, uint start, uint lines, byte[] bits, ref BitmapInfoHeader info, uint usage);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint hdc);
}
