/*
 * Immutable records carry an invoice's header, both parties' tax IDs, INR totals, status, and its
 * nested lines and payments.
 */
namespace GARRORA.DTOs;

/// <summary>
/// Record equality compares each member, but the two List members compare by reference, not by
/// content.
/// </summary>
public record InvoiceDetailDto(
    Guid Id,
    string InvoiceNumber,
    DateTime InvoiceDate,
    DateTime DueDate,
    string InvoiceCategory,
    Guid BillingOrganizationId,
    string BillingOrganizationName,
    string? BillingGstin,
    string? BillingPan,
    Guid BilledToOrganizationId,
    string BilledToOrganizationName,
    string? BilledToGstin,
    string? BilledToPan,
    decimal SubTotalInr,
    decimal TaxTotalInr,
    decimal TotalAmountInr,
    decimal PaidAmountInr,
    string Status,
    DateTime? PaidAt,
    List<SubscriptionInvoiceLineDto> Lines,
    List<PaymentDto> Payments);

/// <summary>
/// LineTotalInr is stored as given and is never computed from quantity, price or tax rate.
/// </summary>
public record SubscriptionInvoiceLineDto(
    Guid Id,
    string Description,
    string SacHsnCode,
    decimal Quantity,
    decimal UnitPriceInr,
    decimal TaxRatePercent,
    decimal LineTotalInr);
