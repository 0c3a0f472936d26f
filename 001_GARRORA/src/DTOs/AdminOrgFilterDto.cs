/*
 * Bundles optional filters with paging and sorting; defaults are page 1, 10 rows, LegalName
 * ascending.
 */
namespace GARRORA.DTOs;

public record AdminOrgFilterDto(
    string? Search = null,
    string? OrgTypeCode = null,
    bool? IsActive = null,
    int Page = 1,
    int PageSize = 10,
    string? SortBy = "LegalName",
    bool SortDescending = false);
