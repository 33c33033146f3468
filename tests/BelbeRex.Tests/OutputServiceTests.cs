using BelbeRex.Services;
using Xunit;

namespace BelbeRex.Tests;

public class OutputServiceTests
{
    static readonly DateTime Now = new(2026, 3, 4, 5, 6, 7, 89);

    [Fact]
    public void DatePresetNamesFilesByTheirTime()
    {
        // SettingsStore migrates every old pattern to the "date_time" preset.
        Assert.Equal("2026-03-04_05-06-07-089", OutputService.FormatFileName("date_time", Now));
    }

    [Fact]
    public void PatternTokensAreFormattedAndInvalidCharactersReplaced()
    {
        // Text inside braces is a DateTime format, while a '/' in the literal part becomes '_'.
        Assert.Equal("BelbeRex_20260304_050607", OutputService.FormatFileName("BelbeRex_{yyyyMMdd_HHmmss}", Now));
        Assert.Equal("shot_a_b", OutputService.FormatFileName("shot_a/b", Now));
    }
}
