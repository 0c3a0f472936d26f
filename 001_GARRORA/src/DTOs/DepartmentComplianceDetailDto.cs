/*
 * Immutable records that carry a compliance step with its approval details and nested task list,
 * where each task in turn carries its own evidence items.
 */
namespace GARRORA.DTOs;

/// <summary>
/// Approval fields are nullable, and TotalTasks and CompletedTasks are stored values, not computed
/// from Tasks.
/// </summary>
public record ComplianceStepDetailDto(
    Guid Id,
    int StepOrder,
    string Title,
    string Status,
    bool RequiresApproval,
    int? RequiredApprovalLevelRank,
    Guid? ApprovedByUserId,
    string? ApprovedByUserName,
    DateTime? ApprovedAt,
    string? ApprovalRemarks,
    int TotalTasks,
    int CompletedTasks,
    List<ComplianceTaskDetailDto> Tasks);

/// <summary>
/// StepId links each task back to its owning step.
/// </summary>
public record ComplianceTaskDetailDto(
    Guid Id,
    Guid StepId,
    int TaskOrder,
    string Title,
    string? Description,
    string Status,
    string VisibilityScope,
    DateTime? DueDate,
    Guid? AssignedUserId,
    string? AssignedUserName,
    string? AssignedDepartmentName,
    int EvidenceCount,
    List<TaskEvidenceDto> EvidenceItems);
