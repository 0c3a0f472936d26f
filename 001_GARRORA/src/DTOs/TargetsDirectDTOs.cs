/*
 * Immutable positional records carry commission rows, target rows and a target save request as
 * plain data, with no logic.
 */
namespace GARRORA.DTOs;

public record CommissionListItemDto(
    Guid Id,
    string PartnerOrgName,
    string OrderNumber,
    string FinancialYearCode,
    decimal GrossCommissionInr,
    decimal TdsDeductionInr,
    decimal NetPayoutInr,
    string Status,
    DateTime EarnedAt,
    DateTime? PaidAt);

/// <summary>
/// AchievementPercentage is stored as given, not derived here from TargetValue and AchievedValue;
/// partner and staff fields may be null.
/// </summary>
public record TargetDefinitionDto(
    Guid Id,
    Guid? PartnerOrgId,
    string? PartnerOrgName,
    Guid? StaffUserId,
    string? StaffUserName,
    string TargetPeriod,
    string PeriodCode,
    string TargetMetric,
    decimal TargetValue,
    decimal AchievedValue,
    decimal AchievementPercentage,
    string Status,
    DateTime CreatedAt);

/// <summary>
/// Unlike the target row, this request takes a required FinancialYearId, and its Id may be null.
/// </summary>
public record SaveTargetDefinitionRequest(
    Guid? Id,
    Guid? PartnerOrgId,
    Guid? StaffUserId,
    Guid FinancialYearId,
    string TargetPeriod,
    string PeriodCode,
    string TargetMetric,
    decimal TargetValue);
