/*
 * A named payment provider that takes payments and verifies them by transaction id and an optional
 * signature.
 */
namespace GARRORA.Services.Billing;

public interface ISubscriptionPaymentGateway
{
    string ProviderName { get; }
    Task<GatewayPaymentResult> ProcessPaymentAsync(GatewayPaymentRequest request);
    Task<GatewayPaymentResult> VerifyPaymentAsync(string transactionId, string? gatewaySignature);
}
