/*
 * Immutable record shapes for compliance template steps and their evidence requirements. Detail
 * records link each item to its parent by id, while save records take an optional Id and nest
 * their evidence inside each step.
 */
namespace GARRORA.DTOs;

public record TemplateStepDetailDto(
    Guid Id,
    Guid TemplateId,
    int StepSequence,
    string Title,
    string? Description,
    bool RequiresApproval,
    int? RequiredApprovalLevelRank,
    List<TemplateEvidenceRequirementDto> EvidenceRequirements
);

public record TemplateEvidenceRequirementDto(
    Guid Id,
    Guid TemplateStepId,
    string EvidenceName,
    string ExpectedClassification,
    bool IsMandatory
);

public record SaveTemplateStepDto(
    Guid? Id,
    int StepSequence,
    string Title,
    string? Description,
    bool RequiresApproval,
    int? RequiredApprovalLevelRank,
    List<SaveTemplateEvidenceDto> EvidenceRequirements
);

public record SaveTemplateEvidenceDto(
    Guid? Id,
    string EvidenceName,
    string ExpectedClassification,
    bool IsMandatory
);

/// <summary>
/// Bundles a full step list with the definition id, title and start date. Records compare by value,
/// but the nested lists compare by reference, so two copies with equal steps in separate lists are
/// not equal.
/// </summary>
public record CreateNewTemplateVersionDto(
    Guid ComplianceDefinitionId,
    string Title,
    DateTime EffectiveFrom,
    List<SaveTemplateStepDto> Steps
);
