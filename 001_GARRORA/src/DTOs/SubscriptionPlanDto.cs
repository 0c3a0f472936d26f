/*
 * Immutable record describing a plan with four prices, two flags, a creation time, a nullable
 * update time and its PlanFeatureDto list.
 */
using System;
using System.Collections.Generic;

namespace GARRORA.DTOs;

public record SubscriptionPlanDto(
    Guid Id,
    string PlanCode,
    string PlanName,
    decimal MonthlyPriceInr,
    decimal AnnualPriceInr,
    decimal DealerMonthlyPriceInr,
    decimal DealerAnnualPriceInr,
    bool HasOnlineDatabaseOption,
    bool IsActive,
    DateTime CreatedAt,
    DateTime? UpdatedAt,
    List<PlanFeatureDto> Features);
