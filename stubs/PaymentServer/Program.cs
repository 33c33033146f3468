// Stands in for the payment and licence server that PaymentService (src/Services/PaymentService.2.cs) calls:
// the address in BELBEREX_PAYMENT_ENDPOINT, else its constant. It never says paid: orders are created and
// stay pending, and a licence check always answers inactive. Its fields are the ones PaymentService reads.
// Usage: dotnet run --project stubs/PaymentServer -- 5090
// then set BELBEREX_PAYMENT_ENDPOINT=http://127.0.0.1:5090/payment.php (any path answers).
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 5090;
var orders = new ConcurrentDictionary<string, string>();
// The QR code PurchaseWindow shows: blank placeholder art (a 1x1 white PNG).
var qrPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGP4DwABAQEAsTj2FAAAAABJRU5ErkJggg==");
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Payment stand-in on http://127.0.0.1:{port}/payment.php");

while (true)
{
    var context = await listener.GetContextAsync();
    var query = context.Request.QueryString;
    var status = 200;
    object answer;
    try
    {
        switch (query["action"])
        {
            case "create":
                using (var request = await JsonDocument.ParseAsync(context.Request.InputStream))
                {
                    var plan = request.RootElement.GetProperty("plan").GetString();
                    var orderNo = "BX" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + Random.Shared.Next(1000, 9999);
                    var newToken = Guid.NewGuid().ToString("N");
                    orders[orderNo] = newToken;
                    var self = context.Request.Url!.GetLeftPart(UriPartial.Path);
                    answer = new
                    {
                        success = true,
                        orderNo,
                        token = newToken,
                        paymentUrl = $"{self}?action=qr&orderNo={orderNo}",
                        amount = plan == "lifetime" ? "158" : "39.9"
                    };
                }
                break;
            case "status":
                if (orders.TryGetValue(query["orderNo"] ?? "", out var token) && token == query["token"])
                {
                    answer = new { success = true, status = "pending" };
                }
                else
                {
                    status = 404;
                    answer = Refuse("Order not found.");
                }
                break;
            case "coupon_verify":
                using (await JsonDocument.ParseAsync(context.Request.InputStream))
                {
                    answer = new { success = true, active = false, status = "payment_required" };
                }
                break;
            case "qr":
                context.Response.ContentType = "image/png";
                await context.Response.OutputStream.WriteAsync(qrPng);
                context.Response.Close();
                continue;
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

    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(answer));
    context.Response.Close();
}

static object Refuse(string message) => new { success = false, message };
