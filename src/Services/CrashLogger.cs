/*
 * Static crash and diagnostics log shared by the whole app. Install hooks the AppDomain and
 * TaskScheduler handlers and, when an Application exists, the Dispatcher handler; all of them
 * route into Log, and fatal or UI exceptions also show a message box. Log and Note build a text
 * entry and append it under a lock to a file named after the current second, so calls made in the
 * same second share a file and later calls start a new one. Every step swallows its own failures,
 * so logging never throws into the code that is reporting a problem.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace BelbeRex.Services;

/// <summary>
/// Writes unhandled exceptions and diagnostic notes to a dated log file in the
/// log folder under the roaming application data directory.
/// </summary>
public static class CrashLogger
{
    private static string? logDirectory;
    private static readonly object sync = new();

    /// <summary>
    /// The path is resolved on first read and then cached, so writing and the crash message use the
    /// same folder.
    /// </summary>
    public static String LogDirectory
    {
        get
        {
            return logDirectory ?? (logDirectory = DefaultLogDirectory());
        }
    }

    public static void Install()
    {
        // Payloads that are not Exceptions are ignored. The message box appears only when the
        // runtime is about to terminate.
        AppDomain.CurrentDomain.UnhandledException += delegate (Object sender, UnhandledExceptionEventArgs e)
        {
            var exception = e.ExceptionObject as Exception;
            if (exception != null)
            {
                Log(exception, GlobalConfig.UNHANDLED);
                if (e.IsTerminating)
                {
                    ShowCrashMessage(exception);
                }
            }
        };
        TaskScheduler.UnobservedTaskException += delegate (Object sender, UnobservedTaskExceptionEventArgs e)
        {
            Log(e.Exception, GlobalConfig.TASK);
            // The exception is marked observed after logging, so the runtime treats it as handled.
            e.SetObserved();
        };
        System.Windows.Application current = System.Windows.Application.Current;
        // Without a running Application the dispatcher hook is skipped, so Install must run after
        // the Application exists to catch UI-thread exceptions.
        if (current != null)
        {
            current.DispatcherUnhandledException += delegate (Object sender, DispatcherUnhandledExceptionEventArgs e)
            {
                Log(e.Exception, GlobalConfig.UI);
                // Handled = true keeps the app running after a UI-thread exception, while the user
                // still sees the message.
                e.Handled = true;
                ShowCrashMessage(e.Exception);
            };
        }
    }

    public static void Log(Exception ex, string source)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            // With a per-second file name, two entries in the same second land in one file, and an
            // entry one second later starts another.
            var path = Path.Combine(LogDirectory, $"{GlobalConfig.CRASH_PREFIX}{DateTime.Now:yyyyMMdd_HHmmss}{GlobalConfig.LOG}");
            var value = new System.Text.StringBuilder().AppendLine("====").Append("  time  : ").AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
                .Append($"  source: ").AppendLine(source)
                .Append($"  type  : ")
                .AppendLine(ex.GetType().FullName)
                .Append($"  message: ")
                .AppendLine(ex.Message)
                .AppendLine($"  stack :")
                .AppendLine(ex.ToString())
                .AppendLine()
                .ToString();
            // The lock serializes appends only within this process.
            lock (sync)
            {
                File.AppendAllText(path, value, System.Text.Encoding.UTF8);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A non-fatal breadcrumb written to the same log as the crashes.
    /// </summary>
    public static void Note(string source, string message)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            // Uses the same file naming and lock as Log. Entries start with ---- instead of ====,
            // which sets notes apart from crash entries.
            var path = Path.Combine(LogDirectory, $"{GlobalConfig.CRASH_PREFIX}{DateTime.Now:yyyyMMdd_HHmmss}{GlobalConfig.LOG}");
            var value = new System.Text.StringBuilder().AppendLine("----").Append("  time  : ").AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
                .Append($"  source: ").AppendLine(source)
                .Append($"  message: ")
                .AppendLine(message)
                .AppendLine()
                .ToString();
            lock (sync)
            {
                File.AppendAllText(path, value, System.Text.Encoding.UTF8);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Any failure, such as having no UI to show on, is swallowed, so reporting a crash cannot
    /// raise another exception.
    /// </summary>
    private static void ShowCrashMessage(Exception ex)
    {
        try
        {
            MessageBox.Show($"{GlobalConfig.CRASH_MSG}{ex.Message}{GlobalConfig.CRASH_MSG_SAVED}{LogDirectory}{GlobalConfig.CRASH_MSG_SUFFIX}", GlobalConfig.CRASH_MSG_CAPTION, MessageBoxButton.OK, MessageBoxImage.Hand);
        }
        catch
        {
        }
    }

    private static String DefaultLogDirectory()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), GlobalConfig.APP_DIR, GlobalConfig.LOG_DIR);
    }
}
