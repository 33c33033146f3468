/*
 * Immutable records that carry order sessions, order status and license check results from
 * PaymentService.
 */
namespace BelbeRex.Services;

public sealed record PaymentOrderSession(string OrderNo, string Token, string ExpiresUtc, string QrImageUrl);

public sealed record PaymentOrderStatus(string Status, string ActivationKey, bool EmailSent);

public sealed record PaymentLicenseStatus(bool Active, string Status, string Message);
