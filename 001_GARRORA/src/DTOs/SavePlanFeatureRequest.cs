/*
 * Positional record pairing a feature code with a quota value for saving.
 */
namespace GARRORA.DTOs;

public record SavePlanFeatureRequest(
    string FeatureCode,
    long QuotaValue);
