/*
 * Runs the platform-admin page that lists partner profiles and maintains partner profiles, sales
 * targets and incentive rules. Non-admins are redirected before anything loads. The list reloads
 * whenever the search text or type filter changes. Each of the three dialogs keeps its inputs in
 * the fields below and is shown by a flag. An open method loads or resets those fields, and a save
 * method builds a request from them, closes the dialog only on success and reloads the list it
 * affected. Every failure is reported through the snackbar instead of being thrown.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using GARRORA.DTOs;
using GARRORA.Services.Admin;
using GARRORA.Services.Marketing;
using GARRORA.Services.Organizations;

namespace GARRORA.Components.Pages.Marketing;

public partial class PartnersPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IMarketingChannelService MarketingService { get; set; } = default!;
    [Inject] private IPlatformAdminService AdminService { get; set; } = default!;

    private readonly DialogOptions _dialogOptions = new() { MaxWidth = MaxWidth.Small, FullWidth = true, CloseButton = true };

    /// <summary>
    /// Starts true so the list shows as loading until the first fetch in OnInitializedAsync
    /// finishes.
    /// </summary>
    private bool _isLoading = true;
    private List<PartnerListItemDto> _partners = new();
    private List<PartnerTypeDefinitionDto> _types = new();
    private List<TargetDefinitionDto> _targets = new();
    private List<IncentiveRuleDto> _incentives = new();
    private List<AdminOrgListItemDto> _organizations = new();
    private string _search = "";
    /// <summary>
    /// Sent to the service unchanged, including the literal "ALL", and restored by
    /// ResetFiltersAsync.
    /// </summary>
    private string _typeFilter = "ALL";

    // Profile dialog
    private bool _showProfileDialog, _editingProfile, _profileActive = true;
    private Guid? _profileOrgId, _profileParentId;
    private string _profileType = "SUB_DEALER";
    private string _profileTier = "STANDARD";
    /// <summary>
    /// Placeholder only; OpenProfileDialogAsync always overwrites it before the dialog is shown.
    /// </summary>
    private int _profileLevel = 3;

    // Target dialog
    private bool _showTargetDialog;
    private Guid? _targetPartnerId;
    private string _targetPeriod = "QUARTERLY", _targetMetric = "REVENUE";
    private string? _targetPeriodCode;
    private decimal _targetValue;

    // Incentive dialog
    private bool _showIncentiveDialog;
    private string _incBeneficiary = "PARTNER", _incMetric = "TARGET_ACHIEVEMENT";
    /// <summary>
    /// Starts with a 100–110 range and zero amount and percent, the same values OpenIncentiveDialog
    /// restores on each opening.
    /// </summary>
    private decimal _incMin = 100, _incMax = 110, _incAmount, _incPercent;

    protected override async Task OnInitializedAsync()
    {
        // Authenticated users without the admin role go to the dashboard and anonymous users go to
        // login, and the return skips every load.
        if (!OrgContext.HasRole("PLATFORM_ADMIN"))
        {
            Nav.NavigateTo(OrgContext.IsAuthenticated ? "/ca/dashboard" : "/login");
            return;
        }

        try
        {
            // Partner types load first because the profile dialog takes default hierarchy levels
            // from _types. LoadPartnersAsync catches its own errors, so a failed partner load does
            // not stop targets and incentives. A failure in any other call skips the loads after
            // it and shows one error.
            _types = await MarketingService.GetPartnerTypesAsync();
            await LoadPartnersAsync();
            _targets = await MarketingService.GetTargetsAsync();
            _incentives = await MarketingService.GetIncentiveRulesAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading partners: {ex.Message}", Severity.Error);
        }
    }

    private async Task LoadPartnersAsync()
    {
        _isLoading = true;
        try
        {
            // Asks for one page of up to 100 partners using the current search and type filter,
            // and keeps only the Items of that page.
            _partners = (await MarketingService.GetPartnersPagedAsync(new PartnerFilterDto(Search: _search, PartnerTypeCode: _typeFilter, PageSize: 100))).Items;
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading partners: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Clears the loading flag even when the call fails; on failure _partners keeps the
            // previous list.
            _isLoading = false;
        }
    }

    /// <summary>
    /// Every change of the search text starts a new fetch right away.
    /// </summary>
    private async Task OnSearchChanged(string value)
    {
        _search = value;
        await LoadPartnersAsync();
    }

    private async Task OnTypeFilterChanged(string value)
    {
        _typeFilter = value;
        await LoadPartnersAsync();
    }

    private async Task ResetFiltersAsync()
    {
        _search = "";
        _typeFilter = "ALL";
        await LoadPartnersAsync();
    }

    /// <summary>
    /// A null organizationId opens the dialog to create a profile. The organization list is
    /// refetched on every opening (one page of 100) so the dialog can offer choices.
    /// </summary>
    private async Task OpenProfileDialogAsync(Guid? organizationId)
    {
        try
        {
            _organizations = (await AdminService.GetOrganizationsPagedAsync(new AdminOrgFilterDto(PageSize: 100))).Items;
            var profile = organizationId.HasValue ? await MarketingService.GetPartnerProfileAsync(organizationId.Value) : null;
            // Edit mode is set only when a stored profile exists. An organizationId with no
            // profile still opens in create mode, with that organization preselected.
            _editingProfile = profile != null;
            _profileOrgId = organizationId;
            _profileType = profile?.PartnerTypeCode ?? "SUB_DEALER";
            _profileTier = profile?.TierCode ?? "STANDARD";
            // A stored profile keeps its own level. Otherwise the level is the default of the
            // chosen type: if SUB_DEALER has a default level of 2, the level becomes 2. If that
            // type is not in _types, the level becomes 1.
            _profileLevel = profile?.HierarchyLevel ?? _types.FirstOrDefault(t => t.TypeCode == _profileType)?.DefaultHierarchyLevel ?? 1;
            _profileParentId = profile?.ParentDealerOrgId;
            _profileActive = profile?.IsActive ?? true;
            _showProfileDialog = true;
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading organizations: {ex.Message}", Severity.Error);
        }
    }

    private void OnProfileTypeChanged(string typeCode)
    {
        _profileType = typeCode;
        // If the selected type is not in _types, the level the user already had is kept instead of
        // being reset.
        _profileLevel = _types.FirstOrDefault(t => t.TypeCode == typeCode)?.DefaultHierarchyLevel ?? _profileLevel;
    }

    private async Task SaveProfileAsync()
    {
        try
        {
            // If no organization is selected, _profileOrgId!.Value throws before the call; the
            // catch below reports it and the dialog stays open.
            await MarketingService.SavePartnerProfileAsync(new SavePartnerProfileRequest(
                _profileOrgId!.Value, _profileType, _profileTier, _profileLevel, _profileParentId, _profileActive));
            Snackbar.Add("Partner profile saved.", Severity.Success);
            _showProfileDialog = false;
            await LoadPartnersAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error saving partner profile: {ex.Message}", Severity.Error);
        }
    }

    private void OpenTargetDialog()
    {
        // Clears every target input so each opening starts blank.
        _targetPartnerId = null;
        _targetPeriod = "QUARTERLY";
        _targetPeriodCode = null;
        _targetMetric = "REVENUE";
        _targetValue = 0;
        _showTargetDialog = true;
    }

    private async Task SaveTargetAsync()
    {
        try
        {
            // Uses the financial year of the current context and sends a missing period code as an
            // empty string. Only the target list is refreshed afterwards.
            await MarketingService.SaveTargetAsync(new SaveTargetDefinitionRequest(
                null, _targetPartnerId, null, OrgContext.CurrentContext!.FinancialYearId, _targetPeriod, _targetPeriodCode ?? "", _targetMetric, _targetValue));
            Snackbar.Add("Target saved.", Severity.Success);
            _showTargetDialog = false;
            _targets = await MarketingService.GetTargetsAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error saving target: {ex.Message}", Severity.Error);
        }
    }

    private void OpenIncentiveDialog()
    {
        _incBeneficiary = "PARTNER";
        _incMetric = "TARGET_ACHIEVEMENT";
        (_incMin, _incMax, _incAmount, _incPercent) = (100, 110, 0, 0);
        _showIncentiveDialog = true;
    }

    private async Task SaveIncentiveAsync()
    {
        try
        {
            // The rule is stamped with today's UTC date (time cut to midnight) and the trailing
            // true, and only the incentive list is refreshed afterwards.
            await MarketingService.SaveIncentiveRuleAsync(new SaveIncentiveRuleRequest(
                null, _incBeneficiary, _incMetric, _incMin, _incMax, _incAmount, _incPercent, DateTime.UtcNow.Date, null, true));
            Snackbar.Add("Incentive rule saved.", Severity.Success);
            _showIncentiveDialog = false;
            _incentives = await MarketingService.GetIncentiveRulesAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error saving incentive rule: {ex.Message}", Severity.Error);
        }
    }
}
