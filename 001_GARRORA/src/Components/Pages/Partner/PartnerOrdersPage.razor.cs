/*
 * Lists partner licence orders and places new ones. The platform admin sees every partner's orders
 * and chooses the partner when ordering. A user whose organization has an active partner profile
 * sees and orders only for that organization, and anyone else is sent away. The order dialog loads
 * plans, the partner list (admin only) and customers taken from converted leads, and it recomputes
 * the amount from the plan's dealer annual price and the key count. Placing an order reloads the
 * list and then shows the new order's keys.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using GARRORA.DTOs;
using GARRORA.Services.Billing;
using GARRORA.Services.Marketing;
using GARRORA.Services.Organizations;

namespace GARRORA.Components.Pages.Partner;

public partial class PartnerOrdersPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IMarketingChannelService MarketingService { get; set; } = default!;
    [Inject] private ISubscriptionBillingService BillingService { get; set; } = default!;

    private readonly DialogOptions _dialogOptions = new() { MaxWidth = MaxWidth.Small, FullWidth = true, CloseButton = true };

    /// <summary>
    /// Null for the platform admin, who sees every partner; otherwise the signed-in partner
    /// organization, whose own orders are shown and placed.
    /// </summary>
    private Guid? _partnerOrgId;
    /// <summary>
    /// _isSaving is set only while PlaceOrderAsync runs.
    /// </summary>
    private bool _isLoading = true, _isSaving;
    private List<PartnerOrderListItemDto> _orders = new();
    private string _search = "";
    /// <summary>
    /// The order whose licence keys are in _keys.
    /// </summary>
    private PartnerOrderListItemDto? _keysOrder;
    private List<LicenseKeyDto> _keys = new();

    // Order dialog
    private bool _showOrderDialog;
    private List<PartnerListItemDto> _partners = new();
    /// <summary>
    /// Customer organizations from converted leads, kept unique by Id.
    /// </summary>
    private List<(Guid Id, string Name)> _customers = new();
    private List<SubscriptionPlanDto> _plans = new();
    private Guid? _orderPartnerId, _orderCustomerId, _orderPlanId;
    private int _orderKeyCount = 1;
    private decimal _orderAmount;

    protected override async Task OnInitializedAsync()
    {
        if (!OrgContext.IsAuthenticated)
        {
            Nav.NavigateTo("/login");
            return;
        }

        if (!OrgContext.HasRole("PLATFORM_ADMIN"))
        {
            var orgId = OrgContext.CurrentContext!.OrganizationId;
            // The property pattern fails both when no profile comes back and when the profile is
            // inactive, so either case redirects.
            if (await MarketingService.GetPartnerProfileAsync(orgId) is not { IsActive: true })
            {
                Nav.NavigateTo("/ca/dashboard");
                return;
            }
            _partnerOrgId = orgId;
        }

        // Runs for both admins and active partners, after _partnerOrgId has been set or left null.
        await LoadOrdersAsync();
    }

    private async Task LoadOrdersAsync()
    {
        _isLoading = true;
        try
        {
            // A null _partnerOrgId leaves the partner filter off, so the admin gets all partners'
            // orders, up to one page of 100.
            _orders = (await MarketingService.GetPartnerOrdersPagedAsync(new PartnerOrderFilterDto(Search: _search, PartnerOrgId: _partnerOrgId, PageSize: 100))).Items;
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading orders: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isLoading = false;
        }
    }

    private async Task OnSearchChanged(string value)
    {
        _search = value;
        await LoadOrdersAsync();
    }

    private async Task ShowKeysAsync(PartnerOrderListItemDto order)
    {
        // The order is set before the keys arrive, so until the call finishes the previous order's
        // keys remain in _keys.
        _keysOrder = order;
        _keys = await MarketingService.GetLicenseKeysAsync(order.Id);
    }

    private async Task OpenOrderDialogAsync()
    {
        try
        {
            _plans = await BillingService.GetAllPlansAsync();
            // Only the admin picks a partner. A partner user's orders always go to _partnerOrgId.
            if (_partnerOrgId == null)
            {
                _partners = (await MarketingService.GetPartnersPagedAsync(new PartnerFilterDto(IsActive: true, PageSize: 100))).Items;
            }

            // Customers are the organizations that the partner's leads were converted into.
            var converted = await MarketingService.GetLeadsPagedAsync(new LeadFilterDto(Status: "CONVERTED", PartnerOrgId: _partnerOrgId, PageSize: 100));
            _customers.Clear();
            foreach (var lead in converted.Items)
            {
                // Makes one detail call per converted lead. Leads without a converted organization
                // are skipped, a repeat organization is added once, and the lead's own name is
                // used when the detail has none.
                var detail = await MarketingService.GetLeadDetailAsync(lead.Id);
                if (detail?.ConvertedToOrganizationId is Guid id && _customers.All(c => c.Id != id))
                    _customers.Add((id, detail.ConvertedToOrganizationName ?? lead.OrganizationName));
            }

            // The chained assignment clears all three selections after the lists load, so every
            // opening starts empty.
            _orderPartnerId = _orderCustomerId = _orderPlanId = null;
            _orderKeyCount = 1;
            _orderAmount = 0;
            _showOrderDialog = true;
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error preparing the order form: {ex.Message}", Severity.Error);
        }
    }

    private void OnPlanChanged(Guid? planId)
    {
        _orderPlanId = planId;
        // The amount is the plan's dealer annual price times the key count: a 3999 price with 2
        // keys gives 7998. An unknown or cleared plan gives 0.
        _orderAmount = (_plans.FirstOrDefault(p => p.Id == planId)?.DealerAnnualPriceInr ?? 0) * _orderKeyCount;
    }

    private void OnKeyCountChanged(int count)
    {
        _orderKeyCount = count;
        // Uses the plan already selected, so changing the key count alone reprices the order.
        _orderAmount = (_plans.FirstOrDefault(p => p.Id == _orderPlanId)?.DealerAnnualPriceInr ?? 0) * count;
    }

    private async Task PlaceOrderAsync()
    {
        _isSaving = true;
        try
        {
            // The partner is the signed-in organization, or the admin's choice. A user id goes in
            // the third argument only for partner users and is null for the admin. The user id is
            // also passed as the acting user. A missing customer or plan throws on .Value and ends
            // in the error snackbar.
            var order = await MarketingService.CreatePartnerOrderAsync(new CreatePartnerOrderRequest(
                (_partnerOrgId ?? _orderPartnerId)!.Value, _orderCustomerId!.Value,
                _partnerOrgId != null ? OrgContext.CurrentContext!.UserId : null,
                _orderPlanId!.Value, _orderKeyCount, _orderAmount), OrgContext.CurrentContext!.UserId);
            Snackbar.Add($"Order {order!.OrderNumber} placed: {order.LicenseKeyCount} licence key(s) issued.", Severity.Success);
            _showOrderDialog = false;
            await LoadOrdersAsync();
            // The created order is passed on directly, so its keys show without searching the
            // reloaded list.
            await ShowKeysAsync(order);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error placing order: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Re-enables saving whether the order succeeded or failed.
            _isSaving = false;
        }
    }
}
