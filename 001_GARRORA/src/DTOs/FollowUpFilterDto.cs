namespace GARRORA.DTOs;

/// <summary>Query params bound to filter the follow-up grid.</summary>
public record FollowUpFilterDto(
    string? Search = null,
    bool? IsCompleted = null,
    bool? IsOverdueOnly = null,
    Guid? SalesRepId = null,
    int Page = 1,
    int PageSize = 10,
    string SortBy = "NextFollowUpDate",
    bool SortDescending = false
);
