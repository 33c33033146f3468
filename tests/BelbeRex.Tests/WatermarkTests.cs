/*
 * Tests WatermarkRenderer's geometry and text without drawing anything: where a single mark sits
 * in a selection, the grid of tile origins, and the text a template produces. The fixed Now keeps
 * date output the same on every run.
 */
using BelbeRex.Models;
using BelbeRex.Services;
using Xunit;

namespace BelbeRex.Tests;

public class WatermarkTests
{
    static readonly DateTime Now = new(2026, 3, 4, 5, 6, 7);

    [Fact]
    public void SingleMarkSitsAtItsPositionInsideTheMargin()
    {
        // The overlay draws into the selection, whose origin is not (0,0).
        Assert.Equal((110.0, 220.0), WatermarkRenderer.SingleOrigin(WatermarkPosition.TopLeft, 100, 210, 400, 300, 50, 20, 10));
        // With the selection at (100, 210), size 400 by 300, item 50 by 20 and margin 10: right is
        // 100 + 400 - 50 - 10 = 440, bottom is 210 + 300 - 20 - 10 = 480, and the centre is 100 +
        // (400 - 50) / 2 = 275 and 210 + (300 - 20) / 2 = 350.
        Assert.Equal((440.0, 480.0), WatermarkRenderer.SingleOrigin(WatermarkPosition.BottomRight, 100, 210, 400, 300, 50, 20, 10));
        Assert.Equal((440.0, 220.0), WatermarkRenderer.SingleOrigin(WatermarkPosition.TopRight, 100, 210, 400, 300, 50, 20, 10));
        Assert.Equal((110.0, 480.0), WatermarkRenderer.SingleOrigin(WatermarkPosition.BottomLeft, 100, 210, 400, 300, 50, 20, 10));
        Assert.Equal((275.0, 350.0), WatermarkRenderer.SingleOrigin(WatermarkPosition.Center, 100, 210, 400, 300, 50, 20, 10));
    }

    [Fact]
    public void TilesStepByItemAndSpacingAndStaggerEveryOtherRow()
    {
        // An 80 by 30 item with spacing 120 gives a column step of 80 + 120 = 200 and a row step
        // of 30 + 120 = 150; the stagger is 70.
        var tiles = WatermarkRenderer.TileOrigins(0, 0, 1000, 600, 80, 30, 120, 70);
        var ys = tiles.Select(t => t.Y).Distinct().OrderBy(y => y).ToList();
        // Rows are the tiles sharing one Y, each sorted by X.
        var rows = ys.Select(y => tiles.Where(t => t.Y == y).Select(t => t.X).OrderBy(x => x).ToList()).ToList();

        Assert.All(ys.Zip(ys.Skip(1)), p => Assert.Equal(150, p.Second - p.First, 6));
        Assert.All(rows, row => Assert.All(row.Zip(row.Skip(1)), p => Assert.Equal(200, p.Second - p.First, 6)));
        // Odd rows are shifted by the stagger against even rows; rows two apart line up.
        Assert.Equal(70, Mod(rows[1][0] - rows[0][0], 200), 6);
        Assert.Equal(0, Mod(rows[2][0] - rows[0][0], 200), 6);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(100)]
    [InlineData(260)]
    public void TilesStartBeforeAndEndPastTheAreaSoTurnedItemsLeaveNoGap(double stagger)
    {
        // half is the square root of (80 squared + 30 squared) over 2, about 42.7, the farthest
        // any point of the turned item reaches from its centre.
        double w = 80, h = 30, half = Math.Sqrt(w * w + h * h) / 2;
        // Spacing 10 gives steps of 90 across and 40 down; a stagger of 260 is larger than a whole
        // step.
        var tiles = WatermarkRenderer.TileOrigins(50, 40, 1000, 600, w, h, 10, stagger);

        // An item turned about its centre reaches at most half its diagonal from that centre:
        // the next item beyond each end of a row or column (one step of 90 or 40 on) lies wholly outside the area.
        foreach (var row in tiles.GroupBy(t => t.Y))
        {
            // For the tile one step before the first, its centre (X - 90 + 40) plus 42.7 must not
            // reach past the left edge at 50; the right edge is 50 + 1000 = 1050 and the bottom 40
            // + 600 = 640.
            Assert.True(row.Min(t => t.X) - 90 + w / 2 + half <= 50);
            Assert.True(row.Max(t => t.X) + 90 + w / 2 - half >= 1050);
        }
        Assert.True(tiles.Min(t => t.Y) - 40 + h / 2 + half <= 40);
        Assert.True(tiles.Max(t => t.Y) + 40 + h / 2 - half >= 640);
    }

    [Fact]
    public void DateMarkShowsNowOrTheCustomTimeInItsFormat()
    {
        var template = new WatermarkTemplate { Kind = WatermarkKind.DateTime, DateTimeFormat = "yyyy/MM/dd HH:mm" };
        Assert.Equal("2026/03/04 05:06", WatermarkRenderer.ItemText(template, Now));

        // With UseSystemDateTime off, the custom time is shown and Now is ignored.
        template.UseSystemDateTime = false;
        template.CustomDateTime = new DateTime(2020, 12, 31, 23, 59, 0);
        template.DateTimeFormat = "dd.MM.yyyy";
        Assert.Equal("31.12.2020", WatermarkRenderer.ItemText(template, Now));
    }

    [Theory]
    [InlineData("%")]
    [InlineData("yyyy\\")]
    [InlineData(" ")]
    public void InvalidDateFormatFallsBackToTheDefault(string format)
    {
        // A lone '%', a trailing escape backslash and a lone space, which .NET reads as a
        // one-letter standard format, are not usable formats; each must give the same text as the
        // first date test.
        var template = new WatermarkTemplate { Kind = WatermarkKind.DateTime, DateTimeFormat = format };
        Assert.Equal("2026/03/04 05:06", WatermarkRenderer.ItemText(template, Now));
    }

    [Fact]
    public void TextMarkShowsItsText()
    {
        var template = new WatermarkTemplate { Kind = WatermarkKind.Text, Text = "Confidential", DateTimeFormat = "yyyy" };
        Assert.Equal("Confidential", WatermarkRenderer.ItemText(template, Now));
    }

    /// <summary>
    /// The result always lies in [0, step), even when the X difference is negative: -130 gives 70.
    /// </summary>
    static double Mod(double value, double step) => ((value % step) + step) % step;
}
