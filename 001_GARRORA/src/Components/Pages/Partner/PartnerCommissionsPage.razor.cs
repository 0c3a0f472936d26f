/*
 * Loads commission records into a list when the component initializes and reloads them after a
 * status change. Status updates call the marketing service and, only on a reported success, show a
 * confirmation and refetch. Any exception from either call becomes an error snackbar instead of
 * propagating. The loading flag is set around each fetch.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using GARRORA.DTOs;
using GARRORA.Services.Marketing;
using GARRORA.Services.Organizations;

namespace GARRORA.Components.Pages.Partner;

public partial class PartnerCommissionsPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IMarketingChannelService MarketingService { get; set; } = default!;

    private List<CommissionListItemDto> _commissions = new();
    private bool _isLoading = false;

    protected override async Task OnInitializedAsync()
    {
        await LoadCommissionsAsync();
    }

    private async Task LoadCommissionsAsync()
    {
        _isLoading = true;
        try
        {
            // Every load sends the same fixed filter, so the list only ever shows this single
            // request's Items.
            var result = await MarketingService.GetCommissionsPagedAsync(new CommissionFilterDto(null, null, null, 1, 50, "EarnedAt", true));
            _commissions = result.Items;
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading commission transactions: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs even after an exception, so the loading flag is always cleared.
            _isLoading = false;
        }
    }

    private async Task UpdateStatusAsync(Guid id, string status)
    {
        try
        {
            var success = await MarketingService.UpdateCommissionStatusAsync(id, status);
            // A false result shows no message and keeps the current list unchanged.
            if (success)
            {
                Snackbar.Add($"Commission marked as {status}.", Severity.Success);
                await LoadCommissionsAsync();
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error updating status: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Matching ignores case, so "paid" becomes "PAID" and maps to Success; any unlisted status
    /// falls to Default.
    /// </summary>
    private Color GetStatusColor(string status) => status.ToUpperInvariant() switch
    {
        "PENDING" or "CALCULATED" => Color.Warning,
        "APPROVED" => Color.Info,
        "PAID" => Color.Success,
        _ => Color.Default
    };
}
