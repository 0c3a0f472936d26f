/*
 * Immutable records carrying registry list filters and paging in, and one page of compliance jobs
 * out.
 */
namespace GARRORA.DTOs;
/// <summary>
/// Every filter defaults to null, and paging defaults to page 1 with 10 items.
/// </summary>
public record ComplianceRegistryFilterDto(string? Search = null, string? Status = null, string? CategoryCode = null, string? FinancialYearCode = null, DateTime? DueDateFrom = null, DateTime? DueDateTo = null, int Page = 1, int PageSize = 10);
public record ComplianceRegistryListResultDto(List<ComplianceJobDto> Items, int TotalCount, int Page, int PageSize);
