/*
 * Exercises subscription billing, invoice PDF layout and licence activation against the shared
 * application fixture. Each test opens its own DI scope and creates fresh firms through TestData.
 * Billing tests call ISubscriptionBillingService directly and then read back the invoices,
 * payments, subscriptions and notifications it wrote. Licence tests render ActivateLicensePage
 * with bUnit, with unregistered services falling back to the test scope, and drive it through
 * helpers that type a key and click buttons on the renderer's thread. OtherMachine wraps the real
 * ISyncService so that one process can register the same key as several devices.
 */
using Bunit;
using GARRORA.Components.Pages.Auth;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Billing;
using GARRORA.Services.Invoicing;
using GARRORA.Services.Marketing;
using GARRORA.Services.Sync;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;
using UglyToad.PdfPig;

namespace GARRORA.Tests;

[Collection("app")]
public class BillingLicenceTests(AppFixture app)
{
    /// <summary>
    /// Creates a CA_PARTNER user and returns the organization behind its membership together with
    /// the user id. SingleAsync throws if the new user has no membership or more than one, so the
    /// firm id returned is unambiguous.
    /// </summary>
    private static async Task<(Guid OrgId, Guid UserId)> AddFirmAsync(GarroraDbContext db)
    {
        var user = await TestData.AddUserAsync(db, TestData.NewEmail(), "Right#Pass1", "CA_PARTNER");
        return (await db.OrganizationMemberships.Where(m => m.UserId == user.Id).Select(m => m.OrganizationId).SingleAsync(), user.Id);
    }

    [Fact]
    public async Task Checkout_RecordsOnePaidInvoiceWithGst_OnePayment_AndExtendsTheRunningSubscription()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var billing = scope.ServiceProvider.GetRequiredService<ISubscriptionBillingService>();
        var (org, user) = await AddFirmAsync(db);
        // The seeded PROFESSIONAL plan is read without tracking and is used only for its id and
        // prices in the expected values.
        var plan = await db.SubscriptionPlans.AsNoTracking().FirstAsync(p => p.PlanCode == "PROFESSIONAL");

        var result = await billing.CheckoutSubscriptionAsync(org, user, new CheckoutSubscriptionRequest(plan.Id, "ANNUAL", "RAZORPAY_CHECKOUT"));

        Assert.True(result.Success);
        var invoice = await db.Invoices.AsNoTracking().Include(i => i.Lines).SingleAsync(i => i.BilledToOrganizationId == org);
        // Worked example: an annual price of 10000 must give a subtotal of 10000 and a tax total
        // of 1800.00, which is 18% rounded to two places. The status is already PAID because
        // checkout records the payment at the same time.
        Assert.Equal(("PAID", plan.AnnualPriceInr, Math.Round(plan.AnnualPriceInr * 0.18m, 2)), (invoice.Status, invoice.SubTotalInr, invoice.TaxTotalInr));
        Assert.Equal(18m, invoice.Lines.Single().TaxRatePercent);
        var payment = await db.Payments.AsNoTracking().SingleAsync(p => p.OrganizationId == org);
        // The payment points at the invoice and carries the tax-inclusive total, not the subtotal.
        Assert.Equal((invoice.Id, invoice.TotalAmountInr), (payment.InvoiceId, payment.AmountInr));
        var firstEnd = (await db.OrganizationSubscriptions.AsNoTracking().SingleAsync(s => s.OrganizationId == org && s.Status == "ACTIVE")).EndDate;

        // A second checkout while the first subscription is ACTIVE. The assertions below expect it
        // to extend that row rather than add another.
        Assert.True((await billing.CheckoutSubscriptionAsync(org, user, new CheckoutSubscriptionRequest(plan.Id, "MONTHLY", "UPI"))).Success);

        var renewed = await db.OrganizationSubscriptions.AsNoTracking().SingleAsync(s => s.OrganizationId == org);
        // Monthly renewal counts 30 days from the previous end date, not from today: an end date a
        // year away moves to a year and 30 days away. SingleAsync with no status filter also
        // proves the org still has exactly one subscription row.
        Assert.Equal(("ACTIVE", firstEnd.AddDays(30)), (renewed.Status, renewed.EndDate));
        // Each checkout issues its own invoice, so there are two invoices but one subscription.
        Assert.Equal(2, await db.Invoices.CountAsync(i => i.BilledToOrganizationId == org));
    }

    [Fact]
    public async Task InvoicePdf_WithThirtyLines_KeepsTheSignatureAboveTheFooterBar()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var invoices = scope.ServiceProvider.GetRequiredService<IInvoiceService>();
        var (org, user) = await AddFirmAsync(db);
        // Thirty lines of quantity 1 at 1000 with 18% tax make the line table long enough to push
        // the signature block down toward the footer.
        var lines = Enumerable.Range(1, 30).Select(i => new CreateInvoiceLineRequest($"Audit service {i}", "998222", 1, 1000, 18)).ToList();
        var invoice = await invoices.CreateInvoiceAsync(new CreateInvoiceRequest(org, "PROFESSIONAL_FEES", DateTime.UtcNow, DateTime.UtcNow.AddDays(15), "Pay in 15 days", "CORPORATE_NAVY", lines), user, org);

        // The created invoice is assumed non-null here, and PdfPig parses the generated bytes.
        using var pdf = PdfDocument.Open(await invoices.GenerateInvoicePdfAsync(invoice!.Id));

        // The footer bar takes the last 35 layout units, about 21 points, of the page.
        var signatory = pdf.GetPage(1).GetWords().Single(w => w.Text == "Signatory");
        // 35 units times 0.595 is about 20.8 points. PDF y values grow upward from the page
        // bottom, so a caption bottom above that value sits clear of the bar. The message reports
        // the actual position when the check fails.
        Assert.True(signatory.BoundingBox.Bottom > 35 * 0.595, $"signature caption at {signatory.BoundingBox.Bottom}");
    }

    [Fact]
    public async Task Cancel_MarksTheActiveSubscriptionCancelled()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var billing = scope.ServiceProvider.GetRequiredService<ISubscriptionBillingService>();
        var (org, user) = await AddFirmAsync(db);
        var plan = await db.SubscriptionPlans.AsNoTracking().FirstAsync(p => p.PlanCode == "STARTER");
        // A monthly STARTER checkout gives the firm an ACTIVE subscription to cancel. Its result
        // is not checked here.
        await billing.CheckoutSubscriptionAsync(org, user, new CheckoutSubscriptionRequest(plan.Id, "MONTHLY", "UPI"));

        Assert.True(await billing.CancelSubscriptionAsync(org, user, "Closing the firm"));

        // After cancellation the subscription is still returned, now with status CANCELLED rather
        // than removed.
        Assert.Equal("CANCELLED", (await billing.GetOrganizationSubscriptionAsync(org)).Status);
        Assert.NotNull((await db.OrganizationSubscriptions.AsNoTracking().SingleAsync(s => s.OrganizationId == org)).CancelledAt);
        // A second cancel has no active subscription to act on and returns false. A null reason is
        // accepted.
        Assert.False(await billing.CancelSubscriptionAsync(org, user, null));
    }

    [Fact]
    public async Task ExpirySweep_MarksAPastSubscriptionExpired_AndRaisesEachAlertOnce()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var billing = scope.ServiceProvider.GetRequiredService<ISubscriptionBillingService>();
        // Adds a template for each alert code only if none exists yet, so runs against the shared
        // database do not duplicate them. They are saved by the SaveChangesAsync below, together
        // with the subscriptions.
        foreach (var code in new[] { "SUBSCRIPTION_EXPIRING", "SUBSCRIPTION_EXPIRED" })
            if (!await db.NotificationTemplates.AnyAsync(t => t.TemplateCode == code))
                db.NotificationTemplates.Add(new NotificationTemplate { TemplateCode = code, Category = "BILLING", TitleTemplate = code + " {{PlanName}}", BodyTemplate = "{{ExpiryDate}}" });
        var plan = await db.SubscriptionPlans.FirstAsync(p => p.PlanCode == "STARTER");
        var (past, _) = await AddFirmAsync(db);
        var (ending, _) = await AddFirmAsync(db);
        // One firm's subscription ended yesterday and the other's ends in three days. The test
        // expects the first to be expired and the second only warned.
        db.OrganizationSubscriptions.AddRange(
            new OrganizationSubscription { OrganizationId = past, PlanId = plan.Id, StartDate = DateTime.UtcNow.AddDays(-31), EndDate = DateTime.UtcNow.AddDays(-1) },
            new OrganizationSubscription { OrganizationId = ending, PlanId = plan.Id, StartDate = DateTime.UtcNow.AddDays(-27), EndDate = DateTime.UtcNow.AddDays(3) });
        await db.SaveChangesAsync();

        await billing.CheckAndDispatchExpiryAlertsAsync();
        // The worker sweeps every minute: a later sweep the same day raises nothing new.
        await db.Notifications.Where(n => n.OrganizationId == ending).ExecuteUpdateAsync(s => s.SetProperty(n => n.CreatedAt, DateTime.UtcNow.Date));
        await billing.CheckAndDispatchExpiryAlertsAsync();

        Assert.Equal("EXPIRED", (await db.OrganizationSubscriptions.AsNoTracking().SingleAsync(s => s.OrganizationId == past)).Status);
        Assert.Equal("ACTIVE", (await db.OrganizationSubscriptions.AsNoTracking().SingleAsync(s => s.OrganizationId == ending)).Status);
        // One notification per firm after two sweeps shows that the second sweep added nothing for
        // either firm.
        Assert.Equal(1, await db.Notifications.CountAsync(n => n.OrganizationId == past));
        Assert.Equal(1, await db.Notifications.CountAsync(n => n.OrganizationId == ending));
    }

    /// <summary>The activation page on a machine whose hardware id is <paramref name="deviceId"/> (null: this machine).</summary>
    private static IRenderedComponent<ActivateLicensePage> RenderPage(BunitContext ctx, AsyncServiceScope scope, string? deviceId = null)
    {
        // Loose mode lets the JS calls made by the MudBlazor components return defaults instead of
        // failing as unplanned.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        // Registered ahead of the fallback, OtherMachine is what the page resolves as
        // ISyncService. It reports deviceId and forwards every other call to the scope's real
        // service.
        if (deviceId != null) ctx.Services.AddSingleton<ISyncService>(new OtherMachine(scope.ServiceProvider.GetRequiredService<ISyncService>(), deviceId));
        // Any service not registered in the bUnit container comes from the test scope, so the page
        // uses the same database and app services as the test's own queries.
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        return ctx.Render<ActivateLicensePage>();
    }

    /// <summary>Finds and clicks on the renderer's thread, so a render that ends the page's loading cannot come in between.</summary>
    private static Task ClickAsync(IRenderedComponent<ActivateLicensePage> page, string selector, string text) =>
        page.InvokeAsync(() => page.FindAll(selector).First(e => e.TextContent.Contains(text)).ClickAsync(new MouseEventArgs()));

    /// <summary>
    /// Sets the key through the input found by its placeholder, on the renderer's thread, then
    /// clicks the activate button. Returns the text of the first MudBlazor alert, or null when none
    /// is shown.
    /// </summary>
    private static async Task<string?> ActivateAsync(IRenderedComponent<ActivateLicensePage> page, string key)
    {
        await page.InvokeAsync(() => page.Find("input[placeholder='SOF-XXXX-XXXX-XXXX']").ChangeAsync(new Microsoft.AspNetCore.Components.ChangeEventArgs { Value = key }));
        await ClickAsync(page, "button", "Activate Software License");
        return page.FindAll(".mud-alert").FirstOrDefault()?.TextContent;
    }

    [Fact]
    public async Task ActivatingAPartnerIssuedKey_RegistersThisDevice_AndPastTheLimitOffersToReplaceAnOldOne()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var marketing = scope.ServiceProvider.GetRequiredService<IMarketingChannelService>();
        // A unique partner type keeps this test's margin rule and partner profile separate from
        // rows left by other runs.
        var type = $"T_{Guid.NewGuid():N}";
        var plan = await db.SubscriptionPlans.AsNoTracking().FirstAsync(p => p.PlanCode == "PROFESSIONAL");
        // A margin rule for that partner type, effective from yesterday, so it already applies to
        // the order placed below.
        await marketing.SaveMarginRuleAsync(new SaveMarginRuleRequest(null, type, null, 1, 20m, 0m, 10, DateTime.UtcNow.AddDays(-1), null, true));
        var (partner, _) = await AddFirmAsync(db);
        var (customer, _) = await AddFirmAsync(db);
        await marketing.SavePartnerProfileAsync(new SavePartnerProfileRequest(partner, type, "STANDARD", 1, null, true));
        // The partner orders one PROFESSIONAL licence for the customer at the dealer annual price,
        // with Guid.Empty as the acting user.
        var order = await marketing.CreatePartnerOrderAsync(new CreatePartnerOrderRequest(partner, customer, null, plan.Id, 1, plan.DealerAnnualPriceInr), Guid.Empty);
        // Single asserts that the one-licence order produced exactly one key.
        var key = (await marketing.GetLicenseKeysAsync(order!.Id)).Single();
        // The real hardware id of this machine, which RenderPage uses when no deviceId is given.
        var thisDevice = scope.ServiceProvider.GetRequiredService<ISyncService>().GetDeviceHardwareId();
        // Devices are ordered by registration time, so the assertions also check which device a
        // replacement removed.
        List<string> Devices() => db.LicenseDevices.AsNoTracking().Where(d => d.LicenseKeyId == key.Id).OrderBy(d => d.RegisteredAt).Select(d => d.DeviceId).ToList();

        await using (var ctx = new BunitContext())
            Assert.Contains("License activated successfully", await ActivateAsync(RenderPage(ctx, scope), key.KeyCode));
        await using (var ctx = new BunitContext())
            await ActivateAsync(RenderPage(ctx, scope, "SOF-DEV-SECOND"), key.KeyCode);
        // Each activation runs in its own bUnit context, and each context registers a different
        // device id against the key.
        Assert.Equal([thisDevice, "SOF-DEV-SECOND"], Devices());

        await using (var ctx = new BunitContext())
        {
            var third = RenderPage(ctx, scope, "SOF-DEV-THIRD");
            // The third device is refused with a message giving the current device count over the
            // plan's MaxDevices, and nothing is registered.
            Assert.Contains($"Maximum device limit (2/{plan.MaxDevices})", await ActivateAsync(third, key.KeyCode));
            Assert.Equal([thisDevice, "SOF-DEV-SECOND"], Devices());

            // Clicks the button inside the device row whose text names SOF-DEV-SECOND. This
            // removes that device and registers the third one in its place, while the first device
            // stays.
            await third.InvokeAsync(() => third.FindAll("div.justify-space-between.border").Single(d => d.TextContent.Contains("ID: SOF-DEV-SECOND"))
                .QuerySelector("button")!.ClickAsync(new MouseEventArgs()));
            Assert.Equal([thisDevice, "SOF-DEV-THIRD"], Devices());
        }
    }

    [Fact]
    public async Task ActivatingAnUnknownKey_IsRefused()
    {
        await using var scope = app.CreateScope();
        await using var ctx = new BunitContext();

        // Cuts "SOF-" plus a random hex Guid to 18 characters, the length of the placeholder
        // pattern, giving a key-shaped code that matches no issued key.
        Assert.Contains("not recognised", await ActivateAsync(RenderPage(ctx, scope), $"SOF-{Guid.NewGuid():N}"[..18]));
    }

    [Fact]
    public async Task Trial_CreatesAThirtyDayProfessionalKeyForThisDevice()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var thisDevice = scope.ServiceProvider.GetRequiredService<ISyncService>().GetDeviceHardwareId();
        // Taken before the click, this time is the lower bound for the trial's CreatedAt and for
        // its expiry.
        var started = DateTime.UtcNow;
        await using var ctx = new BunitContext();
        var page = RenderPage(ctx, scope);

        // The trial tab must be selected first so that the evaluation button is rendered.
        await ClickAsync(page, ".mud-tab", "30-Day Free Trial");
        await ClickAsync(page, "button", "Start Instant 30-Day Evaluation");

        // Finds a key created since the test began that has this device registered. SingleAsync
        // fails if the trial created no such key or more than one.
        var trial = await db.LicenseKeys.AsNoTracking().Include(k => k.Plan)
            .SingleAsync(k => k.CreatedAt >= started && k.RegisteredDevices.Any(d => d.DeviceId == thisDevice));
        Assert.Equal(("ACTIVE", "PROFESSIONAL"), (trial.Status, trial.Plan!.PlanCode));
        // The expiry must fall between start plus 30 days and now plus 30 days, which brackets the
        // moment of the click.
        Assert.InRange(trial.ExpiresAt!.Value, started.AddDays(30), DateTime.UtcNow.AddDays(30));
    }

    /// <summary>
    /// Reports a fixed hardware id and forwards connectivity, sync, licence verification and
    /// last-sync calls to the real service, so the activation page sees a different machine.
    /// </summary>
    private sealed class OtherMachine(ISyncService real, string deviceId) : ISyncService
    {
        public string GetDeviceHardwareId() => deviceId;
        public Task<bool> CheckCloudConnectivityAsync(string? cloudApiUrl = null) => real.CheckCloudConnectivityAsync(cloudApiUrl);
        public Task<SyncResult> TriggerSyncAsync(Guid organizationId, string? cloudApiUrl = null) => real.TriggerSyncAsync(organizationId, cloudApiUrl);
        public Task<LicenseStatusDto> VerifyLicenseAsync(string licenseKey, string? cloudApiUrl = null) => real.VerifyLicenseAsync(licenseKey, cloudApiUrl);
        public Task<DateTime?> GetLastSyncTimeAsync(Guid organizationId) => real.GetLastSyncTimeAsync(organizationId);
    }
}
