using BelbeRex.Models;

namespace BelbeRex;

/// <summary>水印模板下拉项；IsAddNew 为末尾的“添加模板”项。</summary>
public sealed class WatermarkTemplateComboItem
{
    public string Name { get; set; } = "";
    public WatermarkTemplate? Template { get; set; }
    public bool IsAddNew { get; set; }
}
