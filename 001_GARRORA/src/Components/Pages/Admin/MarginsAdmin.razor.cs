/*
 * Admin page that lists margin rules and lets an administrator add one through a dialog. On
 * initialization it fetches the rules from the marketing service. Opening the dialog resets the
 * form to its defaults, and saving builds a request from the form fields, sends it, closes the
 * dialog and reloads the list. Errors from either call appear as error snackbars instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using GARRORA.Services.Organizations;
using GARRORA.Services.Marketing;
using GARRORA.DTOs;

namespace GARRORA.Components.Pages.Admin;

[Route("/admin/margins")]
public partial class MarginsAdmin : ComponentBase
{
    [Inject]
    private IDialogService DialogService { get; set; } = null!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private IOrganizationContextService OrgContext { get; set; } = null!;

    [Inject]
    private IMarketingChannelService MarketingService { get; set; } = null!;

    /// <summary>
    /// Replaced as a whole on each successful load; a failed load leaves the previous list in
    /// place.
    /// </summary>
    private List<MarginRuleDto> _rules = new();
    private bool _isLoading;
    private bool _isSaving;

    private bool _showNewRuleModal;
    private readonly DialogOptions _dialogOptions = new()
    {
        MaxWidth = MaxWidth.Small,
        FullWidth = true,
        CloseButton = true
    };

    // Form fields
    private string _partnerType = "SUB_DEALER";
    private decimal _marginPercent = 20.00m;
    private decimal _sharePercent = 5.00m;
    private int _priority = 2;
    /// <summary>
    /// Nullable because the picker can be cleared; a null start falls back to DateTime.UtcNow when
    /// the rule is saved.
    /// </summary>
    private DateTime? _effectiveFromDate = DateTime.Today;
    /// <summary>
    /// Null means the rule has no end date. A set date is only relabelled as UTC by SpecifyKind, so
    /// its clock value is not shifted.
    /// </summary>
    private DateTime? _effectiveToDate = null;

    protected override async Task OnInitializedAsync()
    {
        await LoadRulesAsync();
    }

    private async Task LoadRulesAsync()
    {
        _isLoading = true;
        try
        {
            _rules = await MarketingService.GetMarginRulesAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading margin rules: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isLoading = false;
        }
    }

    private void OpenNewRuleModal()
    {
        // Resets every field to the same values as the initializers, so a cancelled entry does not
        // carry into the next dialog.
        _partnerType = "SUB_DEALER";
        _marginPercent = 20.00m;
        _sharePercent = 5.00m;
        _priority = 2;
        _effectiveFromDate = DateTime.Today;
        _effectiveToDate = null;
        _showNewRuleModal = true;
    }

    private async Task SaveRuleAsync()
    {
        _isSaving = true;
        try
        {
            // Tier is derived from the partner type: MAIN_DEALER gives level 1, PRIORITY_DEALER
            // level 2, RESELLER level 4, REFERRAL_PARTNER level 5 and every other category level 3.
            // Adding a category to the dialog means adding it here too.
            var request = new SaveMarginRuleRequest(
                null, 
                _partnerType,
                null,
                _partnerType == "MAIN_DEALER" ? 1 : _partnerType == "PRIORITY_DEALER" ? 2 : _partnerType == "RESELLER" ? 4 : _partnerType == "REFERRAL_PARTNER" ? 5 : 3,
                _marginPercent,
                _sharePercent,
                _priority,
                DateTime.SpecifyKind(_effectiveFromDate ?? DateTime.UtcNow, DateTimeKind.Utc),
                _effectiveToDate.HasValue ? DateTime.SpecifyKind(_effectiveToDate.Value, DateTimeKind.Utc) : null,
                true
            );

            await MarketingService.SaveMarginRuleAsync(request);
            Snackbar.Add("Commercial rule saved successfully.", Severity.Success);
            // Closed only after a successful save; on failure the dialog stays open with the
            // entered values.
            _showNewRuleModal = false;
            // Reloads so the list shows the rule as the service stored it.
            await LoadRulesAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error saving rule: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs even when the save throws, so the saving state never stays set.
            _isSaving = false;
        }
    }
}
