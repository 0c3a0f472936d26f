/*
 * Record shapes for compliance rules and their field criteria: a read-side summary that nests
 * criteria and copies the parent definition's code and title, plus save-side records for create
 * and edit forms.
 */
namespace GARRORA.DTOs;

/// <summary>
/// CriteriaCount is a separate field from Criteria, so nothing in the record keeps the two equal.
/// </summary>
public record ComplianceRuleSummaryDto(
    Guid Id,
    Guid ComplianceDefinitionId,
    string ComplianceDefinitionCode,
    string ComplianceDefinitionTitle,
    string RuleCode,
    string? Description,
    bool IsActive,
    DateTime? EffectiveFrom,
    DateTime? EffectiveTo,
    int CriteriaCount,
    List<RuleCriteriaDto> Criteria,
    DateTime CreatedAt
);

public record RuleCriteriaDto(
    Guid Id,
    Guid RuleId,
    string FieldName,
    string Operator,
    string TargetValue
);

// For create/edit forms
public record SaveComplianceRuleDto(
    Guid? Id,
    Guid ComplianceDefinitionId,
    Guid? OrganizationId,
    string RuleCode,
    string? Description,
    bool IsActive,
    DateTime? EffectiveFrom,
    DateTime? EffectiveTo,
    List<SaveRuleCriteriaDto> Criteria
);

/// <summary>
/// Has no RuleId; nesting inside SaveComplianceRuleDto ties each criterion to its rule.
/// </summary>
public record SaveRuleCriteriaDto(
    Guid? Id,       // null = new criteria, non-null = update existing
    string FieldName,
    string Operator,
    string TargetValue
);
