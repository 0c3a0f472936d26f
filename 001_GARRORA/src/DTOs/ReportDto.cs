/*
 * Declares three positional records, each a flat report row for subscriptions, lead pipeline or
 * partner commissions; their properties are init-only and equality compares values.
 */
namespace GARRORA.DTOs;

public record SubscriptionReportItemDto(    
    Guid SubscriptionId,
    string OrganizationLegalName,
    string PlanName,
    string Status,
    string BillingCycle,
    DateTime StartsAt,      
    DateTime CurrentPeriodEnd,
    bool AutoRenew);

/// <summary>
/// EstimatedValueInr is nullable, so a lead without an estimate holds null, not zero.
/// </summary>
public record LeadPipelineReportItemDto(
    Guid LeadId, string ContactName, string CompanyName, string LeadSource,
    string Status, string AssignedSalesRepName, decimal? EstimatedValueInr,
    string OpportunityStage, DateTime CreatedAt);

/// <summary>
/// Commission, TDS and net payable are stored as given; nothing here derives one from another.
/// </summary>
public record PartnerCommissionReportItemDto(
    Guid OrderId, string OrderNumber, string PartnerName, string PartnerType,
    string PlanName, decimal OrderAmountInr, decimal MarginPercentage,
    decimal CommissionAmountInr, decimal TdsDeductedInr, decimal NetPayableInr,
    string PaymentStatus, DateTime OrderDate);
