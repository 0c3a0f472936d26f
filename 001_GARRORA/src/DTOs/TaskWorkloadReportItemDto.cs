/*
 * Immutable report row for one task, tying it to its job, client, step and assigned staff.
 */
namespace GARRORA.DTOs;

/// <summary>
/// DueDate is nullable, so a row can describe a task with no due date.
/// </summary>
public record TaskWorkloadReportItemDto(
    Guid TaskId,
    Guid JobId,
    string TaskTitle,
    string ClientLegalName,
    string ComplianceCode,
    string StepTitle,
    string Status,
    DateTime? DueDate,
    string AssignedStaffName,
    string DepartmentName,
    int EvidenceCount,
    bool IsOverdue);
