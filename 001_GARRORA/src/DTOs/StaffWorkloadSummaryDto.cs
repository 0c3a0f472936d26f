/*
 * Positional record holding one staff member's identity, department, role, task counts by status
 * and pending approval steps.
 */
namespace GARRORA.DTOs;

public record StaffWorkloadSummaryDto(
    Guid StaffUserId,
    string StaffName,
    string StaffEmail,
    string DepartmentName,
    string RoleName,
    int TotalAssignedTasks,
    int CompletedTasks,
    int InProgressTasks,
    int PendingTasks,
    int OverdueTasks,
    int PendingApprovalSteps);
