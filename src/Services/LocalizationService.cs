/*
 * Keeps a built-in table of interface strings, where each key maps to an English and a Chinese
 * text, and exposes the chosen language to the whole WPF application through its resources. Apply
 * reduces any language code to one of the two supported ones and copies that column of the table
 * into a new ResourceDictionary. It then swaps that dictionary into
 * Application.Current.Resources.MergedDictionaries in place of the one it added before, and raises
 * LanguageChanged. T later finds a key through the same resource lookup and formats it. Until
 * Apply has run once, nothing is merged and T hands back the key itself.
 */
using System.Windows;

namespace BelbeRex.Services;

/// <summary>
/// Static and never instantiated, so the current language, the merged dictionary and the event
/// subscribers are shared by the whole process, and every window sees the same language.
/// </summary>
public static class LocalizationService
{
    /// <summary>
    /// These are the only two codes the class understands. Apply compares its argument with Chinese
    /// alone, so "en", "EN", "zh-CN", "zh-TW" and an empty string all end up as English.
    /// </summary>
    public const string English = "en";
    /// <summary>
    /// The comparison in Apply is exact and ordinal, so only this lower-case two-letter value
    /// selects Chinese. Regional forms such as "zh-CN" must be reduced to "zh" by the caller first.
    /// </summary>
    public const string Chinese = "zh";

    /// <summary>
    /// Starts as Chinese, so CurrentLanguage reports "zh" before any call to Apply. No dictionary
    /// is merged at that point, though, so T still returns raw keys until Apply runs.
    /// </summary>
    private static string _currentLanguage = Chinese;
    /// <summary>
    /// Holds the exact instance merged by the previous Apply, so the next call can remove that one
    /// object instead of piling up dictionaries. It is null only before the first Apply.
    /// </summary>
    private static ResourceDictionary? _currentDictionary;

    /// <summary>
    /// Every array is read at position 0 for English and position 1 for Chinese, so each entry
    /// needs both texts in that order; an array with one element makes Apply throw
    /// IndexOutOfRangeException. The initializer uses indexer assignment, not Add, so a key written
    /// twice keeps its later value without any error. Keys are compared case-sensitively. Texts
    /// containing {0}, {1} and so on are format strings for T. Entries that hold the same text in
    /// both positions resolve the same way whatever language is active.
    /// </summary>
    private static readonly Dictionary<string, string[]> Translations = new()
    {
        // Common buttons
        ["Common.OK"] = new[] { "OK", "确定" },
        ["Common.Save"] = new[] { "Save", "保存" },
        ["Common.Delete"] = new[] { "Delete", "删除" },

        // Tray icon and menu (MainWindow)
        ["Tray.Tooltip"] = new[] { "BelbeRex", "BelbeRex 截图" },
        ["Tray.Tip.Capture"] = new[] { "Capture: ", "截图：" },
        ["Tray.Tip.Pin"] = new[] { "Pin: ", "贴图：" },
        ["Tray.Capture"] = new[] { "Capture", "截图" },
        ["Tray.Pin"] = new[] { "Pin image", "贴图" },
        ["Tray.TogglePins"] = new[] { "Show/hide pins", "显示/隐藏贴图" },
        ["Tray.CloseAllPins"] = new[] { "Close all pins", "关闭所有贴图" },
        ["Tray.Batch"] = new[] { "Batch watermark", "批量加水印" },
        ["Tray.History"] = new[] { "Screenshot history", "截图历史" },
        ["Tray.SubtitleBar"] = new[] { "Subtitle bar", "字幕遮挡条" },
        ["Tray.Board"] = new[] { "Drawing board", "画板" },
        ["Tray.ChangeTheme"] = new[] { "Change theme", "更换主题" },
        ["Tray.Settings"] = new[] { "Settings", "设置" },
        ["Tray.Welcome"] = new[] { "Welcome guide", "新手引导" },
        ["Tray.UpgradePro"] = new[] { "Upgrade to Pro", "升级专业版" },
        ["Tray.Website"] = new[] { "Website", "访问官网" },
        ["Tray.CheckUpdate"] = new[] { "Check for updates", "检查更新" },
        ["Tray.HasUpdate"] = new[] { "(new version)", "（有新版本）" },
        ["Tray.Exit"] = new[] { "Exit", "退出" },

        // Main window messages
        ["Notify.FirstRun.Title"] = new[] { "BelbeRex is running", "BelbeRex 已启动" },
        ["Notify.FirstRun.Body"] = new[] { "Find it in the tray. Press F1 to take a screenshot.", "程序在托盘中运行，按 F1 即可截图。" },
        ["Msg.Capture.FailTitle"] = new[] { "Capture failed", "截图失败" },
        ["Msg.Pin.Title"] = new[] { "Pin", "贴图" },
        ["Msg.Pin.NoImage"] = new[] { "No image to pin. Take a screenshot or copy an image first.", "没有可贴的图片，请先截图或复制一张图片。" },
        ["Msg.Pin.FailTitle"] = new[] { "Pin failed", "贴图失败" },
        ["Pin.CloseAll.Title"] = new[] { "Close all pins", "关闭所有贴图" },
        ["Pin.CloseAll.Confirm"] = new[] { "Close all pinned images?", "确定关闭所有贴图吗？" },
        ["Msg.Hotkey.Title"] = new[] { "Hotkey conflict", "热键冲突" },
        ["Msg.Hotkey.Failed"] = new[] { "These hotkeys are used by another program and could not be registered: {0}", "以下热键已被其他程序占用，注册失败：{0}" },

        // Updates (MainWindow, UpdateSuccessWindow)
        ["Msg.Update.Title"] = new[] { "Update", "软件更新" },
        ["Msg.Update.UpToDate"] = new[] { "You are using the latest version.", "当前已是最新版本。" },
        ["Msg.Update.Failed"] = new[] { "Update failed. Please try again later.", "更新失败，请稍后重试。" },
        ["Msg.Update.Prompt"] = new[] { "Version {0} is available (current: {1}). Update now?", "发现新版本 {0}（当前版本 {1}），是否立即更新？" },
        ["Msg.Update.Downloading"] = new[] { "Downloading the update…", "正在下载更新…" },
        ["Msg.Update.AutoApplyingTitle"] = new[] { "Updating", "正在更新" },
        ["Msg.Update.AutoApplying"] = new[] { "Installing version {0}. BelbeRex will restart shortly.", "正在安装 {0} 版，程序即将重启。" },
        ["Msg.Update.DoneTitle"] = new[] { "Update complete", "更新完成" },
        ["Msg.Update.DoneBody"] = new[] { "BelbeRex has been updated to version {0}.", "BelbeRex 已更新到 {0} 版。" },

        // Explorer context menu (App)
        ["Shell.AddWatermark"] = new[] { "Add watermark with BelbeRex", "用 BelbeRex 加水印" },
        ["Shell.Pin"] = new[] { "Pin with BelbeRex", "用 BelbeRex 贴图" },

        // Welcome guide (WelcomeWindow)
        ["Welcome.P1.Title"] = new[] { "Welcome to BelbeRex", "欢迎使用 BelbeRex" },
        ["Welcome.P1.Desc"] = new[] { "A one-minute tour of screenshots, annotations, pins and more.", "花一分钟了解截图、标注、贴图等主要功能。" },
        ["Welcome.P2.Title"] = new[] { "Take a screenshot", "截图" },
        ["Welcome.P2.Desc"] = new[] { "Press F1 anywhere, then drag to select an area or click a window to capture it.", "在任意界面按 F1，拖动选择区域，或单击窗口直接选中。" },
        ["Welcome.P3.Title"] = new[] { "Pin to screen", "贴图" },
        ["Welcome.P3.Desc"] = new[] { "Press F3 to pin the last screenshot or a copied image on top of all windows.", "按 F3 把最近的截图或复制的图片贴在所有窗口的最前面。" },
        ["Welcome.P4.Title"] = new[] { "Annotate", "标注" },
        ["Welcome.P4.Desc"] = new[] { "Add arrows, shapes, text, numbers, mosaic and stickers right after capturing.", "截图后直接添加箭头、形状、文字、序号、马赛克和贴纸。" },
        ["Welcome.P5.Title"] = new[] { "Watermarks", "水印" },
        ["Welcome.P5.Desc"] = new[] { "Stamp text, image or date watermarks on a screenshot, or on many images at once.", "为截图添加文字、图片或日期水印，也可以批量处理多张图片。" },
        ["Welcome.P6.Title"] = new[] { "Recognize text", "文字识别" },
        ["Welcome.P6.Desc"] = new[] { "Turn the text in a selected area into editable text and translate it with one click.", "把选区中的文字识别成可编辑文本，还能一键翻译。" },
        ["Welcome.P7.Title"] = new[] { "Long screenshots", "长截图" },
        ["Welcome.P7.Desc"] = new[] { "Capture scrolling pages and long chats as a single image.", "滚动截取网页、聊天记录等长内容，拼成一张图。" },
        ["Welcome.P8.Title"] = new[] { "Screen recording", "录屏" },
        ["Welcome.P8.Desc"] = new[] { "Record a selected area and save it as MP4, GIF or WebP.", "录制选定区域，保存为 MP4、GIF 或 WebP。" },
        ["Welcome.P9.Title"] = new[] { "All set", "准备就绪" },
        ["Welcome.P9.Desc"] = new[] { "History, the drawing board and settings are in the tray icon menu. Ready to try it?", "截图历史、画板和设置都在托盘图标菜单中。现在就试试吧！" },
        ["Welcome.Skip"] = new[] { "Skip", "跳过" },
        ["Welcome.Prev"] = new[] { "Back", "上一步" },
        ["Welcome.Next"] = new[] { "Next", "下一步" },
        ["Welcome.Start"] = new[] { "Start capturing", "开始截图" },

        // Capture overlay: tools, toolbar labels, stickers, watermark templates
        ["Cap.Tool.Pen"] = new[] { "Drag to draw freely", "拖动自由绘制" },
        ["Cap.Tool.Highlight"] = new[] { "Drag to highlight", "拖动进行高亮" },
        ["Cap.Tool.Arrow"] = new[] { "Drag to draw an arrow", "拖动绘制箭头" },
        ["Cap.Tool.Rect"] = new[] { "Drag to draw a rectangle", "拖动绘制矩形" },
        ["Cap.Tool.Ellipse"] = new[] { "Drag to draw an ellipse", "拖动绘制椭圆" },
        ["Cap.Tool.Mosaic"] = new[] { "Drag to apply mosaic", "拖动涂抹马赛克" },
        ["Cap.Tool.TextHint"] = new[] { "Click to add text", "单击输入文字" },
        ["Cap.Hint.Draw"] = new[] { "Hold Shift to keep proportions", "按住 Shift 保持比例" },
        ["Cap.Hint.DrawLine"] = new[] { "Hold Shift for a straight line", "按住 Shift 画直线" },
        ["Cap.Lbl.Size"] = new[] { "Size", "字号" },
        ["Cap.Lbl.Thickness"] = new[] { "Thickness", "粗细" },
        ["Cap.Lbl.Text"] = new[] { "Text", "文字" },
        ["Cap.Lbl.Image"] = new[] { "Image", "图片" },
        ["Cap.Lbl.Date"] = new[] { "Date", "日期" },
        ["Cap.Sticker.Add"] = new[] { "Add stickers", "添加贴纸" },
        ["Cap.Sticker.MoveFirst"] = new[] { "Move to front", "移到最前" },
        ["Cap.Wm.Add"] = new[] { "New template…", "新建模板…" },

        // OCR (CaptureOverlayWindow, OcrResultWindow)
        ["Ocr.Title"] = new[] { "Text Recognition", "文字识别" },
        ["Ocr.NoLang"] = new[] { "Text recognition is not available: no local OCR model and no cloud OCR is set up.", "文字识别不可用：未安装本地识别模型，也未配置云端识别。" },
        ["Ocr.Empty"] = new[] { "No text was recognized.", "未识别到文字。" },
        ["Ocr.Fail.Blank"] = new[] { "The selected area looks blank, so there is no text to recognize.", "选区看起来是空白的，没有可识别的文字。" },
        ["Ocr.Fail.Error"] = new[] { "Text recognition failed.", "文字识别出错。" },
        ["Ocr.Processing"] = new[] { "Recognizing…", "正在识别…" },
        ["Ocr.Copied"] = new[] { "Copied", "已复制" },
        ["Ocr.Export"] = new[] { "Export text", "导出文本" },
        ["Ocr.ZoomFit"] = new[] { "Fit", "适应窗口" },
        ["Ocr.TransBall"] = new[] { "Translate", "翻译" },
        ["Ocr.TransBallBack"] = new[] { "Original", "原文" },
        ["Ocr.Translating"] = new[] { "Translating…", "正在翻译…" },
        ["Ocr.TranslateNA"] = new[] { "Translation is not available", "翻译不可用" },
        ["Ocr.Layout.Merge"] = new[] { "Keep line breaks", "保留原文换行" },
        ["Ocr.Layout.Spaces"] = new[] { "Remove spaces between Chinese characters", "去除中文之间的空格" },
        ["Ocr.Layout.Order"] = new[] { "Follow visual reading order", "按视觉阅读顺序排列" },
        ["Ocr.Layout.Boxes"] = new[] { "Show text boxes", "显示文字框" },
        ["Ocr.Layout.Reset"] = new[] { "Reset layout options", "恢复默认版面设置" },
        ["Ocr.Layout.ResetDone"] = new[] { "Layout options reset", "已恢复默认版面设置" },
        ["Ocr.Lang"] = new[] { "Language", "语言" },
        ["Ocr.Lang.Auto"] = new[] { "Auto detect", "自动检测" },
        ["Ocr.Lang.Zh"] = new[] { "Chinese", "中文" },
        ["Ocr.Lang.En"] = new[] { "English", "英文" },
        ["Ocr.Lang.Ja"] = new[] { "Japanese", "日文" },
        ["Ocr.Lang.Ko"] = new[] { "Korean", "韩文" },
        ["Ocr.Local"] = new[] { "Local", "本地" },
        ["Ocr.Xfyun"] = new[] { "iFlytek", "讯飞" },
        ["Ocr.Baidu"] = new[] { "Baidu", "百度" },
        ["Ocr.Cloud"] = new[] { "Cloud", "云端" },
        ["Ocr.Offline"] = new[] { "Offline", "离线" },

        // Screen recording (ScreenRecordingWindow, RecordingPreviewWindow)
        ["Rec.Title"] = new[] { "Screen Recording", "录屏" },
        ["Rec.Saving"] = new[] { "Saving…", "正在保存…" },
        ["Rec.FailFmt"] = new[] { "Recording failed: {0}", "录制失败：{0}" },
        ["Rec.SaveTitle"] = new[] { "Save recording", "保存录屏" },
        ["Rec.Preview.Working"] = new[] { "Processing…", "正在处理…" },
        ["Rec.Preview.Copied"] = new[] { "Copied to clipboard", "已复制到剪贴板" },
        ["Rec.NoFfmpeg"] = new[] { "FFmpeg was not found, so GIF and WebP are unavailable. The recording will be saved as MP4.", "未找到 FFmpeg，无法导出 GIF 或 WebP，将保存为 MP4。" },
        ["Rec.FfmpegAsk"] = new[] { "Exporting GIF or WebP needs FFmpeg. Download it now?", "导出 GIF 或 WebP 需要 FFmpeg，是否立即下载？" },
        ["Rec.Downloading"] = new[] { "Downloading FFmpeg", "正在下载 FFmpeg" },
        ["Rec.FfmpegFallbackMp4"] = new[] { "FFmpeg could not be downloaded. The recording will be saved as MP4.", "FFmpeg 下载失败，将保存为 MP4。" },

        // Batch watermark (BatchWatermarkWindow)
        ["Batch.Title"] = new[] { "Batch Watermark", "批量加水印" },
        ["Batch.Count"] = new[] { "{0} images", "共 {0} 张图片" },
        ["Batch.AddFiles"] = new[] { "Add images", "添加图片" },
        ["Batch.AddFolder"] = new[] { "Add a folder of images", "添加图片文件夹" },
        ["Batch.OutDir"] = new[] { "Choose output folder", "选择输出文件夹" },
        ["Batch.NeedFiles"] = new[] { "Please add images first.", "请先添加图片。" },
        ["Batch.NeedTemplate"] = new[] { "Please choose a watermark template.", "请选择水印模板。" },
        ["Batch.NeedOutDir"] = new[] { "Please choose an existing output folder.", "请选择一个已存在的输出文件夹。" },
        ["Batch.Progress"] = new[] { "Processing {0}/{1}: {2} done, {3} failed", "正在处理 {0}/{1}：成功 {2}，失败 {3}" },
        ["Batch.Done"] = new[] { "Finished: {0} done, {1} failed", "处理完成：成功 {0}，失败 {1}" },
        ["Batch.DonePrompt"] = new[] { "Finished: {0} done, {1} failed.\nOpen the output folder?", "处理完成：成功 {0}，失败 {1}。\n是否打开输出文件夹？" },

        // Screenshot history (ScreenshotHistoryWindow)
        ["History.Title"] = new[] { "Screenshot History", "截图历史" },
        ["History.Count"] = new[] { "{0} screenshots", "共 {0} 张截图" },
        ["History.Date.All"] = new[] { "All", "全部" },
        ["History.Date.Today"] = new[] { "Today", "今天" },
        ["History.Date.7"] = new[] { "Last 7 days", "最近 7 天" },
        ["History.Date.30"] = new[] { "Last 30 days", "最近 30 天" },
        ["History.Select"] = new[] { "Select", "选择" },
        ["History.Unlock"] = new[] { "Unlock with Pro", "专业版解锁" },
        ["History.Size"] = new[] { "Size", "尺寸" },
        ["History.Src"] = new[] { "Source", "来源" },
        ["History.Src.Copy"] = new[] { "Copy", "复制" },
        ["History.Src.Save"] = new[] { "Save", "保存" },
        ["History.Src.Pin"] = new[] { "Pin", "贴图" },
        ["History.Src.Long"] = new[] { "Long screenshot", "长截图" },
        ["History.Elements"] = new[] { "Annotations", "标注" },
        ["History.Use"] = new[] { "Copy", "复制" },
        ["History.Save"] = new[] { "Save as", "另存为" },
        ["History.Delete"] = new[] { "Delete", "删除" },
        ["History.UnlockBtn"] = new[] { "Unlock", "解锁" },
        ["History.Copied"] = new[] { "Copied to clipboard", "已复制到剪贴板" },
        ["History.Preview"] = new[] { "Preview", "预览" },
        ["History.LoadFail"] = new[] { "This screenshot could not be loaded.", "无法加载这张截图。" },
        ["History.DeleteSelected"] = new[] { "Delete selected", "删除所选" },
        ["History.DeleteSelectedCount"] = new[] { "Delete selected ({0})", "删除所选（{0}）" },
        ["History.DeleteSelectedConfirm"] = new[] { "Delete the {0} selected screenshots?", "确定删除所选的 {0} 张截图吗？" },
        ["History.ClearConfirm"] = new[] { "Clear all screenshot history? This cannot be undone.", "确定清空全部截图历史吗？此操作无法撤销。" },

        // Purchase window (PurchaseWindow)
        ["Pro.Pay.Professional.Heading"] = new[] { "BelbeRex Pro, 1 year", "BelbeRex 专业版（一年）" },
        ["Pro.Pay.Professional.Subheading"] = new[] { "Every Pro feature on this computer for one year.", "一年内在本机使用全部专业版功能。" },
        ["Pro.Pay.Professional.Benefits"] = new[] { "What you get", "包含权益" },
        ["Pro.Pay.Professional.Benefit1"] = new[] { "• Unlimited screenshot history", "• 截图历史不限数量" },
        ["Pro.Pay.Professional.Benefit2"] = new[] { "• Batch watermarks and unlimited templates", "• 批量加水印，水印模板不限数量" },
        ["Pro.Pay.Professional.Benefit3"] = new[] { "• Advanced OCR with cloud recognition and translation", "• 高级文字识别：云端识别与翻译" },
        ["Pro.Pay.Professional.Benefit4"] = new[] { "• Custom stickers, date formats and an unlimited drawing board", "• 自定义贴纸和日期格式，画板不限次数" },
        ["Pro.Pay.Professional.Benefit5"] = new[] { "• Licensed for commercial use", "• 可用于商业用途" },
        ["Pro.Pay.Lifetime.Heading"] = new[] { "BelbeRex Lifetime", "BelbeRex 永久版" },
        ["Pro.Pay.Lifetime.Subheading"] = new[] { "Pay once and keep every Pro feature for good.", "一次购买，永久使用全部专业版功能。" },
        ["Pro.Pay.Lifetime.Benefits"] = new[] { "What you get", "包含权益" },
        ["Pro.Pay.Lifetime.Benefit1"] = new[] { "• Everything in Pro, with no expiry date", "• 包含专业版全部功能，永不过期" },
        ["Pro.Pay.Lifetime.Benefit2"] = new[] { "• No renewals, ever", "• 一次付费，无需续费" },
        ["Pro.Pay.Lifetime.Benefit3"] = new[] { "• Free updates for life", "• 终身免费更新" },
        ["Pro.Pay.Lifetime.Benefit4"] = new[] { "• Unlimited history, watermarks and drawing board", "• 历史、水印、画板均不限量" },
        ["Pro.Pay.Lifetime.Benefit5"] = new[] { "• Licensed for commercial use", "• 可用于商业用途" },
        ["Pro.Pay.CreateOrder"] = new[] { "Enter your email and click Pay to get a payment QR code.", "填写邮箱后点击支付，即可生成付款二维码。" },
        ["Pro.Pay.EnterEmail"] = new[] { "Please enter a valid email address.", "请输入有效的邮箱地址。" },
        ["Pro.Pay.Waiting"] = new[] { "Waiting for your payment…", "等待付款…" },
        ["Pro.Pay.Wechat"] = new[] { "Scan with WeChat to pay", "请使用微信扫码支付" },
        ["Pro.Pay.Alipay"] = new[] { "Scan with Alipay to pay", "请使用支付宝扫码支付" },
        ["Pro.Pay.CreateFailed"] = new[] { "The order could not be created. Please try again.", "订单创建失败，请重试。" },
        ["Pro.Pay.Expired"] = new[] { "The order has expired. Please create a new one.", "订单已过期，请重新创建。" },
        ["Pro.Pay.Paid"] = new[] { "Payment received. Pro is now active.", "支付成功，专业版已激活。" },
        ["Pro.Pay.MachineCopied"] = new[] { "Machine ID copied", "机器码已复制" },
        ["Pro.Pay.MachineCopyFailed"] = new[] { "Could not copy the machine ID", "机器码复制失败" },

        // Licence: paid feature prompts (LicenseService, UpgradePromptService, StyledMessageDialog)
        ["LicensePaidFeatureTitle"] = new[] { "Pro feature", "专业版功能" },
        ["PaidFeatureCommercialUse"] = new[] { "Commercial use needs a paid license; the trial does not cover it. Upgrade now?", "商业用途需要购买正式授权，试用不包含此项。是否立即升级？" },
        ["PaidFeatureUnlimitedHistory"] = new[] { "The free version keeps only the latest 5 screenshots in history. Upgrade to Pro for unlimited history?", "免费版仅保留最近 5 张截图历史。升级专业版即可不限数量，是否立即升级？" },
        ["PaidFeatureBatchWatermark"] = new[] { "Watermarking many images at once is a Pro feature. Upgrade now?", "批量加水印是专业版功能，是否立即升级？" },
        ["PaidFeatureAdvancedOcr"] = new[] { "Advanced OCR is a Pro feature. Upgrade now?", "高级文字识别是专业版功能，是否立即升级？" },
        ["PaidFeatureWatermarkTemplates"] = new[] { "More watermark templates are a Pro feature. Upgrade now?", "多个水印模板是专业版功能，是否立即升级？" },
        ["PaidFeatureCustomStickers"] = new[] { "Custom stickers are a Pro feature. Upgrade now?", "自定义贴纸是专业版功能，是否立即升级？" },
        ["PaidFeatureUnlimitedDrawingBoard"] = new[] { "Unlimited use of the drawing board is a Pro feature. Upgrade now?", "画板不限次数使用是专业版功能，是否立即升级？" },
        ["PaidFeatureCustomDateFormat"] = new[] { "Custom date formats are a Pro feature. Upgrade now?", "自定义日期格式是专业版功能，是否立即升级？" },
        ["PaidFeatureGeneric"] = new[] { "This is a Pro feature. Upgrade now?", "此功能为专业版功能，是否立即升级？" },
        ["Upgrade.Later"] = new[] { "Later", "以后再说" },

        // Licence: status and activation messages (LicenseService)
        ["LicensePerpetual"] = new[] { "Lifetime license", "永久授权" },
        ["ProAllFeatures"] = new[] { "Pro: all features unlocked", "专业版：全部功能已解锁" },
        ["InvalidOrExpiredLicense"] = new[] { "License invalid or expired", "授权无效或已过期" },
        ["LicenseEmptyKeyError"] = new[] { "Please enter a license key.", "请输入授权码。" },
        ["ActivationSuccessPlain"] = new[] { "Activated successfully.", "激活成功。" },
        ["ActivationSuccessPrefix"] = new[] { "Activated successfully. Licensed to ", "激活成功，授权给：" },
        ["ActivationSuccessSuffix"] = new[] { ".", "。" },
        ["ActivationFailed"] = new[] { "Activation failed. Please try again.", "激活失败，请重试。" },
        ["RemoteActivateFailed"] = new[] { "Online activation failed. Check your network and try again.", "在线激活失败，请检查网络后重试。" },
        ["LicenseMachineMismatchDefault"] = new[] { "This license is bound to another computer.", "该授权已绑定其他电脑。" },
        ["LicensePaymentRequired"] = new[] { "Payment for this license has not been completed.", "该授权尚未完成支付。" },
        ["LicenseCancelled"] = new[] { "This license has been cancelled.", "该授权已被取消。" },
        ["LicenseInvalid"] = new[] { "The license key is invalid.", "授权码无效。" },
        ["LicenseServiceUnavailable"] = new[] { "The license server is unavailable. Please try again later.", "授权服务暂不可用，请稍后重试。" },
        ["LicenseOnlineActivateFailed"] = new[] { "Online activation failed.", "在线激活失败。" },
        ["LicenseKeyFormatError"] = new[] { "The license key format is wrong.", "授权码格式不正确。" },
        ["LicenseKeyTooShort"] = new[] { "The license key is too short.", "授权码长度不足。" },
        ["LicenseSignatureFailed"] = new[] { "The license key signature is invalid.", "授权码签名校验失败。" },
        ["LicensePayloadFormatError"] = new[] { "The license data is damaged.", "授权数据格式错误。" },
        ["LicenseExpiredOn"] = new[] { "The license expired on ", "授权已于 " },
        ["LicenseExpiredSuffix"] = new[] { ".", " 到期。" },
        ["LicenseMachineMismatch"] = new[] { "This license key was issued for another computer.", "该授权码不属于本机。" },
        ["LicenseVerifyFailed"] = new[] { "The license key could not be verified.", "授权码校验失败。" },

        // Licence: crash log sources (LicenseService)
        ["LicenseInitializeFailedLog"] = new[] { "License initialization failed", "授权初始化失败" },
        ["LicenseActivateFailedLog"] = new[] { "License activation failed", "授权激活失败" },
        ["RemoteActivateFailedLog"] = new[] { "Online activation failed", "在线激活失败" },
        ["RemoteActivateSaveFailedLog"] = new[] { "Saving online activation failed", "保存在线激活结果失败" },
        ["OnlineReadLocalKeyFailedLog"] = new[] { "Reading the local license key failed", "读取本地授权码失败" },
        ["OnlineRefreshLicenseFailedLog"] = new[] { "Refreshing the online license status failed", "刷新在线授权状态失败" },
        ["LicenseVerifyFailedLog"] = new[] { "License verification failed", "授权校验失败" },
        ["ReadInstallMarkFileFailedLog"] = new[] { "Reading the install marker file failed", "读取安装标记文件失败" },
        ["WriteInstallMarkFileFailedLog"] = new[] { "Writing the install marker file failed", "写入安装标记文件失败" },
        ["ReadInstallMarkRegistryFailedLog"] = new[] { "Reading the install marker from the registry failed", "读取注册表安装标记失败" },
        ["WriteInstallMarkRegistryFailedLog"] = new[] { "Writing the install marker to the registry failed", "写入注册表安装标记失败" },
        ["ReadLicenseStateFailedLog"] = new[] { "Reading the license state failed", "读取授权状态失败" },

        // Licence: values, not words; the same in both languages (LicenseService)
        ["LicenseStateFolderName"] = new[] { "BelbeRex", "BelbeRex" },
        ["LicenseStateFileName"] = new[] { "license.json", "license.json" },
        ["TempFolderName"] = new[] { "Temp", "Temp" },
        ["InstallMarkerFileName"] = new[] { "install.dat", "install.dat" },
        ["EmptyString"] = new[] { "", "" },
        ["SignedStampSeparator"] = new[] { ".", "." },
        ["Base64PaddingTwo"] = new[] { "==", "==" },
        ["Base64PaddingThree"] = new[] { "=", "=" },
        ["LicenseServerInvalid"] = new[] { "invalid", "invalid" },
        // Pin windows
        ["Pin.Copy"] = new[] { "Copy", "复制" },
        ["Pin.Border"] = new[] { "Show border", "显示边框" },
        ["Pin.Close"] = new[] { "Close", "关闭" },
        // Settings window
        ["Common.Cancel"] = new[] { "Cancel", "取消" },
        ["Ocr.Auto"] = new[] { "Automatic", "自动" },
        ["Settings.General"] = new[] { "General", "常规" },
        ["Settings.Hotkeys"] = new[] { "Hotkeys", "快捷键" },
        ["Settings.Save"] = new[] { "Capture & save", "截图与保存" },
        ["Settings.Recording"] = new[] { "Recording", "录屏" },
        ["Settings.Ocr"] = new[] { "Text recognition", "文字识别" },
        ["Settings.Watermarks"] = new[] { "Watermarks", "水印" },
        ["Settings.License"] = new[] { "License", "授权" },
        ["Settings.Language"] = new[] { "Language", "界面语言" },
        ["Settings.Theme"] = new[] { "Toolbar theme", "工具栏主题" },
        ["Settings.Theme.Default"] = new[] { "Default", "默认" },
        ["Settings.Theme.Blue"] = new[] { "Blue", "蓝色" },
        ["Settings.Theme.Pink"] = new[] { "Pink", "粉色" },
        ["Settings.Theme.Orange"] = new[] { "Orange", "橙色" },
        ["Settings.Theme.Purple"] = new[] { "Purple", "紫色" },
        ["Settings.Theme.Green"] = new[] { "Green", "绿色" },
        ["Settings.AutoStart"] = new[] { "Start with Windows", "开机自动启动" },
        ["Settings.Shell"] = new[] { "Add \"Add watermark\" and \"Pin\" to the Explorer image menu", "在资源管理器图片右键菜单中添加“加水印”和“贴图”" },
        ["Settings.History"] = new[] { "Keep screenshot history", "保存截图历史" },
        ["Settings.PinBorder"] = new[] { "Show a border around pinned images", "贴图显示边框" },
        ["Settings.UpdateNotice"] = new[] { "Show a notice after updating", "更新完成后显示提示" },
        ["Settings.Hotkey.Hint"] = new[] { "Click a box and press the new keys. F1–F24, Pause, Print Screen, Insert and Scroll Lock work alone; other keys need Ctrl, Alt, Shift or Win.", "单击输入框后按下新的按键。F1–F24、Pause、Print Screen、Insert、Scroll Lock 可单独使用，其他按键需配合 Ctrl、Alt、Shift 或 Win。" },
        ["Settings.Hotkey.Primary"] = new[] { "Capture", "截图" },
        ["Settings.Hotkey.Secondary"] = new[] { "Capture (second)", "截图（备用）" },
        ["Settings.Hotkey.Pin"] = new[] { "Pin", "贴图" },
        ["Settings.Hotkey.Enabled"] = new[] { "On", "启用" },
        ["Settings.Hotkey.Reset"] = new[] { "Default", "恢复默认" },
        ["Settings.Hotkey.NotAssignable"] = new[] { "{0} cannot be used alone. Add Ctrl, Alt, Shift or Win.", "{0} 不能单独使用，请配合 Ctrl、Alt、Shift 或 Win。" },
        ["Settings.Hotkey.Conflict"] = new[] { "{0} is already used by \"{1}\".", "{0} 已被“{1}”使用。" },
        ["Settings.AutoSave"] = new[] { "Save automatically after capturing", "截图后自动保存" },
        ["Settings.SaveFolder"] = new[] { "Save folder", "保存文件夹" },
        ["Settings.SaveFormat"] = new[] { "Image format", "图片格式" },
        ["Settings.JpgQuality"] = new[] { "JPG quality", "JPG 质量" },
        ["Settings.FileName"] = new[] { "File name", "文件名" },
        ["Settings.FileNameHint"] = new[] { "\"date_time\" names files by date and time; text in {braces} is a date format, e.g. BelbeRex_{yyyyMMdd_HHmmss}.", "“date_time” 按日期时间命名；{ } 中为日期格式，例如 BelbeRex_{yyyyMMdd_HHmmss}。" },
        ["Settings.Rounded"] = new[] { "Rounded corners on screenshots", "截图圆角" },
        ["Settings.Rec.Quality"] = new[] { "Recording quality", "录屏画质" },
        ["Settings.Rec.High"] = new[] { "High", "高画质" },
        ["Settings.Rec.Standard"] = new[] { "Standard", "标准" },
        ["Settings.Rec.Small"] = new[] { "Small file", "小文件" },
        ["Settings.Rec.FfmpegUrl"] = new[] { "FFmpeg download URL", "FFmpeg 下载地址" },
        ["Settings.Ocr.Engine"] = new[] { "Engine", "识别引擎" },
        ["Settings.Ocr.Target"] = new[] { "Translate to", "翻译目标语言" },
        ["Settings.Ocr.TargetDefault"] = new[] { "Follow the interface language", "跟随界面语言" },
        ["Settings.Ocr.Server"] = new[] { "OCR server URL", "OCR 服务地址" },
        ["Settings.Ocr.Layout"] = new[] { "Keep the layout", "保留版面" },
        ["Settings.Ocr.Tables"] = new[] { "Recognize tables", "识别表格" },
        ["Settings.Ocr.ShowImage"] = new[] { "Show the original image", "显示原图" },
        ["Settings.Wm.Kind"] = new[] { "Watermark type", "水印类型" },
        ["Settings.Wm.Name"] = new[] { "Name", "名称" },
        ["Settings.Wm.SystemTime"] = new[] { "Use the current time", "使用当前时间" },
        ["Settings.Wm.CustomTime"] = new[] { "Fixed time", "固定时间" },
        ["Settings.Wm.Format"] = new[] { "Date format", "日期格式" },
        ["Settings.Wm.Font"] = new[] { "Font", "字体" },
        ["Settings.Wm.Color"] = new[] { "Color (#AARRGGBB)", "颜色（#AARRGGBB）" },
        ["Settings.Wm.TextStyle"] = new[] { "Text style", "文字样式" },
        ["Settings.Wm.Style.Simple"] = new[] { "Plain", "简洁" },
        ["Settings.Wm.Style.Badge"] = new[] { "Badge", "徽章" },
        ["Settings.Wm.Style.CrossLines"] = new[] { "Lines", "横线" },
        ["Settings.Wm.Pattern"] = new[] { "Layout", "排布" },
        ["Settings.Wm.Pattern.Single"] = new[] { "Single", "单个" },
        ["Settings.Wm.Pattern.Repeat"] = new[] { "Tiled", "平铺" },
        ["Settings.Wm.Position"] = new[] { "Position", "位置" },
        ["Settings.Wm.Pos.TopLeft"] = new[] { "Top left", "左上" },
        ["Settings.Wm.Pos.TopRight"] = new[] { "Top right", "右上" },
        ["Settings.Wm.Pos.Center"] = new[] { "Center", "居中" },
        ["Settings.Wm.Pos.BottomLeft"] = new[] { "Bottom left", "左下" },
        ["Settings.Wm.Pos.BottomRight"] = new[] { "Bottom right", "右下" },
        ["Settings.Wm.Opacity"] = new[] { "Opacity", "不透明度" },
        ["Settings.Wm.Rotation"] = new[] { "Rotation", "旋转角度" },
        ["Settings.Wm.Scale"] = new[] { "Scale", "缩放" },
        ["Settings.Wm.Spacing"] = new[] { "Spacing", "间距" },
        ["Settings.Wm.Stagger"] = new[] { "Row offset", "行错位" },
        ["Settings.License.Key"] = new[] { "License key", "授权码" },
        ["Settings.License.Activate"] = new[] { "Activate", "激活" },
        // Drawing board
        ["Board.Control.Hint"] = new[] { "Control mode: clicks go through to the desktop", "控制模式：鼠标可操作桌面" },
        ["Board.Control.Exit"] = new[] { "Back to drawing", "返回画板" },
        // Capture overlay
        ["Cap.ColorCopied"] = new[] { "Color copied", "颜色已复制" },
        // Long screenshot
        ["LongShot.Hint"] = new[] { "Scroll the content slowly; each settled view is added.", "缓慢滚动内容，每次停稳的画面都会拼接进来。" },
        ["LongShot.HeightFmt"] = new[] { "Stitched: {0} px", "已拼接：{0} 像素" },
        ["LongShot.Rewound"] = new[] { "Scrolled back up — scroll down to continue.", "已向上回滚，请继续向下滚动。" },
        ["LongShot.Gap"] = new[] { "Scrolled too far — scroll back a little.", "滚动过快，请稍微往回滚动。" },
        ["LongShot.Limit"] = new[] { "Maximum length reached. Click ✓ to finish.", "已达到最大长度，点击 ✓ 完成。" },
        ["LongShot.CaptureFailedFmt"] = new[] { "Capture failed: {0}", "截取失败：{0}" },
    };

    /// <summary>
    /// Always holds one of the two constants, because the only writer is Apply and it normalizes
    /// its input first. Callers can read it to branch on language, but they can change it only by
    /// calling Apply, which also rebuilds the resources.
    /// </summary>
    public static string CurrentLanguage
    {
        // Reads the backing field directly. Between starting up and the first Apply it reports
        // Chinese even though no strings have been merged yet.
        get => _currentLanguage;
        // Private so the stored language cannot drift away from the merged dictionary. Setting the
        // field alone would leave the resources in the old language.
        private set => _currentLanguage = value;
    }

    /// <summary>
    /// Rebuilds and republishes every string for the requested language, then notifies listeners.
    /// Application.Current is used here without a null check, so this must be called once the WPF
    /// Application object exists, or a NullReferenceException follows. Calling it again with the
    /// same language still builds a new dictionary and raises the event.
    /// </summary>
    public static void Apply(string language)
    {
        // Normalizes first so the stored value and the index below always agree. For example,
        // Apply("zh-CN") stores "en" and selects column 0, while Apply("zh") stores "zh" and
        // selects column 1.
        CurrentLanguage = language == Chinese ? Chinese : English;
        // Maps the normalized language to its column in the table: 1 for Chinese and 0 for
        // everything else, matching the order the arrays are written in.
        var index = CurrentLanguage == Chinese ? 1 : 0;
        // A fresh instance is filled on every call rather than editing the old one in place.
        // Replacing the merged dictionary is what makes WPF re-resolve DynamicResource references,
        // and the old instance can then simply be dropped.
        var dictionary = new ResourceDictionary();

        // Copies all entries on every switch, so the cost grows with the size of the table. Every
        // key is present in the new dictionary whichever language is chosen.
        foreach (var (key, values) in Translations)
        {
            // Indexer assignment stores one plain string per key. WPF can bind these directly, and
            // T recognizes them through its "as string" cast.
            dictionary[key] = values[index];
        }

        // These are application-level merged dictionaries, so the strings are visible to every
        // window and control that looks resources up through the application.
        var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
        // Skipped on the first call, when nothing has been merged yet. On later calls, removing
        // first keeps exactly one translation dictionary in the collection.
        if (_currentDictionary is not null)
        {
            // Removes by reference, so other merged dictionaries, such as themes, are left alone.
            // If this instance is already gone from the collection, Remove returns false and
            // nothing else changes.
            mergedDictionaries.Remove(_currentDictionary);
        }

        // Updated before the Add and before the event, so the field always names the dictionary
        // currently merged. The next Apply depends on that to remove the right one.
        _currentDictionary = dictionary;
        // Added last. WPF searches merged dictionaries from the most recently added backwards, so
        // these strings take priority over any earlier merged dictionary that defines the same
        // key.
        mergedDictionaries.Add(dictionary);
        // Raised only after the new dictionary is in place, so handlers that call T already
        // receive the new language. Handlers run synchronously on the thread that called Apply.
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// For code that builds text itself instead of binding with DynamicResource, such as menus or
    /// tooltips filled from code. Being static, the event keeps each handler's target reachable
    /// until it unsubscribes, so short-lived windows should detach their handlers when they close.
    /// </summary>
    public static event Action? LanguageChanged;

    /// <summary>
    /// Looks up a translated text and optionally formats it. For example, after Apply("en"),
    /// T("Batch.Progress", 3, 10, 2, 1) gives "Processing 3/10: 2 done, 1 failed", and
    /// T("Ocr.Copied") gives "Copied". A key that is not found comes back unchanged, so a missing
    /// translation shows the key on screen instead of throwing.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        // Searches the application resources, including the merged dictionary added by Apply. It
        // returns the key itself when there is no Application, when the key is absent, or when the
        // resource is not a string. Unlike Apply, it tolerates Application.Current being null
        // through the "?." operator.
        var format = Application.Current?.TryFindResource(key) as string ?? key;
        // With no arguments the text is returned untouched, so literal braces are shown as
        // written, as in the file-name hint with {yyyyMMdd_HHmmss}. Once any argument is passed,
        // string.Format throws FormatException on such braces or on a placeholder index beyond the
        // arguments given, while extra arguments are ignored. For example, T("History.Count", 7)
        // in Chinese gives "共 7 张截图".
        return args.Length == 0 ? format : string.Format(format, args);
    }
}
