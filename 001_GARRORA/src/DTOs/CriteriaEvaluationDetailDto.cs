namespace GARRORA.DTOs;

/// <summary>
/// A self-documenting breakdown of a single criteria condition evaluation.
/// Provides the field name, operator, the expected target value, the actual
/// client value, a boolean met-state flag, and a human-readable explanation
/// string.
/// </summary>
public record CriteriaEvaluationDetailDto(
    string FieldName,
    string Operator,
    string? TargetValue,
    string? ActualClientValue,
    bool IsMet,
    string EvaluationExplanation);
