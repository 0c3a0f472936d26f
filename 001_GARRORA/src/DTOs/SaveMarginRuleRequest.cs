namespace GARRORA.DTOs;

/// <summary>
/// Carries a margin rule's settings, including priority and effective dates; Id, PlanId and
/// EffectiveTo may be null.
/// </summary>
public record SaveMarginRuleRequest(
    Guid? Id,
    string PartnerTypeCode,
    Guid? PlanId,
    int HierarchyLevel,
    decimal MarginPercent,
    decimal SharePercent,
    int RulePriority,
    DateTime EffectiveFrom,
    DateTime? EffectiveTo,
    bool IsActive
);
