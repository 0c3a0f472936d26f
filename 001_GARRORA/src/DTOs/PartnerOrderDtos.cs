/*
 * Carries the query inputs for a partner order list and the flat row returned for each order.
 */
namespace GARRORA.DTOs;

/// <summary>
/// Null filters are left unset; the defaults ask for page 1 of 10 rows, sorted by OrderDate with
/// newest first.
/// </summary>
public record PartnerOrderFilterDto(
    string? Search = null,
    Guid? PartnerOrgId = null,
    string? Status = null,
    int Page = 1,
    int PageSize = 10,
    string SortBy = "OrderDate",
    bool SortDescending = true
);

public record PartnerOrderListItemDto(
    Guid Id,
    string OrderNumber,
    string PartnerOrgName,
    string CustomerOrgName,
    string DealerStaffUserName,
    string PlanName,
    int LicenseKeyCount,
    decimal TotalAmountInr,
    string Status,
    DateTime OrderDate,
    DateTime? FulfilledAt,
    decimal CalculatedMarginInr,
    decimal CalculatedCommissionInr
);
