using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using GARRORA.Services.Marketing;
using GARRORA.Services.Organizations;
using GARRORA.DTOs;

namespace GARRORA.Components.Pages.Marketing
{
    /// <summary>
    /// Marketing & Channel Dashboard code-behind.
    /// Displays aggregated CRM pipelines, dealer hierarchy metrics,
    /// quota achievements, and statutory compliance distributions.
    /// </summary>
    [Route("/marketing/dashboard")]
    public partial class MarketingDashboard
    {
        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
        [Inject] private IMarketingChannelService MarketingService { get; set; } = default!;

        private bool _isLoading = true;
        private MarketingDashboardKpisDto? _kpis;

        /// <summary>
        /// Starts with _isLoading true so the spinner shows until the first load completes.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadDashboardDataAsync();
        }

        private async Task LoadDashboardDataAsync()
        {
            _isLoading = true;
            try
            {
                // A null organization context passes a null id through to the service rather than
                // skipping the load; the platform admin sees the whole channel.
                var orgId = OrgContext.HasRole("PLATFORM_ADMIN") ? null : OrgContext.CurrentContext?.OrganizationId;
                _kpis = await MarketingService.GetMarketingDashboardKpisAsync(orgId);
            }
            catch (Exception ex)
            {
                // On failure _kpis keeps its previous value, so a failed refresh leaves the last
                // loaded figures on screen.
                Snackbar.Add($"Error loading marketing dashboard: {ex.Message}", Severity.Error);
            }
            finally
            {
                // Clearing the flag in finally re-enables the Refresh button even when loading
                // throws.
                _isLoading = false;
            }
        }
    }
}
