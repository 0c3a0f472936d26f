namespace GARRORA.DTOs;

/// <summary>
/// A single per-question evaluation result item. Represents the full
/// breakdown of whether a specific question definition applies to the
/// client and why.
///
/// Includes per-criteria condition details, matching template info, and
/// the human-readable reason summary.
/// </summary>
public record RuleEvaluationResultItemDto(
    Guid DefinitionId,
    string DefinitionCode,
    string DefinitionTitle,
    string? CategoryCode,
    string? Frequency,
    bool IsApplicable,
    string ReasonSummary,
    List<CriteriaEvaluationDetailDto> CriteriaEvaluations,
    Guid? MatchingTemplateId,
    int? TemplateVersionNumber,
    bool HasActiveSchedule,
    int DueDayOffset);
