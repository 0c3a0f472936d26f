/*
 * Carries calendar queries and their results as immutable records: one holds paging, sorting and
 * optional narrowing criteria, the other describes one client's compliance deadline with its task
 * progress and due-date state.
 */
namespace GARRORA.DTOs;

/// <summary>
/// SortBy defaults to the text "DueDate" through nameof, so renaming that CalendarItemDto property
/// keeps this default in step.
/// </summary>
public record CalendarFilterDto(
    int Page = 1,
    int PageSize = 10,
    string? Search = null,
    string SortBy = nameof(CalendarItemDto.DueDate),
    bool SortDescending = false,
    DateTime? StartDate = null,
    DateTime? EndDate = null,
    Guid? ClientOrgId = null,
    string? CategoryCode = null,
    string? Status = null,
    string? FinancialYearCode = null,
    Guid? AssigneeUserId = null,
    bool? OnlyOverdue = null);

/// <summary>
/// ProgressPercentage, IsOverdue and DaysUntilDue are stored values rather than computed from other
/// fields, so each stays as it was when the record was built.
/// </summary>
public record CalendarItemDto(
    Guid Id,
    Guid ClientOrgId,
    string ClientName,
    string? ClientTradeName,
    string? ClientPan,
    string ComplianceCode,
    string ComplianceTitle,
    string CategoryCode,
    string CategoryName,
    string PeriodCode,
    string PeriodName,
    string FinancialYearCode,
    DateTime DueDate,
    string Status,
    int TotalTasks,
    int CompletedTasks,
    int ProgressPercentage,
    string? AssigneeName,
    Guid? AssigneeUserId,
    bool IsOverdue,
    int DaysUntilDue);
