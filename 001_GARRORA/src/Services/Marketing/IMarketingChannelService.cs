/*
 * Declares the marketing and partner channel contract in the nine numbered groups marked below.
 * Each paged list takes its own filter DTO and returns PagedResultDto. Most saves return the saved
 * item as a nullable value. The exceptions are follow-ups, which return a non-null DTO, and
 * partner profiles, which return a bool. Lead conversion, follow-up saves and partner order
 * creation also take the acting user's id.
 */
using GARRORA.DTOs;

namespace GARRORA.Services.Marketing;

public interface IMarketingChannelService
{
    // 1. Dashboard KPI metrics
    Task<MarketingDashboardKpisDto> GetMarketingDashboardKpisAsync(Guid? partnerOrgId = null);

    // 2. Leads management
    Task<PagedResultDto<LeadListItemDto>> GetLeadsPagedAsync(LeadFilterDto filter);
    Task<LeadDetailDto?> GetLeadDetailAsync(Guid leadId);
    Task<LeadDetailDto?> SaveLeadAsync(SaveLeadRequest request);
    Task<bool> UpdateLeadStatusAsync(Guid leadId, string newStatus);
    /// <summary>
    /// Returns a result DTO that is not nullable, unlike the lead lookup and save calls.
    /// </summary>
    Task<ConvertLeadResultDto> ConvertLeadAsync(ConvertLeadRequest request, Guid userId);

    // 3. Follow-ups
    Task<PagedResultDto<LeadFollowUpDto>> GetFollowUpsPagedAsync(FollowUpFilterDto filter);
    Task<LeadFollowUpDto> SaveFollowUpAsync(SaveFollowUpRequest request, Guid currentUserId);
    /// <summary>
    /// Takes only the follow-up id, with no target state.
    /// </summary>
    Task<bool> ToggleFollowUpCompleteAsync(Guid followUpId);

    // 4. Opportunities pipeline
    Task<PagedResultDto<OpportunityListItemDto>> GetOpportunitiesPagedAsync(OpportunityFilterDto filter);
    Task<OpportunityListItemDto?> SaveOpportunityAsync(SaveOpportunityRequest request);

    // 5. Partners management
    Task<PagedResultDto<PartnerListItemDto>> GetPartnersPagedAsync(PartnerFilterDto filter);
    Task<PartnerListItemDto?> GetPartnerProfileAsync(Guid organizationId);
    /// <summary>
    /// Saving is keyed by the request, while the matching lookup takes an organization id.
    /// </summary>
    Task<bool> SavePartnerProfileAsync(SavePartnerProfileRequest request);
    Task<List<PartnerTypeDefinitionDto>> GetPartnerTypesAsync();

    // 6. License Orders & Credentials
    Task<PagedResultDto<PartnerOrderListItemDto>> GetPartnerOrdersPagedAsync(PartnerOrderFilterDto filter);
    Task<PartnerOrderListItemDto?> CreatePartnerOrderAsync(CreatePartnerOrderRequest request, Guid currentUserId);
    /// <summary>
    /// Both filters are optional, so keys can be listed by order, by customer organization, by both
    /// or by neither.
    /// </summary>
    Task<List<LicenseKeyDto>> GetLicenseKeysAsync(Guid? partnerOrderId = null, Guid? customerOrgId = null);

    // 7. Margin Rules & Engine
    Task<List<MarginRuleDto>> GetMarginRulesAsync();
    Task<MarginRuleDto?> SaveMarginRuleAsync(SaveMarginRuleRequest request);
    /// <summary>
    /// The plan id, partner type code and hierarchy level select the rule inputs, and the
    /// transaction date is optional. The result is nullable, so a call may return no breakdown.
    /// </summary>
    Task<MarginCalculationBreakdownDto?> CalculateMarginAsync(decimal saleAmount, Guid planId, string partnerTypeCode, int hierarchyLevel, DateTime? transactionDate = null);

    // 8. Commissions Ledger
    Task<PagedResultDto<CommissionListItemDto>> GetCommissionsPagedAsync(CommissionFilterDto filter);
    /// <summary>
    /// The status is a free string, as it is for lead status updates.
    /// </summary>
    Task<bool> UpdateCommissionStatusAsync(Guid commissionId, string status);

    // 9. Targets & Incentives
    Task<List<TargetDefinitionDto>> GetTargetsAsync(Guid? partnerOrgId = null, Guid? staffUserId = null);
    Task<TargetDefinitionDto?> SaveTargetAsync(SaveTargetDefinitionRequest request);
    Task<List<IncentiveRuleDto>> GetIncentiveRulesAsync();
    Task<IncentiveRuleDto?> SaveIncentiveRuleAsync(SaveIncentiveRuleRequest request);
}
