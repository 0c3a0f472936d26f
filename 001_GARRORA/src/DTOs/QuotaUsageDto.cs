namespace GARRORA.DTOs;

/// <summary>
/// Represents usage statistics for a specific feature quota.
/// </summary>
public record QuotaUsageDto(
    string FeatureCode,
    string FeatureName,
    long CurrentUsage,
    long Limit,
    double UsagePercentage
);
