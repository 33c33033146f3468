using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BelbeRex.Services.Ocr;
using Xunit;

namespace BelbeRex.Tests;

public class OcrTests
{
    /// <summary>Loopback stand-in for the OCR server: answers one request with status and body, hands back what was posted.</summary>
    static async Task<(T Result, string Query, JsonElement Request)> WithServer<T>(int status, string answer,
        Func<string, Task<T>> call)
    {
        // Binding port 0 lets the OS pick a free port. The probe is stopped so HttpListener can
        // take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // Serves exactly one request. The body must be JSON or ParseAsync throws inside this task.
        var serve = Task.Run(async () =>
        {
            var ctx = await http.GetContextAsync();
            using var doc = await JsonDocument.ParseAsync(ctx.Request.InputStream);
            var query = ctx.Request.Url!.Query;
            ctx.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(answer);
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
            // Clone is needed because the element must outlive the document disposed when this
            // lambda returns.
            return (query, doc.RootElement.Clone());
        });
        var result = await call($"http://127.0.0.1:{port}/ocr.ashx");
        // A call that never posts fails after 10 seconds instead of hanging the run.
        var (q, request) = await serve.WaitAsync(TimeSpan.FromSeconds(10));
        return (result, q, request);
    }

    [Fact]
    public async Task CloudRecognitionPostsThePngAndMapsTheAnswer()
    {
        // A PNG signature plus filler bytes. The provider must send them unchanged as base64,
        // whatever they decode to.
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        var options = new OcrOptions { Language = "en", TranslateTarget = "zh", PreserveLayout = false, ExtractTables = true };
        const string answer = """
            {"success":true,"provider":"rapidocr","lang":"en",
             "blocks":[{"text":"Total","confidence":0.5,"x":10,"y":20,"w":30,"h":12,"kind":"title"},
                       {"text":"3","x":50,"y":20,"w":8,"h":12,"kind":"table"}],
             "tables":[{"markdown":"| a | b |"},{"markdown":" "}],
             "translation":{"lang":"zh","text":"合计"}}
            """;

        var (r, query, request) = await WithServer(200, answer,
            url => new CloudOcrProvider(url, "Alice").RecognizePngAsync(png, options));

        Assert.Equal("?action=ocr", query);
        Assert.Equal(png, Convert.FromBase64String(request.GetProperty("image").GetString()!));
        Assert.Equal("en", request.GetProperty("lang").GetString());
        Assert.Equal("zh", request.GetProperty("translate").GetString());
        Assert.False(request.GetProperty("layout").GetBoolean());
        Assert.Equal("Alice", request.GetProperty("licensedTo").GetString());

        Assert.True(r.FromCloud);
        Assert.Equal("rapidocr", r.Provider);
        Assert.Equal("en", r.DetectedLang);
        // PlainText joins the block texts with "\n" in block order.
        Assert.Equal("Total\n3", r.PlainText);
        Assert.Equal(2, r.Blocks.Count);
        Assert.Equal((10d, 20d, 30d, 12d, 0.5), (r.Blocks[0].X, r.Blocks[0].Y, r.Blocks[0].W, r.Blocks[0].H, r.Blocks[0].Confidence));
        Assert.Equal(OcrBlockKind.Title, r.Blocks[0].Kind);
        Assert.Equal(OcrBlockKind.Table, r.Blocks[1].Kind);
        // A block sent without a confidence reads as 1.
        Assert.Equal(1d, r.Blocks[1].Confidence);
        // The second table's markdown is only whitespace, so it is dropped and one table remains.
        Assert.Equal("| a | b |", Assert.Single(r.Tables).Markdown);
        Assert.Equal("合计", r.Translation!.Text);
    }

    [Fact]
    public async Task CloudRefusalThrowsTheServersMessage()
    {
        var (error, query, request) = await WithServer(501,
            """{"success":false,"message":"Translation is not available on this OCR server."}""",
            async url => await Record.ExceptionAsync(() => new CloudOcrProvider(url, null).TranslateAsync("hi", "zh")));

        Assert.Equal("?action=translate", query);
        Assert.Equal("zh", request.GetProperty("target").GetString());
        // On a refusal, the server's "message" becomes the exception text.
        Assert.Equal("Translation is not available on this OCR server.", Assert.IsType<InvalidOperationException>(error).Message);
    }

    [Fact]
    public async Task CloudAnswerThatIsNotJsonThrowsWithTheStatus()
    {
        var (error, _, _) = await WithServer(502, "<html>Bad gateway</html>",
            async url => await Record.ExceptionAsync(() => new CloudOcrProvider(url, null).RecognizePngAsync([1], new OcrOptions())));

        // When the body is not JSON, the HTTP status is the only clue left, so it must appear in
        // the message.
        Assert.Contains("502", Assert.IsType<InvalidOperationException>(error).Message);
    }

    [Fact]
    public void CloudNeedsAnHttpAddress()
    {
        // The address is trimmed before it is checked. A relative path with no http scheme makes
        // the provider unavailable.
        Assert.True(new CloudOcrProvider(" http://127.0.0.1:5080/ocr.ashx ", null).IsAvailable);
        Assert.False(new CloudOcrProvider("ocr.ashx", null).IsAvailable);
    }

    static OcrBlock Box(string text, double x, double y, double w = 40, double h = 12) =>
        new() { Text = text, X = x, Y = y, W = w, H = h };

    [Fact]
    public void TableBecomesMarkdownAfterItsTitle()
    {
        // The title sits alone above two columns at x 0 and x 100. The three rows at y 30, 50 and
        // 70 give 3 × 2 = 6 cells, and the title stays out of the table.
        var blocks = new List<OcrBlock>
        {
            Box("Prices", 0, 0, 60),
            Box("Name", 0, 30), Box("Qty", 100, 30),
            Box("Apple", 0, 50), Box("3", 100, 50, 10),
            Box("Pear|x", 0, 70), Box("12", 100, 70, 20),
        };

        var table = TableExtractor.TryExtract(blocks);

        Assert.NotNull(table);
        // A '|' inside a cell is escaped as "\|". Line endings are normalised because the markdown
        // may use the platform's newline.
        Assert.Equal("| Name | Qty |\n| --- | --- |\n| Apple | 3 |\n| Pear\\|x | 12 |",
            table.Markdown.ReplaceLineEndings("\n"));
        Assert.Equal(6, table.Cells.Count);
    }

    [Fact]
    public void SingleColumnTextIsNoTable()
    {
        // Five stacked lines in one column of width 220 must not be read as a table.
        var lines = Enumerable.Range(0, 5).Select(i => Box("A line of ordinary prose " + i, 0, i * 20, 220)).ToList();
        Assert.Null(TableExtractor.TryExtract(lines));
    }
}
