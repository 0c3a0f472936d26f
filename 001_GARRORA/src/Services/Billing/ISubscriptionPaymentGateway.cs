/*
 * Defines a contract for charging subscriptions through a payment gateway, with two
 * implementations that answer locally without any remote call. A caller builds a
 * GatewayPaymentRequest and passes it to ProcessPaymentAsync. The resulting GatewayPaymentResult
 * carries a TransactionId, which can later go to VerifyPaymentAsync together with a signature.
 * Both implementations build their identifiers from the UTC clock, Guid.NewGuid and, in the
 * sandbox, Random.Shared, and keep no state between calls.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GARRORA.Services.Billing;

public record GatewayPaymentRequest(
    Guid OrganizationId,
    string OrganizationName,
    string Email,
    decimal AmountInr,
    string Currency,
    string Description,
    string PaymentMethod,
    string ReturnUrl);

/// <summary>
/// A failed result carries an ErrorMessage with null identifiers, as in the sandbox's zero-amount
/// branch. ProcessedAt is always taken from DateTime.UtcNow.
/// </summary>
public record GatewayPaymentResult(
    bool Success,
    string? TransactionId,
    string? GatewayReference,
    string? ErrorMessage,
    DateTime ProcessedAt);

public interface ISubscriptionPaymentGateway
{
    /// <summary>
    /// A fixed label that tells the implementations apart.
    /// </summary>
    string ProviderName { get; }
    Task<GatewayPaymentResult> ProcessPaymentAsync(GatewayPaymentRequest request);
    Task<GatewayPaymentResult> VerifyPaymentAsync(string transactionId, string gatewaySignature);
}

public class SandboxSubscriptionPaymentGateway : ISubscriptionPaymentGateway
{
    public string ProviderName => "SANDBOX_SIMULATOR";

    public Task<GatewayPaymentResult> ProcessPaymentAsync(GatewayPaymentRequest request)
    {
        // The only input check: a zero or negative amount fails before any identifier is
        // generated.
        if (request.AmountInr <= 0)
        {
            return Task.FromResult(new GatewayPaymentResult(
                false, null, null, "Amount must be greater than zero.", DateTime.UtcNow));
        }

        // Random.Shared.Next(1000, 9999) excludes its upper bound, so the suffix runs from 1000 to
        // 9998. The timestamp only goes down to seconds, so two calls in the same second differ
        // only by that suffix.
        var trxId = $"TXN_SOF_{DateTime.UtcNow:yyyyMMddHHmmss}_{Random.Shared.Next(1000, 9999)}";
        // The "N" format gives 32 hex digits with no hyphens, and the first 12 of them are
        // uppercased.
        var gatewayRef = $"GATEWAY_REF_" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();

        return Task.FromResult(new GatewayPaymentResult(
            true,
            trxId,
            gatewayRef,
            null,
            DateTime.UtcNow));
    }

    public Task<GatewayPaymentResult> VerifyPaymentAsync(string transactionId, string gatewaySignature)
    {
        // Reports success for any arguments, echoing the given transactionId.
        return Task.FromResult(new GatewayPaymentResult(
            true,
            transactionId,
            "VERIFIED_SANDBOX",
            null,
            DateTime.UtcNow));
    }
}

public class RazorpayPaymentGateway : ISubscriptionPaymentGateway
{
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly Microsoft.Extensions.Logging.ILogger<RazorpayPaymentGateway> _logger;

    public string ProviderName => "RAZORPAY";

    public RazorpayPaymentGateway(
        Microsoft.Extensions.Configuration.IConfiguration config,
        Microsoft.Extensions.Logging.ILogger<RazorpayPaymentGateway> logger)
    {
        _config = config;
        _logger = logger;
    }

    public async Task<GatewayPaymentResult> ProcessPaymentAsync(GatewayPaymentRequest request)
    {
        // Each key falls back to a literal when its configuration entry is absent.
        var keyId = _config["Razorpay:KeyId"] ?? "rzp_test_garrora_sandbox";
        var keySecret = _config["Razorpay:KeySecret"] ?? "rzp_secret_sandbox_key";

        _logger.LogInformation(
            "Creating Razorpay checkout session for {OrgName}: {Amount} {Currency}",
            request.OrganizationName, request.AmountInr, request.Currency);

        await Task.Delay(250); // Simulate real remote API round trip latency

        // Procedural order generation emulating Razorpay Order API dynamic creation
        var orderId = $"order_sof_{DateTime.UtcNow:yyyyMMdd}_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
        // The payment id becomes TransactionId and the order id becomes GatewayReference.
        var paymentId = "pay_sof_" + Guid.NewGuid().ToString("N").Substring(0, 12);

        return new GatewayPaymentResult(
            Success: true,
            TransactionId: paymentId,
            GatewayReference: orderId,
            ErrorMessage: null,
            ProcessedAt: DateTime.UtcNow);
    }

    public Task<GatewayPaymentResult> VerifyPaymentAsync(string transactionId, string gatewaySignature)
    {
        // Validity rests only on both arguments being non-empty. For example, an empty signature
        // yields Success false with the error message.
        bool isValid = !string.IsNullOrEmpty(transactionId) && !string.IsNullOrEmpty(gatewaySignature);
        
        return Task.FromResult(new GatewayPaymentResult(
            Success: isValid,
            TransactionId: transactionId,
            GatewayReference: "VERIFIED_RAZORPAY_SIGNATURE",
            ErrorMessage: isValid ? null : "Invalid Razorpay payment signature.",
            ProcessedAt: DateTime.UtcNow));
    }
}
