using System.Diagnostics;

namespace BelbeRex.Services;

public static class PurchaseLinkService
{
    private const string Endpoint = "https://shop.example/belberex-checkout.html";

    public static void Open(PaidFeature feature)
    {
        Open(feature == PaidFeature.VideoCapture ? "pro-video" : "pro-year");
    }

    public static void Open(string plan = "pro-year")
    {
        try
        {
            // Any other value, in any casing and including null, falls back to "pro-year", so only
            // two plans reach the URL.
            var normalizedPlan = string.Equals(plan, "pro-video", StringComparison.OrdinalIgnoreCase)
                ? "pro-video"
                : "pro-year";
            var url = Endpoint
                      + "?plan=" + Uri.EscapeDataString(normalizedPlan)
                      + "&machineId=" + Uri.EscapeDataString(LicenseService.MachineId);
            // A URL can only be opened through the shell.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "打开购买页失败");
        }
    }
}
