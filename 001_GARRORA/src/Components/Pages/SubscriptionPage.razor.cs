/*
 * Shows the signed-in organization's subscription and the available plans, and offers checkout and
 * cancellation. Anonymous visitors are sent to login. Both actions end by calling LoadAsync, so
 * the page always shows the stored state after a change. _canManage is recomputed from the current
 * roles each time it is read.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using GARRORA.Components.Common;
using GARRORA.DTOs;
using GARRORA.Services.Billing;
using GARRORA.Services.Organizations;

namespace GARRORA.Components.Pages;

public partial class SubscriptionPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private ISubscriptionBillingService BillingService { get; set; } = default!;

    private OrganizationSubscriptionDetailDto? _sub;
    private List<SubscriptionPlanDto> _plans = new();
    private bool _isCancelling;
    /// <summary>
    /// An expression-bodied property, so the role check runs again on every read.
    /// </summary>
    private bool _canManage => OrgContext.HasRole("CA_PARTNER") || OrgContext.HasRole("CLIENT_ADMIN");

    protected override async Task OnInitializedAsync()
    {
        if (!OrgContext.IsAuthenticated)
        {
            Nav.NavigateTo("/login");
            return;
        }

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // The subscription loads before the plans; if it throws, _plans is not refreshed.
            _sub = await BillingService.GetOrganizationSubscriptionAsync(OrgContext.CurrentContext!.OrganizationId);
            _plans = await BillingService.GetAllPlansAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading subscription: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// The dialog takes the payment through the billing service's checkout, which records the paid
    /// invoice, its payment and the subscription; the page only reloads afterwards.
    /// </summary>
    private async Task OpenCheckoutAsync()
    {
        var parameters = new DialogParameters<PlanCheckoutDialog> { { x => x.Plans, _plans } };
        var dialog = await DialogService.ShowAsync<PlanCheckoutDialog>("Checkout", parameters, new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });
        var result = await dialog.Result;
        // A null result or a cancelled dialog skips the reload.
        if (result is { Canceled: false }) await LoadAsync();
    }

    private async Task CancelAsync()
    {
        // The comparison with true means that closing the box (null) aborts, and so does choosing
        // Keep.
        if (await DialogService.ShowMessageBox("Cancel Subscription", $"Cancel the {_sub?.PlanName} subscription now?", yesText: "Cancel Subscription", cancelText: "Keep") != true) return;
        _isCancelling = true;
        try
        {
            var ctx = OrgContext.CurrentContext!;
            // A false result means nothing was cancelled and shows a warning; the page reloads in
            // both cases.
            if (await BillingService.CancelSubscriptionAsync(ctx.OrganizationId, ctx.UserId, "Cancelled from the subscription page."))
                Snackbar.Add("Subscription cancelled.", Severity.Success);
            else
                Snackbar.Add("There is no active subscription to cancel.", Severity.Warning);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error cancelling subscription: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Re-enables the cancel action after success or failure.
            _isCancelling = false;
        }
    }
}
