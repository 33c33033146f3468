/*
 * Hosts the app from an invisible window that owns the tray icon, the global hotkeys and the
 * single-instance child windows. InitializeTrayHost must run once at startup: it loads settings,
 * wires the static callbacks on the pin and overlay windows, creates the window handle, and only
 * then builds the tray icon and registers hotkeys on that handle. WndProc, hooked onto the same
 * handle, sends tray clicks, wake-from-sleep notices and hotkey presses back through the
 * dispatcher. StartCapture records the last result and clipboard sequence number, and
 * PinFromClipboard reads them to choose what to pin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BelbeRex.Cli;
using BelbeRex.Models;
using BelbeRex.Services;

namespace BelbeRex;

public partial class MainWindow : Window
{
    // 热键 ID。
    private const int HotkeyPrimaryId = 9001;
    /// <summary>
    /// Ids passed to RegisterHotKey and returned in the wParam of the hotkey message; WndProc
    /// treats any id other than HotkeyPinId as a capture request, so both capture bindings behave
    /// the same.
    /// </summary>
    private const int HotkeySecondaryId = 9002;
    private const int HotkeyPinId = 9003;
    /// <summary>
    /// Window message that RegisterHotKey posts to this window when a registered combination is
    /// pressed.
    /// </summary>
    private const int WmHotkey = 0x0312;
    private const int WmPowerBroadcast = 0x0218; // WM_POWERBROADCAST
    /// <summary>
    /// Only these two power-broadcast codes trigger HandleSystemResume; other power notices are
    /// ignored.
    /// </summary>
    private const int PbtApmResumeSuspend = 0x0007; // PBT_APMRESUMESUSPEND
    private const int PbtApmResumeAutomatic = 0x0012; // PBT_APMRESUMEAUTOMATIC

    /// <summary>
    /// Loaded once in InitializeTrayHost and saved after every change made in this class.
    /// </summary>
    private readonly SettingsStore _settingsStore = new();
    private HwndSource? _source;
    private WindowsTrayIcon? _trayIcon;
    /// <summary>
    /// Holds defaults until InitializeTrayHost loads the stored settings; a settings save replaces
    /// the whole object, so lambdas read the field when they run rather than capturing an instance.
    /// </summary>
    private WatermarkSettings _settings = WatermarkDefaults.Create();
    /// <summary>
    /// Set to true the first time a check finds a release and only ever set to true here; tray menu
    /// entries read it when rebuilt to add the "has update" text and red dot.
    /// </summary>
    private bool _updateAvailable;
    private bool _updateInstallInProgress;      // 正在下载/应用更新时，防止重复触发
    private SettingsWindow? _settingsWindow;
    private WelcomeWindow? _welcomeWindow;
    private DispatcherTimer? _responsivenessTimer; // 定期预热截图组件，避免闲置后截图无响应
    private BitmapSource? _lastCapture;           // 上一次截图（缓存），粘贴原图贴图时作为备用源
    private ScreenPixelPoint? _lastCaptureLocation; // 上一次截图的屏幕左上角（DPI 安全）
    private uint _lastCaptureClipboardSeq;        // 当时剪贴板变更号，用于区分用户新复制的图片
    private CaptureOverlayWindow? _activeOverlay;       // 当前打开的整屏截图覆盖层（热键可直接贴图）
    private TrayMenuWindow? _trayMenu;           // 托盘卡片菜单
    private BatchWatermarkWindow? _batchWindow;
    private SubtitleBarWindow? _subtitleBar;
    private DrawingBoardWindow? _drawingBoard;
    /// <summary>
    /// Flipped by ToggleAllPins and reset to false by CloseAllPins; it is not applied to pins
    /// created later, so a new pin stays visible until the next toggle.
    /// </summary>
    private bool _pinsHidden; // 贴图隐藏状态
    private ScreenshotHistoryWindow? _historyWindow;

    public MainWindow()
    {
        InitializeComponent();
        // Hotkeys are unregistered when this window closes, as well as in ExitApp.
        Closing += MainWindow_Closing;
    }

    /// <summary>由 App 在启动时调用，建立托盘与热键。</summary>
    public void InitializeTrayHost()
    {
        // Must load first, because every step below reads the loaded settings.
        _settings = _settingsStore.Load();
        // Only switches auto-start on when the setting asks for it and it is not already enabled;
        // it never switches it off here.
        if (_settings.AutoStart && !AutoStartService.IsEnabled)
        {
            AutoStartService.TrySet(true);
        }
        OutputService.LastSaveDirectory = _settings.LastSaveDirectory;
        PinWindow.ShowBorder = _settings.PinShowBorder;
        // Lets a pin window persist a border toggle right away, without going through the settings
        // window.
        PinWindow.BorderPreferenceChanged = show =>
        {
            _settings.PinShowBorder = show;
            _settingsStore.Save(_settings);
        };
        // Overlay toolbar actions are queued on the dispatcher rather than run inline inside the
        // overlay's own handler.
        CaptureOverlayWindow.SubtitleBarRequested = () => Dispatcher.BeginInvoke(new Action(ToggleSubtitleBar));
        CaptureOverlayWindow.BatchWatermarkRequested = () => Dispatcher.BeginInvoke(new Action(OpenBatchWatermark));
        CaptureOverlayWindow.DrawingBoardRequested = () => Dispatcher.BeginInvoke(new Action(OpenDrawingBoard));
        CaptureOverlayWindow.RecordingRequested = selection => Dispatcher.BeginInvoke(new Action(() => OpenRecording(selection)));

        // Creates the native handle without showing the window; the tray icon, HwndSource hook and
        // RegisterHotKey all need it, and WindowInteropHelper.Handle is zero before the window
        // exists.
        new WindowInteropHelper(this).EnsureHandle();

        // 启动时先预热一次截图组件，避免第一次按下截图热键时才加载。
        CapturePrewarm.Run();

        // 定期预热截图组件，防止空闲后管线无响应
        _responsivenessTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(4) };
        // Runs every four minutes for as long as the app lives; ExitApp and the Closing handler
        // stop it.
        _responsivenessTimer.Tick += (_, _) => CapturePrewarm.Run();
        _responsivenessTimer.Start();

        // The tray icon is set up before hotkeys so that a hotkey-failure balloon has an icon to
        // show from, since ShowBalloon does nothing while _trayIcon is null.
        SetupTrayIcon();
        RegisterHotkeys();

        // 若是更新后自动重启，短暂等待托盘就绪后弹出更新成功提示。
        if (!string.IsNullOrEmpty(Program.JustUpdatedTo))
        {
            var v = Program.JustUpdatedTo!;
            // Cleared right away so the success notice is scheduled only once per process.
            Program.JustUpdatedTo = null;
            // One-shot delay: the tick stops the timer first, so the window opens once, about 1.2
            // seconds after startup.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            t.Tick += (_, _) =>
            {
                t.Stop();
                // The opt-out is checked when the timer fires, using the settings loaded above.
                if (_settings.SuppressUpdateSuccessNotification) return;
                var window = new UpdateSuccessWindow(v);
                // The "don't show again" choice is read and saved only when the window closes.
                window.Closed += (_, _) =>
                {
                    if (window.SuppressFutureNotifications)
                    {
                        _settings.SuppressUpdateSuccessNotification = true;
                        _settingsStore.Save(_settings);
                    }
                };
                window.Show();
            };
            t.Start();
        }

        // Fire-and-forget; the silent check downloads and applies a found update without asking.
        _ = CheckForUpdatesAsync(silent: true);
        ShowInitialWelcomePage();
        // Falls back to an empty string when the assembly has no version.
        _ = StatsService.ReportLaunchAsync(_settings, _settingsStore, LicenseService.Edition == Edition.Pro, typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "");
    }

    /// <summary>检查更新；静默模式下发现新版本会自动下载并应用。</summary>
    private async System.Threading.Tasks.Task CheckForUpdatesAsync(bool silent)
    {
        // Stops a new check while a download or apply started by an earlier one is still running.
        if (_updateInstallInProgress)
        {
            return;
        }
        Velopack.UpdateManager mgr;
        // A failure to create the update manager is only logged, even for a manual check.
        try { mgr = UpdateService.CreateManager(); }
        catch (Exception ex) { CrashLogger.Log(ex, "Update.Init"); return; }

        // When the app is not running from an installed copy no check is made; a manual check
        // still reports "up to date".
        if (!mgr.IsInstalled) { if (!silent) ShowBalloon(BelbeRex.Services.LocalizationService.T("Msg.Update.Title"), BelbeRex.Services.LocalizationService.T("Msg.Update.UpToDate")); return; }

        Velopack.UpdateInfo? info;
        try { info = await mgr.CheckForUpdatesAsync(); }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "Update.Check");
            if (!silent) ShowBalloon(BelbeRex.Services.LocalizationService.T("Msg.Update.Title"), BelbeRex.Services.LocalizationService.T("Msg.Update.Failed"));
            return;
        }

        // A null result means no newer release was found.
        if (info == null) { if (!silent) ShowBalloon(BelbeRex.Services.LocalizationService.T("Msg.Update.Title"), BelbeRex.Services.LocalizationService.T("Msg.Update.UpToDate")); return; }

        var newVersion = info.TargetFullRelease.Version.ToString();
        // Only the first discovery updates the tooltip and badge; later checks that find the same
        // update skip this.
        if (!_updateAvailable)
        {
            _updateAvailable = true;
            RefreshTrayTooltip();
            ApplyTrayUpdateBadge();
        }

        // Silent mode applies the update without a prompt and shows a balloon with the new version
        // first.
        if (silent)
        {
            try
            {
                // The flag is set before the download starts and the finally block clears it again
                // if download or apply throws.
                _updateInstallInProgress = true;
                ShowBalloon(BelbeRex.Services.LocalizationService.T("Msg.Update.AutoApplyingTitle"), BelbeRex.Services.LocalizationService.T("Msg.Update.AutoApplying", newVersion));
                await mgr.DownloadUpdatesAsync(info);
                mgr.ApplyUpdatesAndRestart(info);   // Velopack 会自动拉起新版本
            }
            catch (Exception ex) { CrashLogger.Log(ex, "Update.AutoApply"); ShowBalloon(BelbeRex.Services.LocalizationService.T("Msg.Update.Title"), BelbeRex.Services.LocalizationService.T("Msg.Update.Failed")); }
            finally { _updateInstallInProgress = false; }
            return;
        }

        // Manual mode asks Yes/No, showing the new and current versions; any answer but Yes leaves
        // the app unchanged.
        if (MessageBox.Show(BelbeRex.Services.LocalizationService.T("Msg.Update.Prompt", newVersion, UpdateService.CurrentVersion), BelbeRex.Services.LocalizationService.T("Msg.Update.Title"), MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            return;

        try
        {
            _updateInstallInProgress = true;
            ShowBalloon(BelbeRex.Services.LocalizationService.T("Msg.Update.Title"), BelbeRex.Services.LocalizationService.T("Msg.Update.Downloading"));
            await mgr.DownloadUpdatesAsync(info);
            mgr.ApplyUpdatesAndRestart(info);   // Velopack 会自动拉起新版本
        }
        catch (Exception ex) { CrashLogger.Log(ex, "Update.Apply"); ShowBalloon(BelbeRex.Services.LocalizationService.T("Msg.Update.Title"), BelbeRex.Services.LocalizationService.T("Msg.Update.Failed")); }
        finally { _updateInstallInProgress = false; }
    }

    /// <summary>
    /// Three lines joined by CRLF; an unset capture or pin binding leaves its label with an empty
    /// suffix.
    /// </summary>
    private string TrayTooltipText() =>
        BelbeRex.Services.LocalizationService.T("Tray.Tooltip") + "\r\n"
        + BelbeRex.Services.LocalizationService.T("Tray.Tip.Capture") + (_settings.CaptureHotkeyPrimary?.Describe() ?? "") + "\r\n"
        + BelbeRex.Services.LocalizationService.T("Tray.Tip.Pin") + (_settings.PinHotkey?.Describe() ?? "");

    // ===== 托盘 =====

    private void SetupTrayIcon()
    {
        var icon = WindowsTrayIcon.LoadApplicationIcon();
        // Tray notifications are sent to this window's handle, and WndProc forwards them to
        // HandleMessage.
        _trayIcon = new WindowsTrayIcon(new WindowInteropHelper(this).Handle, icon, TrayTooltipText(), 1u);
        // Both clicks are queued on the dispatcher rather than run inside message handling.
        _trayIcon.LeftClick += () => Dispatcher.BeginInvoke(new Action(StartCapture));
        _trayIcon.RightClick += () => Dispatcher.BeginInvoke(new Action(ShowTrayMenu));
        RefreshTrayTooltip();
        // 语言切换时刷新托盘提示（菜单弹出时按当前语言重建）
        BelbeRex.Services.LocalizationService.LanguageChanged += () => Dispatcher.BeginInvoke(new Action(RefreshTrayTooltip));
    }

    private void ShowTrayMenu()
    {
        // Closes any menu that is still open so at most one menu card exists.
        _trayMenu?.CloseOnce();
        _trayMenu = null;
        var menu = new TrayMenuWindow(BuildTrayMenuEntries())
        {
            AccentBrush = FrozenBrush(ToolbarTheme.Accent(_settings.ToolbarTheme)),
            AccentPressedBrush = FrozenBrush(ToolbarTheme.AccentPressed(_settings.ToolbarTheme))
        };
        MenuTheme.Apply();
        // Clears the field only if it still points to this menu, so a Closed event from an older
        // menu cannot drop the reference to a newer one.
        menu.Closed += (_, _) => { if (ReferenceEquals(_trayMenu, menu)) _trayMenu = null; };
        _trayMenu = menu;
        menu.ShowAtCursor();
    }

    /// <summary>
    /// Frozen brushes are immutable, so WPF can share them without change tracking.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush FrozenBrush(System.Windows.Media.Color color)
    {
        var b = new System.Windows.Media.SolidColorBrush(color);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Rebuilt on every open so labels follow the current language, hotkeys, history setting and
    /// update state; separators split capture and pins, tools, settings and info, and exit.
    /// </summary>
    private List<TrayMenuEntry> BuildTrayMenuEntries()
    {
        var entries = new List<TrayMenuEntry>
        {
            new() { Label = BelbeRex.Services.LocalizationService.T("Tray.Capture"), Shortcut = _settings.CaptureHotkeyPrimary?.Describe() ?? "", Glyph = "\uE722", GlyphColor = "#1677FF", Invoke = StartCapture },
            new() { Label = BelbeRex.Services.LocalizationService.T("Tray.Pin"), Shortcut = _settings.PinHotkey?.Describe() ?? "", Glyph = "\uE718", GlyphColor = "#1677FF", Invoke = PinFromClipboard },
            new() { Label = BelbeRex.Services.LocalizationService.T("Tray.TogglePins"), Glyph = "\uE7B3", GlyphColor = "#64748B", Invoke = ToggleAllPins },
            new() { Label = BelbeRex.Services.LocalizationService.T("Tray.CloseAllPins"), Glyph = "\uE711", GlyphColor = "#64748B", Invoke = CloseAllPins },
            TrayMenuEntry.Separator(),
            new() { Label = BelbeRex.Services.LocalizationService.T("Tray.Batch"), Glyph = "\uEB9F", GlyphColor = "#64748B", Invoke = OpenBatchWatermark },
        };

        // The history entry only appears when history is enabled; OpenScreenshotHistory checks the
        // same setting again.
        if (_settings.EnableScreenshotHistory)
        {
            entries.Add(new() { Label = BelbeRex.Services.LocalizationService.T("Tray.History"), Glyph = "\uE81C", GlyphColor = "#64748B", Invoke = OpenScreenshotHistory });
        }

        entries.Add(new() { Label = BelbeRex.Services.LocalizationService.T("Tray.SubtitleBar"), Glyph = "\uE7C3", GlyphColor = "#64748B", Invoke = ToggleSubtitleBar });
        entries.Add(new() { Label = BelbeRex.Services.LocalizationService.T("Tray.Board"), Glyph = "\uE70F", GlyphColor = "#64748B", Invoke = OpenDrawingBoard });
        entries.Add(TrayMenuEntry.Separator());
        entries.Add(new() { Label = BelbeRex.Services.LocalizationService.T("Tray.ChangeTheme"), Glyph = "\uE790", GlyphColor = "#64748B", Invoke = OpenThemeSettings });
        entries.Add(new() { Label = BelbeRex.Services.LocalizationService.T("Tray.Settings"), Glyph = "\uE713", GlyphColor = "#64748B", Invoke = () => OpenSettings() });
        entries.Add(new() { Label = BelbeRex.Services.LocalizationService.T("Tray.Welcome"), Glyph = "\uE80F", GlyphColor = "#64748B", Invoke = OpenWelcomePage });
        entries.Add(new() { Label = BelbeRex.Services.LocalizationService.T("Tray.UpgradePro"), Glyph = "\uE734", GlyphColor = "#F59E0B", Invoke = OpenPurchaseWindow });
        entries.Add(new() { Label = BelbeRex.Services.LocalizationService.T("Tray.Website"), Glyph = "\uE774", GlyphColor = "#64748B", Invoke = OpenWebsite });
        // Once an update is known the label gets an extra note and a red dot; clicking runs a
        // manual, non-silent check.
        entries.Add(new() { Label = BelbeRex.Services.LocalizationService.T("Tray.CheckUpdate") + (_updateAvailable ? "  " + BelbeRex.Services.LocalizationService.T("Tray.HasUpdate") : ""), Glyph = "\uE72C", GlyphColor = "#64748B", RedDot = _updateAvailable, Invoke = () => _ = CheckForUpdatesAsync(silent: false) });
        entries.Add(TrayMenuEntry.Separator());
        entries.Add(new() { Label = BelbeRex.Services.LocalizationService.T("Tray.Exit"), Glyph = "\uE7E8", GlyphColor = "#64748B", Invoke = ExitApp });

        return entries;
    }

    private void RefreshTrayTooltip()
    {
        // Called before SetupTrayIcon in some paths, so it must tolerate a missing icon.
        if (_trayIcon == null) return;
        _trayIcon.Tooltip = TrayTooltipText();
    }

    private void ApplyTrayUpdateBadge()
    {
    }

    private void ShowBalloon(string title, string text)
    {
        // Balloons are silently dropped while there is no tray icon.
        if (_trayIcon == null) return;
        _trayIcon.ShowBalloon(title, text);
    }

    /// <summary>
    /// Stops the timer, unregisters hotkeys and disposes the tray icon before shutdown, so the icon
    /// is gone before the process ends.
    /// </summary>
    private void ExitApp()
    {
        _responsivenessTimer?.Stop();
        UnregisterHotkeys();
        if (_trayIcon != null)
        {
            _trayIcon.Dispose();
            _trayIcon = null;
        }
        System.Windows.Application.Current.Shutdown();
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _responsivenessTimer?.Stop();
        UnregisterHotkeys();
    }

    // ===== 按钮 =====

    private void StartButton_Click(object sender, RoutedEventArgs e) => StartCapture();

    private void SettingsButton_Click(object sender, RoutedEventArgs e) => OpenSettings();

    /// <summary>
    /// Keeps a single batch window: it is created once, the Closed handler clears the field so the
    /// next call creates a fresh one, and a minimized window is restored before it is activated.
    /// </summary>
    private BatchWatermarkWindow EnsureBatchWindow()
    {
        if (_batchWindow == null)
        {
            _batchWindow = new BatchWatermarkWindow(_settings);
            _batchWindow.Closed += (_, _) => _batchWindow = null;
        }

        _batchWindow.Show();
        if (_batchWindow.WindowState == WindowState.Minimized)
        {
            _batchWindow.WindowState = WindowState.Normal;
        }
        _batchWindow.Activate();
        return _batchWindow;
    }

    /// <summary>打开/关闭字幕条。</summary>
    private void ToggleSubtitleBar()
    {
        // A second call closes the open bar; the Closed handler also clears the field when the bar
        // is closed some other way.
        if (_subtitleBar != null)
        {
            _subtitleBar.Close();
            _subtitleBar = null;
            return;
        }
        _subtitleBar = new SubtitleBarWindow();
        _subtitleBar.Closed += (_, _) => _subtitleBar = null;
        _subtitleBar.Show();
        _subtitleBar.Activate();
    }

    /// <summary>打开电子白板（托盘与截图工具栏共用）。</summary>
    private void OpenDrawingBoard()
    {
        // A licensed use is consumed only when a new board is created; reopening a board that
        // already exists costs nothing.
        if (_drawingBoard == null)
        {
            if (!LicenseService.TryConsumeDrawingBoardUse(out var remainingAfterUse))
            {
                ShowPaidFeaturePrompt(PaidFeature.UnlimitedDrawingBoard);
                return;
            }

            _drawingBoard = new DrawingBoardWindow();
            _drawingBoard.Closed += (_, _) => _drawingBoard = null;
        }

        _drawingBoard.Show();
        _drawingBoard.Activate();
    }

    /// <summary>
    /// Each file is in its own try, so one file that cannot be decoded is logged and the rest are
    /// still pinned.
    /// </summary>
    public void PinFiles(string[] files)
    {
        foreach (var file in files)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole image during EndInit, so the file is not held open
                // afterward; Freeze makes the bitmap read-only.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                bitmap.UriSource = new Uri(file);
                bitmap.EndInit();
                bitmap.Freeze();
                var ext = Path.GetExtension(file);
                // Case-insensitive extension check: "photo.JPG" or "scan.bmp" gives true, while
                // "shot.png" gives false, so PNG keeps its transparency.
                var isOpaque = ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) || ext.Equals(".bmp", StringComparison.OrdinalIgnoreCase);
                var window = new PinWindow(bitmap, null, isOpaque);
                window.Show();
                window.Activate();
            }
            catch (Exception ex)
            {
                CrashLogger.Log(ex, "PinFiles");
            }
        }
    }

    /// <summary>在选区上启动录屏。</summary>
    private void OpenRecording(Rect selectionInOverlay)
    {
        // The selection rectangle in overlay coordinates is passed on unchanged.
        var window = new ScreenRecordingWindow(selectionInOverlay, _settings);
        window.Show();
        window.Activate();
    }

    private void ToggleAllPins()
    {
        // The flag is flipped before it is applied: the first call hides every open pin and the
        // second shows them again.
        _pinsHidden = !_pinsHidden;
        foreach (var window in Application.Current.Windows.OfType<PinWindow>())
        {
            window.Visibility = _pinsHidden ? Visibility.Hidden : Visibility.Visible;
        }
    }

    private void CloseAllPins()
    {
        // Copied to a list because closing windows changes Application.Windows during the loop.
        var pins = Application.Current.Windows.OfType<PinWindow>().ToList();
        if (pins.Count == 0) return;
        // Nothing happens if there are no pins or the user answers anything but Yes.
        if (ShowTopmostConfirm(BelbeRex.Services.LocalizationService.T("Pin.CloseAll.Confirm"), BelbeRex.Services.LocalizationService.T("Pin.CloseAll.Title")) != MessageBoxResult.Yes)
            return;
        // Reset so the next toggle hides pins instead of trying to show them.
        _pinsHidden = false;
        foreach (var window in pins)
        {
            window.Close();
        }
    }

    private static MessageBoxResult ShowTopmostConfirm(string message, string title)
    {
        // A 1×1 transparent, topmost, taskbar-less window at the virtual screen's top-left acts as
        // owner, so the message box opens above topmost pins; the finally block closes it and
        // ignores any error from Close.
        var owner = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Width = 1,
            Height = 1,
            Left = SystemParameters.VirtualScreenLeft,
            Top = SystemParameters.VirtualScreenTop,
            ShowInTaskbar = false,
            ShowActivated = true,
            Topmost = true
        };
        try
        {
            owner.Show();
            owner.Activate();
            return MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question);
        }
        finally
        {
            try { owner.Close(); } catch { /* 忽略 */ }
        }
    }

    // ===== 子窗口（批量 / 历史 / 设置 / 贴图）=====

    private void OpenBatchWatermark()
    {
        try
        {
            EnsureBatchWindow();
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "BatchWatermark");
            // The tray and toolbar path shows the error, while OpenBatchWithFiles only logs it.
            MessageBox.Show(ex.Message, BelbeRex.Services.LocalizationService.T("Batch.Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public void OpenBatchWithFiles(string[] files)
    {
        try
        {
            var batch = EnsureBatchWindow();
            // An empty array just opens or focuses the window.
            if (files.Length > 0)
            {
                batch.AddSources(files);
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "BatchWatermark.Files");
        }
    }

    /// <summary>
    /// Returns true at once when the feature is unlocked; otherwise it shows the upgrade prompt
    /// owned by this window and returns false.
    /// </summary>
    private bool EnsurePaidFeature(PaidFeature feature)
    {
        if (LicenseService.IsFeatureUnlocked(feature))
        {
            return true;
        }
        UpgradePromptService.Show(this, feature);
        return false;
    }

    private void ShowPaidFeaturePrompt(PaidFeature feature)
    {
        UpgradePromptService.Show(this, feature);
    }

    public void OpenScreenshotHistory()
    {
        // Does nothing while history is disabled, even when called from outside.
        if (!_settings.EnableScreenshotHistory)
        {
            return;
        }
        if (_historyWindow == null)
        {
            _historyWindow = new ScreenshotHistoryWindow(HistoryStore.Shared);
            _historyWindow.Closed += (_, _) => _historyWindow = null;
        }
        _historyWindow.Show();
        // Refreshed on every open, including when the window already existed, so new captures show
        // up.
        _historyWindow.RefreshHistory();
        if (_historyWindow.WindowState == WindowState.Minimized)
        {
            _historyWindow.WindowState = WindowState.Normal;
        }
        _historyWindow.Activate();
    }

    private void OpenSettings()
    {
        OpenSettings(focusGeneral: false);
    }

    private void OpenThemeSettings()
    {
        OpenSettings(focusGeneral: true);
    }

    private void OpenSettings(bool focusGeneral)
    {
        if (_settingsWindow == null)
        {
            // The window gets the current settings; each save replaces _settings, then unregisters
            // before re-registering because the same ids would otherwise fail, and re-adds the
            // WndProc hook.
            _settingsWindow = new SettingsWindow(_settingsStore, _settings);
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.SettingsSaved += settings =>
            {
                _settings = settings;
                UnregisterHotkeys();
                RegisterHotkeys();
                RefreshTrayTooltip();
            };
        }
        if (focusGeneral)
        {
            // Applied before showing, so an already open window also switches to the general
            // panel.
            _settingsWindow.FocusGeneralPanel();
        }
        if (!_settingsWindow.IsVisible)
        {
            _settingsWindow.Show();
        }
        if (_settingsWindow.WindowState == WindowState.Minimized)
        {
            _settingsWindow.WindowState = WindowState.Normal;
        }
        _settingsWindow.Activate();
    }

    private void ShowInitialWelcomePage()
    {
        // First run only: the flag is saved before the window opens, so it is not shown again even
        // if startup fails after this point.
        if (_settings.WelcomePageSeen)
        {
            return;
        }

        _settings.WelcomePageSeen = true;
        _settingsStore.Save(_settings);
        // ApplicationIdle defers the welcome window and balloon until startup work on the
        // dispatcher has finished.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            OpenWelcomePage();
            ShowBalloon(BelbeRex.Services.LocalizationService.T("Notify.FirstRun.Title"), BelbeRex.Services.LocalizationService.T("Notify.FirstRun.Body"));
        }));
    }

    private void OpenWelcomePage()
    {
        if (_welcomeWindow == null)
        {
            // The welcome window gets StartCapture so it can begin a capture directly.
            _welcomeWindow = new WelcomeWindow(StartCapture);
            _welcomeWindow.Closed += (_, _) => _welcomeWindow = null;
        }

        if (!_welcomeWindow.IsVisible)
        {
            _welcomeWindow.Show();
        }
        if (_welcomeWindow.WindowState == WindowState.Minimized)
        {
            _welcomeWindow.WindowState = WindowState.Normal;
        }
        _welcomeWindow.Activate();
    }

    private static void OpenPurchaseWindow() => new PurchaseWindow(default).Show();

    private static void OpenWebsite()
    {
        try
        {
            // Shell execute opens the address with the system's default handler; failures are only
            // logged.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://screenshot-tool.example",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "OpenWebsite");
        }
    }

    private void StartCapture()
    {
        // The capture hotkey can fire while the modal overlay is open; in that case it brings the
        // existing overlay forward instead of starting a second capture.
        if (_activeOverlay != null)
        {
            _activeOverlay.Activate();
            return;
        }

        try
        {
            // The whole virtual screen is captured before the overlay window exists, so the
            // overlay never appears in its own screenshot.
            CapturePrewarm.Run();
            var screenshot = ScreenCaptureService.CaptureVirtualScreen();
            var window = new CaptureOverlayWindow(screenshot, _settings, _settingsStore);
            _activeOverlay = window;
            // Blocks here until the overlay closes; the nested message loop keeps hotkeys and tray
            // clicks working, which is why _activeOverlay is set first.
            window.ShowDialog();
            var resultImage = window.ResultImage;
            if (resultImage != null)
            {
                _lastCapture = resultImage;
                _lastCaptureLocation = window.ResultLocation;
                // The sequence number is read after the overlay closes, so any clipboard write
                // made during the overlay counts as part of this capture.
                _lastCaptureClipboardSeq = ClipboardImageService.GetClipboardSequenceNumber();
            }
            if (window.PinRequested)
            {
                var pinImage = window.PinResult;
                if (pinImage != null)
                {
                    // Uses the selection's screen position so the pin appears where the region
                    // was.
                    var pinWindow = new PinWindow(pinImage, window.PinResultLocation, false);
                    pinWindow.Show();
                }
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "Capture");
            MessageBox.Show(ex.Message, BelbeRex.Services.LocalizationService.T("Msg.Capture.FailTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Cleared even after a failure, so the next hotkey press starts a new capture.
            _activeOverlay = null;
        }
    }

    private void PinFromClipboard()
    {
        // While an overlay is open the pin hotkey asks the overlay to pin its current selection.
        var overlay = _activeOverlay;
        if (overlay != null)
        {
            overlay.RequestPin();
            return;
        }
        try
        {
            BitmapSource? image;
            ScreenPixelPoint? location;
            // 剪贴板在上次截图后有变化时优先用剪贴板，否则用上次截图
            if (_lastCapture == null || ClipboardImageService.GetClipboardSequenceNumber() != _lastCaptureClipboardSeq)
            {
                image = ClipboardImageService.TryGetImage();
                location = null;
                if (image == null && _lastCapture != null)
                {
                    image = _lastCapture;
                    location = _lastCaptureLocation;
                }
            }
            else
            {
                image = _lastCapture;
                location = _lastCaptureLocation;
            }
            if (image == null)
            {
                ShowBalloon(BelbeRex.Services.LocalizationService.T("Msg.Pin.Title"), BelbeRex.Services.LocalizationService.T("Msg.Pin.NoImage"));
                return;
            }

            var pinWindow = new PinWindow(image, location, false);
            pinWindow.Show();
            pinWindow.Activate();
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "PinFromClipboard");
            MessageBox.Show(ex.Message, BelbeRex.Services.LocalizationService.T("Msg.Pin.FailTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ===== 全局热键 =====

    private void RegisterHotkeys()
    {
        // EnsureHandle in InitializeTrayHost makes this handle non-zero, and the hook is added
        // before registration so no hotkey message is missed.
        var handle = new WindowInteropHelper(this).Handle;
        _source = HwndSource.FromHwnd(handle);
        _source?.AddHook(WndProc);

        // Collects the descriptions of bindings that could not be registered; they are shown
        // together in one balloon, joined with "、".
        var failed = new List<string>();
        TryRegisterHotkey(handle, HotkeyPrimaryId, _settings.CaptureHotkeyPrimary, failed);
        TryRegisterHotkey(handle, HotkeySecondaryId, _settings.CaptureHotkeySecondary, failed);
        TryRegisterHotkey(handle, HotkeyPinId, _settings.PinHotkey, failed);

        if (failed.Count > 0)
        {
            ShowBalloon(BelbeRex.Services.LocalizationService.T("Msg.Hotkey.Title"), BelbeRex.Services.LocalizationService.T("Msg.Hotkey.Failed", string.Join("、", failed)));
        }
    }

    private void TryRegisterHotkey(IntPtr handle, int id, HotkeyBinding? binding, List<string> failed)
    {
        // Missing, disabled or unassignable bindings are skipped and not counted as failures.
        if (binding == null || !binding.Enabled || !binding.IsAssignable)
        {
            return;
        }
        // Registration fails when the combination is already held, so it is reported rather than
        // thrown.
        if (!RegisterHotKey(handle, id, binding.ToModifierFlags(), binding.VirtualKey))
        {
            failed.Add(binding.Describe());
        }
    }

    /// <summary>
    /// All three ids are unregistered whether or not they were registered; the hook is removed too,
    /// so RegisterHotkeys can add it again without a duplicate.
    /// </summary>
    private void UnregisterHotkeys()
    {
        var handle = new WindowInteropHelper(this).Handle;
        UnregisterHotKey(handle, HotkeyPrimaryId);
        UnregisterHotKey(handle, HotkeySecondaryId);
        UnregisterHotKey(handle, HotkeyPinId);
        _source?.RemoveHook(WndProc);
        _source = null;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Tray messages are checked first and marked handled so they stop here.
        if (_trayIcon?.HandleMessage(msg, lParam) == true)
        {
            handled = true;
            return IntPtr.Zero;
        }

        // 系统从睡眠/休眠中唤醒后，热键注册可能失效，需要重新注册
        if (msg == WmPowerBroadcast)
        {
            // On a power broadcast, wParam holds the event code.
            var wParamValue = wParam.ToInt32();
            if (wParamValue == PbtApmResumeSuspend || wParamValue == PbtApmResumeAutomatic)
            {
                // Re-registration is queued at Send priority, the highest, rather than done inside
                // the window procedure.
                Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(HandleSystemResume));
            }
        }

        if (msg == WmHotkey)
        {
            handled = true;
            var id = wParam.ToInt32();
            // The pin hotkey is queued at normal priority; both capture ids use Send priority so
            // capture starts as soon as possible.
            if (id == HotkeyPinId)
            {
                Dispatcher.BeginInvoke(new Action(PinFromClipboard));
            }
            else
            {
                // 截图热键：开始截图；已有覆盖层时激活它
                Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(StartCapture));
            }
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Re-registers hotkeys after a wake without touching the hook, and unlike RegisterHotkeys
    /// shows no balloon when a binding fails.
    /// </summary>
    private void HandleSystemResume()
    {
        CapturePrewarm.Run();

        // 系统唤醒后重新注册全局热键
        var handle = new WindowInteropHelper(this).Handle;
        UnregisterHotKey(handle, HotkeyPrimaryId);
        UnregisterHotKey(handle, HotkeySecondaryId);
        UnregisterHotKey(handle, HotkeyPinId);
        var failed = new List<string>();
        TryRegisterHotkey(handle, HotkeyPrimaryId, _settings.CaptureHotkeyPrimary, failed);
        TryRegisterHotkey(handle, HotkeySecondaryId, _settings.CaptureHotkeySecondary, failed);
        // The failures collected here are not reported.
        TryRegisterHotkey(handle, HotkeyPinId, _settings.PinHotkey, failed);

        // 唤醒后在后台预热截图管线
        Task.Run((Action)ScreenCaptureService.WarmUp);
    }

    /// <summary>
    /// Native registration: fsModifiers takes the binding's modifier flags and vk takes its
    /// virtual-key code.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
