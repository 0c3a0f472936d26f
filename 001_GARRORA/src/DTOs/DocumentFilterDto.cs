/*
 * Holds the criteria for a paged, sorted document list. By default it sorts by UploadedAt
 * descending and asks for page 1 of 10 items.
 */
namespace GARRORA.DTOs;

public record DocumentFilterDto(
    string? Search = null,
    Guid? ClientId = null,
    Guid? FinancialYearId = null,
    string? Classification = "ALL",
    string? Status = "ALL",
    string? ProviderType = null,
    string? SortBy = "UploadedAt",
    bool SortDescending = true,
    int Page = 1,
    int PageSize = 10
);
