/*
 * Talks to a payment server over HTTP and JSON to create an order, poll its status and check an
 * activation key for a machine. All calls share one static HttpClient with a 15 second timeout and
 * take the server address from the BELBEREX_PAYMENT_ENDPOINT environment variable, falling back to
 * a built-in default. Every reply is parsed as JSON and passed to EnsureSuccess, which throws
 * unless the HTTP status is a success and the body has success set to true. Status polling needs
 * the order number and token returned by CreateOrderAsync, and only the license check retries on
 * the default endpoint.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using BelbeRex.Models;

namespace BelbeRex.Services;

public static class PaymentService
{
    private const string DefaultEndpoint = "https://shop.example/payment.php";

    /// <summary>
    /// One instance serves all calls; when the 15 second timeout expires, the call throws a
    /// cancellation exception.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Read on every access, so a change to the environment variable applies to the next request.
    /// </summary>
    private static string Endpoint =>
        Environment.GetEnvironmentVariable("BELBEREX_PAYMENT_ENDPOINT") ?? DefaultEndpoint;

    public static async Task<PaymentOrderSession> CreateOrderAsync(string plan,
        string email,
        string channel,
        string machineId,
        CancellationToken cancellationToken)
    {
        var requestJson = JsonSerializer.Serialize(new PaymentOrderRequest
        {
            Plan = plan,
            Email = email,
            Channel = channel,
            MachineId = machineId
        });

        using var response = await Http.PostAsync(Endpoint + "?action=create",
            new StringContent(requestJson, Encoding.UTF8, "application/json"), cancellationToken);
        // The body is parsed before the status is checked, so a reply that is not JSON throws a
        // JSON exception instead of the server's message.
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        EnsureSuccess(response, document.RootElement);
        // orderNo, token and paymentUrl are required, and GetProperty throws if one is missing;
        // only expiresUtc may be absent, and then it becomes empty.
        return new PaymentOrderSession(
            document.RootElement.GetProperty("orderNo").GetString() ?? "",
            document.RootElement.GetProperty("token").GetString() ?? "",
            document.RootElement.TryGetProperty("expiresUtc", out var expires) ? expires.GetString() ?? "" : "",
            document.RootElement.GetProperty("paymentUrl").GetString() ?? "");
    }

    public static async Task<PaymentOrderStatus> GetOrderStatusAsync(PaymentOrderSession order,
        CancellationToken cancellationToken)
    {
        // Order number and token are escaped because they travel in the query string.
        var url = Endpoint + "?action=status&orderNo=" + Uri.EscapeDataString(order.OrderNo) +
                  "&token=" + Uri.EscapeDataString(order.Token);
        using var response = await Http.GetAsync(url, cancellationToken);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        EnsureSuccess(response, document.RootElement);
        return new PaymentOrderStatus(
            document.RootElement.GetProperty("status").GetString() ?? "",
            document.RootElement.TryGetProperty("activationKey", out var key) ? key.GetString() : null,
            document.RootElement.TryGetProperty("feature", out var feature) && feature.GetBoolean());
    }

    public static async Task<PaymentLicenseStatus> CheckLicenseAsync(string activationKey,
        string machineId,
        CancellationToken cancellationToken)
    {
        var requestJson = JsonSerializer.Serialize(new PaymentLicenseRequest
        {
            ActivationKey = activationKey,
            MachineId = machineId
        });

        Exception? lastError = null;
        foreach (var endpoint in EndpointCandidates())
        {
            try
            {
                return await CheckLicenseAtAsync(endpoint, requestJson, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lastError = ex;
            }
        }

        // Reached only when every candidate has failed; the last error is kept as the inner
        // exception.
        throw new InvalidOperationException("支付兑换请求失败", lastError);
    }

    private static async Task<PaymentLicenseStatus> CheckLicenseAtAsync(string endpoint,
        string requestJson,
        CancellationToken cancellationToken)
    {
        using var response = await Http.PostAsync(endpoint + "?action=coupon_verify",
            new StringContent(requestJson, Encoding.UTF8, "application/json"), cancellationToken);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));

        EnsureSuccess(response, document.RootElement);

        // A missing active field counts as not active, while a value that is not a boolean throws.
        var feature = document.RootElement.TryGetProperty("active", out var active) && active.GetBoolean();
        var status = document.RootElement.TryGetProperty("status", out var licenseStatus)
            ? licenseStatus.GetString() ?? ""
            : "";

        return new PaymentLicenseStatus(
            feature,
            status,
            document.RootElement.TryGetProperty("expireDate", out var expireDate) ? expireDate.GetString() : null);
    }

    private static IEnumerable<string> EndpointCandidates()
    {
        yield return Endpoint;
        // With the variable unset, or equal to the default ignoring case, only one candidate is
        // produced; a custom endpoint yields that endpoint first and then the default.
        if (!string.Equals(Endpoint, DefaultEndpoint, StringComparison.OrdinalIgnoreCase))
        {
            yield return DefaultEndpoint;
        }
    }

    private static void EnsureSuccess(HttpResponseMessage response, JsonElement root)
    {
        // GetBoolean throws on a success value that is not a JSON boolean, such as the string
        // "true".
        if (response.IsSuccessStatusCode && root.TryGetProperty("success", out var success) && success.GetBoolean())
        {
            return;
        }

        var message = root.TryGetProperty("message", out var text) ? text.GetString() : null;
        // A missing or blank message falls back to a generic text.
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "支付接口返回失败" : message);
    }
}
