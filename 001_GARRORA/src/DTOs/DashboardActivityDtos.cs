/*
 * Declares immutable positional records for payment, checkout and user profile data; they hold no
 * logic and compare by value across all fields.
 */
namespace GARRORA.DTOs;

public record PaymentDto(
    Guid Id,
    Guid InvoiceId,
    decimal AmountInr,
    string PaymentMethod,
    string GatewayTransactionId,
    DateTime PaymentDate);

public record CheckoutSubscriptionRequest(
    Guid PlanId,
    string BillingCycle,
    string PaymentMethod
);

/// <summary>
/// InvoiceId alone is nullable, so a result can be built with no invoice id.
/// </summary>
public record CheckoutResultDto(
    bool Success,
    string Message,
    Guid? InvoiceId,
    string InvoiceNumber,
    decimal AmountInr,
    string GatewayTransactionId,
    string Status
);

public record UserProfileDto(
    Guid UserId,
    string Email,
    string FullName,
    string PhoneNumber,
    bool IsActive,
    bool IsTwoFactorEnabled,
    DateTime CreatedAt,
    DateTime? PasswordChangedAt,
    string OrganizationName,
    string OrgTypeCode,
    string RoleName,
    string FinancialYearCode
);

/// <summary>
/// Holds just two of UserProfileDto's fields.
/// </summary>
public record UpdateUserProfileRequest(
    string FullName,
    string PhoneNumber
);
