/*
 * Declares the OCR provider contract, plus enums for failure reasons and recognized block kinds.
 */
using System.Windows.Media.Imaging;

namespace BelbeRex.Services.Ocr;

public interface IOcrProvider
{
    bool IsAvailable { get; }
    /// <summary>
    /// The token defaults to none, so callers may omit it.
    /// </summary>
    Task<OcrResult> RecognizeAsync(BitmapSource crop, OcrOptions options, CancellationToken ct = default);
}

public enum OcrFailure { None, NoText, BlankImage, ProviderError }

public enum OcrBlockKind { Text, Title, Table }
