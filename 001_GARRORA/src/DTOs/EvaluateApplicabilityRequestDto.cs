namespace GARRORA.DTOs;

/// <summary>
/// Request payload for evaluating applicability for a financial year.
/// </summary>
public record EvaluateApplicabilityRequestDto(
    Guid ClientOrganizationId,
    Guid FinancialYearId,
    DateTime? AsOfDate = null);
