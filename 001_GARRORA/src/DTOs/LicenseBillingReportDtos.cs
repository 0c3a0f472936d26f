/*
 * Immutable positional records carry billing report data: one revenue summary of totals and
 * counts, plus invoice and payment rows that give the organization and plan as text rather than by
 * reference.
 */
using System;

namespace GARRORA.DTOs
{
    public record BillingRevenueSummaryDto(
        decimal GrossInvoicedAmount,
        decimal TotalCollectedAmount,
        decimal TotalPendingAmount,
        int PaidInvoicesCount,
        int PendingInvoicesCount,
        int TotalActiveSubscriptions);

    public record InvoiceReportItemDto(
        Guid InvoiceId,
        string InvoiceNumber,
        string OrganizationLegalName,
        string PlanName,
        DateTime InvoiceDate,
        DateTime DueDate,
        decimal SubtotalInr,
        decimal TaxAmountInr,
        decimal TotalAmountInr,
        string Status,
        DateTime? PaidAt);

    /// <summary>
    /// Unlike on InvoiceReportItemDto, PaidAt is not nullable here, so every payment row holds a
    /// DateTime value.
    /// </summary>
    public record PaymentReportItemDto(
        Guid PaymentId,
        string InvoiceNumber,
        string OrganizationLegalName,
        decimal AmountInr,
        string PaymentMethod,
        string Status,
        string GatewayTransactionId,
        DateTime PaidAt);
}
