using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BelbeRex.Models;

/// <summary>水印全局设置（模板 + 行为选项）。</summary>
public sealed class WatermarkSettings
{
    // ---------- 截图后自动行为 ----------
    /// <summary>AutoCopyAfterCapture。</summary>
    public bool AutoCopyAfterCapture { get; set; }

    /// <summary>AutoSaveAfterCapture。</summary>
    public bool AutoSaveAfterCapture { get; set; } = false;

    // ---------- 全局快捷键 ----------

    /// <summary>是否免费模式。</summary>
    public bool FreeMode { get; set; } = true;

    /// <summary>截图快捷键（主）。</summary>
    public HotkeyBinding CaptureHotkeyPrimary { get; set; } = HotkeyBinding.F1Default();

    /// <summary>截图快捷键（副）。</summary>
    public HotkeyBinding CaptureHotkeySecondary { get; set; } = HotkeyBinding.CtrlAltADefault();

    /// <summary>钉住Hotkey。</summary>
    public HotkeyBinding PinHotkey { get; set; } = HotkeyBinding.F3Default();

    /// <summary>AutoStart。</summary>
    public bool AutoStart { get; set; } = true;

    /// <summary>EnableScreenshot历史。</summary>
    public bool EnableScreenshotHistory { get; set; } = true;

    // ---------- 钉住 ----------
    /// <summary>钉住ShowBorder。</summary>
    public bool PinShowBorder { get; set; } = true;

    // ---------- 质量与命名 ----------
    /// <summary>OCR服务地址。</summary>
    public string? OcrServerUrl { get; set; }

    /// <summary>JPGQuality。</summary>
    public int JpgQuality { get; set; } = 95;

    // ---------- 自定义保存目录 ----------
    /// <summary>上次保存目录。</summary>
    public string? LastSaveDirectory { get; set; }

    /// <summary>默认保存文件名模式。</summary>
    public string FileNamePattern { get; set; } = "BelbeRex_{yyyyMMdd_HHmmss}";

    /// <summary>启动行为首选项是否已设定。</summary>
    public bool AutoStartPreferenceSet { get; set; }

    // ---------- 保存偏好 ----------
    /// <summary>默认保存格式。</summary>
    public SaveFormat DefaultSaveFormat { get; set; }

    /// <summary>默认保存目录。</summary>
    public string? DefaultSaveDirectory { get; set; }

    /// <summary>圆角截图。</summary>
    public bool RoundedScreenshot { get; set; }

    // ---------- 工具栏 ----------
    /// <summary>界面语言（"zh" 中文 / "en" 英文）。</summary>
    public string Language { get; set; } = "zh";
    /// <summary>工具栏主题名称。</summary>
    public string ToolbarTheme { get; set; } = "default";

    // ---------- 贴纸 ----------
    /// <summary>贴纸Images。</summary>
    public List<string> StickerImages { get; set; } = new();
    /// <summary>贴纸最前显示Images。</summary>
    public List<string> FrontStickerImages { get; set; } = new();

    /// <summary>RecordingQuality。</summary>
    public RecordingQuality RecordingQuality { get; set; } = RecordingQuality.Standard;

    // ---------- OCR ----------
    /// <summary>OCRLanguage。</summary>
    public string OcrLanguage { get; set; } = "auto";

    /// <summary>OCRPreserveLayout。</summary>
    public bool OcrPreserveLayout { get; set; } = true;

    /// <summary>OCRExtractTables。</summary>
    public bool OcrExtractTables { get; set; } = true;

    /// <summary>OCRRemoveCjkSpaces。</summary>
    public bool OcrRemoveCjkSpaces { get; set; } = true;

    /// <summary>OCRVisualOrder。</summary>
    public bool OcrVisualOrder { get; set; } = true;

    /// <summary>OCRShowBoxes。</summary>
    public bool OcrShowBoxes { get; set; } = true;

    /// <summary>OCR翻译目标。</summary>
    public string? OcrTranslateTarget { get; set; }

    /// <summary>OCRMergeParagraphs。</summary>
    public bool OcrMergeParagraphs { get; set; }

    /// <summary>OCRLineBreaksDefaultApplied。</summary>
    public bool OcrLineBreaksDefaultApplied { get; set; }

    /// <summary>WatermarkRedDefaultApplied。</summary>
    public bool WatermarkRedDefaultApplied { get; set; }

    /// <summary>最近自定义颜色。</summary>
    public string? LastCustomColor { get; set; }

    /// <summary>OCRShowOriginalImage。</summary>
    public bool OcrShowOriginalImage { get; set; } = true;

    /// <summary>OCR引擎。</summary>
    public string OcrEngine { get; set; } = "auto";

    /// <summary>文本水印模板。</summary>
    public List<WatermarkTemplate> TextTemplates { get; set; } = new();

    /// <summary>图片水印模板。</summary>
    public List<WatermarkTemplate> ImageTemplates { get; set; } = new();

    /// <summary>日期时间水印模板。</summary>
    public List<WatermarkTemplate> DateTimeTemplates { get; set; } = new();

    // ---------- 应用更新 ----------
    /// <summary>更新清单地址。</summary>
    public string? UpdateManifestUrl { get; set; }

    /// <summary>SuppressUpdateSuccess通知。</summary>
    public bool SuppressUpdateSuccessNotification { get; set; }

    // ---------- 欢迎页 ----------
    /// <summary>WelcomePageSeen。</summary>
    public bool WelcomePageSeen { get; set; }

    // ---------- 录屏依赖 ----------
    /// <summary>FFmpeg 下载地址。</summary>
    public string? FfmpegDownloadUrl { get; set; }

    // ---------- 使用统计 ----------
    /// <summary>StatsInstallId。</summary>
    public string? StatsInstallId { get; set; }
    /// <summary>StatsLastReportDay。</summary>
    public string? StatsLastReportDay { get; set; }
}
