/*
 * Lists the paid features as enum values, with CommercialUse as the zero default.
 */
namespace BelbeRex.Services;

/// <summary>付费功能枚举。</summary>
public enum PaidFeature
{
    CommercialUse,
    UnlimitedHistory,
    BatchWatermark,
    AdvancedOcr,
    WatermarkTemplates,
    CustomStickers,
    UnlimitedDrawingBoard,
    CustomDateFormat,
    VideoCapture
}
