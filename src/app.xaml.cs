using System;
using System.IO;
using System.Linq;
using System.Windows;
using BelbeRex.Services;

namespace BelbeRex;

public partial class App : Application
{
    private static readonly string[] ImageExtensions =
        { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp" };

    private MainWindow? _host;
    private SingleInstanceService? _single;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Files are read before the single-instance check so that a second instance can forward
        // them.
        var incomingFiles = ExtractImageFiles(e.Args);
        bool pinMode = e.Args.Contains("--pin");

        _single = new SingleInstanceService();
        // A second instance only forwards its files and exits. With no files, it exits without
        // sending anything.
        if (!_single.TryAcquire())
        {
            if (incomingFiles.Length > 0)
                SingleInstanceService.SendToRunningInstance(
                    pinMode ? incomingFiles.Prepend("--pin").ToArray() : incomingFiles);
            Shutdown();
            return;
        }

        // Zainstaluj handler awarii jak najwcześniej — żeby chwytał crashe
        // także w OnStartup i podczas tworzenia okna.
        CrashLogger.Install();

        try
        {
            LocalizationService.Apply(new SettingsStore().Load().Language);
        }
        catch
        {
            // Локалізація не мусить ламати старт: лишаємо EN за замовчуванням.
            LocalizationService.Apply("en");
        }

        LicenseService.Initialize();
        // Токен/код виходу могли протухнути з минулого запуску —
        // одразу актуалізуємо статус (не блокує старт, fail-safe).
        _ = LicenseService.RefreshOnlineStatusAsync();

        base.OnStartup(e);

        // Актуалізуємо шляхи/аргументи у вже зареєстрованих інтеграціях
        // (автозапуск / пункти проводника), щойно exe могло переїхати.
        // Best-effort: не мусить ламати старт.
        RefreshInstalledPaths();

        _host = new MainWindow(); // утримує життєвий цикл процесу через трей
        _host.InitializeTrayHost();

        // Invoke runs the handler on the UI thread, where the windows live.
        _single.MessageReceived += args => Dispatcher.Invoke(() =>
        {
            string[] files = ExtractImageFiles(args);
            if (args.Contains("--pin"))
            {
                _host?.PinFiles(files);
                return;
            }
            _host?.OpenBatchWithFiles(files);
        });
        // The server starts only after the handler and the host window exist, so a forwarded
        // message always has a target.
        _single.StartServer();

        // Файли з командного рядка: закріпити (--pin) або відкрити в пакетному
        // вікні — ніколи в головному редакторі.
        if (incomingFiles.Length > 0)
        {
            if (pinMode) _host.PinFiles(incomingFiles);
            else _host.OpenBatchWithFiles(incomingFiles);
        }
    }

    /// <summary>
    /// Оновлює шляхи/аргументи у вже зареєстрованих інтеграціях, щойно
    /// exe програми переїхав: інакше автозапуск та контекстне меню
    /// показували б на старий шлях.
    /// </summary>
    private static void RefreshInstalledPaths()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;

            // The Run command is rewritten only when it no longer contains the current exe path.
            if (AutoStartService.IsEnabled &&
                !AutoStartService.CurrentValue.Contains(exe, StringComparison.OrdinalIgnoreCase))
            {
                // Ключ Run уже існує — лише переписуємо команду.
                AutoStartService.TrySet(true);
            }

            if (ShellIntegrationService.IsRegistered() &&
                ShellIntegrationService.NeedsRefresh(exe))
            {
                ShellIntegrationService.Register(
                    LocalizationService.T("Shell.AddWatermark"),
                    LocalizationService.T("Shell.Pin"));
            }
        }
        catch
        {
            // best-effort: не мусить ламати старт програми.
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the single-instance service releases it, so the next launch can become the
        // primary instance.
        _single?.Dispose();
        base.OnExit(e);
    }

    /// <summary>Картинки з аргументів (ігноруючи службові з «--», напр. «--pin»).</summary>
    private static string[] ExtractImageFiles(string[] args) =>
        args.Where(a => !a.StartsWith("--", StringComparison.Ordinal) &&
                        File.Exists(a) &&
                        ImageExtensions.Contains(Path.GetExtension(a).ToLowerInvariant())).Select(Path.GetFullPath).ToArray();
}
