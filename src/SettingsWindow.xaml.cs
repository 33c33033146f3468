/*
 * Edits a deep copy of the settings, made by a JSON round trip, so cancelling leaves the caller's
 * object untouched. The constructor first fills every caption and combo list, then loads the
 * values into controls, then selects the first panel and the first watermark kind; their selection
 * handlers show the panel and load the template list. Hotkeys are edited in a separate array of
 * three bindings. Watermark templates are edited through one current template, which is written
 * back before the selection changes and before saving. Save reads every control back into the
 * copy, persists it, raises SettingsSaved, applies language, auto-start, pin border and shell
 * registration, and then closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using BelbeRex.Models;
using BelbeRex.Services;

namespace BelbeRex;

/// <summary>
/// 设置窗口：编辑 WatermarkSettings 的一份副本，保存时写盘、通知调用方并应用语言、自启动、贴图边框和右键菜单。
/// </summary>
public partial class SettingsWindow : Window
{
    // 免费版可选的日期格式；其余格式属于 PaidFeature.CustomDateFormat。
    private static readonly string[] DateFormats =
    {
        WatermarkDefaults.DefaultDateTimeFormat, "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd", "yyyy-MM-dd", "HH:mm:ss"
    };

    /// <summary>
    /// Indexed like _hotkeys and the hotkey control arrays (primary capture, secondary capture,
    /// pin); HotkeyReset_Click calls the factory at the clicked row's index.
    /// </summary>
    private static readonly Func<HotkeyBinding>[] HotkeyDefaults =
    {
        HotkeyBinding.F1Default, HotkeyBinding.CtrlAltADefault, HotkeyBinding.F3Default
    };

    private readonly SettingsStore _store;
    private readonly WatermarkSettings _settings;
    /// <summary>
    /// Working bindings; their Enabled flags are taken from the checkboxes only on save, and then
    /// all three are written into _settings.
    /// </summary>
    private readonly HotkeyBinding[] _hotkeys;
    /// <summary>
    /// Order must match the captions added in ApplyTexts, because PanelList's selected index picks
    /// the panel.
    /// </summary>
    private readonly FrameworkElement[] _panels;
    /// <summary>
    /// Null while the editor is being filled or switched, so StoreTemplate has nothing to write
    /// into during that time.
    /// </summary>
    private WatermarkTemplate? _template; // 编辑器当前显示的模板

    /// <summary>保存后触发，参数为已保存的设置。</summary>
    public event Action<WatermarkSettings>? SettingsSaved;

    public SettingsWindow(SettingsStore store, WatermarkSettings settings)
    {
        InitializeComponent();
        _store = store;
        // 编辑副本：取消时调用方的设置不受影响。
        _settings = JsonSerializer.Deserialize<WatermarkSettings>(JsonSerializer.Serialize(settings))!;
        // Starts with the copy's own binding objects; TryAssignHotkey replaces entries rather than
        // changing them.
        _hotkeys = new[] { _settings.CaptureHotkeyPrimary, _settings.CaptureHotkeySecondary, _settings.PinHotkey };
        // Same order as the panel captions, so PanelList's index maps straight to a panel.
        _panels = new FrameworkElement[] { GeneralPanel, HotkeysPanel, SavePanel, RecordingPanel, OcrPanel, WatermarkPanel, LicensePanel };

        // ApplyTexts must come first, because Select can only pick items that Fill has already
        // added.
        ApplyTexts();
        LoadSettings();
        // These assignments raise the selection handlers, which show the first panel and load the
        // text-template list into the editor.
        PanelList.SelectedIndex = 0;
        WmKindCombo.SelectedIndex = 0;
    }

    private TextBox[] HotkeyBoxes => new[] { PrimaryHotkeyBox, SecondaryHotkeyBox, PinHotkeyBox };
    private CheckBox[] HotkeyChecks => new[] { PrimaryHotkeyEnabled, SecondaryHotkeyEnabled, PinHotkeyEnabled };
    private Button[] HotkeyResets => new[] { PrimaryHotkeyReset, SecondaryHotkeyReset, PinHotkeyReset };
    private TextBlock[] HotkeyLabels => new[] { PrimaryHotkeyLabel, SecondaryHotkeyLabel, PinHotkeyLabel };

    /// <summary>切到常规面板（主题选择在此）；可在 Show 之前调用。</summary>
    public void FocusGeneralPanel() => PanelList.SelectedIndex = Array.IndexOf(_panels, GeneralPanel);

    /// <summary>切到水印模板编辑；addNew 时新建一个该类型的模板。</summary>
    public void FocusWatermarkEditor(WatermarkKind kind, bool addNew)
    {
        PanelList.SelectedIndex = Array.IndexOf(_panels, WatermarkPanel);
        // None leaves the currently selected kind in place.
        if (kind != WatermarkKind.None)
        {
            Select(WmKindCombo, kind.ToString());
        }
        if (addNew)
        {
            // Uses the kind now shown in the combo; if no item matched, SelectedKind falls back to
            // Text.
            AddTemplate(SelectedKind);
        }
    }

    private static string T(string key, params object[] args) => LocalizationService.T(key, args);

    private void ApplyTexts()
    {
        Title = T("Tray.Settings");
        // Added in the same order as _panels.
        foreach (string key in new[] { "General", "Hotkeys", "Save", "Recording", "Ocr", "Watermarks", "License" })
        {
            PanelList.Items.Add(T("Settings." + key));
        }

        LanguageLabel.Text = T("Settings.Language");
        ThemeLabel.Text = T("Settings.Theme");
        AutoStartCheck.Content = T("Settings.AutoStart");
        ShellCheck.Content = T("Settings.Shell");
        HistoryCheck.Content = T("Settings.History");
        PinBorderCheck.Content = T("Settings.PinBorder");
        UpdateNoticeCheck.Content = T("Settings.UpdateNotice");
        // Language names reuse the OCR language captions.
        Fill(LanguageCombo, "Ocr.Lang.", LocalizationService.Chinese, LocalizationService.English);
        Fill(ThemeCombo, "Settings.Theme.", ToolbarTheme.Default, ToolbarTheme.Blue, ToolbarTheme.Pink, ToolbarTheme.Orange, ToolbarTheme.Purple, ToolbarTheme.Green);

        HotkeyHintText.Text = T("Settings.Hotkey.Hint");
        PrimaryHotkeyLabel.Text = T("Settings.Hotkey.Primary");
        SecondaryHotkeyLabel.Text = T("Settings.Hotkey.Secondary");
        PinHotkeyLabel.Text = T("Settings.Hotkey.Pin");
        foreach (CheckBox check in HotkeyChecks)
        {
            check.Content = T("Settings.Hotkey.Enabled");
        }
        foreach (Button reset in HotkeyResets)
        {
            reset.Content = T("Settings.Hotkey.Reset");
        }

        AutoSaveCheck.Content = T("Settings.AutoSave");
        SaveFolderLabel.Text = T("Settings.SaveFolder");
        SaveFormatLabel.Text = T("Settings.SaveFormat");
        JpgQualityLabel.Text = T("Settings.JpgQuality");
        FileNameLabel.Text = T("Settings.FileName");
        FileNameHintText.Text = T("Settings.FileNameHint");
        RoundedCheck.Content = T("Settings.Rounded");

        QualityLabel.Text = T("Settings.Rec.Quality");
        FfmpegUrlLabel.Text = T("Settings.Rec.FfmpegUrl");
        // Each enum name serves as both tag and caption suffix, so SelectedEnum can parse the tag
        // back.
        Fill(QualityCombo, "Settings.Rec.", Enum.GetNames<RecordingQuality>());

        OcrEngineLabel.Text = T("Settings.Ocr.Engine");
        OcrLanguageLabel.Text = T("Ocr.Lang");
        OcrTargetLabel.Text = T("Settings.Ocr.Target");
        OcrServerLabel.Text = T("Settings.Ocr.Server");
        OcrLayoutCheck.Content = T("Settings.Ocr.Layout");
        OcrTablesCheck.Content = T("Settings.Ocr.Tables");
        OcrLineBreaksCheck.Content = T("Ocr.Layout.Merge");
        OcrSpacesCheck.Content = T("Ocr.Layout.Spaces");
        OcrOrderCheck.Content = T("Ocr.Layout.Order");
        OcrBoxesCheck.Content = T("Ocr.Layout.Boxes");
        OcrImageCheck.Content = T("Settings.Ocr.ShowImage");
        Fill(OcrEngineCombo, "Ocr.", "auto", "local", "cloud");
        Fill(OcrLanguageCombo, "Ocr.Lang.", "auto", "zh", "en", "ja", "ko");
        // An empty tag stands for no translation target; Save turns it into null.
        OcrTargetCombo.Items.Add(new ComboBoxItem { Tag = "", Content = T("Settings.Ocr.TargetDefault") });
        Fill(OcrTargetCombo, "Ocr.Lang.", "zh", "en", "ja", "ko");

        WmKindLabel.Text = T("Settings.Wm.Kind");
        WmAddButton.Content = T("Cap.Wm.Add");
        WmDeleteButton.Content = T("Common.Delete");
        WmNameLabel.Text = T("Settings.Wm.Name");
        WmTextLabel.Text = T("Cap.Lbl.Text");
        WmImageLabel.Text = T("Cap.Lbl.Image");
        WmSystemTimeCheck.Content = T("Settings.Wm.SystemTime");
        WmCustomTimeLabel.Text = T("Settings.Wm.CustomTime");
        WmFormatLabel.Text = T("Settings.Wm.Format");
        WmFontLabel.Text = T("Settings.Wm.Font");
        WmFontSizeLabel.Text = T("Cap.Lbl.Size");
        WmColorLabel.Text = T("Settings.Wm.Color");
        WmTextStyleLabel.Text = T("Settings.Wm.TextStyle");
        WmPatternLabel.Text = T("Settings.Wm.Pattern");
        WmPositionLabel.Text = T("Settings.Wm.Position");
        WmOpacityLabel.Text = T("Settings.Wm.Opacity");
        WmRotationLabel.Text = T("Settings.Wm.Rotation");
        WmScaleLabel.Text = T("Settings.Wm.Scale");
        WmSpacingLabel.Text = T("Settings.Wm.Spacing");
        WmStaggerLabel.Text = T("Settings.Wm.Stagger");
        // Only these three kinds are offered, so None cannot be chosen in the editor.
        WmKindCombo.Items.Add(new ComboBoxItem { Tag = nameof(WatermarkKind.Text), Content = T("Cap.Lbl.Text") });
        WmKindCombo.Items.Add(new ComboBoxItem { Tag = nameof(WatermarkKind.Image), Content = T("Cap.Lbl.Image") });
        WmKindCombo.Items.Add(new ComboBoxItem { Tag = nameof(WatermarkKind.DateTime), Content = T("Cap.Lbl.Date") });
        Fill(WmTextStyleCombo, "Settings.Wm.Style.", Enum.GetNames<WatermarkTextStyle>());
        Fill(WmPatternCombo, "Settings.Wm.Pattern.", Enum.GetNames<WatermarkPattern>());
        Fill(WmPositionCombo, "Settings.Wm.Pos.", Enum.GetNames<WatermarkPosition>());
        // Holds plain strings rather than ComboBoxItems, so the format is read and written through
        // Text, not Select.
        WmFormatCombo.ItemsSource = DateFormats;
        WmFontCombo.ItemsSource = Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(f => f).ToList();

        LicenseKeyLabel.Text = T("Settings.License.Key");
        ActivateButton.Content = T("Settings.License.Activate");
        SaveButton.Content = T("Common.Save");
        CancelButton.Content = T("Common.Cancel");
    }

    private void LoadSettings()
    {
        Select(LanguageCombo, _settings.Language);
        Select(ThemeCombo, ToolbarTheme.Normalize(_settings.ToolbarTheme));
        AutoStartCheck.IsChecked = _settings.AutoStart;
        // Read from the actual registration rather than from the settings, because Save registers
        // or unregisters directly.
        ShellCheck.IsChecked = ShellIntegrationService.IsRegistered();
        HistoryCheck.IsChecked = _settings.EnableScreenshotHistory;
        PinBorderCheck.IsChecked = _settings.PinShowBorder;
        // Inverted: the box shows notices as enabled, while the setting stores suppression.
        UpdateNoticeCheck.IsChecked = !_settings.SuppressUpdateSuccessNotification;

        for (int i = 0; i < _hotkeys.Length; i++)
        {
            ShowHotkey(i);
        }

        AutoSaveCheck.IsChecked = _settings.AutoSaveAfterCapture;
        // Null shows as empty; Save maps an empty or blank box back to null.
        SaveFolderBox.Text = _settings.DefaultSaveDirectory ?? "";
        Select(SaveFormatCombo, _settings.DefaultSaveFormat.ToString());
        JpgQualitySlider.Value = _settings.JpgQuality;
        FileNameBox.Text = _settings.FileNamePattern;
        RoundedCheck.IsChecked = _settings.RoundedScreenshot;

        Select(QualityCombo, _settings.RecordingQuality.ToString());
        FfmpegUrlBox.Text = _settings.FfmpegDownloadUrl ?? "";

        Select(OcrEngineCombo, _settings.OcrEngine);
        Select(OcrLanguageCombo, _settings.OcrLanguage);
        Select(OcrTargetCombo, _settings.OcrTranslateTarget ?? "");
        OcrServerBox.Text = _settings.OcrServerUrl ?? "";
        OcrLayoutCheck.IsChecked = _settings.OcrPreserveLayout;
        OcrTablesCheck.IsChecked = _settings.OcrExtractTables;
        // Inverted: a checked box keeps line breaks, meaning paragraphs are not merged.
        OcrLineBreaksCheck.IsChecked = !_settings.OcrMergeParagraphs;
        OcrSpacesCheck.IsChecked = _settings.OcrRemoveCjkSpaces;
        OcrOrderCheck.IsChecked = _settings.OcrVisualOrder;
        OcrBoxesCheck.IsChecked = _settings.OcrShowBoxes;
        OcrImageCheck.IsChecked = _settings.OcrShowOriginalImage;

        LicenseStatusText.Text = LicenseService.StatusText();
    }

    // ---------- 面板 ----------

    private void PanelList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        for (int i = 0; i < _panels.Length; i++)
        {
            // An index of -1 hides every panel.
            _panels[i].Visibility = i == PanelList.SelectedIndex ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    // 每个选项的 Tag 是保存的值，文字为 keyPrefix + 首字母大写的值。
    private static void Fill(ComboBox combo, string keyPrefix, params string[] values)
    {
        foreach (string value in values)
        {
            // Example: the prefix Ocr.Lang. with value zh gives the key Ocr.Lang.Zh, while the tag
            // stays zh.
            combo.Items.Add(new ComboBoxItem { Tag = value, Content = T(keyPrefix + char.ToUpperInvariant(value[0]) + value.Substring(1)) });
        }
    }

    /// <summary>
    /// Tags match case-insensitively. With no match, SelectedItem becomes null, so a stored value
    /// missing from the list leaves the combo empty and Save keeps the old value.
    /// </summary>
    private static void Select(ComboBox combo, string? value) =>
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag as string, value, StringComparison.OrdinalIgnoreCase));

    private static string? Selected(ComboBox combo) => (combo.SelectedItem as ComboBoxItem)?.Tag as string;

    /// <summary>
    /// Falls back to current when nothing is selected or the tag does not parse.
    /// </summary>
    private static TEnum SelectedEnum<TEnum>(ComboBox combo, TEnum current) where TEnum : struct, Enum =>
        Enum.TryParse(Selected(combo), out TEnum value) ? value : current;

    // ---------- 快捷键 ----------

    private void ShowHotkey(int index)
    {
        HotkeyBoxes[index].Text = _hotkeys[index].Describe();
        HotkeyChecks[index].IsChecked = _hotkeys[index].Enabled;
    }

    private void HotkeyBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System, with the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Tab)
        {
            // Tab is left unhandled so focus can still leave the box.
            return;
        }

        // Every other key is swallowed so it never types into the box.
        e.Handled = true;
        // A lone modifier press waits for the main key; the modifiers are read from
        // Keyboard.Modifiers when that key arrives.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            return;
        }

        ModifierKeys modifiers = Keyboard.Modifiers;
        // Example: pressing Ctrl+Alt+A gives Ctrl and Alt set, Shift and Win clear, and the
        // virtual key of A. The row is found from which box raised the event.
        TryAssignHotkey(Array.IndexOf(HotkeyBoxes, sender), new HotkeyBinding
        {
            Ctrl = modifiers.HasFlag(ModifierKeys.Control),
            Alt = modifiers.HasFlag(ModifierKeys.Alt),
            Shift = modifiers.HasFlag(ModifierKeys.Shift),
            Win = modifiers.HasFlag(ModifierKeys.Windows),
            VirtualKey = (uint)KeyInterop.VirtualKeyFromKey(key)
        });
    }

    private void HotkeyReset_Click(object sender, RoutedEventArgs e)
    {
        int index = Array.IndexOf(HotkeyResets, sender);
        // A reset still goes through the assignability and conflict checks.
        TryAssignHotkey(index, HotkeyDefaults[index]());
    }

    private void TryAssignHotkey(int index, HotkeyBinding binding)
    {
        // A rejected binding leaves the current one in place and only shows a message.
        if (!binding.IsAssignable)
        {
            HotkeyStatusText.Text = T("Settings.Hotkey.NotAssignable", binding.Describe());
            return;
        }

        // Only the other two rows are compared, so entering a row's own combination again is
        // allowed; the message names the row that holds the conflicting key.
        for (int i = 0; i < _hotkeys.Length; i++)
        {
            if (i != index && _hotkeys[i].Matches(binding))
            {
                HotkeyStatusText.Text = T("Settings.Hotkey.Conflict", binding.Describe(), HotkeyLabels[i].Text);
                return;
            }
        }

        _hotkeys[index] = binding;
        HotkeyStatusText.Text = "";
        ShowHotkey(index);
    }

    // ---------- 保存 ----------

    private void ChooseSaveFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = T("Settings.SaveFolder") };
        if (dialog.ShowDialog(this) == true)
        {
            SaveFolderBox.Text = dialog.FolderName;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Writes back the open template first, so edits not yet stored by a selection change are
        // saved too.
        StoreTemplate();

        // The ?? fallbacks keep the old value when a combo has no selection.
        _settings.Language = Selected(LanguageCombo) ?? _settings.Language;
        _settings.ToolbarTheme = Selected(ThemeCombo) ?? _settings.ToolbarTheme;
        bool autoStart = AutoStartCheck.IsChecked == true;
        // Set only when the box differs from the loaded value, and never cleared here, so toggling
        // back on a later save leaves it true.
        if (autoStart != _settings.AutoStart)
        {
            _settings.AutoStartPreferenceSet = true;
        }
        _settings.AutoStart = autoStart;
        _settings.EnableScreenshotHistory = HistoryCheck.IsChecked == true;
        _settings.PinShowBorder = PinBorderCheck.IsChecked == true;
        _settings.SuppressUpdateSuccessNotification = UpdateNoticeCheck.IsChecked != true;

        for (int i = 0; i < _hotkeys.Length; i++)
        {
            // Applied only here, so unchecking a hotkey and then cancelling changes nothing.
            _hotkeys[i].Enabled = HotkeyChecks[i].IsChecked == true;
        }
        _settings.CaptureHotkeyPrimary = _hotkeys[0];
        _settings.CaptureHotkeySecondary = _hotkeys[1];
        _settings.PinHotkey = _hotkeys[2];

        _settings.AutoSaveAfterCapture = AutoSaveCheck.IsChecked == true;
        _settings.DefaultSaveDirectory = string.IsNullOrWhiteSpace(SaveFolderBox.Text) ? null : SaveFolderBox.Text.Trim();
        _settings.DefaultSaveFormat = SelectedEnum(SaveFormatCombo, _settings.DefaultSaveFormat);
        // The cast truncates, so a slider value of 87.9 stores 87.
        _settings.JpgQuality = (int)JpgQualitySlider.Value;
        _settings.FileNamePattern = FileNameBox.Text.Trim();
        _settings.RoundedScreenshot = RoundedCheck.IsChecked == true;

        _settings.RecordingQuality = SelectedEnum(QualityCombo, _settings.RecordingQuality);
        _settings.FfmpegDownloadUrl = string.IsNullOrWhiteSpace(FfmpegUrlBox.Text) ? null : FfmpegUrlBox.Text.Trim();

        _settings.OcrEngine = Selected(OcrEngineCombo) ?? _settings.OcrEngine;
        _settings.OcrLanguage = Selected(OcrLanguageCombo) ?? _settings.OcrLanguage;
        // A non-empty tag is kept; an empty tag or no selection gives null, meaning no
        // translation.
        _settings.OcrTranslateTarget = Selected(OcrTargetCombo) is { Length: > 0 } target ? target : null;
        _settings.OcrServerUrl = string.IsNullOrWhiteSpace(OcrServerBox.Text) ? null : OcrServerBox.Text.Trim();
        _settings.OcrPreserveLayout = OcrLayoutCheck.IsChecked == true;
        _settings.OcrExtractTables = OcrTablesCheck.IsChecked == true;
        _settings.OcrMergeParagraphs = OcrLineBreaksCheck.IsChecked != true;
        _settings.OcrRemoveCjkSpaces = OcrSpacesCheck.IsChecked == true;
        _settings.OcrVisualOrder = OcrOrderCheck.IsChecked == true;
        _settings.OcrShowBoxes = OcrBoxesCheck.IsChecked == true;
        _settings.OcrShowOriginalImage = OcrImageCheck.IsChecked == true;

        // Persisted and announced before the local effects below; handlers receive the same object
        // that this window keeps.
        _store.Save(_settings);
        SettingsSaved?.Invoke(_settings);

        // MainWindow 的处理只重注册热键、刷新托盘；其余在这里生效。
        LocalizationService.Apply(_settings.Language);
        AutoStartService.TrySet(_settings.AutoStart);
        PinWindow.ShowBorder = _settings.PinShowBorder;
        // While checked, registration runs on every save with captions in the language just
        // applied; unregistering happens only when a registration exists.
        if (ShellCheck.IsChecked == true)
        {
            ShellIntegrationService.Register(T("Shell.AddWatermark"), T("Shell.Pin"));
        }
        else if (ShellIntegrationService.IsRegistered())
        {
            ShellIntegrationService.Unregister();
        }

        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    // ---------- 水印模板 ----------

    private WatermarkKind SelectedKind => SelectedEnum(WmKindCombo, WatermarkKind.Text);

    /// <summary>
    /// Returns the live list inside the given settings, so adding or removing through it edits
    /// those settings; any kind other than Image or DateTime maps to the text list.
    /// </summary>
    private static List<WatermarkTemplate> Templates(WatermarkSettings settings, WatermarkKind kind) => kind switch
    {
        WatermarkKind.Image => settings.ImageTemplates,
        WatermarkKind.DateTime => settings.DateTimeTemplates,
        _ => settings.TextTemplates
    };

    private void WmKindCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The current template is stored and then released before the list is swapped, so the
        // list's own selection change does not write into it again.
        StoreTemplate();
        _template = null;
        WatermarkKind kind = SelectedKind;
        WmTextRow.Visibility = kind == WatermarkKind.Text ? Visibility.Visible : Visibility.Collapsed;
        WmImageRow.Visibility = kind == WatermarkKind.Image ? Visibility.Visible : Visibility.Collapsed;
        WmDateRows.Visibility = kind == WatermarkKind.DateTime ? Visibility.Visible : Visibility.Collapsed;
        // Font rows serve text and date templates, and are hidden only for images.
        WmFontRows.Visibility = kind == WatermarkKind.Image ? Visibility.Collapsed : Visibility.Visible;
        WmTemplateList.ItemsSource = Templates(_settings, kind);
        // Shows the first template, or leaves the editor disabled when this kind has no templates.
        WmTemplateList.SelectedIndex = 0;
    }

    private void WmTemplateList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        StoreTemplate();
        ShowTemplate(WmTemplateList.SelectedItem as WatermarkTemplate);
    }

    private void WmAdd_Click(object sender, RoutedEventArgs e) => AddTemplate(SelectedKind);

    private void AddTemplate(WatermarkKind kind)
    {
        // Adding templates is a paid feature; without it, only the prompt is shown.
        if (!LicenseService.IsFeatureUnlocked(PaidFeature.WatermarkTemplates))
        {
            UpgradePromptService.Show(this, PaidFeature.WatermarkTemplates);
            return;
        }

        // A new template copies the first default of that kind from a fresh default set, renamed
        // for the current language.
        WatermarkTemplate template = Templates(WatermarkDefaults.Create(), kind)[0];
        template.Name = WatermarkDefaults.LocalizeDefaultName(kind, template.Name, LocalizationService.CurrentLanguage);
        Templates(_settings, kind).Add(template);
        // Needed because a List<T> source raises no change notifications.
        WmTemplateList.Items.Refresh();
        // Selecting the new template stores the previous one and loads this one into the editor.
        WmTemplateList.SelectedItem = template;
        WmNameBox.Focus();
        WmNameBox.SelectAll();
    }

    private void WmDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_template is not { } template)
        {
            return;
        }

        // Cleared before removal, so the selection change during Refresh cannot write editor
        // values into the removed template.
        _template = null;
        Templates(_settings, SelectedKind).Remove(template);
        WmTemplateList.Items.Refresh();
        WmTemplateList.SelectedIndex = 0;
        // Shown explicitly as well, so the editor reflects the new first item, or is disabled when
        // none remain.
        ShowTemplate(WmTemplateList.SelectedItem as WatermarkTemplate);
    }

    private void WmChooseImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp" };
        // The file dialog opens only while a template is being edited.
        if (_template is null || dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The store's returned path is what the template keeps; on failure the error is logged
            // and the previous image stays.
            _template.ImagePath = _store.ImportWatermarkImage(dialog.FileName);
            WmImageBox.Text = _template.ImagePath;
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "Settings.ImportWatermarkImage");
        }
    }

    private void ShowTemplate(WatermarkTemplate? template)
    {
        _template = null;
        // An empty list or no selection disables the whole editor.
        WmEditor.IsEnabled = template is not null;
        if (template is null)
        {
            return;
        }

        WmTextBox.Text = template.Text;
        WmImageBox.Text = template.ImagePath ?? "";
        WmSystemTimeCheck.IsChecked = template.UseSystemDateTime;
        // Uses a fixed format that DateTime.TryParse in StoreTemplate can read back.
        WmCustomTimeBox.Text = template.CustomDateTime.ToString("yyyy-MM-dd HH:mm:ss");
        WmFormatCombo.Text = template.DateTimeFormat;
        WmFontCombo.Text = template.FontFamily;
        WmFontSizeSlider.Value = template.FontSize;
        WmColorBox.Text = template.Foreground;
        Select(WmTextStyleCombo, template.TextStyle.ToString());
        Select(WmPatternCombo, template.Pattern.ToString());
        Select(WmPositionCombo, template.Position.ToString());
        WmOpacitySlider.Value = template.Opacity;
        WmRotationSlider.Value = template.Rotation;
        WmScaleSlider.Value = template.Scale;
        WmSpacingSlider.Value = template.Spacing;
        WmStaggerSlider.Value = template.Stagger;
        // Set last; until this point, StoreTemplate has nothing to write into.
        _template = template;
    }

    /// <summary>把编辑器中的值写回当前模板。</summary>
    private void StoreTemplate()
    {
        if (_template is not { } template)
        {
            return;
        }

        template.Text = WmTextBox.Text;
        template.UseSystemDateTime = WmSystemTimeCheck.IsChecked == true;
        // Text that does not parse keeps the previous custom time.
        if (DateTime.TryParse(WmCustomTimeBox.Text, out DateTime customTime))
        {
            template.CustomDateTime = customTime;
        }

        string format = WmFormatCombo.Text.Trim();
        // Only a changed format is checked, so an existing custom format survives saving without
        // the licence. A new format outside DateFormats needs the feature; otherwise the prompt
        // shows and the old format stays.
        if (format != template.DateTimeFormat)
        {
            if (DateFormats.Contains(format) || LicenseService.IsFeatureUnlocked(PaidFeature.CustomDateFormat))
            {
                template.DateTimeFormat = format;
            }
            else
            {
                UpgradePromptService.Show(this, PaidFeature.CustomDateFormat);
            }
        }

        // A blank font box keeps the previous family.
        if (!string.IsNullOrWhiteSpace(WmFontCombo.Text))
        {
            template.FontFamily = WmFontCombo.Text.Trim();
        }
        template.FontSize = WmFontSizeSlider.Value;
        try
        {
            // The colour is stored as the parsed colour's string form, so any accepted spelling is
            // normalised.
            template.Foreground = WatermarkDefaults.ParseColor(WmColorBox.Text.Trim()).ToString();
        }
        catch
        {
            // Not a colour: keep the previous one.
        }
        template.TextStyle = SelectedEnum(WmTextStyleCombo, template.TextStyle);
        template.Pattern = SelectedEnum(WmPatternCombo, template.Pattern);
        template.Position = SelectedEnum(WmPositionCombo, template.Position);
        // Slider values are taken as they stand, limited only by the sliders' own ranges.
        template.Opacity = WmOpacitySlider.Value;
        template.Rotation = WmRotationSlider.Value;
        template.Scale = WmScaleSlider.Value;
        template.Spacing = WmSpacingSlider.Value;
        template.Stagger = WmStaggerSlider.Value;
    }

    // ---------- 授权 ----------

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        (bool ok, string message) = LicenseService.Activate(LicenseKeyBox.Text);
        // The status is refreshed after each attempt, so it shows the licence state the activation
        // left.
        LicenseMessageText.Text = message;
        LicenseMessageText.Foreground = ok ? Brushes.Green : Brushes.Firebrick;
        LicenseStatusText.Text = LicenseService.StatusText();
    }
}
