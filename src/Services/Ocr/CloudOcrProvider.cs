using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media.Imaging;

namespace BelbeRex.Services.Ocr;

/// <summary>
/// Cloud engine (Advanced OCR). One endpoint, JSON both ways, like the payment server:
///   POST {server}?action=ocr       { image: base64 PNG, lang, translate, layout, tables, licensedTo }
///     → { success, provider, lang, text, blocks: [{ text, confidence, x, y, w, h, kind }],
///         tables: [{ markdown }], translation: { lang, text } | null }
///   POST {server}?action=translate { text, target, licensedTo }
///     → { success, translation: { lang, text } }
/// Block coordinates are pixels of the posted image. A failure answers
/// { success: false, message }; it is thrown, so the coordinator falls back.
/// </summary>
public sealed class CloudOcrProvider : IOcrProvider
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    // Block kinds travel as "text" / "title" / "table".
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly string _serverUrl;
    private readonly string? _licensedTo;

    public CloudOcrProvider(string serverUrl, string? licensedTo)
    {
        _serverUrl = serverUrl.Trim();
        _licensedTo = licensedTo;
    }

    public bool IsAvailable =>
        Uri.TryCreate(_serverUrl, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    public Task<OcrResult> RecognizeAsync(BitmapSource crop, OcrOptions options, CancellationToken ct = default)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(crop));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return RecognizePngAsync(stream.ToArray(), options, ct);
    }

    /// <summary>Posts an encoded PNG and maps the answer; blocks stay in the image's pixels.</summary>
    public async Task<OcrResult> RecognizePngAsync(byte[] png, OcrOptions options, CancellationToken ct = default)
    {
        var answer = await PostAsync("ocr", new
        {
            image = Convert.ToBase64String(png),
            lang = options.Language,
            translate = options.TranslateTarget,
            layout = options.PreserveLayout,
            tables = options.ExtractTables,
            licensedTo = _licensedTo
        }, ct).ConfigureAwait(false);

        var blocks = answer.Blocks ?? new List<OcrBlock>();
        return new OcrResult
        {
            Provider = string.IsNullOrWhiteSpace(answer.Provider) ? "cloud" : answer.Provider,
            FromCloud = true,
            DetectedLang = answer.Lang,
            Blocks = blocks,
            PlainText = answer.Text ?? string.Join("\n", blocks.Select(b => b.Text)),
            Tables = (answer.Tables ?? new List<OcrTable>()).Where(t => !string.IsNullOrWhiteSpace(t.Markdown)).ToList(),
            Translation = string.IsNullOrWhiteSpace(answer.Translation?.Text) ? null : answer.Translation
        };
    }

    public async Task<OcrTranslation?> TranslateAsync(string text, string targetLang, CancellationToken ct = default)
    {
        var answer = await PostAsync("translate", new { text, target = targetLang, licensedTo = _licensedTo }, ct)
            .ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(answer.Translation?.Text) ? null : answer.Translation;
    }

    private async Task<Answer> PostAsync(string action, object request, CancellationToken ct)
    {
        using var response = await Http.PostAsync(_serverUrl + "?action=" + action,
            new StringContent(JsonSerializer.Serialize(request, Json), Encoding.UTF8, "application/json"), ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        Answer? answer = null;
        try
        {
            answer = JsonSerializer.Deserialize<Answer>(body, Json);
        }
        catch (JsonException) when (!response.IsSuccessStatusCode)
        {
        }

        if (response.IsSuccessStatusCode && answer is { Success: true })
            return answer;
        var message = string.IsNullOrWhiteSpace(answer?.Message)
            ? $"OCR server: {(int)response.StatusCode} {response.ReasonPhrase}"
            : answer!.Message;
        throw new InvalidOperationException(message);
    }

    private sealed class Answer
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? Provider { get; set; }
        public string? Lang { get; set; }
        public string? Text { get; set; }
        public List<OcrBlock>? Blocks { get; set; }
        public List<OcrTable>? Tables { get; set; }
        public OcrTranslation? Translation { get; set; }
    }
}
