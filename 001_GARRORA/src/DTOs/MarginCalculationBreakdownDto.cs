namespace GARRORA.DTOs;

/// <summary>
/// Carries a margin calculation's figures: applied rate, gross margin, up-line share, net partner
/// margin, and explanation text.
/// </summary>
public record MarginCalculationBreakdownDto(
    decimal SaleAmount,
    string AppliedPartnerType,
    int HierarchyLevel,
    decimal AppliedRatePercent,
    decimal GrossMarginAmount,
    decimal UpLineSharePercent,
    decimal UpLineShareAmount,
    decimal NetPartnerMarginAmount,
    string ExplanationBasis
);
