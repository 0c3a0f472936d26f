/*
 * Optional commission filters, null when unset, with paging and sort defaults.
 */
namespace GARRORA.DTOs;

public record CommissionFilterDto(
    string? Search = null,
    Guid? PartnerOrgId = null,
    string? Status = null,
    int Page = 1,
    int PageSize = 10,
    string SortBy = "EarnedAt",
    bool SortDescending = true
);
