/*
 * Lets only PLATFORM_ADMIN users manage sales leads and opportunities. Anyone else goes to the CA
 * dashboard, or to /login when not signed in. Initialization loads up to 100 partners and all
 * plans for the dialog choices, and continues after an error there to load leads and
 * opportunities. Selecting a lead stores its detail in _lead, which the status, follow-up, convert
 * and opportunity actions all rely on. Each of those actions then selects the lead again and
 * reloads the affected list. Search and status filters apply to leads only.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using GARRORA.DTOs;
using GARRORA.Services.Billing;
using GARRORA.Services.Marketing;
using GARRORA.Services.Organizations;

namespace GARRORA.Components.Pages.Marketing;

public partial class LeadsPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IMarketingChannelService MarketingService { get; set; } = default!;
    [Inject] private ISubscriptionBillingService BillingService { get; set; } = default!;

    /// <summary>
    /// Fixed option lists for the status, source and stage selectors.
    /// </summary>
    private static readonly string[] LeadStatuses = ["NEW", "QUALIFIED", "LOST"];
    private static readonly string[] LeadSources = ["WEBSITE", "REFERRAL", "PARTNER", "EVENT", "OTHER"];
    private static readonly string[] OpportunityStages = ["PROSPECTING", "WON", "LOST"];
    private readonly DialogOptions _dialogOptions = new() { MaxWidth = MaxWidth.Small, FullWidth = true, CloseButton = true };

    private bool _isLoading = true;
    private List<LeadListItemDto> _leads = new();
    private int _totalLeads;
    private List<OpportunityListItemDto> _opportunities = new();
    private List<PartnerListItemDto> _partners = new();
    private List<SubscriptionPlanDto> _plans = new();
    private string _search = "";
    /// <summary>
    /// "ALL" is passed to the service as the status filter unchanged.
    /// </summary>
    private string _statusFilter = "ALL";

    private LeadDetailDto? _lead;
    /// <summary>
    /// The status chosen in the detail panel. It is reset to the lead's own status on every
    /// selection.
    /// </summary>
    private string _newStatus = "NEW";
    private string? _followUpNotes;
    private DateTime? _followUpNext;

    // Lead dialog
    private bool _showLeadDialog;
    /// <summary>
    /// Null while the dialog creates a lead, otherwise the id of the lead being edited.
    /// </summary>
    private Guid? _editLeadId;
    private string? _contactName, _organizationName, _email, _phone, _notes;
    private string _leadSource = "WEBSITE";
    private Guid? _leadPartnerId;

    // Convert dialog
    private bool _showConvertDialog;
    private string? _convertLegalName, _convertPan, _convertGstin;
    private Guid? _convertPlanId;
    /// <summary>
    /// New conversions default to annual billing.
    /// </summary>
    private string _convertBillingCycle = "ANNUAL";

    // Opportunity dialog
    private bool _showOpportunityDialog;
    private OpportunityListItemDto? _editOpportunity;
    private string? _oppTitle, _oppReason;
    private decimal _oppValue;
    private string _oppStage = "PROSPECTING";
    private Guid? _oppPlanId;
    private DateTime? _oppClose;

    protected override async Task OnInitializedAsync()
    {
        if (!OrgContext.HasRole("PLATFORM_ADMIN"))
        {
            Nav.NavigateTo(OrgContext.IsAuthenticated ? "/ca/dashboard" : "/login");
            return;
        }

        try
        {
            // Only the first 100 partners are offered in the lead dialog.
            _partners = (await MarketingService.GetPartnersPagedAsync(new PartnerFilterDto(PageSize: 100))).Items;
            _plans = await BillingService.GetAllPlansAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading partners and plans: {ex.Message}", Severity.Error);
        }
        // Leads and opportunities load even when partners or plans failed.
        await LoadLeadsAsync();
        await LoadOpportunitiesAsync();
    }

    private async Task LoadLeadsAsync()
    {
        _isLoading = true;
        try
        {
            // At most 100 leads are shown. _totalLeads keeps the full match count.
            var result = await MarketingService.GetLeadsPagedAsync(new LeadFilterDto(Search: _search, Status: _statusFilter, PageSize: 100));
            _leads = result.Items;
            _totalLeads = result.TotalCount;
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading leads: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isLoading = false;
        }
    }

    private async Task LoadOpportunitiesAsync()
    {
        try
        {
            // Not narrowed by the lead search or status filter.
            _opportunities = (await MarketingService.GetOpportunitiesPagedAsync(new OpportunityFilterDto(PageSize: 100))).Items;
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading opportunities: {ex.Message}", Severity.Error);
        }
    }

    private async Task OnSearchChanged(string value)
    {
        _search = value;
        await LoadLeadsAsync();
    }

    private async Task OnStatusFilterChanged(string value)
    {
        _statusFilter = value;
        await LoadLeadsAsync();
    }

    private async Task ResetFiltersAsync()
    {
        _search = "";
        _statusFilter = "ALL";
        await LoadLeadsAsync();
    }

    private async Task SelectLeadAsync(Guid leadId)
    {
        _lead = await MarketingService.GetLeadDetailAsync(leadId);
        // A lead that is not found leaves _lead null and the status selector at NEW.
        _newStatus = _lead?.Status ?? "NEW";
    }

    /// <summary>
    /// Passing null clears every field for a new lead, with WEBSITE as the default source.
    /// </summary>
    private void OpenLeadDialog(LeadDetailDto? lead)
    {
        _editLeadId = lead?.Id;
        _contactName = lead?.ContactName;
        _organizationName = lead?.OrganizationName;
        _email = lead?.Email;
        _phone = lead?.PhoneNumber;
        _notes = lead?.Notes;
        _leadSource = lead?.LeadSource ?? "WEBSITE";
        _leadPartnerId = lead?.PartnerOrgId;
        _showLeadDialog = true;
    }

    private async Task SaveLeadAsync()
    {
        try
        {
            // An edit keeps the status and sales rep from _lead, because the dialog does not
            // change them. _lead must therefore be the lead being edited. A new lead starts as NEW
            // with no rep.
            var saved = await MarketingService.SaveLeadAsync(new SaveLeadRequest(
                _editLeadId, _contactName!, _organizationName!, _email ?? "", _phone ?? "", _leadSource,
                _editLeadId != null ? _lead!.Status : "NEW", _notes, _leadPartnerId, _editLeadId != null ? _lead!.AssignedSalesRepId : null));
            Snackbar.Add("Lead saved.", Severity.Success);
            _showLeadDialog = false;
            _lead = saved;
            // The saved lead becomes the selected one.
            _newStatus = saved?.Status ?? "NEW";
            await LoadLeadsAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error saving lead: {ex.Message}", Severity.Error);
        }
    }

    private async Task UpdateStatusAsync()
    {
        // A false result is reported as a missing lead, and neither the detail nor the list is
        // reloaded.
        if (await MarketingService.UpdateLeadStatusAsync(_lead!.Id, _newStatus))
        {
            Snackbar.Add($"Lead marked {_newStatus}.", Severity.Success);
            await SelectLeadAsync(_lead.Id);
            await LoadLeadsAsync();
        }
        else
        {
            Snackbar.Add("Lead not found.", Severity.Error);
        }
    }

    private async Task AddFollowUpAsync()
    {
        try
        {
            // SpecifyKind marks the picked value as UTC without shifting it, so 10:00 picked is
            // stored as 10:00 UTC.
            DateTime? next = _followUpNext.HasValue ? DateTime.SpecifyKind(_followUpNext.Value, DateTimeKind.Utc) : null;
            // Recorded as happening now, not yet completed, and attributed to the signed-in user.
            await MarketingService.SaveFollowUpAsync(new SaveFollowUpRequest(null, _lead!.Id, _followUpNotes!, DateTime.UtcNow, next, false), OrgContext.CurrentContext!.UserId);
            Snackbar.Add("Follow-up recorded.", Severity.Success);
            _followUpNotes = null;
            _followUpNext = null;
            await SelectLeadAsync(_lead.Id);
            await LoadLeadsAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error saving follow-up: {ex.Message}", Severity.Error);
        }
    }

    private void OpenConvertDialog()
    {
        // The legal name is prefilled from the lead's organization name. Tax ids and plan start
        // empty each time.
        _convertLegalName = _lead!.OrganizationName;
        _convertPan = _convertGstin = null;
        _convertPlanId = null;
        _convertBillingCycle = "ANNUAL";
        _showConvertDialog = true;
    }

    private async Task ConvertLeadAsync()
    {
        try
        {
            // Empty form fields are sent as empty strings.
            var result = await MarketingService.ConvertLeadAsync(new ConvertLeadRequest(
                _lead!.Id, null, _convertLegalName ?? "", _convertPan ?? "", _convertGstin ?? "", _convertPlanId, _convertBillingCycle, ""),
                OrgContext.CurrentContext!.UserId);
            // The result decides the severity, and the dialog closes whether or not conversion
            // succeeded.
            Snackbar.Add(result.Message, result.Success ? Severity.Success : Severity.Error);
            _showConvertDialog = false;
            await SelectLeadAsync(_lead.Id);
            await LoadLeadsAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error converting lead: {ex.Message}", Severity.Error);
        }
    }

    private async Task OpenOpportunityDialog(OpportunityListItemDto? opportunity)
    {
        _editOpportunity = opportunity;
        _oppTitle = opportunity?.Title;
        _oppValue = opportunity?.EstimatedValueInr ?? 0;
        _oppStage = opportunity?.Stage ?? "PROSPECTING";
        // The list item carries the plan's name only, so the plan is found again by name.
        _oppPlanId = _plans.FirstOrDefault(p => p.PlanName == opportunity?.PlanName)?.Id;
        // A new opportunity expects to close 30 days after today's UTC date.
        _oppClose = opportunity?.ExpectedCloseDate ?? DateTime.UtcNow.Date.AddDays(30);
        _oppReason = null;
        // SaveOpportunityAsync takes the lead id, partner and sales rep from _lead. An opportunity
        // of another lead therefore selects that lead first.
        if (opportunity != null && _lead?.Id != opportunity.LeadId)
        {
            await SelectLeadAsync(opportunity.LeadId);
        }
        _showOpportunityDialog = true;
    }

    private async Task SaveOpportunityAsync()
    {
        try
        {
            // A missing close date falls back to today's UTC date.
            var close = DateTime.SpecifyKind(_oppClose ?? DateTime.UtcNow.Date, DateTimeKind.Utc);
            await MarketingService.SaveOpportunityAsync(new SaveOpportunityRequest(
                _editOpportunity?.Id, _lead!.Id, _oppTitle!, _oppValue, _oppStage, _oppPlanId, _lead.PartnerOrgId, _lead.AssignedSalesRepId, close, _oppReason ?? ""));
            Snackbar.Add("Opportunity saved.", Severity.Success);
            _showOpportunityDialog = false;
            await SelectLeadAsync(_lead.Id);
            // Only opportunities are reloaded, since saving one does not change the lead list.
            await LoadOpportunitiesAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error saving opportunity: {ex.Message}", Severity.Error);
        }
    }
}
