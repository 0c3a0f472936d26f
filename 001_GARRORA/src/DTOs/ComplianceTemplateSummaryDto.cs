/*
 * Immutable summary of one template version of a compliance definition, with the parent's code and
 * title and its step and job counts.
 */
namespace GARRORA.DTOs;

public record ComplianceTemplateSummaryDto(
    Guid Id,
    Guid ComplianceDefinitionId,
    string ComplianceDefinitionCode,
    string ComplianceDefinitionTitle,
    int VersionNumber,
    string Title,
    bool IsCurrentVersion,
    DateTime EffectiveFrom,
    int StepCount,
    int InstantiatedJobCount,
    DateTime CreatedAt);
