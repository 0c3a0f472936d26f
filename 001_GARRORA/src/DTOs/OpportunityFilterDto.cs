namespace GARRORA.DTOs;

/// <summary>Query params bound to filter the opportunity grid.</summary>
public record OpportunityFilterDto(
    string? Search = null,
    string? Stage = null,
    Guid? PartnerOrgId = null,
    Guid? AssignedSalesRepId = null,
    int Page = 1,
    int PageSize = 10,
    string SortBy = "ExpectedCloseDate",
    bool SortDescending = false
);
