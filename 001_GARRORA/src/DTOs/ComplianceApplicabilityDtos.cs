namespace GARRORA.DTOs;

/// <summary>
/// Which compliance definitions apply to one client in one financial year, and why.
/// </summary>
public record ApplicabilityEvaluationSummaryDto(
    Guid ClientOrganizationId,
    string ClientLegalName,
    string ClientPan,
    string? ClientGstin,
    string ClientEntityTypeName,
    decimal? AnnualTurnoverInr,
    string? EmployeeCountBracket,
    bool HasGst,
    bool IsCompositionScheme,
    bool HasPf,
    bool HasEsi,
    bool HasTds,
    bool HasPt,
    string? State,
    Guid FinancialYearId,
    string FinancialYearCode,
    DateTime EvaluatedAt,
    int TotalEvaluated,
    int ApplicableCount,
    int InapplicableCount,
    List<RuleEvaluationResultItemDto> Results);

/// <summary>
/// Creates compliance jobs for the selected definitions of one client and financial year.
/// </summary>
public record BatchGenerateComplianceJobsRequestDto(
    Guid ControllingOrganizationId,
    Guid ClientOrganizationId,
    Guid FinancialYearId,
    List<Guid> SelectedDefinitionIds);

/// <summary>
/// How many jobs a batch created and skipped as already existing, with a message for each.
/// </summary>
public record BatchGenerateComplianceJobsResultDto(
    int JobsCreated,
    int JobsSkippedAlreadyExisting,
    List<string> Messages);
