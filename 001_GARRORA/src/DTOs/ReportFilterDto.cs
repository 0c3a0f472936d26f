namespace GARRORA.DTOs;

/// <summary>
/// Filters shared by the report queries. Page is 1-based.
/// </summary>
public record ReportFilterDto(
    Guid? FinancialYearId = null,
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    Guid? ClientOrgId = null,
    Guid? CategoryId = null,
    Guid? StaffUserId = null,
    string? ClientSearch = null,
    string? State = null,
    string? Status = null,
    bool? HasGstin = null,
    string? Search = null,
    int Page = 1,
    int PageSize = 25,
    string? SortBy = null,
    bool SortDescending = false);

/// <summary>
/// One page of report rows; TotalCount counts every match, not just Items.
/// </summary>
public record PagedReportResultDto<T>(
    List<T> Items,
    int TotalCount,
    int Page,
    int PageSize);
