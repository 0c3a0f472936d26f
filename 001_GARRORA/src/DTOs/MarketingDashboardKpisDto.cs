/*
 * Positional record of marketing dashboard figures: lead, opportunity, customer and partner
 * counts, decimal revenue, margin, commission and incentive amounts, and a target-achieved
 * percentage.
 */
namespace GARRORA.DTOs;

public record MarketingDashboardKpisDto(
    int TotalLeads,
    int NewLeadsCount,
    int QualifiedLeadsCount,
    int OpenOpportunitiesCount,
    decimal PipelineValueInr,
    int ConvertedCustomersCount,
    int ActivePartnersCount,
    int TotalPartnerOrders,
    decimal TotalPartnerRevenueInr,
    decimal GrossMarginEarnedInr,
    decimal GrossCommissionEarnedInr,
    decimal CommissionPendingInr,
    decimal TargetAchievedPercent,
    decimal TotalIncentivesEarnedInr);
