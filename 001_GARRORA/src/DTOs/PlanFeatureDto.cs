/*
 * Immutable record carrying one plan feature's quota value and its display strings.
 */
using System;

namespace GARRORA.DTOs;

public record PlanFeatureDto(
    Guid Id,
    Guid PlanId,
    string FeatureCode,
    long QuotaValue,
    string FeatureName,
    string FormattedLimit);
