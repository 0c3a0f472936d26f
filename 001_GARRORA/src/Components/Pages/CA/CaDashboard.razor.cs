/*
 * Sends anonymous users to /login and loads nothing for users without CA_PARTNER or CA_STAFF. For
 * everyone else it fetches one DashboardSummaryDto for the current organization from
 * IComplianceService and reports any error in a snackbar.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using GARRORA.DTOs;
using GARRORA.Services;
using GARRORA.Services.Organizations;

namespace GARRORA.Components.Pages.CA;

/// <summary>
/// Landing page for CA partners and staff: the firm's compliance counts and its upcoming and
/// recently changed filing jobs.
/// </summary>
public partial class CaDashboard : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IComplianceService ComplianceService { get; set; } = default!;

    private bool _isLoading = true;
    private DashboardSummaryDto? _summary;

    protected override async Task OnInitializedAsync()
    {
        if (!OrgContext.IsAuthenticated)
        {
            Nav.NavigateTo("/login");
            return;
        }
        // Users without a CA role stay on the page, but no summary is requested for them.
        if (!OrgContext.HasRole("CA_PARTNER") && !OrgContext.HasRole("CA_STAFF")) return;

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _isLoading = true;
        try
        {
            // The organization comes from the signed-in context, so the summary covers only that
            // firm.
            _summary = await ComplianceService.GetCaDashboardSummaryAsync(OrgContext.CurrentContext!.OrganizationId);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading dashboard: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Cleared even after an error, so the page leaves its loading state with _summary
            // still null.
            _isLoading = false;
        }
    }
}
