/*
 * Runs OCR locally with RapidOcrNet on four model files under OcrModels beside the executable,
 * turning a WPF BitmapSource crop into the app's OcrResult. RecognizeAsync converts the crop to an
 * SKBitmap, then takes a process-wide one-slot semaphore, lazily loads the shared engine through
 * EnsureEngine and runs detection, so only one recognition or warm-up runs at a time. ToOcrResult
 * maps each text block to an OcrBlock with a bounding box and, when asked, passes the blocks to
 * TableExtractor. WarmUpAsync takes the same gate to load the engine ahead of time.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RapidOcrNet;
using SkiaSharp;

namespace BelbeRex.Services.Ocr;

/// <summary>
/// 本地离线引擎:RapidOCR(PP-OCR 同款模型,ONNX Runtime 推理)。
///
/// 使用的是 PP-OCRv5 移动版中文模型,
/// 地址:<c>OcrModels/ch_PP-OCRv5_mobile_det.onnx</c>、<c>OcrModels/ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx</c>、
/// <c>OcrModels/ch_PP-OCRv5_rec_mobile.onnx</c>、<c>OcrModels/ppocrv5_dict.txt</c>。
///
/// 首次调用初始化引擎,随后常驻进程复用。
/// </summary>
public sealed class PaddleLocalOcrProvider : IOcrProvider
{
    private const string ModelFolder = "OcrModels";
    private const string DetFile = "ch_PP-OCRv5_mobile_det.onnx";
    private const string ClsFile = "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx";
    private const string RecFile = "ch_PP-OCRv5_rec_mobile.onnx";
    private const string DictFile = "ppocrv5_dict.txt";

    // 模型加载只做一次,识别串行执行。
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Shared by every instance; it is set once by EnsureEngine and read only while Gate is held.
    /// </summary>
    private static RapidOcr? _engine;
    /// <summary>
    /// Once this is set, EnsureEngine returns immediately, so a failed load is never retried in
    /// this process and later calls report this text instead.
    /// </summary>
    private static string? _initError;

    private static string ModelPath(string file) =>
        Path.Combine(AppContext.BaseDirectory, ModelFolder, file);

    /// <summary>
    /// Only checks that the four files exist without loading them, so the engine can still fail to
    /// initialize when this is true.
    /// </summary>
    public bool IsAvailable =>
        File.Exists(ModelPath(DetFile)) && File.Exists(ModelPath(ClsFile))
        && File.Exists(ModelPath(RecFile)) && File.Exists(ModelPath(DictFile));

    public async Task<OcrResult> RecognizeAsync(BitmapSource crop, OcrOptions options, CancellationToken ct = default)
    {
        if (!IsAvailable)
            throw new InvalidOperationException("Local OCR models not found in " + ModelPath(ModelFolder) + ".");

        // The conversion runs before waiting on the gate, so the pixel copy does not hold up other
        // callers; the using disposes the bitmap after detection finishes.
        using var bitmap = ToSkBitmap(crop);

        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureEngine();
            // Reached when an earlier load failed, because EnsureEngine then returns early with
            // _engine still null; the first failing call instead gets the rethrown exception from
            // EnsureEngine.
            if (_engine is null)
                throw new InvalidOperationException("Local OCR engine failed to initialize: " + _initError);
            var raw = await _engine.DetectAsync(bitmap, RapidOcrOptions.Default, null, ct).ConfigureAwait(false);
            return ToOcrResult(raw, options);
        }
        finally
        {
            // Released in finally so that a thrown or cancelled detection does not leave the gate
            // held and block every later caller.
            Gate.Release();
        }
    }

    /// <summary>
    /// 预加载引擎,避免首次识别时等待初始化;失败只记日志。
    /// </summary>
    public static async Task WarmUpAsync()
    {
        // Catches the load error that EnsureEngine rethrows, so a warm-up failure is logged but
        // never reaches the caller.
        try
        {
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                EnsureEngine();
            }
            finally
            {
                Gate.Release();
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "Ocr.Local.WarmUp");
        }
    }

    private static void EnsureEngine()
    {
        if (_engine is not null || _initError is not null) return;
        try
        {
            RapidOcrNet.RapidOcr engine = new();
            engine.InitModels(ModelPath(DetFile), ModelPath(ClsFile), ModelPath(RecFile), ModelPath(DictFile), 0);
            _engine = engine;
            CrashLogger.Note("Ocr.Local", "本地 OCR 引擎已就绪（PP-OCRv5 中文模型）");
        }
        catch (Exception ex)
        {
            _initError = ex.GetType().Name + ": " + ex.Message;
            CrashLogger.Log(ex, "Ocr.Local.Init");
            // Rethrown so that the first caller to hit the failure sees the original exception.
            throw;
        }
    }

    private static OcrResult ToOcrResult(RapidOcrNet.OcrResult raw, OcrOptions options)
    {
        var blocks = raw.TextBlocks.ToList();
        // DetectedLang only echoes the requested language, or "auto" when none is given; no
        // language detection happens here.
        var result = new OcrResult
        {
            Provider = "paddle",
            FromCloud = false,
            DetectedLang = string.IsNullOrWhiteSpace(options.Language) ? "auto" : options.Language
        };

        var lines = new List<string>(blocks.Count);
        foreach (var b in blocks)
        {
            if (string.IsNullOrWhiteSpace(b.Text)) continue;
            // 取 BoxPoints 的外接矩形作为块框。
            var pts = b.BoxPoints;
            double x = 0, y = 0, w = 0, h = 0;
            // The box becomes the axis-aligned rectangle around all corner points; for example,
            // points (10,5), (50,8), (48,20) and (9,18) give x 9, y 5, w 41 and h 15. With no
            // points the box stays all zero.
            if (pts is { Length: > 0 })
            {
                var minX = pts.Min(p => p.X);
                var minY = pts.Min(p => p.Y);
                var maxX = pts.Max(p => p.X);
                var maxY = pts.Max(p => p.Y);
                x = minX; y = minY; w = maxX - minX; h = maxY - minY;
            }
            // TextBlock 没有块级置信度:取逐字置信度的均值,没有时记 1。
            var chars = b.CharScores;
            var confidence = chars is { Length: > 0 } ? (double)chars.Average() : 1d;
            result.Blocks.Add(new OcrBlock { Text = b.Text, X = x, Y = y, W = w, H = h, Kind = OcrBlockKind.Text, Confidence = confidence });
            lines.Add(b.Text);
        }
        // PlainText keeps the engine's block order with one block per line, and blank blocks are
        // left out.
        result.PlainText = string.Join("\n", lines);

        // 启发式表格还原(可选,失败静默)。
        if (options.ExtractTables)
        {
            var extraction = TableExtractor.TryExtract(result.Blocks);
            if (extraction is not null)
            {
                result.Tables.Add(new OcrTable { Markdown = extraction.Markdown });
                // The extracted cells are the same OcrBlock objects held in result.Blocks, so this
                // retags those blocks in place as table cells.
                foreach (var cell in extraction.Cells) cell.Kind = OcrBlockKind.Table;
                CrashLogger.Note("Ocr.Local", $"启发式还原表格成功（{extraction.Cells.Count} 个单元格）");
            }
        }
        return result;
    }

    private static SKBitmap ToSkBitmap(BitmapSource source)
    {
        var normalized = source;
        // Forces a 32-bit BGRA layout so the copied bytes match the Bgra8888 SKBitmap row for row;
        // the target alpha type is declared unpremultiplied.
        if (source.Format != PixelFormats.Bgra32)
        {
            normalized = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        }
        var info = new SKImageInfo(normalized.PixelWidth, normalized.PixelHeight, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        var bitmap = new SKBitmap(info);
        // Copies the whole image directly into the SKBitmap's pixel memory, using its row stride
        // and total byte size as the buffer bounds.
        normalized.CopyPixels(new System.Windows.Int32Rect(0, 0, info.Width, info.Height), bitmap.GetPixels(), info.BytesSize, info.RowBytes);
        return bitmap;
    }
}
