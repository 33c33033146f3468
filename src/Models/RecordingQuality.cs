namespace BelbeRex.Models;

/// <summary>录屏画质。</summary>
public enum RecordingQuality
{
    /// <summary>高画质。</summary>
    High,
    /// <summary>标准。</summary>
    Standard,
    /// <summary>小文件。</summary>
    Small,
}
