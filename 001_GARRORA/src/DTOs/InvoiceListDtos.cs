/*
 * Records carrying invoice-list filter, paging and sort settings, plus the flat row shape for each
 * listed invoice.
 */
namespace GARRORA.DTOs;

/// <summary>
/// Every parameter has a default, so an empty call means page 1, 10 rows, sorted by InvoiceDate
/// descending.
/// </summary>
public record InvoiceFilterDto(
    Guid? OrganizationId = null,
    string? InvoiceCategory = null,
    string? Status = null,
    string? Search = null,
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    int Page = 1,
    int PageSize = 10,
    string SortBy = "InvoiceDate",
    bool SortDescending = true
);

/// <summary>
/// PaidAt and PaymentMethodSummary are the only nullable members; the amounts are decimals.
/// </summary>
public record InvoiceListItemDto(
    Guid Id,
    string InvoiceNumber,
    DateTime InvoiceDate,
    DateTime DueDate,
    string InvoiceCategory,
    string BillingOrganizationName,
    string BilledToOrganizationName,
    decimal SubTotalInr,
    decimal TaxTotalInr,
    decimal TotalAmountInr,
    decimal PaidAmountInr,
    string Status,
    DateTime? PaidAt,
    string? PaymentMethodSummary
);
