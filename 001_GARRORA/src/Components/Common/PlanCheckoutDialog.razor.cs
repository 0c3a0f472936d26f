using Microsoft.AspNetCore.Components;
using MudBlazor;
using GARRORA.Services.Organizations;
using GARRORA.Services.Billing;

namespace GARRORA.Components.Common;

public partial class PlanCheckoutDialog
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private ISubscriptionPaymentGateway PaymentGateway { get; set; } = default!;

    [CascadingParameter] public IMudDialogInstance MudDialog { get; set; } = default!;

    private bool _isAnnual = true;
    private string _selectedPlanCode = "PRO";
    private bool _isProcessing = false;

    /// <summary>
    /// Annual prices are ten times monthly, e.g. 999 gives 9990, which is the "2 free months" in
    /// the toggle label.
    /// </summary>
    private List<PlanItem> _plans = new()
    {
        new PlanItem("STARTER", "Starter Solo", 999, 9990, "Solo practice with fast offline local database.", 1, 1, "Offline Only", false, false, false),
        new PlanItem("PRO", "Professional Hybrid", 2499, 24990, "Growing CA practices with multi-device sync.", 5, 5, "Hourly & On Exit", true, true, true),
        new PlanItem("ENTERPRISE", "Enterprise Real-Time", 5999, 59990, "Large practices needing live bidirectional sync & Android app.", 25, 25, "Continuous Real-Time", true, true, false)
    };

    public record PlanItem(string Code, string Name, int MonthlyPriceInr, int AnnualPriceInr, string Description, int MaxUsers, int MaxDevices, string SyncMode, bool CloudDb, bool MobileApp, bool IsPopular);

    private int GetCurrentSelectedPrice()
    {
        // If no plan matches the selected code, the second entry (PRO) is used, so the price is
        // never zero; this relies on _plans keeping at least two entries in this order.
        var plan = _plans.FirstOrDefault(x => x.Code == _selectedPlanCode) ?? _plans[1];
        return _isAnnual ? plan.AnnualPriceInr : plan.MonthlyPriceInr;
    }

    private void Cancel() => MudDialog.Cancel();

    private async Task HandleRazorpayCheckout()
    {
        // Disables the pay, cancel and close buttons until the finally block resets it, which
        // blocks a second concurrent payment from repeated clicks.
        _isProcessing = true;
        try
        {
            var currentOrg = OrgContext.CurrentContext;
            // With no current organization, a new random id and fixed fallback name and email are
            // sent, so that payment is not tied to any existing organization.
            Guid orgId = currentOrg?.OrganizationId ?? Guid.NewGuid();
            string orgName = currentOrg?.OrganizationName ?? "GARRORA Practice";
            string orgEmail = currentOrg?.Email ?? "billing@practice-billing.example";
            int amountInr = GetCurrentSelectedPrice();

            var request = new GatewayPaymentRequest(
                orgId,
                orgName,
                orgEmail,
                amountInr,
                "INR",
                $"GARRORA {_selectedPlanCode} License ({(_isAnnual ? "Annual" : "Monthly")})",
                "RAZORPAY_CHECKOUT",
                "/billing"
            );

            var result = await PaymentGateway.ProcessPaymentAsync(request);

            if (result.Success)
            {
                Snackbar.Add($"Payment Successful! Razorpay Txn: {result.TransactionId}. License activated successfully!", Severity.Success);
                // The dialog closes only on success, passing the gateway result to the caller; on
                // failure or exception it stays open so the user can retry.
                MudDialog.Close(DialogResult.Ok(result));
            }
            else
            {
                Snackbar.Add($"Payment failed: {result.ErrorMessage}", Severity.Error);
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
