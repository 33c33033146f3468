using System;
using System.IO;
using System.Windows;
using BelbeRex.Models;

namespace BelbeRex
{
    public static class Program
    {
        public static string? JustUpdatedTo; // populated by Velopack OnRestarted hook

        [STAThread]
        public static void Main(string[] args)
        {
            // Velopack must run before WPF initializes.
            try
            {
                Velopack.VelopackApp.Build()
                    .OnRestarted(v => { try { JustUpdatedTo = v?.ToString(); } catch { } })
                    .Run();
            }
            catch { /* updater not installed — plain exe, fine */ }

            // Hidden self-update entry: `BelbeRex --selfupdate` runs the update and logs the result.
            if (Array.Exists(args, a => string.Equals(a, "--selfupdate", StringComparison.OrdinalIgnoreCase)))
            {
                // The log is appended to, so it keeps every run's result.
                string log = Path.Combine(Path.GetTempPath(), "belberex_selfupdate.log");
                try
                {
                    // Blocking is done before WPF sets up a dispatcher context, so continuations
                    // have no UI thread to wait on.
                    string result = BelbeRex.Services.UpdateService.RunSelfUpdateAsync()
                        .GetAwaiter().GetResult();
                    File.AppendAllText(log, $"{DateTime.Now:O} {result}\n");
                }
                catch (Exception ex)
                {
                    File.AppendAllText(log, $"{DateTime.Now:O} error {ex.Message}\n");
                }
                // Returning here skips App.Main, so the self-update mode never opens a window.
                return;
            }

            App.Main();
        }
    }
}
