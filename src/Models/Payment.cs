/*
 * These are the request bodies for ordering a purchase and for exchanging an activation key plus
 * this machine's id for a license; JsonPropertyName fixes the camelCase JSON field names.
 */
using System.Text.Json.Serialization;

namespace BelbeRex.Models;

/// <summary>支付下单请求。</summary>
public sealed class PaymentOrderRequest
{
    /// <summary>
    /// Unless overwritten, every order is sent with productId belberex and source desktop.
    /// </summary>
    [JsonPropertyName("productId")]
    public string ProductId { get; set; } = "belberex";

    [JsonPropertyName("plan")]
    public string Plan { get; set; } = "";

    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "";

    [JsonPropertyName("source")]
    public string Source { get; set; } = "desktop";

    [JsonPropertyName("machineId")]
    public string MachineId { get; set; } = "";
}

/// <summary>用本机机器码换取许可证的请求。</summary>
public sealed class PaymentLicenseRequest
{
    [JsonPropertyName("activationKey")]
    public string ActivationKey { get; set; } = "";

    [JsonPropertyName("machineId")]
    public string MachineId { get; set; } = "";
}
