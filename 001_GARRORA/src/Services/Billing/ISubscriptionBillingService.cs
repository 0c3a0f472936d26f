/*
 * Manages subscription plans and each organization's current subscription, including feature
 * checks and per-feature quotas. It also handles checkout, cancellation, invoice listing and
 * detail, an admin-wide subscription list, and expiry alerts. Feature access and quotas are keyed
 * by a string feature code. Checkout and cancellation record the acting user.
 */
using GARRORA.DTOs;

namespace GARRORA.Services.Billing;

public interface ISubscriptionBillingService
{
    Task<List<SubscriptionPlanDto>> GetAllPlansAsync(bool includeInactive = false);
    Task<SubscriptionPlanDto?> GetPlanByIdAsync(Guid planId);
    Task<SubscriptionPlanDto?> SavePlanAsync(SaveSubscriptionPlanRequest request);
    Task<bool> TogglePlanStatusAsync(Guid planId);

    Task<OrganizationSubscriptionDetailDto?> GetOrganizationSubscriptionAsync(Guid organizationId);
    Task<bool> CanUseFeatureAsync(Guid organizationId, string featureCode);
    Task<long> GetRemainingQuotaAsync(Guid organizationId, string featureCode);
    /// <summary>
    /// Adds deltaUsage to the usage for this feature code, the same code that
    /// GetRemainingQuotaAsync reads.
    /// </summary>
    Task RecordQuotaUsageAsync(Guid organizationId, string featureCode, long deltaUsage);

    Task<CheckoutResultDto> CheckoutSubscriptionAsync(Guid organizationId, Guid userId, CheckoutSubscriptionRequest request);
    Task<bool> CancelSubscriptionAsync(Guid organizationId, Guid userId, string? reason);

    Task<PagedResultDto<InvoiceListItemDto>> GetInvoicesAsync(InvoiceFilterDto filter);
    Task<InvoiceDetailDto?> GetInvoiceDetailAsync(Guid invoiceId, Guid organizationId, bool isPlatformAdmin);

    Task<PagedResultDto<AdminOrganizationSubscriptionItemDto>> GetAdminSubscriptionsAsync(AdminOrganizationSubscriptionFilterDto filter);
    Task CheckAndDispatchExpiryAlertsAsync();
}
