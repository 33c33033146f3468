// Stands in for the cloud OCR server that CloudOcrProvider (src/Services/Ocr) posts to: the address in
// WatermarkSettings.OcrServerUrl, else the constant in OcrCoordinator. It really reads the posted image
// (Recognizer, RapidOCR with its package's models); translation, which no served package does, is refused
// with a message. Usage: dotnet run --project stubs/OcrServer -- 5080
// then set OcrServerUrl to http://127.0.0.1:5080/ocr.ashx (any path answers).
using System.Net;
using System.Text.Json;
using OcrServer;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
using var recognizer = new Recognizer();
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"OCR stand-in on http://127.0.0.1:{port}/ocr.ashx");

while (true)
{
    var context = await listener.GetContextAsync();
    var status = 200;
    OcrAnswer answer;
    try
    {
        using var request = await JsonDocument.ParseAsync(context.Request.InputStream);
        switch (context.Request.QueryString["action"])
        {
            case "ocr":
                answer = recognizer.Recognize(Convert.FromBase64String(request.RootElement.GetProperty("image").GetString() ?? ""));
                break;
            case "translate":
                status = 501;
                answer = Refuse("Translation is not available on this OCR server.");
                break;
            default:
                status = 400;
                answer = Refuse("Unknown action.");
                break;
        }
    }
    catch (Exception ex)
    {
        status = 400;
        answer = Refuse(ex.Message);
    }
    Console.WriteLine($"{context.Request.QueryString["action"]} -> {status}");
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    await JsonSerializer.SerializeAsync(context.Response.OutputStream, answer, json);
    context.Response.Close();
}

static OcrAnswer Refuse(string message) => new(false, message, null, null, null, null, null, null);
