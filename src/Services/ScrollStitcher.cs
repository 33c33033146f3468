/*
 * Stitches a series of grabs of a scrolling view into one tall image. Each grab passed to TryAdd
 * or TryAddRaw is compared with the previously accepted full grab. Fixed header and footer bands
 * are found first. The vertical shift is then searched by weighted row differences, and by block
 * luma correlation when that search fails or looks weak. Only the newly revealed rows plus a
 * margin are kept. Band sizes seen for each frame are collected so that BuildResult and
 * BuildPreviewTail can use sizes that recur across frames; pixels are read as four bytes each and
 * the output is written as Bgra32.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelbeRex.Services;

/// <summary>
/// Frames must be added in scroll order. Each match measures how far content moved up relative to
/// the last accepted grab, and the result is the first frame followed by each later frame's new
/// rows.
/// </summary>
public sealed class ScrollStitcher
{
    /// <summary>
    /// Cap on the bytes held by all stored frame rows plus the one full previous grab; TryAddRaw
    /// returns LimitReached rather than exceed it.
    /// </summary>
    private const long MaximumStoredPixelBytes = 320L * 1024L * 1024L;
    /// <summary>
    /// Cap on the assembled output buffer; BuildResult returns null for anything larger.
    /// </summary>
    private const long MaximumResultBytes = 384L * 1024L * 1024L;
    /// <summary>
    /// Byte budget for the preview tail, turned into a row limit by dividing by the output stride.
    /// </summary>
    private const long MaximumPreviewTailBytes = 24L * 1024L * 1024L;
    /// <summary>
    /// Thresholds and margins for the luma-correlation search, where a correlation ranges from -1
    /// to 1.
    /// </summary>
    private const double MinimumRepeatCorrelation = 0.9d;
    private const double MaximumRowWeight = 4d;
    private const int MinimumComparableBlocks = 2;
    /// <summary>
    /// Largest average per-channel difference for a sampled row to count as unchanged when
    /// BandsEquivalent compares the first and latest grabs.
    /// </summary>
    private const int MaximumBandRowDifference = 6;
    private const double RepeatConfidenceMargin = 0.05d;
    private const double BandIdenticalRatio = 0.9d;
    private const double UltraFineMargin = 0.02d;
    /// <summary>
    /// An accepted shift of this many rows or fewer is reported as Duplicate rather than stored.
    /// </summary>
    private const int DuplicateDelta = 4;
    /// <summary>
    /// Coarse settings measure a few small blocks, so every shift can be scanned cheaply; precise
    /// settings re-measure the best candidates with more, taller blocks and more columns.
    /// </summary>
    private const int CoarseBlockRows = 16;
    private const int CoarseMaximumBlocks = 2;
    private const int PreciseBlockRows = 64;
    private const int CoarseColumnSamples = 64;
    private const int PreciseMaximumBlocks = 6;
    private const int PreciseColumnSamples = 160;
    /// <summary>
    /// Header and footer bands shorter than this are ignored.
    /// </summary>
    private const int MinimumFixedPixels = 24;
    /// <summary>
    /// Highest mismatch score, an average channel difference plus penalties, at which a
    /// difference-based shift is still accepted.
    /// </summary>
    private const double AmbiguousScoreLimit = 18d;

    /// <summary>
    /// One entry per accepted frame. The first holds the whole grab; later ones hold only the rows
    /// from their overlap start down to the bottom edge.
    /// </summary>
    private readonly List<CapturedFrame> _frames = [];
    /// <summary>
    /// Parallel to _frames: the band sizes measured when each frame was accepted, with zeros for
    /// the first frame. StableMaximum later picks recurring values from these lists.
    /// </summary>
    private readonly List<int> _fixedTopObservations = [];
    private readonly List<int> _fixedBottomObservations = [];
    private readonly List<int> _fixedRightObservations = [];
    /// <summary>
    /// Full pixel buffer of the most recently accepted grab. Each new grab is matched against it,
    /// not against the trimmed stored rows.
    /// </summary>
    private byte[]? _previousBytes;
    private int _stride;
    private int _frameWidth;
    private int _frameHeight;
    private int _stitchedHeight;
    /// <summary>
    /// Bytes held by all stored frame rows plus the full previous grab, checked against
    /// MaximumStoredPixelBytes.
    /// </summary>
    private long _storedPixelBytes;
    /// <summary>
    /// False until a second frame is accepted. While false, _previousBytes is the same array as the
    /// first frame's rows, so those bytes must not be subtracted when the array is replaced.
    /// </summary>
    private bool _hasGrowthStorage;
    /// <summary>
    /// Shift of the last accepted frame, used as the predicted shift for the next match; 0 means no
    /// prediction.
    /// </summary>
    private int _lastAcceptedDelta;

    /// <summary>
    /// Duplicate also covers empty or mismatched sizes and shifts too small to store. Rewound means
    /// content moved down instead of up, and Gap means no shift was found with confidence. Only
    /// Added changes any state.
    /// </summary>
    public enum StitchResult
    {
        Added,
        Duplicate,
        Rewound,
        Gap,
        LimitReached
    }

    public int FrameCount { get; private set; }
    public int StitchedHeight => _stitchedHeight;
    public long StoredPixelBytes => _storedPixelBytes;
    public int LastAcceptedDelta => _lastAcceptedDelta;
    /// <summary>
    /// Recomputed on every read from the collected observations, so the value can change as frames
    /// are added.
    /// </summary>
    public (int Top, int Bottom, int Right) FixedBands => (DetectFixedTop(), DetectFixedBottom(), DetectFixedRight());

    /// <summary>
    /// Copies the bitmap's pixels into a new buffer and passes it to TryAddRaw. The stride is
    /// rounded up to whole bytes from the format's bits per pixel, and a grab too large for the
    /// stored-bytes cap or the int range is refused before copying.
    /// </summary>
    public StitchResult TryAdd(BitmapSource frame)
    {
        var width = frame.PixelWidth;
        var height = frame.PixelHeight;
        if (width <= 0 || height <= 0)
            return StitchResult.Duplicate;

        var stride = (width * frame.Format.BitsPerPixel + 7) / 8;
        var bytesLong = (long)stride * height;
        if (bytesLong > MaximumStoredPixelBytes || bytesLong > int.MaxValue)
            return StitchResult.LimitReached;

        var bytes = new byte[(int)bytesLong];
        frame.CopyPixels(bytes, stride, 0);
        return TryAddRaw(bytes, width, height, stride);
    }

    /// <summary>
    /// Accepts a grab given as raw rows. The first grab is stored whole. Each later grab must have
    /// the first grab's width, height and stride and is compared with the previous full grab to
    /// find its bands and shift. On success only its new rows, padded above by an extra overlap,
    /// are stored. The buffer is kept by reference as the next previous grab.
    /// </summary>
    public StitchResult TryAddRaw(byte[] bytes, int width, int height, int stride)
    {
        if (width <= 0 || height <= 0)
            return StitchResult.Duplicate;

        if (_frames.Count == 0)
        {
            // Only the first grab is checked here; later grabs are bounded by the
            // candidateStoredBytes check below.
            if (bytes.Length > MaximumStoredPixelBytes)
                return StitchResult.LimitReached;
            // The first frame starts at row 0 with no shift and keeps every row, header and footer
            // included.
            _frames.Add(new CapturedFrame(bytes, 0, 0, 0, 0));
            _fixedTopObservations.Add(0);
            _fixedBottomObservations.Add(0);
            _fixedRightObservations.Add(0);

            _previousBytes = bytes;
            _stride = stride;
            _frameWidth = width;
            _frameHeight = height;
            _stitchedHeight = height;
            _storedPixelBytes = bytes.Length;
            _hasGrowthStorage = false;
            FrameCount = 1;
            return StitchResult.Added;
        }

        // A grab of a different size cannot be aligned row for row with the stored ones, so it is
        // dropped as Duplicate.
        if (width != _frameWidth || height != _frameHeight || stride != _stride)
            return StitchResult.Duplicate;
        // A nearly identical grab, as when the view has not moved, is skipped before any costly
        // search.
        if (AreRowsEquivalent(_previousBytes!, bytes, stride, height))
            return StitchResult.Duplicate;

        // These bands are measured only between this pair of grabs, and the shift search is
        // limited to the rows between them.
        var fixedTop = DetectEquivalentFixedBand(_previousBytes!, bytes, stride, height, fromTop: true);
        var fixedBottom = DetectEquivalentFixedBand(_previousBytes!, bytes, stride, height, fromTop: false);
        // The difference-based search runs first. It sets repeatAmbiguous when it found a
        // plausible shift but could not trust it; the correlation search is then skipped and the
        // grab ends as Gap or Rewound.
        var scrollMatch = FindBestMatch(
            _previousBytes!, bytes, _frameWidth, stride, height,
            fixedTop, fixedBottom, _lastAcceptedDelta, out var repeatAmbiguous);
        // The same search window FindBestMatch computes, kept at least one row tall even when the
        // bands cover the whole grab.
        var searchTop = Math.Min(height - 1, Math.Max(0, fixedTop));
        var searchBottom = Math.Max(searchTop + 1, height - fixedBottom);
        if (scrollMatch is { } uncertainMatch)
        {
            // A difference-based match is re-checked by correlation, and a different shift
            // replaces it only when its correlation is clearly higher.
            if (FindUltraFineMatch(_previousBytes!, bytes, _frameWidth, stride, searchTop, searchBottom, uncertainMatch.Delta) is { } refinedMatch)
                scrollMatch = refinedMatch;
        }
        else if (!repeatAmbiguous)
        {
            // Fallback when the difference search found nothing usable: luma block correlation,
            // seeded with the last accepted shift.
            scrollMatch = FindCorrelationMatch(
                _previousBytes!, bytes, _frameWidth, stride, searchTop, searchBottom,
                _lastAcceptedDelta);
        }

        // Example: a shift of 3 rows adds too little and is reported as Duplicate, while a shift
        // of 5 rows is stored.
        if (scrollMatch is { } directMatch && directMatch.Delta <= DuplicateDelta)
            return StitchResult.Duplicate;
        if (scrollMatch is null)
        {
            // With no forward shift, a grab that matches the previous one shifted the other way
            // means the view scrolled back up.
            return MatchesReverseScroll(_previousBytes!, bytes, _frameWidth, stride, height, fixedTop, fixedBottom)
                ? StitchResult.Rewound
                : StitchResult.Gap;
        }

        // The footer used for this frame is capped at half the grab height, so a large band cannot
        // hide most of the new content.
        var renderedFixedBottom = ClampFixedBand(fixedBottom, scrollMatch.Value.Delta, height);
        var movableBottom = Math.Max(0, height - renderedFixedBottom);
        // overlapTop is the first row of this grab not seen before. Example: height 1000, no
        // footer, fixedTop 60 and shift 300 give movableBottom 1000 and overlapTop 700, so rows
        // 700 to 999 are new.
        var overlapTop = Math.Max(fixedTop, movableBottom - scrollMatch.Value.Delta);
        if (movableBottom - overlapTop <= 0)
            return StitchResult.Duplicate;
        var fixedRight = EstimateFixedRightBand(_previousBytes!, bytes, _frameWidth, _stride, _frameHeight, fixedTop, renderedFixedBottom);
        _fixedTopObservations.Add(fixedTop);
        _fixedBottomObservations.Add(renderedFixedBottom);
        _fixedRightObservations.Add(fixedRight >= 12 ? fixedRight : 0);
        // Extra rows are kept above the new content so BuildResult can still find its rows if the
        // final stable bands differ from this frame's bands. Continuing the example: the margin is
        // max(96, 250) = 250, so rows 450 to 999 are stored.
        var deterministicOverlap = Math.Max(96, height / 4);
        var overlapStart = Math.Max(fixedTop, overlapTop - deterministicOverlap);
        // Rows down to the bottom edge are kept, footer included, because the final footer size is
        // only decided when building.
        var appendEnd = height;
        var appendedBytes = (long)(appendEnd - overlapStart) * _stride;
        // The new total counts the stored rows plus the full current grab, which becomes the
        // previous grab.
        var candidateStoredBytes = _storedPixelBytes + appendedBytes + bytes.Length;
        // Once growth storage exists, the old previous grab is no longer held and its bytes leave
        // the total. Before that, the old previous grab is the first frame's own rows and stays
        // counted.
        if (_hasGrowthStorage && _previousBytes is not null)
            candidateStoredBytes -= _previousBytes.Length;
        if (candidateStoredBytes > MaximumStoredPixelBytes)
            return StitchResult.LimitReached;

        var appendBytes = CopyRows(bytes, _stride, overlapStart, appendEnd);
        _frames.Add(new CapturedFrame(appendBytes, overlapStart, scrollMatch.Value.Delta, fixedTop, renderedFixedBottom));
        _previousBytes = bytes;
        _storedPixelBytes = candidateStoredBytes;
        _hasGrowthStorage = true;
        _lastAcceptedDelta = scrollMatch.Value.Delta;
        FrameCount++;
        // Recomputed with the current stable bands, which can shift with each new observation.
        _stitchedHeight = CalculateStitchedHeight();
        return StitchResult.Added;
    }

    /// <summary>
    /// Reports only whether the frame was added.
    /// </summary>
    public bool TryAddFrame(BitmapSource frame)
    {
        return TryAdd(frame) == StitchResult.Added;
    }

    /// <summary>
    /// Assembles the full image from the stored frames using band sizes that recur across
    /// observations. The first frame gives rows from the top down to the footer, and each later
    /// frame gives its last shift rows above the footer. Columns recognised as a fixed right band
    /// are cut off. Returns null when nothing is stored or the output would exceed
    /// MaximumResultBytes.
    /// </summary>
    public BitmapSource? BuildResult()
    {
        if (_frames.Count == 0 || _stitchedHeight <= 0)
            return null;
        var fixedTop = DetectFixedTop();
        var fixedBottom = DetectFixedBottom();
        var fixedRight = DetectFixedRight();
        // Uses the same per-frame row ranges as the loop below, so the buffer size matches the
        // rows written.
        var stitchedHeight = CalculateStitchedHeight(fixedTop, fixedBottom);
        var outputWidth = Math.Max(1, _frameWidth - fixedRight);

        if (stitchedHeight <= 0)
            return null;

        // Four bytes per output pixel. CopyRow copies the leftmost outputStride bytes of each
        // stored row, which drops the right band.
        var outputStride = outputWidth * 4;
        var outputBytes = (long)stitchedHeight * outputStride;
        if (outputBytes > MaximumResultBytes || outputBytes > int.MaxValue)
            return null;
        var output = new byte[(int)outputBytes];
        var outputRow = 0;

        for (var index = 0; index < _frames.Count; index++)
        {
            var frame = _frames[index];
            int start;
            int end;
            if (index == 0)
            {
                start = 0;
                // The first frame keeps its header because no earlier frame supplies those rows.
                end = Math.Max(0, _frameHeight - fixedBottom);
            }
            else
            {
                end = Math.Max(0, _frameHeight - fixedBottom);
                // Later frames start at their last shift rows above the footer, but never inside
                // the header. Example: on a 1000-row grab, footer 80, shift 300 and header 60 give
                // rows 620 to 919.
                start = Math.Max(fixedTop, end - frame.Delta);
            }

            // Clamped to the rows actually stored, so a range that reaches above SourceStart
            // shortens this frame's part instead of making CopyRow throw.
            start = Math.Max(start, frame.SourceStart);
            end = Math.Min(end, frame.GetSourceEnd(_stride));
            var rowCount = end - start;
            if (rowCount <= 0)
                continue;

            for (var localRow = 0; localRow < rowCount; localRow++)
                CopyRow(frame, start + localRow, output, (outputRow + localRow) * outputStride, outputStride);
            outputRow += rowCount;
        }

        // The bitmap height is the count of rows written. Freezing lets the bitmap be read from
        // other threads.
        var result = BitmapSource.Create(
            outputWidth,
            outputRow,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            output,
            outputStride);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Builds only the bottom of the stitched image, at most maxRows rows, for a live preview. It
    /// walks frames from newest to oldest, taking the lowest rows of the range BuildResult would
    /// use for each. The segments are then reversed so they run top to bottom.
    /// </summary>
    public BitmapSource? BuildPreviewTail(int maxRows)
    {
        if (_frames.Count == 0 || _stitchedHeight <= 0 || maxRows <= 0)
            return null;
        var fixedTop = DetectFixedTop();
        var fixedBottom = DetectFixedBottom();
        var fixedRight = DetectFixedRight();
        var outputWidth = Math.Max(1, _frameWidth - fixedRight);
        var outputStride = outputWidth * 4;
        // The row limit is also capped by MaximumPreviewTailBytes. Example: an output 1000 pixels
        // wide has a 4000-byte stride, so at most 6291 rows come back whatever maxRows is.
        var previewRows = Math.Max(1, (int)Math.Min((long)maxRows, MaximumPreviewTailBytes / Math.Max(1, outputStride)));
        var segments = new List<(CapturedFrame Frame, int SourceStart, int RowCount)>();
        var remaining = previewRows;

        for (var index = _frames.Count - 1; index >= 0 && remaining > 0; index--)
        {
            var frame = _frames[index];
            var end = Math.Max(0, _frameHeight - fixedBottom);
            var start = index == 0 ? 0 : Math.Max(fixedTop, end - frame.Delta);
            start = Math.Max(start, frame.SourceStart);
            end = Math.Min(end, frame.GetSourceEnd(_stride));
            var availableRows = end - start;
            if (availableRows <= 0)
                continue;
            var rowCount = Math.Min(availableRows, remaining);
            // Rows come from the end of the frame's range, so the preview shows the most recent
            // content.
            segments.Add((frame, end - rowCount, rowCount));
            remaining -= rowCount;
        }
        if (segments.Count == 0)
            return null;
        segments.Reverse();

        var totalRows = segments.Sum(segment => segment.RowCount);
        var outputBytes = (long)totalRows * outputStride;
        if (outputBytes > int.MaxValue)
            return null;

        var output = new byte[(int)outputBytes];
        var destinationRow = 0;
        foreach (var segment in segments)
        {
            for (var localRow = 0; localRow < segment.RowCount; localRow++)
                CopyRow(
                    segment.Frame,
                    segment.SourceStart + localRow,
                    output,
                    (destinationRow + localRow) * outputStride,
                    outputStride);
            destinationRow += segment.RowCount;
        }

        var preview = BitmapSource.Create(
            outputWidth,
            totalRows,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            output,
            outputStride);
        preview.Freeze();
        return preview;
    }

    private int CalculateStitchedHeight()
    {
        return CalculateStitchedHeight(DetectFixedTop(), DetectFixedBottom());
    }

    /// <summary>
    /// Sums the same per-frame row ranges that BuildResult and BuildPreviewTail copy; these must be
    /// changed together.
    /// </summary>
    private int CalculateStitchedHeight(int fixedTop, int fixedBottom)
    {
        if (_frames.Count == 0)
            return 0;
        var total = Math.Max(0, _frameHeight - fixedBottom);
        for (var index = 1; index < _frames.Count; index++)
        {
            var end = Math.Max(0, _frameHeight - fixedBottom);
            var start = Math.Max(fixedTop, end - _frames[index].Delta);
            start = Math.Max(start, _frames[index].SourceStart);
            end = Math.Min(end, _frames[index].GetSourceEnd(_stride));
            total += Math.Max(0, end - start);
        }

        return total;
    }

    /// <summary>
    /// A header size counts only if it recurred across observations and the first and latest full
    /// grabs still agree over it; otherwise the result is 0.
    /// </summary>
    private int DetectFixedTop()
    {
        var detected = StableMaximum(_fixedTopObservations, MinimumFixedPixels);
        if (detected < MinimumFixedPixels || !BandsEquivalent(detected, fromTop: true))
            return 0;
        return detected;
    }

    private int DetectFixedBottom()
    {
        var detected = StableMaximum(_fixedBottomObservations, MinimumFixedPixels);
        if (detected < MinimumFixedPixels || !BandsEquivalent(detected, fromTop: false))
            return 0;
        return detected;
    }

    /// <summary>
    /// Right band widths of at least 12 columns that recur, capped at 96 columns.
    /// </summary>
    private int DetectFixedRight()
    {
        return Math.Min(96, StableMaximum(_fixedRightObservations, 12));
    }

    /// <summary>
    /// Returns the largest value at or above minimum that appears at least max(2, count/3) times,
    /// or 0 if none does. The count includes entries below minimum, such as the first frame's 0.
    /// Example: for 0, 60, 60, 60, 62, two repetitions are needed; 60 appears three times and 62
    /// once, so 60 is returned.
    /// </summary>
    private static int StableMaximum(List<int> values, int minimum)
    {
        var counts = new Dictionary<int, int>();
        foreach (var value in values)
        {
            if (value < minimum)
                continue;
            counts[value] = counts.GetValueOrDefault(value) + 1;
        }
        if (counts.Count == 0)
            return 0;

        var minimumRepetitions = Math.Max(2, values.Count / 3);
        return counts
            .Where(pair => pair.Value >= minimumRepetitions)
            .Select(pair => pair.Key)
            .DefaultIfEmpty(0)
            .Max();
    }

    /// <summary>
    /// Checks that a candidate band looks the same in the first grab and in the latest full grab,
    /// sampling rows at a step of height/64. At least 90% of the sampled rows must differ by no
    /// more than MaximumBandRowDifference on average. With fewer than two frames the result is
    /// false.
    /// </summary>
    private bool BandsEquivalent(int height, bool fromTop)
    {
        if (height < MinimumFixedPixels || _frames.Count < 2)
            return false;
        var first = _frames[0];
        // The last frame keeps only its rows below the fixed top; its whole grab is the previous bytes.
        var lastFrame = new CapturedFrame(_previousBytes!, 0, 0, 0, 0);
        var start = fromTop ? 0 : _frameHeight - height;
        var end = fromTop ? height : _frameHeight;
        // Example: a 200-row band is sampled every 3 rows, giving 67 rows.
        var rowStep = Math.Max(1, height / 64);
        var comparable = 0;
        var identical = 0;
        for (var row = start; row < end; row += rowStep)
        {
            if (!TryGetFrameRow(first, row, out var firstOffset) ||
                !TryGetFrameRow(lastFrame, row, out var lastOffset))
            {
                // A row outside either frame's stored range fails the whole check.
                return false;
            }
            comparable++;
            if (AverageRowDifference(first.Rows, firstOffset, lastFrame.Rows, lastOffset, _frameWidth) <= MaximumBandRowDifference)
                identical++;
        }
        return comparable > 0 && identical >= comparable * BandIdenticalRatio;
    }

    /// <summary>
    /// Maps an absolute grab row to a byte offset in the frame's stored rows, and fails when that
    /// row was not stored.
    /// </summary>
    private bool TryGetFrameRow(CapturedFrame frame, int absoluteRow, out int rowOffset)
    {
        rowOffset = 0;
        var localRow = absoluteRow - frame.SourceStart;
        var rowCount = frame.Rows.Length / Math.Max(1, _stride);
        if (localRow < 0 || localRow >= rowCount)
            return false;
        rowOffset = localRow * _stride;
        return true;
    }

    /// <summary>
    /// Copies rows from startRow up to but not including endRow into a new array; an empty or
    /// inverted range gives an empty array.
    /// </summary>
    private static byte[] CopyRows(byte[] bytes, int stride, int startRow, int endRow)
    {
        var rowCount = Math.Max(0, endRow - startRow);
        var result = new byte[rowCount * stride];
        if (rowCount > 0)
            Buffer.BlockCopy(bytes, startRow * stride, result, 0, result.Length);
        return result;
    }

    /// <summary>
    /// Copies count bytes of one absolute row into the destination. It throws
    /// InvalidOperationException, naming the row and the stored range, when the row lies outside
    /// what the frame stored.
    /// </summary>
    private void CopyRow(CapturedFrame frame, int sourceRow, byte[] destination, int destinationOffset, int count)
    {
        var localRow = sourceRow - frame.SourceStart;
        if (localRow < 0 || localRow * _stride + count > frame.Rows.Length)
            throw new InvalidOperationException($"行 {sourceRow} 不在帧保存范围内：{frame.SourceStart}..{frame.Rows.Length / Math.Max(1, _stride)}。");
        Array.Copy(frame.Rows, localRow * _stride, destination, destinationOffset, count);
    }

    /// <summary>
    /// Treats two grabs as the same when few pixels differ by more than 24 in any channel. Example:
    /// a 1000 by 800 grab allows 3200 + 24 = 3224 such pixels, and the scan stops as soon as that
    /// limit is passed.
    /// </summary>
    private static bool AreRowsEquivalent(byte[] previous, byte[] current, int stride, int height)
    {
        if (previous.Length != current.Length)
            return false;
        var width = stride / 4;
        var maximumMismatches = (long)(height * width * 0.004d) + 24L;
        long mismatches = 0;
        for (var row = 0; row < height; row++)
        {
            mismatches += CountRowMismatches(previous, row * stride, current, row * stride, stride);
            if (mismatches > maximumMismatches)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Searches for the shift at which current row r matches previous row r + delta within the
    /// window between the bands, where a lower score is better. With a prediction, a window around
    /// it is tried first. Otherwise, or if that window scores above AmbiguousScoreLimit, all shifts
    /// are scanned coarsely, refined around the best, and fully rescanned when the score is still
    /// too high. A plausible but untrusted result returns null with repeatAmbiguous set.
    /// </summary>
    private static CandidateMatch? FindBestMatch(
        byte[] previous,
        byte[] current,
        int width,
        int stride,
        int height,
        int fixedTop,
        int fixedBottom,
        int predictedDelta,
        out bool repeatAmbiguous)
    {
        repeatAmbiguous = false;
        var topStart = Math.Min(height - 1, Math.Max(0, fixedTop));
        var topEnd = Math.Max(topStart + 1, height - fixedBottom);
        var availableOverlap = topEnd - topStart;
        // Keeps between 24 and 72 rows of overlap. Example: a 900-row window gives a floor of
        // min(72, max(24, 75)) = 72 and a maximumDelta of 828.
        var overlapFloor = Math.Min(72, Math.Max(24, availableOverlap / 12));
        var maximumDelta = availableOverlap - overlapFloor;
        if (maximumDelta < 1)
            return null;
        // Example: a predicted shift of 300 gives a radius of 300, so shifts 1 to 600 are tried
        // one row at a time, capped at maximumDelta.
        var guidedRadius = predictedDelta > 0
            ? Math.Clamp(predictedDelta, 96, 360)
            : 0;
        if (predictedDelta > 0 &&
            FindBestMatchInRange(
                previous,
                current,
                width,
                stride,
                topStart,
                topEnd,
                Math.Max(1, predictedDelta - guidedRadius),
                Math.Min(maximumDelta, predictedDelta + guidedRadius),
                predictedDelta,
                deltaStep: 1) is { } guidedMatch &&
            guidedMatch.Score <= AmbiguousScoreLimit)
        {
            // A guided match in a low-texture overlap must also have no competing shift. If it has
            // one, the frame is declared ambiguous instead of being searched further.
            if (IsConfidentPeak(previous, current, width, stride, topStart, topEnd, guidedMatch))
                return guidedMatch;
            repeatAmbiguous = true;
            return null;
        }

        // The coarse step grows with the range: every 4th shift above 420 candidates, every 2nd
        // above 220.
        var roughStep = maximumDelta > 420 ? 4 : maximumDelta > 220 ? 2 : 1;
        CandidateMatch? best = null;
        for (var delta = 1; delta <= maximumDelta; delta += roughStep)
        {
            var mismatch = ComputeOverlapMismatch(previous, current, width, stride, topStart, topEnd, delta);
            if (mismatch is null)
                continue;

            var comparable = mismatch.Value;
            if (predictedDelta > 0)
            {
                comparable += TimingPenalty(delta, predictedDelta);
            }
            if (best is null || comparable < best.Value.Score)
                best = new CandidateMatch(delta, comparable);
        }

        if (best is not null && roughStep > 1)
        {
            // Refines one row at a time within three coarse steps on either side of the coarse
            // winner.
            var start = Math.Max(1, best.Value.Delta - (roughStep * 3));
            var end = Math.Min(maximumDelta, best.Value.Delta + (roughStep * 3));
            for (var delta = start; delta <= end; delta++)
            {
                var mismatch = ComputeOverlapMismatch(previous, current, width, stride, topStart, topEnd, delta);
                if (mismatch is null)
                    continue;

                var comparable = mismatch.Value;
                if (predictedDelta > 0)
                {
                    comparable += TimingPenalty(delta, predictedDelta);
                }
                if (comparable < best.Value.Score)
                    best = new CandidateMatch(delta, comparable);
            }
        }

        if (best is null || best.Value.Score > AmbiguousScoreLimit)
        {
            // A full single-row scan catches a narrow minimum that the coarse steps could skip.
            var broadFallback = FindBestMatchInRange(
                previous, current, width, stride, topStart, topEnd, 1, maximumDelta,
                predictedDelta, deltaStep: 1);
            if (broadFallback is not null && (best is null || broadFallback.Value.Score < best.Value.Score))
                best = broadFallback;
        }

        if (best is null || best.Value.Score > AmbiguousScoreLimit)
            return null;

        // A good match far from the predicted shift is treated as ambiguous rather than accepted.
        if (predictedDelta > 0 && Math.Abs(best.Value.Delta - predictedDelta) > guidedRadius)
        {
            repeatAmbiguous = true;
            return null;
        }
        if (!IsConfidentPeak(previous, current, width, stride, topStart, topEnd, best.Value))
        {
            repeatAmbiguous = true;
            return null;
        }

        return best;
    }

    /// <summary>
    /// Runs the forward search with the grabs swapped and no prediction. A match scoring at most
    /// 10, stricter than the forward limit, that is also a confident peak means the view moved back
    /// up.
    /// </summary>
    private static bool MatchesReverseScroll(
        byte[] previous,
        byte[] current,
        int width,
        int stride,
        int height,
        int fixedTop,
        int fixedBottom)
    {
        var reverseMatch = FindBestMatch(current, previous, width, stride, height, fixedTop, fixedBottom, 0, out _);
        if (reverseMatch is null || reverseMatch.Value.Score > 10d)
            return false;
        var topStart = Math.Min(height - 1, Math.Max(0, fixedTop));
        var topEnd = Math.Max(topStart + 1, height - fixedBottom);
        return IsConfidentPeak(current, previous, width, stride, topStart, topEnd, reverseMatch.Value);
    }

    /// <summary>
    /// A textured overlap is trusted as it is; only an overlap with little texture must also show
    /// no other shift of similar quality.
    /// </summary>
    private static bool IsConfidentPeak(
        byte[] previous,
        byte[] current,
        int width,
        int stride,
        int topStart,
        int topEnd,
        CandidateMatch match)
    {
        if (!OverlapLacksTexture(current, width, stride, topStart, topEnd, match.Delta))
            return true;
        return !HasCompetingShift(previous, current, width, stride, topStart, topEnd, match);
    }

    /// <summary>
    /// Samples about 140 rows of the current grab's overlap. A row counts as textured if
    /// neighbouring pixels differ by at least 1.8 on average or the row is darker than 242. The
    /// overlap lacks texture when fewer than max(10, sampled/6) rows are textured, and an overlap
    /// under 24 rows always lacks texture.
    /// </summary>
    private static bool OverlapLacksTexture(
        byte[] current,
        int width,
        int stride,
        int topStart,
        int topEnd,
        int delta)
    {
        var overlapEnd = topEnd - delta;
        var overlap = overlapEnd - topStart;
        if (overlap < 24)
            return true;

        var step = Math.Max(1, overlap / 140);
        var sampledRows = 0;
        var texturedRows = 0;
        for (var row = topStart; row < overlapEnd; row += step)
        {
            var texture = RowTexture(current, row * stride, width);
            var brightness = RowBrightness(current, row * stride, width);
            if (texture >= 1.8d || brightness < 242d)
                texturedRows++;
            sampledRows++;
        }

        return texturedRows < Math.Max(10, sampledRows / 6);
    }

    /// <summary>
    /// Looks for any shift outside a tolerance around the match whose mismatch is within 18%, or at
    /// least 1, of the match's own. Example: a score of 10 at shift 300 gives a tolerance of 96 and
    /// a limit of 11.8, so shift 150 scoring 11 competes. A match whose own mismatch cannot be
    /// computed counts as competing.
    /// </summary>
    private static bool HasCompetingShift(
        byte[] previous,
        byte[] current,
        int width,
        int stride,
        int topStart,
        int topEnd,
        CandidateMatch match)
    {
        var bestMismatch = ComputeOverlapMismatch(
            previous, current, width, stride, topStart, topEnd, match.Delta);
        if (bestMismatch is null)
            return true;

        var overlapFloor = Math.Min(72, Math.Max(24, (topEnd - topStart) / 12));
        var maximumDelta = topEnd - topStart - overlapFloor;
        var tolerance = Math.Clamp(Math.Max(24, match.Delta / 3), 24, 96);
        var strongScore = bestMismatch.Value + Math.Max(1d, bestMismatch.Value * 0.18d);
        // This checks every shift one row at a time, which makes it the slowest check; it runs
        // only for low-texture overlaps.
        for (var candidateDelta = 1; candidateDelta <= maximumDelta; candidateDelta++)
        {
            if (Math.Abs(candidateDelta - match.Delta) <= tolerance)
                continue;

            var alternateMismatch = ComputeOverlapMismatch(
                previous, current, width, stride, topStart, topEnd, candidateDelta);
            if (alternateMismatch is null || alternateMismatch.Value > strongScore)
                continue;

            // A materially different shift that reaches a similar score means
            // the match is not distinctive enough to store.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Scores shifts from startDelta to endDelta inclusive, adding the timing penalty when a
    /// prediction exists, and returns the lowest; null when no shift in range could be scored.
    /// </summary>
    private static CandidateMatch? FindBestMatchInRange(
        byte[] previous,
        byte[] current,
        int width,
        int stride,
        int topStart,
        int topEnd,
        int startDelta,
        int endDelta,
        int predictedDelta,
        int deltaStep)
    {
        CandidateMatch? best = null;
        for (var delta = startDelta; delta <= endDelta; delta += deltaStep)
        {
            var mismatch = ComputeOverlapMismatch(
                previous, current, width, stride, topStart, topEnd, delta);
            if (mismatch is null)
                continue;

            var comparable = mismatch.Value;
            if (predictedDelta > 0)
                comparable += TimingPenalty(delta, predictedDelta);
            if (best is null || comparable < best.Value.Score)
                best = new CandidateMatch(delta, comparable);
        }
        return best;
    }

    /// <summary>
    /// Correlates up to maximumBlocks blocks of rows spread evenly over the overlap, pairing
    /// current rows with previous rows delta further down. Returns the mean correlation and the
    /// number of blocks measured, or -1 with 0 blocks when none could be. Example: a 640-row
    /// overlap with 64-row blocks and 6 blocks leaves gaps of (640 - 384) / 5 = 51 rows.
    /// </summary>
    private static RepeatMeasurement MeasureRepeatingRows(
        byte[] previous,
        byte[] current,
        int width,
        int stride,
        int topStart,
        int topEnd,
        int delta,
        int blockRows,
        int maximumBlocks,
        int columnSamples)
    {
        var overlapEnd = topEnd - delta;
        var overlap = overlapEnd - topStart;
        if (overlap < CoarseBlockRows)
            return new RepeatMeasurement(-1d, 0);

        var rowsPerBlock = Math.Clamp(Math.Min(blockRows, overlap / 2), 8, 128);
        var blockCount = Math.Min(maximumBlocks, Math.Max(1, overlap / rowsPerBlock));
        var blockGap = blockCount > 1 ? Math.Max(0, (overlap - blockCount * rowsPerBlock) / (blockCount - 1)) : 0;
        // Up to 24 columns at each side are left out, as in the other row helpers.
        var margin = Math.Min(width / 12, 24);
        var left = margin;
        var right = Math.Max(left + 1, width - margin);
        var columnStep = Math.Max(1, (right - left) / columnSamples);
        var total = 0d;
        var comparable = 0;
        for (var block = 0; block < blockCount; block++)
        {
            var startRow = topStart + block * (rowsPerBlock + blockGap);
            if (startRow + rowsPerBlock > overlapEnd)
                break;
            if (TryCorrelateBlock(previous, current, stride, startRow, delta, rowsPerBlock, left, right, columnStep, out var correlation))
            {
                total += correlation;
                comparable++;
            }
        }

        return comparable != 0
            ? new RepeatMeasurement(total / comparable, comparable)
            : new RepeatMeasurement(-1d, 0);
    }

    /// <summary>
    /// Computes the Pearson correlation between sampled pixel values of a current block and the
    /// previous block delta rows further down. Each value is a weighted sum of a pixel's first
    /// three bytes. The block fails with fewer than 32 samples.
    /// </summary>
    private static bool TryCorrelateBlock(
        byte[] previous,
        byte[] current,
        int stride,
        int startRow,
        int delta,
        int blockRows,
        int left,
        int right,
        int columnStep,
        out double correlation)
    {
        correlation = 0d;
        var previousSum = 0d;
        var currentSum = 0d;
        var previousSquares = 0d;
        var currentSquares = 0d;
        var products = 0d;
        var samples = 0;
        for (var localRow = 0; localRow < blockRows; localRow++)
        {
            var currentOffset = (startRow + localRow) * stride;
            var previousOffset = (startRow + localRow + delta) * stride;
            for (var column = left; column < right; column += columnStep)
            {
                var index = column * 4;
                var currentLuma = current[currentOffset + index] * 0.299d + current[currentOffset + index + 1] * 0.587d + current[currentOffset + index + 2] * 0.114d;
                var previousLuma = previous[previousOffset + index] * 0.299d + previous[previousOffset + index + 1] * 0.587d + previous[previousOffset + index + 2] * 0.114d;
                currentSum += currentLuma;
                previousSum += previousLuma;
                currentSquares += currentLuma * currentLuma;
                previousSquares += previousLuma * previousLuma;
                products += previousLuma * currentLuma;
                samples++;
            }
        }

        if (samples < 32)
            return false;
        var previousMean = previousSum / samples;
        var currentMean = currentSum / samples;
        var previousVariance = previousSquares / samples - previousMean * previousMean;
        var currentVariance = currentSquares / samples - currentMean * currentMean;
        // A nearly flat block, with variance under 16, gives a near-zero denominator, so it is
        // left out rather than scored.
        if (previousVariance < 16d || currentVariance < 16d)
            return false;
        var covariance = products / samples - previousMean * currentMean;
        correlation = covariance / Math.Sqrt(previousVariance * currentVariance);
        return true;
    }

    /// <summary>
    /// Second opinion on a difference-based shift. If at least two blocks correlate at that shift
    /// but below 0.9 on average, an unguided correlation search runs. Its shift replaces the
    /// original only when its correlation is higher by at least 0.02; null keeps the original
    /// shift.
    /// </summary>
    private static CandidateMatch? FindUltraFineMatch(
        byte[] previous,
        byte[] current,
        int width,
        int stride,
        int topStart,
        int topEnd,
        int matchedDelta)
    {
        var repeatMeasurement = MeasureRepeatingRows(
            previous, current, width, stride, topStart, topEnd,
            matchedDelta, PreciseBlockRows, PreciseMaximumBlocks, PreciseColumnSamples);
        if (repeatMeasurement.ComparableBlocks < MinimumComparableBlocks || repeatMeasurement.Mean >= MinimumRepeatCorrelation)
            return null;

        if (FindCorrelationMatch(previous, current, width, stride, topStart, topEnd, 0) is not { } correlatedMatch ||
            correlatedMatch.Delta == matchedDelta)
            return null;

        // Reverses FindCorrelationMatch's score, (1 - mean) * 100, back into a correlation.
        // Example: a score of 4 gives 0.96.
        var correlatedScore = 1d - correlatedMatch.Score / 100d;
        return correlatedScore >= repeatMeasurement.Mean + UltraFineMargin
            ? correlatedMatch
            : null;
    }

    /// <summary>
    /// Finds a shift by block correlation instead of pixel differences. A hint is checked first
    /// with precise measurement. Otherwise every shift is measured coarsely, the four best are
    /// re-measured precisely in order, and the first that passes HasConfidentRepeatShift wins. The
    /// score is (1 - mean) * 100, so lower is better, as in the difference search.
    /// </summary>
    private static CandidateMatch? FindCorrelationMatch(
        byte[] previous,
        byte[] current,
        int width,
        int stride,
        int topStart,
        int topEnd,
        int hintDelta)
    {
        var availableOverlap = topEnd - topStart;
        var maximumDelta = availableOverlap - Math.Min(72, Math.Max(24, availableOverlap / 12));
        if (maximumDelta < 1)
            return null;

        if (hintDelta > 0)
        {
            var hint = Math.Clamp(hintDelta, 1, maximumDelta);
            var hintMeasurement = MeasureRepeatingRows(
                previous, current, width, stride, topStart, topEnd,
                hint, PreciseBlockRows, PreciseMaximumBlocks, PreciseColumnSamples);
            if (HasConfidentRepeatShift(
                    previous, current, width, stride, topStart, topEnd, hint, maximumDelta, hintMeasurement))
            {
                return new CandidateMatch(hint, (1d - hintMeasurement.Mean) * 100d);
            }
        }

        var candidates = new List<(int Delta, double Mean)>();
        for (var delta = 1; delta <= maximumDelta; delta++)
        {
            var measurement = MeasureRepeatingRows(
                previous, current, width, stride, topStart, topEnd,
                delta, CoarseBlockRows, CoarseMaximumBlocks, CoarseColumnSamples);
            if (measurement.ComparableBlocks >= MinimumComparableBlocks)
                candidates.Add((delta, measurement.Mean));
        }
        if (candidates.Count == 0)
            return null;

        // Highest mean first; ties go to the smaller shift.
        candidates.Sort((a, b) => b.Mean.CompareTo(a.Mean) is 0
            ? a.Delta.CompareTo(b.Delta)
            : b.Mean.CompareTo(a.Mean));
        var candidateCount = Math.Min(4, candidates.Count);
        for (var candidateIndex = 0; candidateIndex < candidateCount; candidateIndex++)
        {
            var delta = candidates[candidateIndex].Delta;
            var measurement = MeasureRepeatingRows(
                previous, current, width, stride, topStart, topEnd,
                delta, PreciseBlockRows, PreciseMaximumBlocks, PreciseColumnSamples);
            if (HasConfidentRepeatShift(
                    previous, current, width, stride, topStart, topEnd, delta, maximumDelta, measurement))
            {
                return new CandidateMatch(delta, (1d - measurement.Mean) * 100d);
            }
        }
        return null;
    }

    /// <summary>
    /// Accepts a shift whose mean correlation over at least two blocks reaches 0.9 and beats the
    /// best shift outside an excluded radius by 0.05. Example: at shift 240 the radius is 80, so a
    /// mean of 0.95 passes when the best shift more than 80 rows away reaches 0.88, but not 0.92.
    /// </summary>
    private static bool HasConfidentRepeatShift(
        byte[] previous,
        byte[] current,
        int width,
        int stride,
        int topStart,
        int topEnd,
        int delta,
        int maximumDelta,
        RepeatMeasurement measurement)
    {
        if (measurement.ComparableBlocks < MinimumComparableBlocks || measurement.Mean < MinimumRepeatCorrelation)
            return false;

        var excluded = Math.Clamp(Math.Max(24, delta / 3), 24, 96);
        var nearestAlternate = BestAlternateRepeatingCorrelation(
            previous, current, width, stride, topStart, topEnd, delta, maximumDelta, excluded);
        return measurement.Mean - nearestAlternate >= RepeatConfidenceMargin;
    }

    /// <summary>
    /// Samples about 64 shifts across the range, skipping those within excludedRadius of delta, and
    /// returns the highest coarse mean. It returns -1 when none could be measured, which lets the
    /// margin test pass.
    /// </summary>
    private static double BestAlternateRepeatingCorrelation(
        byte[] previous,
        byte[] current,
        int width,
        int stride,
        int topStart,
        int topEnd,
        int delta,
        int maximumDelta,
        int excludedRadius)
    {
        var step = Math.Max(1, maximumDelta / 64);
        var best = -1d;
        for (var candidateDelta = 1; candidateDelta <= maximumDelta; candidateDelta += step)
        {
            if (Math.Abs(candidateDelta - delta) <= excludedRadius)
                continue;
            var measurement = MeasureRepeatingRows(
                previous, current, width, stride, topStart, topEnd,
                candidateDelta, CoarseBlockRows, CoarseMaximumBlocks, CoarseColumnSamples);
            if (measurement.ComparableBlocks >= MinimumComparableBlocks && measurement.Mean > best)
                best = measurement.Mean;
        }
        return best;
    }

    /// <summary>
    /// Adds a small cost per row of distance from the predicted shift, and the cost grows faster
    /// beyond a radius of half the prediction clamped to 72..260. Example: prediction 300 gives
    /// radius 150, and a shift of 500 is 200 rows off, costing 150 * 0.012 + 50 * 0.08 = 5.8.
    /// </summary>
    private static double TimingPenalty(int delta, int predictedDelta)
    {
        var deviation = Math.Abs(delta - predictedDelta);
        var reliableRadius = Math.Clamp(predictedDelta / 2, 72, 260);
        if (deviation > reliableRadius)
        {
            return (reliableRadius * 0.012d) + ((deviation - reliableRadius) * 0.08d);
        }
        return deviation * 0.012d;
    }

    /// <summary>
    /// Scores one shift over about 260 sampled overlap rows. The average channel difference between
    /// current row r and previous row r + delta is weighted by the row's texture, and near-white
    /// flat rows are skipped. A penalty is added when fewer than 72% of sampled pixels are close.
    /// Null when the overlap is under 24 rows or too little weight contributes.
    /// </summary>
    private static double? ComputeOverlapMismatch(
        byte[] previous,
        byte[] current,
        int width,
        int stride,
        int topStart,
        int topEnd,
        int delta)
    {
        var overlap = topEnd - delta;
        if (overlap - topStart < 24)
            return null;

        var overlapRows = overlap - topStart;
        var rowStep = Math.Max(1, overlapRows / 260);
        double error = 0;
        double weightTotal = 0;
        double similarity = 0;
        for (var row = topStart; row < overlap; row += rowStep)
        {
            var texture = RowTexture(current, row * stride, width);
            var brightness = RowBrightness(current, row * stride, width);
            if (texture < 1.25d && brightness > 248d)
                continue;
            // Flat rows weigh 0.85; textured rows weigh 0.7 plus a third of their texture, capped
            // at 4. Example: texture 6 gives weight 2.7.
            var weight = texture < 1.25d ? 0.85d : Math.Min(MaximumRowWeight, 0.7d + (texture / 3d));
            error += AverageRowDifference(current, row * stride, previous, (row + delta) * stride, width) * weight;
            similarity += SimilarPixelRatio(current, row * stride, previous, (row + delta) * stride, width) * weight;
            weightTotal += weight;
        }

        if (weightTotal < 10d)
            return null;
        var similarRatio = similarity / weightTotal;
        // Example: a similar ratio of 0.5 adds (0.72 - 0.5) * 18 = 3.96.
        var dissimilarityPenalty = similarRatio >= 0.72d
            ? 0d
            : (0.72d - similarRatio) * 18d;
        return error / weightTotal + dissimilarityPenalty;
    }

    /// <summary>
    /// Drops bands under MinimumFixedPixels and caps the rest at half the grab height, but at least
    /// 24 rows.
    /// </summary>
    private static int ClampFixedBand(int fixedBand, int delta, int height)
    {
        if (fixedBand < MinimumFixedPixels)
            return 0;
        var supportedByMotion = Math.Max(24, height / 2);
        return Math.Min(fixedBand, supportedByMotion);
    }

    /// <summary>
    /// Walks rows inward from the top or bottom edge, up to a third of the height, counting rows
    /// that look the same in both grabs; blank near-white rows never count. Before 12 matching
    /// rows, the first mismatch ends the band, and after that up to 14 mismatches in a row are
    /// allowed. The band ends after the last matching row and must be at least 24 rows long, else
    /// 0.
    /// </summary>
    private static int DetectEquivalentFixedBand(byte[] previous, byte[] current, int stride, int height, bool fromTop)
    {
        var maximumSearch = Math.Max(0, height / 3);
        var matching = 0;
        var mismatchStreak = 0;
        var lastMatching = -1;
        for (var offset = 0; offset < maximumSearch; offset++)
        {
            var row = fromTop ? offset : height - 1 - offset;
            if (IsFixedBandRowEquivalent(previous, current, row * stride, stride / 4, true))
            {
                matching++;
                mismatchStreak = 0;
                lastMatching = offset;
                continue;
            }

            if (matching < 12)
                break;
            mismatchStreak++;
            if (mismatchStreak > 14)
                break;
        }

        // lastMatching is a zero-based offset, so offset 23 means a 24-row band.
        if (lastMatching < 23)
            return 0;
        return lastMatching + 1;
    }

    /// <summary>
    /// Walks columns from the right edge inward, up to 120 columns or a quarter of the width,
    /// between the given bands. A column joins the band when at least 86% of about 240 sampled rows
    /// are unchanged and at least 1.8% are darker than near-white, so a blank margin does not
    /// count. The first failing column ends the scan, and fewer than 12 columns give 0.
    /// </summary>
    private static int EstimateFixedRightBand(byte[] previous, byte[] current, int width, int stride, int height, int fixedTop, int fixedBottom)
    {
        var maximumSearch = Math.Min(120, width / 4);
        var bandMatching = 0;
        var top = Math.Clamp(fixedTop, 0, Math.Max(0, height - 1));
        var bottom = Math.Clamp(height - fixedBottom, top + 1, height);
        var bandRows = bottom - top;

        for (var column = width - 1; column >= width - maximumSearch; column--)
        {
            var matched = 0;
            var changed = 0;
            var sampled = 0;
            var rowStep = Math.Max(1, bandRows / 240);
            for (var row = top; row < bottom; row += rowStep)
            {
                var index = row * stride + column * 4;
                var match = Math.Abs(current[index] - previous[index]) +
                    Math.Abs(current[index + 1] - previous[index + 1]) +
                    Math.Abs(current[index + 2] - previous[index + 2]) <= 8;
                if (match)
                    matched++;
                if ((current[index] + current[index + 1] + current[index + 2]) / 3d < 245d)
                    changed++;
                sampled++;
            }

            if (sampled == 0 || (matched / (double)sampled) < 0.86d || (changed / (double)sampled) < 0.018d)
                break;
            bandMatching++;
        }

        if (bandMatching < 12)
            return 0;
        return bandMatching;
    }

    /// <summary>
    /// Mean absolute difference per channel over about 220 columns, leaving out up to 24 columns at
    /// each side; 255 when nothing is sampled.
    /// </summary>
    private static double AverageRowDifference(byte[] first, int firstOffset, byte[] second, int secondOffset, int width)
    {
        var margin = Math.Min(width / 12, 24);
        var left = margin;
        var right = Math.Max(left + 1, width - margin);
        var step = Math.Max(1, (right - left) / 220);
        long total = 0;
        var samples = 0;
        for (var column = left; column < right; column += step)
        {
            var index = column * 4;
            total += Math.Abs(first[firstOffset + index] - second[secondOffset + index]);
            total += Math.Abs(first[firstOffset + index + 1] - second[secondOffset + index + 1]);
            total += Math.Abs(first[firstOffset + index + 2] - second[secondOffset + index + 2]);
            samples += 3;
        }

        if (samples == 0)
            return 255d;
        return total / (double)samples;
    }

    /// <summary>
    /// A row matches when its average difference is at most 5, or when enough pixels in a central
    /// span match closely: 78% between 8% and 92% of the width, or 90% between 18% and 82%. The
    /// span tests let a row with a few strongly changed pixels still pass.
    /// </summary>
    private static bool IsFixedBandRowEquivalent(byte[] previous, byte[] current, int rowOffset, int width, bool rejectBlankRows)
    {
        // Blank near-white rows are refused when asked, so an empty area that matches trivially
        // does not extend a band.
        if (rejectBlankRows && RowTexture(current, rowOffset, width) < 0.25d && RowBrightness(current, rowOffset, width) > 232d)
            return false;
        if (AverageRowDifference(current, rowOffset, previous, rowOffset, width) <= 5d)
            return true;
        if (MatchingPixelFraction(current, rowOffset, previous, rowOffset, width, 0.08d, 0.92d) >= 0.78d)
            return true;
        return MatchingPixelFraction(current, rowOffset, previous, rowOffset, width, 0.18d, 0.82d) >= 0.9d;
    }

    /// <summary>
    /// Average of the first three bytes of each pixel across the row, leaving out up to 24 columns
    /// at each side; 255 means white.
    /// </summary>
    private static double RowBrightness(byte[] buffer, int rowOffset, int rowWidth)
    {
        var margin = Math.Min(rowWidth / 12, 24);
        var leftEdge = margin * 4;
        var rightEdge = Math.Max(leftEdge + 4, (rowWidth - margin) * 4);
        long total = 0;
        var samples = 0;
        for (var index = leftEdge; index < rightEdge; index += 4)
        {
            var blue = buffer[rowOffset + index];
            var green = buffer[rowOffset + index + 1];
            var red = buffer[rowOffset + index + 2];
            total += blue;
            total += green;
            total += red;
            samples += 3;
        }

        if (samples == 0)
            return 255d;
        return total / (double)samples;
    }

    /// <summary>
    /// Fraction of every column in the given span whose three channel differences sum to at most 8.
    /// </summary>
    private static double MatchingPixelFraction(
        byte[] first,
        int firstOffset,
        byte[] second,
        int secondOffset,
        int width,
        double startFraction,
        double endFraction)
    {
        var start = Math.Clamp((int)(width * startFraction), 0, Math.Max(0, width - 1));
        var end = Math.Clamp((int)(width * endFraction), start + 1, width);
        var matched = 0;
        var samples = 0;
        for (var column = start; column < end; column++)
        {
            var index = column * 4;
            if (Math.Abs(first[firstOffset + index] - second[secondOffset + index]) +
                Math.Abs(first[firstOffset + index + 1] - second[secondOffset + index + 1]) +
                Math.Abs(first[firstOffset + index + 2] - second[secondOffset + index + 2]) <= 8)
            {
                matched++;
            }
            samples++;
        }

        if (samples == 0)
            return 0d;
        return matched / (double)samples;
    }

    /// <summary>
    /// Samples columns the same way as AverageRowDifference, but counts pixels whose channel
    /// differences sum to at most 36.
    /// </summary>
    private static double SimilarPixelRatio(byte[] first, int firstOffset, byte[] second, int secondOffset, int width)
    {
        var margin = Math.Min(width / 12, 24);
        var left = margin;
        var right = Math.Max(left + 1, width - margin);
        var step = Math.Max(1, (right - left) / 220);
        var similar = 0;
        var samples = 0;
        for (var column = left; column < right; column += step)
        {
            var index = column * 4;
            if (Math.Abs(first[firstOffset + index] - second[secondOffset + index]) +
                Math.Abs(first[firstOffset + index + 1] - second[secondOffset + index + 1]) +
                Math.Abs(first[firstOffset + index + 2] - second[secondOffset + index + 2]) <= 36)
            {
                similar++;
            }
            samples++;
        }

        if (samples == 0)
            return 0d;
        return similar / (double)samples;
    }

    /// <summary>
    /// Average absolute difference between each sampled pixel and the pixel two columns to its
    /// left, stepping three pixels at a time; low values mean a flat row.
    /// </summary>
    private static double RowTexture(byte[] bytes, int rowOffset, int width)
    {
        var margin = Math.Min(width / 12, 24);
        var left = margin * 4;
        var right = Math.Max(left + 12, (width - margin) * 4);
        long total = 0;
        var comparisons = 0;
        for (var index = left + 8; index < right; index += 12)
        {
            total += Math.Abs(bytes[rowOffset + index] - bytes[rowOffset + index - 8]);
            total += Math.Abs(bytes[rowOffset + index + 1] - bytes[rowOffset + index - 7]);
            total += Math.Abs(bytes[rowOffset + index + 2] - bytes[rowOffset + index - 6]);
            comparisons += 3;
        }

        if (comparisons == 0)
            return 0d;
        return total / (double)comparisons;
    }

    /// <summary>
    /// Counts pixels, over count bytes of the row, where any of the first three channels differs by
    /// more than 24.
    /// </summary>
    private static int CountRowMismatches(byte[] previous, int previousOffset, byte[] current, int currentOffset, int count)
    {
        var mismatchPixels = 0;
        for (var index = 0; index < count; index += 4)
        {
            if (Math.Abs(previous[previousOffset + index] - current[currentOffset + index]) > 24 ||
                Math.Abs(previous[previousOffset + index + 1] - current[currentOffset + index + 1]) > 24 ||
                Math.Abs(previous[previousOffset + index + 2] - current[currentOffset + index + 2]) > 24)
            {
                mismatchPixels++;
            }
        }
        return mismatchPixels;
    }

    /// <summary>
    /// Rows holds consecutive full-stride rows starting at grab row SourceStart, and Delta is the
    /// shift that made them new. GetSourceEnd is exclusive.
    /// </summary>
    private sealed record CapturedFrame(byte[] Rows, int SourceStart, int Delta, int FixedTop, int FixedBottom)
    {
        public int GetSourceEnd(int stride) => SourceStart + Rows.Length / Math.Max(1, stride);
    }

    /// <summary>
    /// A shift and its score; lower is better in both kinds of search.
    /// </summary>
    private readonly record struct CandidateMatch(int Delta, double Score);

    /// <summary>
    /// Mean block correlation and the number of blocks it averages.
    /// </summary>
    private readonly record struct RepeatMeasurement(double Mean, int ComparableBlocks);
}
