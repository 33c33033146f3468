using System;

namespace BelbeRex.Services;

/// <summary>
/// Decides whether two consecutive captured frames show a settled picture, by
/// scoring how much actually changed between them rather than what they contain.
///
/// <remarks>
/// <para>
/// Both frames are BGRA buffers of identical width without padding, so they
/// share one stride.
/// </para>
/// </remarks>
/// </summary>
public static class FrameStability
{
    /// <summary>
    /// Below this share of changed pixels the frames count as stable outright.
    /// </summary>
    private const double QuietMismatchRatio = 0.004;
    /// <summary>
    /// Share of the content rows that may change, measured against the rows
    /// that are not one uniform colour.
    /// </summary>
    private const double MaxChangedRowRatio = 0.25;
    /// <summary>
    /// A second ceiling on the share of changed pixels. It must hold together with
    /// MaxChangedRowRatio.
    /// </summary>
    private const double MaxMismatchRatio = 0.2;
    /// <summary>
    /// A row counts as changed only when more than this share of its pixels differ, and never fewer
    /// than one pixel.
    /// </summary>
    private const double RowNoiseFraction = 0.02;

    public static bool IsStable(byte[] a, byte[] b, int stride)
    {
        return IsStable(a, b, stride, out _, out _);
    }

    /// <summary>
    /// Also publishes the changed-row ratio and the pixel mismatch ratio so the
    /// caller can apply its own thresholds.
    /// </summary>
    public static bool IsStable(byte[] a, byte[] b, int stride, out double changedRowRatio, out double mismatchRatio)
    {
        changedRowRatio = 1d;
        mismatchRatio = 1d;
        // Invalid input leaves both ratios at 1, the worst score.
        if (stride <= 0 || a.Length != b.Length || a.Length < stride)
        {
            return false;
        }
        // A trailing partial row is ignored.
        var rowCount = a.Length / stride;
        var width = stride / 4;
        if (width <= 0)
        {
            return false;
        }
        // Width 1920 gives 38 pixels. Any width below 100 gives 1.
        var rowNoise = Math.Max(1, (int)(width * RowNoiseFraction));
        long mismatchTotal = 0L;
        var changedRows = 0;
        var nonUniformCount = 0;
        for (var y = 0; y < rowCount; y++)
        {
            var rowOffset = y * stride;
            var rowMismatch = Difference(a, rowOffset, b, rowOffset, stride);
            mismatchTotal += rowMismatch;
            // Uniformity is judged on b. Uniform rows still add to the pixel total but never to
            // the changed-row count.
            if (NonUniform(b, rowOffset, stride))
            {
                nonUniformCount++;
                if (rowMismatch > rowNoise)
                {
                    changedRows++;
                }
            }
        }
        mismatchRatio = mismatchTotal / (double)Math.Max(1L, rowCount * (long)width);
        if (nonUniformCount == 0)
        {
            // A uniform frame has nothing for the comparison to see.
            changedRowRatio = 0d;
            return true;
        }
        changedRowRatio = changedRows / (double)nonUniformCount;
        // Quiet frames pass whatever their changed-row ratio.
        if (mismatchRatio <= QuietMismatchRatio)
        {
            return true;
        }
        return changedRowRatio <= MaxChangedRowRatio && mismatchRatio <= MaxMismatchRatio;
    }

    /// <summary>How many pixels have a channel difference above the noise floor.</summary>
    private static int Difference(byte[] a, int aOffset, byte[] b, int bOffset, int length)
    {
        var count = 0;
        for (var i = 0; i + 3 < length; i += 4)
        {
            // Blue, green and red are compared and alpha is ignored. A channel must move by more
            // than 24 to count.
            if (Math.Abs(a[aOffset + i] - b[bOffset + i]) > 24 || Math.Abs(a[aOffset + i + 1] - b[bOffset + i + 1]) > 24 || Math.Abs(a[aOffset + i + 2] - b[bOffset + i + 2]) > 24)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Does this row hold anything to compare, rather than one uniform colour?
    /// <para>
    /// Samples the row's luma; a row counts as content when its spread is wide
    /// enough or it is not near white.
    /// </para>
    /// </summary>
    private static bool NonUniform(byte[] a, int offset, int length)
    {
        var pixelCount = length / 4;
        // About 64 samples per row: width 1920 gives a step of 30 and 64 samples.
        var step = Math.Max(1, pixelCount / 64);
        long lumaSum = 0L;
        var samples = 0;
        int minLuma = 255;
        var maxLuma = 0;
        for (var i = 0; i < pixelCount; i += step)
        {
            var index = offset + i * 4;
            // The weights 29, 150 and 77 sum to 256, so the shift keeps luma in 0–255.
            var luma = a[index] * 29 + a[index + 1] * 150 + a[index + 2] * 77 >> 8;
            lumaSum += luma;
            samples++;
            if (luma < minLuma)
            {
                minLuma = luma;
            }
            if (luma > maxLuma)
            {
                maxLuma = luma;
            }
        }
        if (samples == 0)
        {
            return false;
        }
        var meanLuma = lumaSum / samples;
        // Only a row that is both flat (spread of 16 or less) and bright (mean of 240 or more)
        // counts as uniform.
        return maxLuma - minLuma > 16 || meanLuma < 240L;
    }
}
