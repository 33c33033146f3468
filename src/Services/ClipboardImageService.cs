/*
 * Puts a BitmapSource on the Windows clipboard in several formats at once, and reads an image back
 * from it. SetImage first tries the Win32 clipboard directly, writing a DIB, a registered PNG
 * format and, when a temporary PNG file could be saved, a file drop with a copy drop effect. If
 * that path cannot encode the image or open the clipboard, SetManaged offers the same content
 * through a WPF DataObject. Both paths share Dib and SaveTempPng, so a copy can leave a PNG file
 * in the app's local temp folder. TryGetImage prefers PNG streams, then image files from a file
 * drop, then the plain clipboard bitmap.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelbeRex.Services;

public static class ClipboardImageService
{
    /// <summary>
    /// These are standard Win32 values: CF_HDROP and CF_DIB are predefined clipboard format IDs,
    /// DROPEFFECT_COPY is the copy drop effect, and GMEM_MOVEABLE asks GlobalAlloc for a movable
    /// block, the kind SetClipboardData takes.
    /// </summary>
    private const uint CF_HDROP = 15;
    private const uint DROPEFFECT_COPY = 1;
    private const uint CF_DIB = 8;
    private const uint GMEM_MOVEABLE = 0x0002;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string lpszFormat);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr hMem);

    /// <summary>
    /// The entry point is aliased so that the public GetClipboardSequenceNumber wrapper can keep
    /// the Win32 name.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetClipboardSequenceNumber")]
    private static extern uint NativeGetClipboardSequenceNumber();

    public static void SetImage(BitmapSource bitmap)
    {
        // Native clipboard first; the managed DataObject is only the fallback.
        if (TrySetNative(bitmap))
        {
            return;
        }

        // This path is reached when encoding failed, when the DIB came out empty, or when the
        // clipboard stayed busy through all five open attempts.
        SetManaged(bitmap);
    }

    /// <summary>
    /// Writes the PNG to a timestamped file under LocalApplicationData, so that apps which paste
    /// files get one. On any failure it logs the exception and returns null.
    /// </summary>
    private static string? SaveTempPng(byte[] png)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), GlobalConfig.APP_DIR, GlobalConfig.TEMP_DIR);
            Directory.CreateDirectory(dir);

            // Earlier files matching the TEMP_PNG pattern are removed first, so temp files do not
            // pile up. A file that is still in use fails to delete and stays.
            foreach (String oldFile in Directory.EnumerateFiles(dir, GlobalConfig.TEMP_PNG))
            {
                try
                {
                    File.Delete(oldFile);
                }
                catch
                {
                }
            }
            // The millisecond timestamp keeps two copies made in the same second from colliding,
            // e.g. _153012_045 and _153012_912.
            var path = Path.Combine(dir, $"{GlobalConfig.TEMP_PREFIX}{DateTime.Now:yyyyMMdd_HHmmss_fff}{GlobalConfig.PNG}");
            File.WriteAllBytes(path, png);
            return path;
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, GlobalConfig.CLIPBOARD_IMAGE_AS_FILE);
            return null;
        }
    }

    /// <summary>
    /// Builds a DROPFILES block for CF_HDROP: a 20-byte header followed by the UTF-16 path and the
    /// terminator constant.
    /// </summary>
    private static byte[] HdropPayload(string path)
    {
        byte[] fileNames = System.Text.Encoding.Unicode.GetBytes(path + GlobalConfig.DOUBLE_NULL_TERMINATE);

        byte[] payload = new byte[20 + fileNames.Length];
        // pFiles = 20 tells readers that the name list starts right after the header. The point
        // and fNC fields stay zero.
        BitConverter.GetBytes(20).CopyTo(payload, 0);
        // fWide = 1 at offset 16 marks the names as UTF-16, which matches the Encoding.Unicode
        // call above.
        BitConverter.GetBytes(1).CopyTo(payload, 16);
        fileNames.CopyTo(payload, 20);
        return payload;
    }

    /// <summary>
    /// This managed fallback offers the same formats as TrySetNative through a DataObject, plus the
    /// bitmap that WPF's own SetImage adds.
    /// </summary>
    private static void SetManaged(BitmapSource bitmap)
    {
        var dataObject = new DataObject();

        byte[] pngBytes;

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var memoryStream = new MemoryStream())
        {
            encoder.Save(memoryStream);
            pngBytes = memoryStream.ToArray();
            memoryStream.Position = 0L;
            // Each format gets its own stream over the same bytes. autoConvert false keeps WPF
            // from deriving extra formats from them.
            dataObject.SetData(GlobalConfig.PNG_FORMAT, new MemoryStream(pngBytes), autoConvert: false);

            dataObject.SetData(GlobalConfig.CF_PNG, new MemoryStream(pngBytes), autoConvert: false);
        }
        dataObject.SetImage(bitmap);

        var tempPath = SaveTempPng(pngBytes);
        if (tempPath != null)
        {
            dataObject.SetFileDropList(new StringCollection { tempPath });
            // Setting the preferred drop effect to copy tells a shell paste to copy the temp file
            // rather than move it.
            dataObject.SetData(GlobalConfig.PREFERRED_DROP_EFFECT, new MemoryStream(BitConverter.GetBytes(DROPEFFECT_COPY)), autoConvert: false);
        }
        // The DIB is best-effort here: if building it throws or returns nothing, that format is
        // simply left out.
        try
        {
            var dib = Dib(bitmap);
            if (dib.Length != 0)
            {
                dataObject.SetData(System.Windows.DataFormats.Dib, new MemoryStream(dib), autoConvert: false);
            }
        }
        catch
        {
        }

        // Makes up to five attempts, 60 ms apart, while another process holds the clipboard. The
        // when filter lets the fifth COMException reach the caller.
        for (var i = 0; i < 5; i++)
        {
            try
            {
                Clipboard.SetDataObject(dataObject, copy: true);
            }
            catch (System.Runtime.InteropServices.COMException) when (i < 4)
            {
                System.Threading.Thread.Sleep(60);
                continue;
            }
            break;
        }
    }

    /// <summary>
    /// Writes the formats with Win32 calls and returns whether the DIB was placed. The PNG, file
    /// drop and drop effect are best-effort and do not change the result.
    /// </summary>
    private static bool TrySetNative(BitmapSource bitmap)
    {
        byte[] dib, png;

        try
        {
            dib = Dib(bitmap);
            png = Png(bitmap);
        }
        catch
        {
            return false;
        }
        if (dib.Length == 0)
        {
            return false;
        }
        // RegisterClipboardFormat returns the existing ID for a name that is already registered. A
        // result of 0 means failure, and that format is skipped below.
        uint pngFormat = RegisterClipboardFormat(GlobalConfig.PNG_FORMAT);
        uint dropEffectFormat = RegisterClipboardFormat(GlobalConfig.PREFERRED_DROP_EFFECT);

        // The file is saved outside the loop, so it is written once however many open attempts are
        // needed, and never while the clipboard is held open.
        var tempPath = SaveTempPng(png);

        for (var i = 0; i < 5; i++)
        {
            // If another process holds the clipboard, the open is retried up to five times, 60 ms
            // apart, and the method then gives up with false.
            if (!OpenClipboard(IntPtr.Zero))
            {
                System.Threading.Thread.Sleep(60);
                continue;
            }
            try
            {
                // Emptying the clipboard makes the SetClipboardData calls below replace its
                // previous content instead of adding to it.
                EmptyClipboard();
                var result = SetGlobal(CF_DIB, dib);

                if (pngFormat != 0 && png.Length != 0)
                {
                    SetGlobal(pngFormat, png);
                }

                if (tempPath != null)
                {
                    SetGlobal(CF_HDROP, HdropPayload(tempPath));

                    if (dropEffectFormat != 0)
                    {
                        SetGlobal(dropEffectFormat, BitConverter.GetBytes(DROPEFFECT_COPY));
                    }
                }
                return result;
            }
            finally
            {
                // This runs on every exit from the try, including the return, so the clipboard is
                // always released for other processes.
                CloseClipboard();
            }
        }
        return false;
    }

    /// <summary>
    /// Copies the bytes into a movable global block and hands it to the clipboard. On success the
    /// system owns the block, so it is freed here only when a step fails.
    /// </summary>
    private static bool SetGlobal(uint format, byte[] data)
    {
        IntPtr handle = GlobalAlloc(GMEM_MOVEABLE, (nuint)data.Length);
        if (handle == IntPtr.Zero)
        {
            return false;
        }
        IntPtr pointer = GlobalLock(handle);
        if (pointer == IntPtr.Zero)
        {
            GlobalFree(handle);
            return false;
        }
        Marshal.Copy(data, 0, pointer, data.Length);
        // The block has to be unlocked before SetClipboardData takes ownership of it.
        GlobalUnlock(handle);

        if (SetClipboardData(format, handle) == IntPtr.Zero)
        {
            GlobalFree(handle);
            return false;
        }
        return true;
    }

    private static byte[] Png(BitmapSource bitmap)
    {
        var pngBitmapEncoder = new PngBitmapEncoder();
        pngBitmapEncoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var memoryStream = new MemoryStream();
        pngBitmapEncoder.Save(memoryStream);
        return memoryStream.ToArray();
    }

    /// <summary>
    /// Returns a frozen image or null, trying PNG streams first, then image files from a file drop,
    /// then the plain clipboard bitmap. Any exception is logged and yields null.
    /// </summary>
    public static BitmapSource? TryGetImage()
    {
        try
        {
            var dataObject = Clipboard.GetDataObject();

            if (dataObject != null)
            {
                String[] formats = new String[]
                {
                    GlobalConfig.PNG_FORMAT,
                    GlobalConfig.CF_PNG
                };

                foreach (String format in formats)
                {
                    // Only a MemoryStream payload is decoded; any other type stored under the same
                    // format is skipped.
                    if (dataObject.GetDataPresent(format) && dataObject.GetData(format) is MemoryStream pngStream)
                    {
                        pngStream.Position = 0L;
                        // OnLoad decodes everything at once, so the frame no longer depends on the
                        // clipboard stream. Freeze then lets the frame be used from other threads.
                        BitmapFrame bitmapFrame = new PngBitmapDecoder(pngStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                        bitmapFrame.Freeze();
                        return bitmapFrame;
                    }
                }
            }
            if (dataObject != null && dataObject.GetDataPresent(System.Windows.DataFormats.FileDrop) && dataObject.GetData(System.Windows.DataFormats.FileDrop) is String[] files)
            {
                foreach (String file in files)
                {
                    // The extension is lowercased before the comparison, e.g. "SHOT.PNG" gives
                    // ".png".
                    string extension = Path.GetExtension(file).ToLowerInvariant();
                    bool isImage = extension == GlobalConfig.PNG
                        || extension == GlobalConfig.JPG
                        || extension == GlobalConfig.BMP
                        || extension == GlobalConfig.GIF
                        || extension == GlobalConfig.TIF
                        || extension == GlobalConfig.JPEG
                        || extension == GlobalConfig.TIFF
                        || extension == GlobalConfig.WEBP;

                    // A file that fails to load is skipped, and the next file in the drop list is
                    // tried.
                    if (isImage && File.Exists(file))
                    {
                        try
                        {
                            var bitmapImage = new BitmapImage();
                            bitmapImage.BeginInit();
                            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                            bitmapImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            bitmapImage.UriSource = new Uri(file);
                            bitmapImage.EndInit();
                            bitmapImage.Freeze();
                            return bitmapImage;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // As a last resort the clipboard's own bitmap is used, and the code allows for it to
            // be null even here.
            if (Clipboard.ContainsImage())
            {
                var bitmapSource = Clipboard.GetImage();
                bitmapSource?.Freeze();
                return bitmapSource;
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, GlobalConfig.CLIPBOARD_READ_IMAGE);
        }
        return null;
    }

    /// <summary>
    /// Wraps the Win32 counter, which changes whenever the clipboard content changes. Callers can
    /// compare two readings to tell whether the content was replaced.
    /// </summary>
    public static uint GetClipboardSequenceNumber()
    {
        return NativeGetClipboardSequenceNumber();
    }

    /// <summary>
    /// Produces CF_DIB bytes by BMP-encoding a 24-bit copy and dropping the file header. Every
    /// 32-bit format, with or without alpha, goes through the white flattening step, because the
    /// Bgr24 conversion below keeps no alpha.
    /// </summary>
    private static byte[] Dib(BitmapSource bitmap)
    {
        BitmapSource bitmapSource = bitmap;
        // Images with an alpha channel are flattened onto white first.
        if (bitmap.Format == PixelFormats.Pbgra32 || bitmap.Format == PixelFormats.Bgra32 || bitmap.Format.BitsPerPixel == 32)
        {
            var drawingVisual = new DrawingVisual();
            using (var drawingContext = drawingVisual.RenderOpen())
            {
                // Sizes in DIPs: the target below renders them at the image's own DPI, one pixel for one pixel.
                drawingContext.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0.0, 0.0, bitmap.Width, bitmap.Height));
                drawingContext.DrawImage(bitmap, new System.Windows.Rect(0.0, 0.0, bitmap.Width, bitmap.Height));
            }
            // Using the source's pixel size and DPI keeps the rendered copy at exactly the same
            // pixel dimensions.
            var renderTargetBitmap = new RenderTargetBitmap(bitmap.PixelWidth, bitmap.PixelHeight, bitmap.DpiX, bitmap.DpiY, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(drawingVisual);
            bitmapSource = renderTargetBitmap;
        }
        var source = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgr24, null, 0.0);
        var bmpBitmapEncoder = new BmpBitmapEncoder();
        bmpBitmapEncoder.Frames.Add(BitmapFrame.Create(source));
        using (var memoryStream = new MemoryStream())
        {
            bmpBitmapEncoder.Save(memoryStream);
            byte[] bmp = memoryStream.ToArray();
            // Strip the 14-byte BMP file header; what remains is the DIB.
            if (bmp.Length <= 14)
            {
                return Array.Empty<byte>();
            }
            // For example, a 15054-byte BMP gives a 15040-byte DIB that starts at the info header.
            byte[] dib = new byte[bmp.Length - 14];
            Array.Copy(bmp, 14, dib, 0, dib.Length);
            return dib;
        }
    }
}
