/*
 * Two positional records with value equality hold one incentive rule's fields. The save request
 * matches the read shape field for field, except that its Id is nullable.
 */
namespace GARRORA.DTOs;

public record IncentiveRuleDto(
    Guid Id,
    string BeneficiaryType,
    string MetricType,
    decimal MinAchievementPercent,
    decimal MaxAchievementPercent,
    decimal IncentiveAmountInr,
    decimal IncentivePercent,
    DateTime EffectiveFrom,
    DateTime? EffectiveTo,
    bool IsActive);

public record SaveIncentiveRuleRequest(
    Guid? Id,
    string BeneficiaryType,
    string MetricType,
    decimal MinAchievementPercent,
    decimal MaxAchievementPercent,
    decimal IncentiveAmountInr,
    decimal IncentivePercent,
    DateTime EffectiveFrom,
    DateTime? EffectiveTo,
    bool IsActive);
