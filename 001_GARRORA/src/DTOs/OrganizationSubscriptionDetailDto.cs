namespace GARRORA.DTOs;

/// <summary>
/// Granular subscription information for a specific organization, including computed metrics.
/// </summary>
public record OrganizationSubscriptionDetailDto(
    Guid SubscriptionId,
    Guid OrganizationId,
    string OrganizationName,
    string OrgTypeCode,
    Guid PlanId,
    string PlanCode,
    string PlanName,
    decimal MonthlyPriceInr,
    decimal AnnualPriceInr,
    string Status,
    DateTime StartDate,
    DateTime EndDate,
    int DaysRemaining,
    bool IsExpiringSoon,
    bool IsExpired,
    List<FeatureEntitlementDto> Features,
    List<QuotaUsageDto> Quotas
);
