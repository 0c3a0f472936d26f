/*
 * Positional records carry compliance dashboard data: totals of jobs by status with completion and
 * on-time rates, one row per due or overdue job, and the same counts for each client.
 */
namespace GARRORA.DTOs;

public record ComplianceStatusSummaryDto(
    int TotalJobs,
    int CompletedJobs,
    int InProgressJobs,
    int PendingJobs,
    int OverdueJobs,
    int CancelledJobs,
    decimal CompletionRatePercentage,
    decimal OnTimeFilingRatePercentage
);

/// <summary>
/// IsOverdue is a separate flag, so the sign of DaysRemainingOrOverdue is not the only overdue
/// signal.
/// </summary>
public record ComplianceDueOverdueItemDto(
    Guid JobId,
    string ClientLegalName,
    string ComplianceCode,
    string ComplianceTitle,
    string CategoryName,
    string? PeriodCode,
    string FinancialYearCode,
    DateTime DueDate,
    string Status,
    string AssignedStaffName,
    int DaysRemainingOrOverdue,
    bool IsOverdue,
    bool RequiresApproval,
    string? ApprovalStatus
);

/// <summary>
/// PAN and GSTIN are nullable, so a client may lack either.
/// </summary>
public record ClientComplianceSummaryDto(
    Guid ClientOrgId,
    string ClientLegalName,
    string? ClientPan,
    string? ClientGstin,
    int TotalJobs,
    int CompletedJobs,
    int InProgressJobs,
    int PendingJobs,
    int OverdueJobs,
    decimal PerformancePercentage
);
