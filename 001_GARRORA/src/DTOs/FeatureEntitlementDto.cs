namespace GARRORA.DTOs;

/// <summary>
/// Represents a single feature entitlement for an organization.
/// </summary>
public record FeatureEntitlementDto(
    string FeatureCode,
    string FeatureName,
    bool IsAllowed,
    long QuotaValue,
    long CurrentUsage,
    string FormattedStatus
);
