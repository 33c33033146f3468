using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BelbeRex.Services;
using Xunit;

namespace BelbeRex.Tests;

/// <summary>
/// PaymentService against a loopback listener each test runs, reached through BELBEREX_PAYMENT_ENDPOINT
/// (read on every call). No answer here says paid with a key the product accepts.
/// </summary>
public sealed class PaymentServiceTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private string _request = "";
    private string _requestBody = "";

    public PaymentServiceTests()
    {
        // Binding port 0 lets the OS pick a free port, which the listener then takes over.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The variable is process-wide, so it is removed again in Dispose.
        Environment.SetEnvironmentVariable("BELBEREX_PAYMENT_ENDPOINT", $"http://127.0.0.1:{port}/payment.php");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BELBEREX_PAYMENT_ENDPOINT", null);
        _listener.Close();
    }

    /// <summary>
    /// Serves one request in the background and records the method, path and body for the asserts.
    /// The task is discarded, so errors inside it are not seen.
    /// </summary>
    private void Answer(int status, string json) => _ = Task.Run(async () =>
    {
        var context = await _listener.GetContextAsync();
        _request = context.Request.HttpMethod + " " + context.Request.Url!.PathAndQuery;
        _requestBody = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        context.Response.StatusCode = status;
        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
        context.Response.Close();
    });

    [Fact]
    public async Task CreateOrderPostsTheOrderAndReadsTheQrAddress()
    {
        Answer(200, """{"success":true,"orderNo":"BX1","token":"t1","paymentUrl":"http://127.0.0.1/qr?o=BX1","amount":39.9,"expiresUtc":"2026-12-11T12:15:00Z"}""");

        var order = await PaymentService.CreateOrderAsync("pro-year", "a@b.example", "wechat", "M-1", CancellationToken.None);

        Assert.Equal("POST /payment.php?action=create", _request);
        var body = JsonDocument.Parse(_requestBody).RootElement;
        // productId and source are set by the service itself, not passed as arguments.
        Assert.Equal(("belberex", "pro-year", "a@b.example", "wechat", "desktop", "M-1"),
            (body.GetProperty("productId").GetString(), body.GetProperty("plan").GetString(), body.GetProperty("email").GetString(),
             body.GetProperty("channel").GetString(), body.GetProperty("source").GetString(), body.GetProperty("machineId").GetString()));
        Assert.Equal(("BX1", "t1", "2026-12-11T12:15:00Z", "http://127.0.0.1/qr?o=BX1"), (order.OrderNo, order.Token, order.ExpiresUtc, order.QrImageUrl));
    }

    [Fact]
    public async Task RefusedOrderThrowsTheServerMessage()
    {
        Answer(200, """{"success":false,"message":"Plan not on sale"}""");

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            PaymentService.CreateOrderAsync("lifetime", "a@b.example", "alipay", "M-1", CancellationToken.None));
        Assert.Equal("Plan not on sale", ex.Message);
    }

    [Fact]
    public async Task HttpErrorFailsEvenWhenTheBodySaysSuccess()
    {
        Answer(500, """{"success":true}""");

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            PaymentService.CreateOrderAsync("lifetime", "a@b.example", "alipay", "M-1", CancellationToken.None));
        // A failing HTTP status wins over "success":true, and the service's own fixed message is
        // thrown.
        Assert.Equal("支付接口返回失败", ex.Message);
    }

    [Fact]
    public async Task StatusSendsOrderAndTokenAndReadsTheKey()
    {
        Answer(200, """{"success":true,"status":"paid","activationKey":"not-a-key"}""");

        var status = await PaymentService.GetOrderStatusAsync(new PaymentOrderSession("BX 1", "t&1", "", ""), CancellationToken.None);

        // The order number and token are URL-escaped: the space becomes %20 and '&' becomes %26.
        Assert.Equal("GET /payment.php?action=status&orderNo=BX%201&token=t%261", _request);
        Assert.Equal(("paid", "not-a-key"), (status.Status, status.ActivationKey));
    }

    [Fact]
    public async Task PendingStatusHasNoKey()
    {
        Answer(200, """{"success":true,"status":"pending"}""");

        var status = await PaymentService.GetOrderStatusAsync(new PaymentOrderSession("BX1", "t1", "", ""), CancellationToken.None);

        Assert.Equal("pending", status.Status);
        // A missing activationKey reads as null.
        Assert.Null(status.ActivationKey);
    }

    [Fact]
    public async Task LicenceCheckPostsKeyAndMachineAndReadsInactive()
    {
        Answer(200, """{"success":true,"active":false,"status":"payment_required"}""");

        var status = await PaymentService.CheckLicenseAsync("WMS1.not-a-key", "M-1", CancellationToken.None);

        Assert.Equal("POST /payment.php?action=coupon_verify", _request);
        var body = JsonDocument.Parse(_requestBody).RootElement;
        Assert.Equal(("WMS1.not-a-key", "M-1"), (body.GetProperty("activationKey").GetString(), body.GetProperty("machineId").GetString()));
        Assert.False(status.Active);
        Assert.Equal("payment_required", status.Status);
    }

    [Fact]
    public async Task CancelledLicenceCheckIsNotRetriedElsewhere()
    {
        // Any other failure moves on to the built-in address; cancelling must not.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            PaymentService.CheckLicenseAsync("WMS1.not-a-key", "M-1", new CancellationToken(true)));
    }
}
