/*
 * Builds a synthetic page of stippled text lines, cuts it into fixed-size BGRA views at chosen
 * scroll offsets, and feeds them in order to one ScrollStitcher, checking the result of each add
 * and the stitcher's counters. The result of each add depends on the views sent before it, so each
 * test's order of offsets is part of what it checks. The last test uses FrameStability on its own,
 * comparing two grabs directly.
 */
using BelbeRex.Services;
using Xunit;
using static BelbeRex.Services.ScrollStitcher.StitchResult;

namespace BelbeRex.Tests;

/// <summary>
/// The long screenshot grabs the region as BGRA rows, waits for FrameStability to call two grabs
/// settled, and hands the settled grab to ScrollStitcher.TryAddRaw. These frames are views of a
/// page drawn here, as the grabs would be while the page is scrolled.
/// </summary>
public class ScrollStitcherTests
{
    const int Width = 240;
    const int Height = 320;
    /// <summary>
    /// Four bytes per pixel and no row padding, so a row starts every 960 bytes.
    /// </summary>
    const int Stride = Width * 4;

    /// <summary>A page of text-like lines: dark words of random widths on white.</summary>
    static byte[] Page(int rows, int seed = 7)
    {
        // The fixed seed makes every call with the same arguments give the same page, so views at
        // different offsets share their rows exactly.
        var random = new Random(seed);
        var page = new byte[rows * Stride];
        // Everything starts white with alpha included; the drawing below writes only the three
        // colour bytes, so alpha stays 255.
        Array.Fill(page, (byte)255);
        // Text lines start every 22 rows and their words cover rows 3 to 13, leaving white gaps
        // between lines; a line is drawn only if all 14 of its rows fit.
        for (var line = 0; line + 14 <= rows; line += 22)
        {
            var x = 8 + random.Next(16);
            while (x < Width - 24)
            {
                var word = 6 + random.Next(30);
                var shade = (byte)random.Next(20, 120);
                // The (i + y) % 3 test leaves a diagonal stipple inside each word, so rows differ
                // in detail and not only in where words begin.
                for (var y = line + 3; y < line + 14; y++)
                    for (var i = x; i < Math.Min(Width - 8, x + word); i++)
                        if ((i + y) % 3 != 0)
                            page.AsSpan((y * Width + i) * 4, 3).Fill(shade);
                // Gaps between words are 5 to 10 pixels; a word that would pass Width - 8 is
                // clipped there.
                x += word + 5 + random.Next(6);
            }
        }
        return page;
    }

    /// <summary>The grab of the region while the page is scrolled down by <paramref name="offset"/> rows.</summary>
    static byte[] View(byte[] page, int offset) => page.AsSpan(offset * Stride, Height * Stride).ToArray();

    static ScrollStitcher.StitchResult Add(ScrollStitcher stitcher, byte[] frame) =>
        stitcher.TryAddRaw(frame, Width, Height, Stride);

    [Fact]
    public void ScrolledViewsAreJoinedByTheirOverlap()
    {
        var page = Page(1200);
        var stitcher = new ScrollStitcher();

        Assert.Equal(Added, Add(stitcher, View(page, 0)));
        Assert.Equal(Added, Add(stitcher, View(page, 110)));
        // The delta is the scroll between consecutive accepted views: 110 - 0 here, then 260 - 110
        // = 150 below.
        Assert.Equal(110, stitcher.LastAcceptedDelta);
        Assert.Equal(Added, Add(stitcher, View(page, 260)));

        Assert.Equal(150, stitcher.LastAcceptedDelta);
        Assert.Equal(3, stitcher.FrameCount);
        // The stitched height is the first full view plus each delta: 320 + 110 + 150 = 580.
        Assert.Equal(Height + 260, stitcher.StitchedHeight);
    }

    [Fact]
    public void UnmovedViewIsADuplicateAndAddsNothing()
    {
        var page = Page(1200);
        var stitcher = new ScrollStitcher();
        Add(stitcher, View(page, 0));
        Add(stitcher, View(page, 100));

        Assert.Equal(Duplicate, Add(stitcher, View(page, 100)));
        // Moves of 0 and of 2 rows both count as duplicates, so neither the frame count nor the
        // height grows.
        Assert.Equal(Duplicate, Add(stitcher, View(page, 102)));   // a jitter of a row or two
        Assert.Equal(2, stitcher.FrameCount);
        Assert.Equal(Height + 100, stitcher.StitchedHeight);
    }

    [Fact]
    public void ScrollingBackUpIsRewoundAndTheNextViewDownStillJoins()
    {
        var page = Page(1200);
        var stitcher = new ScrollStitcher();
        Add(stitcher, View(page, 0));
        Add(stitcher, View(page, 240));

        // Going back to 120 after 240 is reported as Rewound; the view at 360 still joins, and 320
        // + 360 = 680 rows means the output reaches offset 360 with no rows doubled.
        Assert.Equal(Rewound, Add(stitcher, View(page, 120)));
        Assert.Equal(Added, Add(stitcher, View(page, 360)));
        Assert.Equal(Height + 360, stitcher.StitchedHeight);
    }

    [Fact]
    public void ViewWithNoOverlapIsAGapAndScrollingBackRecovers()
    {
        var page = Page(1600);
        var stitcher = new ScrollStitcher();
        Add(stitcher, View(page, 0));

        // Offset 700 shares no rows with the view at 0, which covers rows 0 to 319, so it is a Gap
        // and not counted; the view at 200 overlaps by 120 rows and is added.
        Assert.Equal(Gap, Add(stitcher, View(page, 700)));
        Assert.Equal(1, stitcher.FrameCount);
        Assert.Equal(Added, Add(stitcher, View(page, 200)));
        Assert.Equal(Height + 200, stitcher.StitchedHeight);
    }

    [Fact]
    public void StickyHeaderIsKeptOnceAndStickyFooterLeftOut()
    {
        const int band = 40;
        var page = Page(1400);
        var stitcher = new ScrollStitcher();
        foreach (var offset in new[] { 0, 120, 240, 360 })
        {
            var frame = View(page, offset);
            for (var row = 0; row < band; row++)
            {
                // Each band row gets its own grey, the same in every frame, so the bands stay
                // fixed while the content between them moves.
                frame.AsSpan(row * Stride, Stride).Fill((byte)(60 + row));                  // header bar
                frame.AsSpan((Height - 1 - row) * Stride, Stride).Fill((byte)(140 - row));  // footer bar
            }
            Assert.Equal(Added, Add(stitcher, frame));
        }

        Assert.Equal((band, band), (stitcher.FixedBands.Top, stitcher.FixedBands.Bottom));
        // The header is kept once and the footer not at all: 320 - 40 + 360 = 640 rows.
        Assert.Equal(Height - band + 360, stitcher.StitchedHeight);
    }

    [Fact]
    public void SettledGrabsAreStableAndScrollingOnesAreNot()
    {
        var page = Page(800);
        var view = View(page, 100);
        var withCaret = (byte[])view.Clone();
        // The caret fills all four bytes of one pixel column over 14 rows; this small change must
        // still count as stable, while a 30-row scroll must not.
        for (var y = 60; y < 74; y++)
            withCaret.AsSpan((y * Width + 30) * 4, 4).Fill(0);   // a blinking caret

        Assert.True(FrameStability.IsStable(view, View(page, 100), Stride));
        Assert.True(FrameStability.IsStable(view, withCaret, Stride));
        Assert.False(FrameStability.IsStable(view, View(page, 130), Stride));
    }
}
