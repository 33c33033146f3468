/*
 * Decides whether a capture is effectively one flat shade by sampling up to 240 evenly spaced
 * rows, reading every fourth pixel as an integer luma and tracking the spread between darkest and
 * brightest. Describe folds that verdict into a one-line diagnostic string.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelbeRex.Services.Ocr
{
    /// <summary>
    /// Cheap pixel-level classification of an OCR input for failure logging.
    /// </summary>
    public static class OcrImageProbe
    {
        private const int SampleRows = 240;
        private const int SampleStepX = 4;
        private const int UniformRange = 10;

        public static bool IsLikelyBlank(BitmapSource? image)
        {
            // Null images and images smaller than 2×2 pixels count as blank.
            if (image == null || image.PixelWidth < 2 || image.PixelHeight < 2)
                return true;
            try
            {
                // Bgra32 gives a fixed 4-byte B, G, R, A layout, which the byte offsets below rely
                // on.
                var src = image.Format == PixelFormats.Bgra32 || image.Format == PixelFormats.Pbgra32
                    ? image
                    : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
                var w = src.PixelWidth;
                var stride = w * 4;
                var row = new byte[stride];
                int minY = 255;
                int maxY = 0;
                var rows = Math.Min(SampleRows, src.PixelHeight);
                for (var i = 0; i < rows; i++)
                {
                    // Spreads samples from top to bottom: with 1000 rows, i=1 reads y=4 and i=239
                    // reads y=999. Math.Max guards the single-row case.
                    var y = (int)((long)i * (src.PixelHeight - 1) / Math.Max(1, rows - 1));
                    src.CopyPixels(new System.Windows.Int32Rect(0, y, w, 1), row, stride, 0);
                    for (var x = 0; x < w; x += SampleStepX)
                    {
                        var o = x * 4;
                        // Integer luma with weights 29, 150 and 77 over 256 for B, G and R. The
                        // loop returns as soon as the spread exceeds 10.
                        var yv = (row[o] * 29 + row[o + 1] * 150 + row[o + 2] * 77) >> 8;
                        if (yv < minY) minY = yv;
                        if (yv > maxY) maxY = yv;
                        if (maxY - minY > UniformRange)
                            return false;
                    }
                }
                return maxY - minY <= UniformRange;
            }
            catch
            {
                // Any failure while reading pixels is reported as not blank.
                return false;
            }
        }

        public static string Describe(BitmapSource? image)
        {
            if (image == null)
                return "image=null";
            return $"image={image.PixelWidth}x{image.PixelHeight} dpi={image.DpiX:0.#} fmt={image.Format} blank={IsLikelyBlank(image)}";
        }
    }
}
