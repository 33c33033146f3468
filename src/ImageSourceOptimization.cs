/*
 * Decodes images from disk or app resources into frozen thumbnails 240 pixels wide and caches up
 * to 256 of them, shared by all callers under one lock. A queue keeps insertion order, so the
 * oldest entry is dropped first when the cache is full; hits do not refresh that order. Any
 * failure is logged and returns null.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace BelbeRex;

internal static class ImageSourceOptimization
{
    private const int CacheLimit = 256;
    private static readonly object Gate = new();
    private static readonly Dictionary<string, BitmapSource> Cache = new();
    private static readonly Queue<string> CacheOrder = new();

    internal static BitmapSource? Load(string path, bool fromFile)
    {
        try
        {
            var cacheKey = path;

            if (fromFile)
            {
                var fileInfo = new FileInfo(path);

                if (!fileInfo.Exists)
                {
                    return null;
                }

                // Write time and size are in the key, so an edited file misses and is decoded
                // anew; resource keys are the bare path.
                cacheKey = $"{path}|{fileInfo.LastWriteTimeUtc.Ticks}|{fileInfo.Length}";
            }

            lock (Gate)
            {
                if (Cache.TryGetValue(cacheKey, out var cached))
                {
                    return cached;
                }

                using var stream = fromFile ? File.OpenRead(path) : Application.GetResourceStream(new Uri(path))?.Stream;

                if (stream == null)
                {
                    return null;
                }

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole stream inside EndInit, so the using may dispose it right
                // after.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = 240;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();

                while (Cache.Count >= CacheLimit)
                {
                    Cache.Remove(CacheOrder.Dequeue());
                }

                Cache.Add(cacheKey, bitmap);
                CacheOrder.Enqueue(cacheKey);
                return bitmap;
            }
        }
        catch (Exception ex)
        {
            BelbeRex.Services.CrashLogger.Log(ex, "ImageSourceOptimization.Load");
            return null;
        }
    }
}
