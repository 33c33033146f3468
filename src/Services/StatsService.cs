using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelbeRex.Models;

namespace BelbeRex.Services;

/// <summary>
/// Anonymous daily heartbeat. Fire-and-forget; offline unaffected.
///
/// Only sends a POST when the local day rolls over since the previous successful report;
/// same-day restarts cost nothing.
/// </summary>
public static class StatsService
{
    public const string DefaultEndpoint = "https://stats.example/stats.ashx";
    /// <summary>
    /// One shared client for all reports. Each POST gives up after 12 seconds.
    /// </summary>
    private static readonly HttpClient s_http = new()
    {
        Timeout = TimeSpan.FromSeconds(12),
    };

    /// <summary>
    /// Properties go out as installId, event, day, edition and so on. A null Version, Os or Lang is
    /// omitted.
    /// </summary>
    static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    static class Events
    {
        public const string Launch = "launch";
    }

    static class Editions
    {
        public const string Community = "community";
        public const string Pro = "pro";
    }

    sealed class Payload
    {
        public string InstallId { get; set; } = string.Empty;
        public string Event { get; set; } = Events.Launch;

        /// <summary>Local calendar date stamped at send.</summary>
        public string Day { get; set; } = string.Empty;

        /// <summary>Community or pro, derived from local activation.</summary>
        public string Edition { get; set; } = Editions.Community;

        public string? Version { get; set; }
        public string? Os { get; set; }
        public string? Lang { get; set; }
    }

    /// <summary>
    /// Stamps the local calendar day on every heartbeat. Skips when the day
    /// has not changed since the last report.
    /// </summary>
    public static async Task ReportLaunchAsync(WatermarkSettings settings, SettingsStore store, bool isPro, string clientVersion)
    {
        try
        {
            // Local day, not UTC, compared ordinally against the stored string.
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            if (string.Equals(settings.StatsLastReportDay, today, StringComparison.Ordinal))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(settings.StatsInstallId))
            {
                // A new id is stored only in memory here. It reaches disk only through the Save
                // after a successful report.
                settings.StatsInstallId = $"st_{Guid.NewGuid():N}";
            }

            Payload payload = new()
            {
                InstallId = settings.StatsInstallId,
                Event = Events.Launch,
                Day = today,
                Edition = isPro ? Editions.Pro : Editions.Community,
                Version = clientVersion,
                Os = Environment.OSVersion.Version.ToString(),
                Lang = LocalizationService.CurrentLanguage,
            };

            using HttpResponseMessage response = await s_http
                .PostAsJsonAsync(DefaultEndpoint, payload, s_jsonOptions)
                .ConfigureAwait(false);
            // The day is left unrecorded, so the next launch tries again.
            if (!response.IsSuccessStatusCode)
            {
                CrashLogger.Note("Stats POST", "HTTP " + (int)response.StatusCode);
                return;
            }

            // Recorded only after a success status, so a failed day is retried.
            settings.StatsLastReportDay = today;
            store.Save(settings);
        }
        catch (Exception ex)
        {
            // Every failure is swallowed and only the message is noted. Callers never see an
            // exception.
            CrashLogger.Note("Stats POST", "Failed: " + ex.Message);
        }
    }
}
