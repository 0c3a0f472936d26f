using Microsoft.AspNetCore.Components;
using MudBlazor;
using GARRORA.Services.Organizations;
using GARRORA.Services.Billing;
using GARRORA.DTOs;

namespace GARRORA.Components.Common;

public partial class PlanCheckoutDialog
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private ISubscriptionBillingService BillingService { get; set; } = default!;

    [CascadingParameter] public IMudDialogInstance MudDialog { get; set; } = default!;

    private bool _isAnnual = true;
    private string _selectedPlanCode = "PROFESSIONAL";
    private bool _isProcessing = false;

    /// <summary>
    /// The active plans from the billing service, passed in by the subscription page.
    /// </summary>
    [Parameter] public List<SubscriptionPlanDto> Plans { get; set; } = new();

    /// <summary>
    /// The amount charged: the plan's price for the cycle plus 18% GST, as the checkout computes it.
    /// </summary>
    private decimal GetCurrentSelectedPrice()
    {
        var plan = Plans.FirstOrDefault(x => x.PlanCode == _selectedPlanCode);
        var price = plan == null ? 0m : _isAnnual ? plan.AnnualPriceInr : plan.MonthlyPriceInr;
        return price + Math.Round(price * 0.18m, 2);
    }

    private void Cancel() => MudDialog.Cancel();

    private async Task HandleRazorpayCheckout()
    {
        // Disables the pay, cancel and close buttons until the finally block resets it, which
        // blocks a second concurrent payment from repeated clicks.
        _isProcessing = true;
        try
        {
            // The billing service charges through the gateway once and records the paid invoice,
            // its payment and the subscription.
            var currentOrg = OrgContext.CurrentContext!;
            var plan = Plans.First(x => x.PlanCode == _selectedPlanCode);
            var result = await BillingService.CheckoutSubscriptionAsync(currentOrg.OrganizationId, currentOrg.UserId,
                new CheckoutSubscriptionRequest(plan.Id, _isAnnual ? "ANNUAL" : "MONTHLY", "RAZORPAY_CHECKOUT"));

            if (result.Success)
            {
                Snackbar.Add($"Payment Successful! Razorpay Txn: {result.GatewayTransactionId}. Invoice {result.InvoiceNumber}: subscription activated!", Severity.Success);
                // The dialog closes only on success, passing the checkout result to the caller; on
                // failure or exception it stays open so the user can retry.
                MudDialog.Close(DialogResult.Ok(result));
            }
            else
            {
                Snackbar.Add($"Payment failed: {result.Message}", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Checkout error: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isProcessing = false;
        }
    }
}
