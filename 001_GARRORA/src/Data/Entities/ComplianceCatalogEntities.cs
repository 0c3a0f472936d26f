/*
 * Catalog of compliance obligations. Categories group definitions. A definition has rules with
 * field criteria, schedules with integer day settings, and versioned templates. A template's
 * ordered steps list evidence requirements, and templates record the ComplianceJob rows made from
 * them. Rule outcomes are logged per organization and optional financial year, and assignment
 * policies name an optional default assignee. Definitions, rules and schedules have a nullable
 * OrganizationId, while AssignmentPolicy's is required.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace GARRORA.Data.Entities;

[Table("compliance_categories")]
public class ComplianceCategory
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public ICollection<ComplianceDefinition> Definitions { get; set; } = new List<ComplianceDefinition>();
}

[Table("compliance_definitions")]
public class ComplianceDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Nullable, so a definition can exist with no owning organization.
    /// </summary>
    public Guid? OrganizationId { get; set; }
    public Guid CategoryId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Frequency and DefaultFrequency are separate values, and both start as "MONTHLY".
    /// </summary>
    public string Frequency { get; set; } = "MONTHLY";
    public string DefaultFrequency { get; set; } = "MONTHLY";
    public bool IsStatutory { get; set; } = true;
    public bool IsActive { get; set; } = true;
    public string? JurisdictionState { get; set; }
    public string? SectionReference { get; set; }
    /// <summary>
    /// Each end of the range is optional. Nothing here checks that EffectiveFrom comes before
    /// EffectiveTo.
    /// </summary>
    public DateTime? EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public ComplianceCategory Category { get; set; } = null!;
    public ICollection<ComplianceRule> Rules { get; set; } = new List<ComplianceRule>();
    public ICollection<ComplianceSchedule> Schedules { get; set; } = new List<ComplianceSchedule>();
    public ICollection<ComplianceTemplate> Templates { get; set; } = new List<ComplianceTemplate>();
}

[Table("compliance_templates")]
public class ComplianceTemplate
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ComplianceDefinitionId { get; set; }
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Every new template claims version 1 and current. The code that saves templates must raise
    /// the number and clear IsCurrentVersion on older versions.
    /// </summary>
    public int VersionNumber { get; set; } = 1;
    public bool IsCurrentVersion { get; set; } = true;
    /// <summary>
    /// Has no default. An unset value stays DateTime.MinValue.
    /// </summary>
    public DateTime EffectiveFrom { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public ComplianceDefinition ComplianceDefinition { get; set; } = null!;
    public ICollection<TemplateStep> TemplateSteps { get; set; } = new List<TemplateStep>();
    public ICollection<ComplianceJob> InstantiatedJobs { get; set; } = new List<ComplianceJob>();
}

[Table("template_steps")]
public class TemplateStep
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TemplateId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Orders the steps within a template. An unset value is 0, and nothing here keeps the values
    /// unique.
    /// </summary>
    public int StepSequence { get; set; }
    public bool RequiresApproval { get; set; }
    /// <summary>
    /// Nullable and not tied to RequiresApproval, so a step can have a rank without needing
    /// approval, or the other way round.
    /// </summary>
    public int? RequiredApprovalLevelRank { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public ComplianceTemplate Template { get; set; } = null!;
    public ICollection<TemplateEvidenceRequirement> EvidenceRequirements { get; set; } = new List<TemplateEvidenceRequirement>();
}

[Table("TemplateEvidenceRequirements")]
public class TemplateEvidenceRequirement
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TemplateStepId { get; set; }
    public string EvidenceName { get; set; } = string.Empty;
    public string? ExpectedClassification { get; set; }
    /// <summary>
    /// Each requirement is mandatory unless this flag is cleared.
    /// </summary>
    public bool IsMandatory { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

[Table("ComplianceRules")]
public class ComplianceRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? OrganizationId { get; set; }
    public Guid ComplianceDefinitionId { get; set; }
    public string RuleCode { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public ComplianceDefinition ComplianceDefinition { get; set; } = null!;
    public ICollection<RuleCriteria> Criteria { get; set; } = new List<RuleCriteria>();
}

[Table("RuleCriteria")]
public class RuleCriteria
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid RuleId { get; set; }
    /// <summary>
    /// A criterion is three pieces of plain text: a field name, an operator and a target value.
    /// This class does not parse or evaluate them.
    /// </summary>
    public string FieldName { get; set; } = string.Empty;
    public string Operator { get; set; } = string.Empty;
    public string TargetValue { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public ComplianceRule Rule { get; set; } = null!;
}

[Table("RuleEvaluationLogs")]
public class RuleEvaluationLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid RuleId { get; set; }
    public Guid? FinancialYearId { get; set; }
    /// <summary>
    /// Stores whether a rule applied, with an optional reason. EvaluatedAt has no default and must
    /// be set.
    /// </summary>
    public bool IsApplicableResult { get; set; }
    public string? EvaluationReason { get; set; }
    public DateTime EvaluatedAt { get; set; }
}

[Table("ComplianceSchedules")]
public class ComplianceSchedule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? OrganizationId { get; set; }
    public Guid ComplianceDefinitionId { get; set; }
    public string ScheduleName { get; set; } = string.Empty;
    /// <summary>
    /// Plain integers with no range check, so zero or negative values are stored as given.
    /// </summary>
    public int DueDayOffset { get; set; }
    public int ReminderDaysBeforeDue { get; set; }
    public int EscalationDaysOverdue { get; set; }
    /// <summary>
    /// Only a flag. No holiday calendar or date arithmetic is part of this class.
    /// </summary>
    public bool AdjustForHolidays { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public ComplianceDefinition ComplianceDefinition { get; set; } = null!;
}

[Table("AssignmentPolicies")]
public class AssignmentPolicy
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// The definition and department filters are optional, and so is the assignee, which can be
    /// left null.
    /// </summary>
    public Guid? ComplianceDefinitionId { get; set; }
    public Guid? DepartmentId { get; set; }
    public Guid? DefaultAssigneeUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
