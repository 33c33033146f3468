using System.Collections.Generic;

namespace BelbeRex.Services.Ocr
{
    /// <summary>
    /// One recognized region.
    /// </summary>
    public sealed class OcrBlock
    {
        public string Text { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to full confidence when an engine reports none.
        /// </summary>
        public double Confidence { get; set; } = 1;
        public double X { get; set; }
        public double Y { get; set; }
        public double W { get; set; }
        public double H { get; set; }
        public OcrBlockKind Kind { get; set; }
    }

    /// <summary>
    /// A recognized table, as Markdown.
    /// </summary>
    public sealed class OcrTable
    {
        public string Markdown { get; set; } = string.Empty;
    }

    public sealed class OcrTranslation
    {
        public string Lang { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>
    /// Normalized output of any OCR engine.
    /// </summary>
    public sealed class OcrResult
    {
        public string PlainText { get; set; } = string.Empty;
        /// <summary>
        /// The lists start empty, not null, so IsEmpty and callers can read Count without a null
        /// check.
        /// </summary>
        public List<OcrBlock> Blocks { get; set; } = new List<OcrBlock>();
        public List<OcrTable> Tables { get; set; } = new List<OcrTable>();
        /// <summary>Which engine produced this.</summary>
        public string? Provider { get; set; }
        /// <summary>Server-reported detected language tag (e.g. "zh", "en").</summary>
        public string? DetectedLang { get; set; }
        /// <summary>Free translation, or null when not requested / unavailable.</summary>
        public OcrTranslation? Translation { get; set; }
        /// <summary>True when the result came from the cloud engine.</summary>
        public bool FromCloud { get; set; }
        /// <summary>Why the result is empty, see <see cref="OcrFailure"/>.</summary>
        public OcrFailure Failure { get; set; }
        /// <summary>Diagnostics for a failed attempt (exception text / status line).</summary>
        public string? Error { get; set; }

        /// <summary>
        /// A result with blocks but blank PlainText still counts as non-empty, so the coordinator
        /// stops there instead of trying the next engine.
        /// </summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(PlainText) && Blocks.Count == 0;
    }

    public sealed class OcrOptions
    {
        /// <summary>
        /// "auto" is also what FromSettings uses for a blank configured language.
        /// </summary>
        public string Language { get; set; } = "auto";
        /// <summary>Target language code for translation.</summary>
        public string? TranslateTarget { get; set; }
        /// <summary>
        /// Both extras default to on. Without the Advanced license, the coordinator turns
        /// PreserveLayout off and clears TranslateTarget for the request.
        /// </summary>
        public bool PreserveLayout { get; set; } = true;
        public bool ExtractTables { get; set; } = true;

        public static OcrOptions FromSettings(BelbeRex.Models.WatermarkSettings s) => new OcrOptions
        {
            Language = string.IsNullOrWhiteSpace(s.OcrLanguage) ? "auto" : s.OcrLanguage,
            // Empty target coerces to null so a caller can never turn on translation
            // by accident just because the field holds an empty string.
            TranslateTarget = string.IsNullOrWhiteSpace(s.OcrTranslateTarget) ? null : s.OcrTranslateTarget,
            PreserveLayout = s.OcrPreserveLayout,
            ExtractTables = s.OcrExtractTables
        };
    }
}
