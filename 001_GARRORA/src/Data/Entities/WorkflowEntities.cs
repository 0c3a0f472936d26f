/*
 * Entity classes for compliance work arranged as a job that holds steps, each step holding tasks,
 * along with dependencies between tasks, task reassignment history, evidence documents attached to
 * tasks, and a log of status changes. A job is tied to an owning and a controlling organization, a
 * compliance definition and a financial year, and optionally to a period and a template version.
 * Status on jobs, steps and tasks is free text that starts at "PENDING", and
 * WorkflowStateTransition rows keep the from and to values of each recorded change.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace GARRORA.Data.Entities;

[Table("compliance_jobs")]
public class ComplianceJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Owning and controlling organizations are separate required Guids, each with its own
    /// navigation, so a job can belong to one organization while another controls it.
    /// </summary>
    public Guid OwningOrganizationId { get; set; }
    public Guid ControllingOrganizationId { get; set; }
    public Guid ComplianceDefinitionId { get; set; }
    public Guid FinancialYearId { get; set; }
    public Guid? PeriodId { get; set; }
    public Guid? TemplateVersionId { get; set; }
    public string Status { get; set; } = "PENDING";
    public DateTime DueDate { get; set; }
    /// <summary>
    /// StatutoryExtendedDueDate is nullable and is kept beside DueDate rather than replacing it, so
    /// both dates stay available.
    /// </summary>
    public DateTime? StatutoryExtendedDueDate { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? RiskLevel { get; set; }
    public string? DisclosureLevel { get; set; }
    public string? UdinNumber { get; set; }
    public string? FilingAcknowledgmentNumber { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
    public Organization OwningOrganization { get; set; } = null!;
    public Organization ControllingOrganization { get; set; } = null!;
    public ComplianceDefinition ComplianceDefinition { get; set; } = null!;
    public FinancialYear FinancialYear { get; set; } = null!;
    public CompliancePeriod? Period { get; set; }
    public ComplianceTemplate? TemplateVersion { get; set; }
    public ICollection<ComplianceStep> Steps { get; set; } = new List<ComplianceStep>();
    public ICollection<WorkflowStateTransition> StateTransitions { get; set; } = new List<WorkflowStateTransition>();
}

[Table("compliance_steps")]
public class ComplianceStep
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid JobId { get; set; }
    public Guid? TemplateStepId { get; set; }
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// ICollection gives no ordering guarantee, so code that needs steps in sequence has to sort by
    /// StepOrder. TaskOrder plays the same role for tasks.
    /// </summary>
    public int StepOrder { get; set; }
    public string Status { get; set; } = "PENDING";
    /// <summary>
    /// RequiresApproval and RequiredApprovalLevelRank are separate fields. ApprovedByUserId and
    /// ApprovedAt stay null until something records an approval.
    /// </summary>
    public bool RequiresApproval { get; set; }
    public int? RequiredApprovalLevelRank { get; set; }
    public Guid? ApprovedByUserId { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public ComplianceJob Job { get; set; } = null!;
    public User? ApprovedByUser { get; set; }
    public ICollection<ComplianceTask> Tasks { get; set; } = new List<ComplianceTask>();
}

[Table("compliance_tasks")]
public class ComplianceTask
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid StepId { get; set; }
    /// <summary>
    /// FinancialYearId is nullable on tasks even though ComplianceJob requires one.
    /// </summary>
    public Guid? FinancialYearId { get; set; }
    public Guid? AssignedUserId { get; set; }
    public Guid? AssignedDepartmentId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Status { get; set; } = "PENDING";
    public DateTime? DueDate { get; set; }
    public int TaskOrder { get; set; }
    /// <summary>
    /// New tasks default to the visibility value "INTERNAL_ONLY".
    /// </summary>
    public string VisibilityScope { get; set; } = "INTERNAL_ONLY";
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public ComplianceStep Step { get; set; } = null!;
    public User? AssignedUser { get; set; }
    public Department? AssignedDepartment { get; set; }
    public ICollection<TaskEvidence> EvidenceItems { get; set; } = new List<TaskEvidence>();
    public ICollection<TaskAssignmentHistory> AssignmentHistories { get; set; } = new List<TaskAssignmentHistory>();
}

[Table("task_dependencies")]
public class TaskDependency
{
    /// <summary>
    /// Each row is one dependency edge from TaskId to DependsOnTaskId, with no navigation
    /// properties. A task with several prerequisites has several rows.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TaskId { get; set; }
    public Guid DependsOnTaskId { get; set; }
}

[Table("TaskAssignmentHistories")]
public class TaskAssignmentHistory
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TaskId { get; set; }
    /// <summary>
    /// From and To users are nullable, so a history row can record a move from no user or to no
    /// user.
    /// </summary>
    public Guid? FromUserId { get; set; }
    public Guid? ToUserId { get; set; }
    public Guid? AssignedByUserId { get; set; }
    public string? Reason { get; set; }
    public DateTime TransitionedAt { get; set; }
    public ComplianceTask Task { get; set; } = null!;
}

[Table("task_evidence")]
public class TaskEvidence
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TaskId { get; set; }
    /// <summary>
    /// DocumentId is required. IsVerified starts false, and the verifier, time and remarks stay
    /// null until they are set.
    /// </summary>
    public Guid DocumentId { get; set; }
    public bool IsVerified { get; set; }
    public Guid? VerifiedByUserId { get; set; }
    public DateTime? VerifiedAt { get; set; }
    public string? VerificationRemarks { get; set; }
    public DateTime UploadedAt { get; set; }
    public ComplianceTask Task { get; set; } = null!;
    public DocumentMetadata Document { get; set; } = null!;
    public User? VerifiedByUser { get; set; }
}

[Table("WorkflowStateTransitions")]
public class WorkflowStateTransition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid JobId { get; set; }
    /// <summary>
    /// StepId is nullable, so a transition can be recorded for the job without a step. FromStatus
    /// is nullable, so a row can have no earlier status.
    /// </summary>
    public Guid? StepId { get; set; }
    public string? FromStatus { get; set; }
    public string ToStatus { get; set; } = string.Empty;
    public string? Remarks { get; set; }
    public Guid? TransitionedByUserId { get; set; }
    public DateTime TransitionedAt { get; set; }
    public User? TransitionedByUser { get; set; }
    public ComplianceJob Job { get; set; } = null!;
}
