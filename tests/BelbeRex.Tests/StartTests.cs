/*
 * Covers startup: a second launch handing its arguments to the running instance over
 * SingleInstanceService, and the launch report sent at most once per local day.
 */
using BelbeRex.Models;
using BelbeRex.Services;
using Xunit;

namespace BelbeRex.Tests;

public class StartTests
{
    [Fact]
    public async Task SecondLaunchForwardsItsArgumentsToTheRunningInstance()
    {
        using var running = new SingleInstanceService();
        var received = new TaskCompletionSource<string[]>();
        running.MessageReceived += args => received.TrySetResult(args);
        running.StartServer();

        // The send runs on a pool thread so a blocking call cannot stall the test; the path with a
        // space checks that arguments arrive unsplit and in order.
        await Task.Run(() => SingleInstanceService.SendToRunningInstance(new[] { "--pin", "/tmp/a b.png", "c.png" }));

        // The timeout makes the test fail instead of hanging if no message arrives.
        var forwarded = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(new[] { "--pin", "/tmp/a b.png", "c.png" }, forwarded);
    }

    [Fact]
    public async Task HeartbeatIsSentAtMostOnceADay()
    {
        // Today's local date, in the stored format, marks the launch as already reported.
        var settings = new WatermarkSettings { StatsLastReportDay = DateTime.Now.ToString("yyyy-MM-dd") };

        await StatsService.ReportLaunchAsync(settings, new SettingsStore(), isPro: false, clientVersion: "1.0.0");

        // Same day: nothing is sent, so no install id is even made.
        Assert.True(string.IsNullOrEmpty(settings.StatsInstallId));
    }
}
