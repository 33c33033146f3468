/*
 * Wraps a Velopack update manager whose feed comes from BELBEREX_UPDATE_URL when set and
 * non-blank, otherwise the built-in default, re-read on every access.
 */
using Velopack;

namespace BelbeRex.Services;

public static class UpdateService
{
    public const string DefaultFeedUrl = "https://downloads.example/updates/";

    public static string FeedUrl =>
        Environment.GetEnvironmentVariable("BELBEREX_UPDATE_URL") is var env && !string.IsNullOrWhiteSpace(env)
            ? env
            : DefaultFeedUrl;

    public static string CurrentVersion =>
        typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "2.0.0";

    public static UpdateManager CreateManager() =>
        new(FeedUrl);

    /// <summary>检测、下载并应用更新后重启。</summary>
    public static async Task<string> RunSelfUpdateAsync()
    {
        // Returns "portable" when not installed and "no-update" when the feed offers nothing
        // newer; exceptions from checking or downloading reach the caller.
        var mgr = CreateManager();
        if (!mgr.IsInstalled)
        {
            return "portable";
        }

        var update = await mgr.CheckForUpdatesAsync();
        if (update is null)
        {
            return "no-update";
        }

        await mgr.DownloadUpdatesAsync(update);
        mgr.ApplyUpdatesAndRestart(update);
        return "updated";
    }

    public static bool IsInstalled
    {
        get
        {
            try
            {
                return CreateManager().IsInstalled;
            }
            catch
            {
                // Any failure building the manager counts as not installed.
                return false;
            }
        }
    }
}
