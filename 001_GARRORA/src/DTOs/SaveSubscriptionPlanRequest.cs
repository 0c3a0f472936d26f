/*
 * Immutable request record holding a plan's code, name, four prices, two flags and its feature
 * list, each entry a SavePlanFeatureRequest.
 */
using System;
using System.Collections.Generic;

namespace GARRORA.DTOs;

public record SaveSubscriptionPlanRequest(
    Guid? Id,
    string PlanCode,
    string PlanName,
    decimal MonthlyPriceInr,
    decimal AnnualPriceInr,
    decimal DealerMonthlyPriceInr,
    decimal DealerAnnualPriceInr,
    bool HasOnlineDatabaseOption,
    bool IsActive,
    List<SavePlanFeatureRequest> Features);
