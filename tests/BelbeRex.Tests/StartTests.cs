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

        await Task.Run(() => SingleInstanceService.SendToRunningInstance(new[] { "--pin", "/tmp/a b.png", "c.png" }));

        var forwarded = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(new[] { "--pin", "/tmp/a b.png", "c.png" }, forwarded);
    }

    [Fact]
    public async Task HeartbeatIsSentAtMostOnceADay()
    {
        var settings = new WatermarkSettings { StatsLastReportDay = DateTime.Now.ToString("yyyy-MM-dd") };

        await StatsService.ReportLaunchAsync(settings, new SettingsStore(), isPro: false, clientVersion: "1.0.0");

        // Same day: nothing is sent, so no install id is even made.
        Assert.True(string.IsNullOrEmpty(settings.StatsInstallId));
    }

    [Fact]
    public void HotkeyModifierFlagsMatchRegisterHotKey()
    {
        var ctrlAlt = new HotkeyBinding { Ctrl = true, Alt = true, VirtualKey = 0x41 };
        var winShift = new HotkeyBinding { Win = true, Shift = true, VirtualKey = 0x41 };

        // MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4, MOD_WIN 8, always MOD_NOREPEAT 0x4000.
        Assert.Equal(0x4003u, ctrlAlt.ToModifierFlags());
        Assert.Equal(0x400Cu, winShift.ToModifierFlags());
        Assert.Equal(0x4000u, new HotkeyBinding { VirtualKey = 0x70 }.ToModifierFlags());
    }
}
