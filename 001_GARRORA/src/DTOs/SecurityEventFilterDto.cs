/*
 * Optional security-event filters plus paging and sorting, defaulting to page 1, ten per page,
 * sorted by CreatedAt descending.
 */
namespace GARRORA.DTOs;

public record SecurityEventFilterDto(
    string? Search = null,
    string? EventType = null,
    Guid? UserId = null,
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    int Page = 1,
    int PageSize = 10,
    string SortBy = "CreatedAt",
    bool SortDescending = true
);
