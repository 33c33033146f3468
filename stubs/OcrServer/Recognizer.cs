using RapidOcrNet;
using SkiaSharp;

namespace OcrServer;

/// <summary>
/// Reads the text of one posted image with RapidOCR and the models its package ships
/// (PP-OCRv5 detector, direction classifier, latin recogniser), answered in CloudOcrProvider's contract.
/// </summary>
public sealed class Recognizer : IDisposable
{
    private readonly RapidOcr _engine = new();

    public Recognizer()
    {
        string Model(string file) => Path.Combine(AppContext.BaseDirectory, "models", "v5", file);
        _engine.InitModels(Model("ch_PP-OCRv5_mobile_det.onnx"), Model("ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx"),
            Model("latin_PP-OCRv5_rec_mobile_infer.onnx"), Model("ppocrv5_latin_dict.txt"), 0);
    }

    public OcrAnswer Recognize(byte[] image)
    {
        using var bitmap = SKBitmap.Decode(image) ?? throw new ArgumentException("The image is not a readable PNG.");
        var raw = _engine.Detect(bitmap, RapidOcrOptions.Default);
        var blocks = new List<OcrAnswerBlock>();
        foreach (var b in raw.TextBlocks)
        {
            if (string.IsNullOrWhiteSpace(b.Text) || b.BoxPoints is not { Length: > 0 } pts) continue;
            float x = pts.Min(p => p.X), y = pts.Min(p => p.Y);
            blocks.Add(new OcrAnswerBlock(b.Text, b.CharScores is { Length: > 0 } s ? s.Average() : 1,
                x, y, pts.Max(p => p.X) - x, pts.Max(p => p.Y) - y, "text"));
        }
        var text = string.Join("\n", blocks.Select(b => b.Text));
        var lang = text.Any(c => c >= 0x4E00 && c <= 0x9FFF) ? "zh" : "en";
        return new OcrAnswer(true, null, "rapidocr", lang, text, blocks, [], null);
    }

    public void Dispose() => _engine.Dispose();
}

public sealed record OcrAnswerBlock(string Text, double Confidence, double X, double Y, double W, double H, string Kind);

public sealed record OcrAnswer(bool Success, string? Message, string? Provider, string? Lang, string? Text,
    IReadOnlyList<OcrAnswerBlock>? Blocks, IReadOnlyList<object>? Tables, object? Translation);
