/*
 * Record of lead search, filter, paging and sort criteria; every parameter is optional with a
 * default.
 */
namespace GARRORA.DTOs;

public record LeadFilterDto(
    string? Search = null,
    string? Status = null,
    Guid? AssignedSalesRepId = null,
    Guid? PartnerOrgId = null,
    string? LeadSource = null,
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    int Page = 1,
    int PageSize = 10,
    string SortBy = "CreatedAt",
    bool SortDescending = true);
