using System;
using System.Text.Json.Serialization;

namespace BelbeRex.Models;

/// <summary>捕获后持久化的一条历史记录。</summary>
public sealed class HistoryEntry
{
    /// <summary>历史记录Id。</summary>
    public string Id { get; set; } = "";
    /// <summary>Time。</summary>
    public DateTime Time { get; set; }
    /// <summary>大图文件。</summary>
    public string FullFile { get; set; } = "";
    /// <summary>缩略图文件。</summary>
    public string ThumbFile { get; set; } = "";
    /// <summary>X。</summary>
    public int X { get; set; }
    /// <summary>Y。</summary>
    public int Y { get; set; }
    /// <summary>W。</summary>
    public int W { get; set; }
    /// <summary>H。</summary>
    public int H { get; set; }
    /// <summary>Elements。</summary>
    public int Elements { get; set; }
    /// <summary>捕获来源Key。</summary>
    public string SourceKey { get; set; } = "History.Src.Copy";
}
