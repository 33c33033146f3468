namespace BelbeRex.Models;

/// <summary>保存格式。</summary>
public enum SaveFormat { Png, Jpg }
