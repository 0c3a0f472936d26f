/*
 * Two positional records: the input for creating a compliance task, and a job summary with client,
 * period, status and task counts.
 */
using System;

namespace GARRORA.DTOs
{
    /// <summary>
    /// The due date and the assignee are nullable, so a task can be created without either.
    /// </summary>
    public record CreateComplianceTaskDto(
        string Title,
        string Description,
        int TaskOrder,
        DateTime? DueDate,
        string VisibilityScope,
        Guid? AssignedUserId
    );

    public record ComplianceJobDto(
        Guid Id,
        string ClientName,
        string ClientPan,
        string ComplianceCode,
        string ComplianceTitle,
        string PeriodCode,
        DateTime DueDate,
        string Status,
        int TotalTasks,
        int CompletedTasks,
        string AssignedLeadUser,
        string FinancialYearCode
    );
}
