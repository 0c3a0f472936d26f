/*
 * Manages platform subscription plans and each organization's subscription, quota counters and
 * invoices. Admin calls create and edit plans. Checkout charges the payment gateway first, then
 * writes a paid invoice, its payment and the subscription in one save, and raises alerts
 * afterwards. Feature checks and remaining-quota reads use the newest ACTIVE, unexpired
 * subscription and compare its plan features with the per-feature counters that
 * RecordQuotaUsageAsync keeps. A periodic sweep sends expiry reminders and moves lapsed ACTIVE
 * subscriptions to EXPIRED. Throughout, a feature quota of zero or less means unlimited.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Alerts;

namespace GARRORA.Services.Billing;

public class SubscriptionBillingService : ISubscriptionBillingService
{
    /// <summary>
    /// Shared by every method. Methods that change data load tracked entities and then call
    /// SaveChangesAsync. Read-only queries use AsNoTracking, so entities they return are not saved
    /// by later calls.
    /// </summary>
    private readonly GarroraDbContext _db;
    private readonly ISubscriptionPaymentGateway _paymentGateway;
    private readonly IAlertService _alertService;

    public SubscriptionBillingService(
        GarroraDbContext db,
        ISubscriptionPaymentGateway paymentGateway,
        IAlertService alertService)
    {
        _db = db;
        _paymentGateway = paymentGateway;
        _alertService = alertService;
    }

    // ─── PLATFORM PLANS (ADMIN) ──────────────────────────────────────────────

    public async Task<List<SubscriptionPlanDto>> GetAllPlansAsync(bool includeInactive = false)
    {
        // Features are included because MapToPlanDto reads them. Without the Include each plan
        // would map with an empty feature list.
        var query = _db.SubscriptionPlans
            .Include(p => p.Features)
            .AsNoTracking();

        if (!includeInactive)
            query = query.Where(p => p.IsActive);

        // Ordering is done in the database before mapping, so plans come back cheapest monthly
        // price first.
        var plans = await query.OrderBy(p => p.MonthlyPriceInr).ToListAsync();
        return plans.Select(MapToPlanDto).ToList();
    }

    /// <summary>
    /// No IsActive filter is applied, so inactive plans are still returned by id. Null is returned
    /// only when no plan has that id.
    /// </summary>
    public async Task<SubscriptionPlanDto?> GetPlanByIdAsync(Guid planId)
    {
        var plan = await _db.SubscriptionPlans
            .Include(p => p.Features)
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == planId);

        return plan == null ? null : MapToPlanDto(plan);
    }

    public async Task<SubscriptionPlanDto> SavePlanAsync(SaveSubscriptionPlanRequest request)
    {
        SubscriptionPlan plan;

        // A null id or Guid.Empty means create. Any other id must match an existing plan, or an
        // InvalidOperationException is thrown and nothing is saved.
        if (request.Id.HasValue && request.Id.Value != Guid.Empty)
        {
            plan = await _db.SubscriptionPlans
                .Include(p => p.Features)
                .FirstOrDefaultAsync(p => p.Id == request.Id.Value)
                ?? throw new InvalidOperationException("Plan not found.");

            // Codes are trimmed and upper-cased here and for features. The feature checks
            // upper-case their input before the exact comparison, so the two must stay in step.
            plan.PlanCode = request.PlanCode.Trim().ToUpperInvariant();
            plan.PlanName = request.PlanName.Trim();
            plan.MonthlyPriceInr = request.MonthlyPriceInr;
            plan.AnnualPriceInr = request.AnnualPriceInr;
            plan.DealerMonthlyPriceInr = request.DealerMonthlyPriceInr;
            plan.DealerAnnualPriceInr = request.DealerAnnualPriceInr;
            plan.HasOnlineDatabaseOption = request.HasOnlineDatabaseOption;
            plan.IsActive = request.IsActive;
            // CreatedAt is left untouched on edit, and only UpdatedAt moves.
            plan.UpdatedAt = DateTime.UtcNow;

            // Features are replaced as a whole: every existing row is marked for deletion and each
            // requested feature is added with a fresh id. Both happen in the single save below. An
            // empty request list leaves the plan with no features.
            _db.PlanFeatures.RemoveRange(plan.Features);
            foreach (var f in request.Features)
            {
                plan.Features.Add(new PlanFeature
                {
                    Id = Guid.NewGuid(),
                    PlanId = plan.Id,
                    FeatureCode = f.FeatureCode.Trim().ToUpperInvariant(),
                    QuotaValue = f.QuotaValue,
                    CreatedAt = DateTime.UtcNow
                });
            }
        }
        else
        {
            // A new plan gets a fresh id and CreatedAt, and UpdatedAt stays unset until its first
            // edit or toggle.
            plan = new SubscriptionPlan
            {
                Id = Guid.NewGuid(),
                PlanCode = request.PlanCode.Trim().ToUpperInvariant(),
                PlanName = request.PlanName.Trim(),
                MonthlyPriceInr = request.MonthlyPriceInr,
                AnnualPriceInr = request.AnnualPriceInr,
                DealerMonthlyPriceInr = request.DealerMonthlyPriceInr,
                DealerAnnualPriceInr = request.DealerAnnualPriceInr,
                HasOnlineDatabaseOption = request.HasOnlineDatabaseOption,
                IsActive = request.IsActive,
                CreatedAt = DateTime.UtcNow
            };

            foreach (var f in request.Features)
            {
                plan.Features.Add(new PlanFeature
                {
                    Id = Guid.NewGuid(),
                    PlanId = plan.Id,
                    FeatureCode = f.FeatureCode.Trim().ToUpperInvariant(),
                    QuotaValue = f.QuotaValue,
                    CreatedAt = DateTime.UtcNow
                });
            }

            // Adding the plan also adds the PlanFeature rows attached to its Features collection.
            await _db.SubscriptionPlans.AddAsync(plan);
        }

        // One save commits either branch, including feature deletes and inserts, so a failure
        // leaves the stored plan unchanged.
        await _db.SaveChangesAsync();
        return MapToPlanDto(plan);
    }

    /// <summary>
    /// Returns false when the id is unknown. Otherwise it flips IsActive, so calling it twice
    /// restores the original state.
    /// </summary>
    public async Task<bool> TogglePlanStatusAsync(Guid planId)
    {
        var plan = await _db.SubscriptionPlans.FirstOrDefaultAsync(p => p.Id == planId);
        if (plan == null) return false;

        plan.IsActive = !plan.IsActive;
        plan.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        return true;
    }

    // ─── ORGANIZATION SUBSCRIPTION ───────────────────────────────────────────

    public async Task<OrganizationSubscriptionDetailDto> GetOrganizationSubscriptionAsync(Guid organizationId)
    {
        // A missing organization throws before any subscription or usage query runs.
        var org = await _db.Organizations.AsNoTracking().FirstOrDefaultAsync(o => o.Id == organizationId)
                  ?? throw new InvalidOperationException("Organization not found.");

        // Picks the most recently created subscription whatever its status, so a cancelled or
        // expired one is still reported here. The feature checks below filter on ACTIVE instead.
        var active = await _db.OrganizationSubscriptions
            .Include(s => s.Plan)
                .ThenInclude(p => p.Features)
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId)
            .OrderByDescending(s => s.CreatedAt)
            .FirstOrDefaultAsync();

        // Keys are feature codes with one entry per organization and code. RecordQuotaUsageAsync
        // upserts so it keeps a single row per pair, and ToDictionaryAsync throws if duplicates
        // exist.
        var usages = await _db.OrganizationQuotaUsages
            .AsNoTracking()
            .Where(q => q.OrganizationId == organizationId)
            .ToDictionaryAsync(q => q.FeatureCode, q => q.CurrentUsageValue);

        if (active == null)
        {
            // Fresh organization: Fallback to STARTER (or FREE) plan defaults, else to any plan
            var starterPlan = await _db.SubscriptionPlans
                .Include(p => p.Features)
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.PlanCode == "STARTER" || p.PlanCode == "FREE")
                ?? await _db.SubscriptionPlans
                .Include(p => p.Features)
                .AsNoTracking()
                .FirstOrDefaultAsync();

            // A corporate client managed by a CA is shown as an active managed client
            bool hasCaOverlord = org.OrgTypeCode == "CORPORATE_CLIENT" && await _db.OrganizationRelationships
                .AnyAsync(r => r.ToOrganizationId == organizationId && r.RelationshipType == "CA_MANAGES_CLIENT" && r.Status == "ACTIVE");

            // Nothing here is read from a subscription record. The dates and the 365-day figure
            // are computed from now. A CA-managed client only changes code, name and status, while
            // prices, entitlements and quotas still come from the fallback plan. With no plan at
            // all, every entitlement shows Locked and quotas use BuildQuotas defaults.
            return new OrganizationSubscriptionDetailDto(
                SubscriptionId: Guid.Empty,
                OrganizationId: organizationId,
                OrganizationName: org.LegalName,
                OrgTypeCode: org.OrgTypeCode,
                PlanId: starterPlan?.Id ?? Guid.Empty,
                PlanCode: hasCaOverlord ? "MANAGED_CLIENT" : starterPlan?.PlanCode ?? "NONE",
                PlanName: hasCaOverlord ? "Managed Client (No Direct License)" : starterPlan?.PlanName ?? "Not Subscribed",
                MonthlyPriceInr: starterPlan?.MonthlyPriceInr ?? 0m,
                AnnualPriceInr: starterPlan?.AnnualPriceInr ?? 0m,
                Status: hasCaOverlord ? "ACTIVE" : "NOT_SUBSCRIBED",
                StartDate: DateTime.UtcNow.AddMonths(-1),
                EndDate: DateTime.UtcNow.AddYears(1),
                DaysRemaining: 365,
                IsExpiringSoon: false,
                IsExpired: false,
                Features: BuildEntitlements(starterPlan?.Features.ToList() ?? new List<PlanFeature>(), usages),
                Quotas: BuildQuotas(starterPlan?.Features.ToList() ?? new List<PlanFeature>(), usages)
            );
        }

        // Rounds partial days up and floors at zero. For example, 2.1 days left gives 3, and an
        // end date already past gives 0.
        var daysRem = (int)Math.Max(0, Math.Ceiling((active.EndDate - DateTime.UtcNow).TotalDays));
        // A cancelled subscription past its end is not treated as expired, so it keeps the
        // CANCELLED status below.
        bool expired = active.EndDate < DateTime.UtcNow && active.Status != "CANCELLED";
        // True for 0 to 7 remaining days while not expired. That includes a cancelled subscription
        // whose end date is still within seven days.
        bool nearExpiry = daysRem <= 7 && !expired;

        // Reports EXPIRED as soon as the end date passes, even before the sweep has changed the
        // stored status.
        string statusStr = expired ? "EXPIRED" : active.Status;

        return new OrganizationSubscriptionDetailDto(
            SubscriptionId: active.Id,
            OrganizationId: organizationId,
            OrganizationName: org.LegalName,
            OrgTypeCode: org.OrgTypeCode,
            PlanId: active.PlanId,
            PlanCode: active.Plan.PlanCode,
            PlanName: active.Plan.PlanName,
            MonthlyPriceInr: active.Plan.MonthlyPriceInr,
            AnnualPriceInr: active.Plan.AnnualPriceInr,
            Status: statusStr,
            StartDate: active.StartDate,
            EndDate: active.EndDate,
            DaysRemaining: daysRem,
            IsExpiringSoon: nearExpiry,
            IsExpired: expired,
            Features: BuildEntitlements(active.Plan.Features.ToList(), usages),
            Quotas: BuildQuotas(active.Plan.Features.ToList(), usages)
        );
    }

    public async Task<bool> CanUseFeatureAsync(Guid organizationId, string featureCode)
    {
        var normFeature = featureCode.Trim().ToUpperInvariant();

        // Only a subscription that is ACTIVE and not past its end date counts. Cancelled or swept
        // subscriptions give no access, and the newest by CreatedAt wins if several match.
        var activeSub = await _db.OrganizationSubscriptions
            .Include(s => s.Plan)
                .ThenInclude(p => p.Features)
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId && s.Status == "ACTIVE" && s.EndDate >= DateTime.UtcNow)
            .OrderByDescending(s => s.CreatedAt)
            .FirstOrDefaultAsync();

        if (activeSub != null)
        {
            // Exact match on the normalized code. A plan without the feature denies it even when
            // quota rows exist.
            var feature = activeSub.Plan.Features.FirstOrDefault(f => f.FeatureCode == normFeature);
            if (feature == null) return false;
            if (feature.QuotaValue <= 0) return true; // Unlimited

            // Check recorded usage against the quota
            long currentUsage = await _db.OrganizationQuotaUsages
                .AsNoTracking()
                .Where(q => q.OrganizationId == organizationId && q.FeatureCode == normFeature)
                .Select(q => q.CurrentUsageValue)
                .FirstOrDefaultAsync();

            // With no usage row the query yields 0, so any positive quota allows use. For example,
            // quota 10 with usage 9 gives true, and usage 10 gives false.
            return currentUsage < feature.QuotaValue;
        }

        // If no active licensed plan, check relationship-linked CA overlord
        var org = await _db.Organizations.AsNoTracking().FirstOrDefaultAsync(o => o.Id == organizationId);
        // Only a corporate client without its own valid subscription falls back to the CA that
        // manages it through an ACTIVE CA_MANAGES_CLIENT relationship.
        if (org?.OrgTypeCode == "CORPORATE_CLIENT")
        {
            var parentCaId = await _db.OrganizationRelationships
                .AsNoTracking()
                .Where(r => r.ToOrganizationId == organizationId && r.RelationshipType == "CA_MANAGES_CLIENT" && r.Status == "ACTIVE")
                .Select(r => r.FromOrganizationId)
                .FirstOrDefaultAsync();

            // FirstOrDefaultAsync on a Guid projection yields Guid.Empty when no relationship
            // matches, which is why that value means no parent.
            if (parentCaId != Guid.Empty)
            {
                // The recursive call checks the parent's subscription and the parent's usage
                // counters, not the client's. It falls back again only if the parent is itself a
                // corporate client.
                return await CanUseFeatureAsync(parentCaId, normFeature);
            }
        }

        return false;
    }

    /// <summary>
    /// Unlike CanUseFeatureAsync, there is no fallback to a managing organization, so a managed
    /// client without its own subscription gets 0 here.
    /// </summary>
    public async Task<long> GetRemainingQuotaAsync(Guid organizationId, string featureCode)
    {
        var normFeature = featureCode.Trim().ToUpperInvariant();

        var activeSub = await _db.OrganizationSubscriptions
            .Include(s => s.Plan)
                .ThenInclude(p => p.Features)
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId && s.Status == "ACTIVE" && s.EndDate >= DateTime.UtcNow)
            .OrderByDescending(s => s.CreatedAt)
            .FirstOrDefaultAsync();

        if (activeSub == null) return 0;

        var feat = activeSub.Plan.Features.FirstOrDefault(f => f.FeatureCode == normFeature);
        if (feat == null) return 0;
        // long.MaxValue is returned for unlimited features, so callers should treat it as "no
        // limit" rather than as a real count.
        if (feat.QuotaValue <= 0) return long.MaxValue;

        long usage = await _db.OrganizationQuotaUsages
            .AsNoTracking()
            .Where(q => q.OrganizationId == organizationId && q.FeatureCode == normFeature)
            .Select(q => q.CurrentUsageValue)
            .FirstOrDefaultAsync();

        // Clamped so overuse reports 0 instead of a negative value. For example, quota 100 with
        // usage 120 returns 0.
        return Math.Max(0, feat.QuotaValue - usage);
    }

    /// <summary>
    /// The delta may be negative to give usage back, and the counter is floored at zero. For
    /// example, 3 with a delta of -5 becomes 0. The quota is not checked here, so callers check it
    /// before recording usage.
    /// </summary>
    public async Task RecordQuotaUsageAsync(Guid organizationId, string featureCode, long deltaUsage)
    {
        var normFeature = featureCode.Trim().ToUpperInvariant();

        var usage = await _db.OrganizationQuotaUsages
            .FirstOrDefaultAsync(q => q.OrganizationId == organizationId && q.FeatureCode == normFeature);

        // First use of a feature creates the row. A negative first delta therefore starts the
        // counter at 0.
        if (usage == null)
        {
            usage = new OrganizationQuotaUsage
            {
                Id = Guid.NewGuid(),
                OrganizationId = organizationId,
                FeatureCode = normFeature,
                CurrentUsageValue = Math.Max(0, deltaUsage),
                UpdatedAt = DateTime.UtcNow
            };
            await _db.OrganizationQuotaUsages.AddAsync(usage);
        }
        else
        {
            usage.CurrentUsageValue = Math.Max(0, usage.CurrentUsageValue + deltaUsage);
            usage.UpdatedAt = DateTime.UtcNow;
        }

        // Saves at once, so each call is its own database write.
        await _db.SaveChangesAsync();
    }

    // ─── CHECKOUT & INVOICE GENERATION ───────────────────────────────────────

    public async Task<CheckoutResultDto> CheckoutSubscriptionAsync(Guid organizationId, Guid userId, CheckoutSubscriptionRequest request)
    {
        var org = await _db.Organizations.FirstOrDefaultAsync(o => o.Id == organizationId)
                  ?? throw new InvalidOperationException("Organization not found.");

        // Inactive plans cannot be bought, even though they still load by id elsewhere.
        var plan = await _db.SubscriptionPlans
            .FirstOrDefaultAsync(p => p.Id == request.PlanId && p.IsActive)
                  ?? throw new InvalidOperationException("Selected subscription plan is invalid or inactive.");

        // The user may not exist. The gateway then receives a fixed billing address instead of the
        // user's email.
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId);

        // Any value other than ANNUAL, in any letter case, is billed at the monthly price and
        // later grants 30 days.
        bool isAnnual = request.BillingCycle.Equals("ANNUAL", StringComparison.OrdinalIgnoreCase);
        decimal baseAmount = isAnnual ? plan.AnnualPriceInr : plan.MonthlyPriceInr;

        // Tax is 18 percent, rounded to two decimals. For example, a base of 999 gives tax 179.82
        // and a total of 1178.82.
        decimal taxAmount = Math.Round(baseAmount * 0.18m, 2);
        decimal totalAmount = baseAmount + taxAmount;

        // 1. Process Payment through Gateway Abstraction
        var gatewayReq = new GatewayPaymentRequest(
            organizationId,
            org.LegalName,
            user?.Email ?? "billing@platform.example",
            totalAmount,
            "INR",
            $"GARRORA SaaS Subscription — {plan.PlanName} ({request.BillingCycle})",
            request.PaymentMethod,
            "/subscription"
        );

        // The charge happens before any database write, so a declined payment leaves no invoice,
        // payment or subscription change.
        var payResult = await _paymentGateway.ProcessPaymentAsync(gatewayReq);

        // On failure only a PAYMENT_FAILED alert is raised, and the result carries the total and a
        // FAILED status but no invoice or transaction id.
        if (!payResult.Success)
        {
            await _alertService.RaiseAlertAsync("PAYMENT_FAILED", organizationId, userId, new Dictionary<string, string>
            {
                { "PlanName", plan.PlanName },
                { "Amount", $"₹{totalAmount:N2}" },
                { "ErrorMessage", payResult.ErrorMessage ?? "Transaction declined" }
            });

            return new CheckoutResultDto(false, payResult.ErrorMessage ?? "Payment gateway error.", null, null, totalAmount, null, "FAILED");
        }

        // 2. Create Paid Invoice Record
        var fy = await _db.FinancialYears
            .Where(f => f.IsActive && !f.IsClosed)
            .OrderByDescending(f => f.StartDate)
            .FirstOrDefaultAsync() ?? await _db.FinancialYears.FirstAsync();

        // The invoice is issued by the platform organization to the client organization
        var platformOrg = await _db.Organizations.FirstOrDefaultAsync(o => o.OrgTypeCode == "PLATFORM") ?? org; // fallback to self if no platform org exists

        // Built from the current UTC year and month plus a random number from 10000 to 99998,
        // because the upper bound of Random.Next is exclusive.
        string invoiceNum = $"INV-SOF-{DateTime.UtcNow:yyyyMM}-{Random.Shared.Next(10000, 99999)}";

        // The invoice is created already settled: the due date equals the invoice date, the paid
        // amount equals the total, and the status is PAID.
        var invoice = new Invoice
        {
            Id = Guid.NewGuid(),
            BillingOrganizationId = platformOrg.Id,
            BilledToOrganizationId = organizationId,
            FinancialYearId = fy.Id,
            InvoiceCategory = "PLATFORM_SUBSCRIPTION",
            InvoiceNumber = invoiceNum,
            InvoiceDate = DateTime.UtcNow,
            DueDate = DateTime.UtcNow,
            SubTotalInr = baseAmount,
            TaxTotalInr = taxAmount,
            TotalAmountInr = totalAmount,
            PaidAmountInr = totalAmount,
            Status = "PAID",
            PaidAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };

        // A single line carries the untaxed base amount, with the rate shown as a percentage.
        // SubTotal plus TaxTotal on the invoice gives the charged total.
        invoice.Lines.Add(new InvoiceLine
        {
            Id = Guid.NewGuid(),
            InvoiceId = invoice.Id,
            Description = $"GARRORA Platform Subscription — {plan.PlanName} ({request.BillingCycle})",
            SacHsnCode = "998313",
            Quantity = 1m,
            UnitPriceInr = baseAmount,
            TaxRatePercent = 18.0m,
            LineTotalInr = baseAmount,
            CreatedAt = DateTime.UtcNow
        });

        // The payment records the tax-inclusive total and the gateway's transaction id, and it is
        // tied to the same invoice and financial year.
        var payment = new Payment
        {
            Id = Guid.NewGuid(),
            InvoiceId = invoice.Id,
            OrganizationId = organizationId,
            FinancialYearId = fy.Id,
            AmountInr = totalAmount,
            PaymentMethod = request.PaymentMethod,
            GatewayTransactionId = payResult.TransactionId,
            PaymentDate = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };

        // These are only staged. They are committed together with the subscription change by the
        // save below.
        await _db.Invoices.AddAsync(invoice);
        await _db.Payments.AddAsync(payment);

        // 3. Upsert Active Subscription
        int durationDays = isAnnual ? 365 : 30;

        // Matches any ACTIVE subscription for the organization, without ordering or an end-date
        // check.
        var currentSub = await _db.OrganizationSubscriptions
            .FirstOrDefaultAsync(s => s.OrganizationId == organizationId && s.Status == "ACTIVE");

        // A renewal or plan change switches the plan at once and carries unused time forward. The
        // new period is added to whichever is later, the current end or now. For example, 10 days
        // left plus a monthly purchase gives an end 40 days from now.
        if (currentSub != null)
        {
            currentSub.PlanId = plan.Id;
            currentSub.StartDate = DateTime.UtcNow;
            currentSub.EndDate = (currentSub.EndDate > DateTime.UtcNow ? currentSub.EndDate : DateTime.UtcNow)
                                 .AddDays(durationDays);
            currentSub.UpdatedAt = DateTime.UtcNow;
        }
        else
        {
            currentSub = new OrganizationSubscription
            {
                Id = Guid.NewGuid(),
                OrganizationId = organizationId,
                PlanId = plan.Id,
                Status = "ACTIVE",
                StartDate = DateTime.UtcNow,
                EndDate = DateTime.UtcNow.AddDays(durationDays),
                CreatedAt = DateTime.UtcNow
            };
            await _db.OrganizationSubscriptions.AddAsync(currentSub);
        }

        // Invoice, payment and subscription are saved in one call. If it throws, none of them is
        // stored even though the gateway has already been charged.
        await _db.SaveChangesAsync();

        // 4. Dispatch Success Alerts
        await _alertService.RaiseAlertAsync("PAYMENT_SUCCESS", organizationId, userId, new Dictionary<string, string>
        {
            { "InvoiceNumber", invoiceNum },
            { "PlanName", plan.PlanName },
            { "Amount", $"₹{totalAmount:N2}" },
            { "PaymentMethod", request.PaymentMethod },
            { "TransactionId", payResult.TransactionId ?? "N/A" }
        });

        // Sent after the save, so the expiry date in the alert is the value that was stored.
        await _alertService.RaiseAlertAsync("SUBSCRIPTION_ACTIVATED", organizationId, userId, new Dictionary<string, string>
        {
            { "PlanName", plan.PlanName },
            { "ExpiryDate", currentSub.EndDate.ToString("dd MMM yyyy") },
            { "BillingCycle", request.BillingCycle }
        });

        return new CheckoutResultDto(true, "Subscription activated successfully!", invoice.Id, invoiceNum, totalAmount, payResult.TransactionId, "PAID");
    }

    /// <summary>
    /// Only an ACTIVE subscription can be cancelled, and false means there was none. The end date
    /// is kept, but the feature checks require ACTIVE, so access stops immediately.
    /// </summary>
    public async Task<bool> CancelSubscriptionAsync(Guid organizationId, Guid userId, string reason)
    {
        var currentSub = await _db.OrganizationSubscriptions
            .FirstOrDefaultAsync(s => s.OrganizationId == organizationId && s.Status == "ACTIVE");

        if (currentSub == null) return false;

        currentSub.Status = "CANCELLED";
        currentSub.CancelledAt = DateTime.UtcNow;
        currentSub.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync();

        // Cancellation reuses the SUBSCRIPTION_EXPIRED alert type, and a null reason gets a
        // default text.
        await _alertService.RaiseAlertAsync("SUBSCRIPTION_EXPIRED", organizationId, userId, new Dictionary<string, string>
        {
            { "Reason", reason ?? "Requested by organization admin." }
        });

        return true;
    }

    // ─── BILLING, INVOICES & REVENUE ─────────────────────────────────────────

    public async Task<PagedResultDto<InvoiceListItemDto>> GetInvoicesAsync(InvoiceFilterDto filter)
    {
        // Both organizations and payments are needed by the search filter and by the projection
        // below.
        var query = _db.Invoices
            .Include(i => i.BillingOrganization)
            .Include(i => i.BilledToOrganization)
            .Include(i => i.Payments)
            .AsNoTracking();

        // Scope filtering
        if (filter.OrganizationId != null && filter.OrganizationId != Guid.Empty)
            query = query.Where(i => i.BilledToOrganizationId == filter.OrganizationId.Value || i.BillingOrganizationId == filter.OrganizationId.Value);

        // Category and status are exact matches. A blank status or the value ALL applies no status
        // filter.
        if (!string.IsNullOrWhiteSpace(filter.InvoiceCategory))
            query = query.Where(i => i.InvoiceCategory == filter.InvoiceCategory);

        if (!string.IsNullOrWhiteSpace(filter.Status) && filter.Status != "ALL")
            query = query.Where(i => i.Status == filter.Status);

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // Matching is case-insensitive because both sides are lower-cased. It searches the
            // invoice number and both organization names.
            var s = filter.Search.Trim().ToLower();
            query = query.Where(i => i.InvoiceNumber.ToLower().Contains(s) || i.BilledToOrganization.LegalName.ToLower().Contains(s) || i.BillingOrganization.LegalName.ToLower().Contains(s));
        }

        // Both date bounds are inclusive.
        if (filter.FromDate != null)
            query = query.Where(i => i.InvoiceDate >= filter.FromDate.Value);

        if (filter.ToDate != null)
            query = query.Where(i => i.InvoiceDate <= filter.ToDate.Value);

        // Counted after filtering but before ordering and paging, so the total covers every match,
        // not just this page.
        int totalCount = await query.CountAsync();

        // An unknown or empty SortBy falls back to ordering by invoice date.
        query = filter.SortBy switch
        {
            "InvoiceNumber" => filter.SortDescending ? query.OrderByDescending(i => i.InvoiceNumber) : query.OrderBy(i => i.InvoiceNumber),
            "TotalAmount" => filter.SortDescending ? query.OrderByDescending(i => i.TotalAmountInr) : query.OrderBy(i => i.TotalAmountInr),
            "Status" => filter.SortDescending ? query.OrderByDescending(i => i.Status) : query.OrderBy(i => i.Status),
            _ => filter.SortDescending ? query.OrderByDescending(i => i.InvoiceDate) : query.OrderBy(i => i.InvoiceDate)
        };

        // Page is floored at 1 and page size is clamped to between 5 and 100. For example, a
        // PageSize of 0 becomes 5 and 500 becomes 100.
        int page = Math.Max(1, filter.Page);
        int pageSize = Math.Clamp(filter.PageSize, 5, 100);

        // The projection runs in the query. The method shown is that of the first payment
        // returned, or None when the invoice has no payments.
        var items = await query
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(i => new InvoiceListItemDto(
                i.Id,
                i.InvoiceNumber,
                i.InvoiceDate,
                i.DueDate,
                i.InvoiceCategory,
                i.BillingOrganization.LegalName,
                i.BilledToOrganization.LegalName,
                i.SubTotalInr,
                i.TaxTotalInr,
                i.TotalAmountInr,
                i.PaidAmountInr,
                i.Status,
                i.PaidAt,
                i.Payments.Select(p => p.PaymentMethod).FirstOrDefault() ?? "None"
            ))
            .ToListAsync();

        return new PagedResultDto<InvoiceListItemDto>(items, totalCount, page, pageSize);
    }

    /// <summary>
    /// Platform admins can read any invoice. Other callers must be the billed or the billing
    /// organization.
    /// </summary>
    public async Task<InvoiceDetailDto?> GetInvoiceDetailAsync(Guid invoiceId, Guid organizationId, bool isPlatformAdmin)
    {
        var invoice = await _db.Invoices
            .Include(i => i.BillingOrganization)
            .Include(i => i.BilledToOrganization)
            .Include(i => i.Lines)
            .Include(i => i.Payments)
            .AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == invoiceId);

        if (invoice == null) return null;

        // Enforce ownership check
        if (!isPlatformAdmin && invoice.BilledToOrganizationId != organizationId && invoice.BillingOrganizationId != organizationId)
            return null;

        return new InvoiceDetailDto(
            invoice.Id,
            invoice.InvoiceNumber,
            invoice.InvoiceDate,
            invoice.DueDate,
            invoice.InvoiceCategory,
            invoice.BillingOrganizationId,
            invoice.BillingOrganization.LegalName,
            invoice.BillingOrganization.Gstin,
            invoice.BillingOrganization.PanNumber,
            invoice.BilledToOrganizationId,
            invoice.BilledToOrganization.LegalName,
            invoice.BilledToOrganization.Gstin,
            invoice.BilledToOrganization.PanNumber,
            invoice.SubTotalInr,
            invoice.TaxTotalInr,
            invoice.TotalAmountInr,
            invoice.PaidAmountInr,
            invoice.Status,
            invoice.PaidAt,
            invoice.Lines.Select(l => new SubscriptionInvoiceLineDto(
                l.Id,
                l.Description,
                l.SacHsnCode,
                l.Quantity,
                l.UnitPriceInr,
                l.TaxRatePercent,
                l.LineTotalInr
            )).ToList(),
            invoice.Payments.Select(p => new PaymentDto(
                p.Id,
                p.InvoiceId,
                p.AmountInr,
                p.PaymentMethod,
                p.GatewayTransactionId,
                p.PaymentDate
            )).ToList()
        );
    }

    public async Task<PagedResultDto<AdminOrganizationSubscriptionItemDto>> GetAdminSubscriptionsAsync(AdminOrganizationSubscriptionFilterDto filter)
    {
        // The platform organization itself is never listed, since it issues the invoices rather
        // than subscribing.
        var query = _db.Organizations
            .AsNoTracking()
            .Where(o => o.OrgTypeCode != "PLATFORM");

        if (!string.IsNullOrWhiteSpace(filter.OrgTypeCode) && filter.OrgTypeCode != "ALL")
            query = query.Where(o => o.OrgTypeCode == filter.OrgTypeCode);

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            var s = filter.Search.Trim().ToLower();
            // Searches legal name and, where present, PAN number, both case-insensitively.
            query = query.Where(o => o.LegalName.ToLower().Contains(s) || (o.PanNumber != null && o.PanNumber.ToLower().Contains(s)));
        }

        int totalCount = await query.CountAsync();
        int page = Math.Max(1, filter.Page);
        int pageSize = Math.Clamp(filter.PageSize, 5, 100);

        // Only the current page of organizations is loaded, ordered by legal name, and the total
        // above was counted before paging.
        var orgs = await query
            .OrderBy(o => o.LegalName)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        var orgIds = orgs.Select(o => o.Id).ToList();

        // Fetches every subscription for this page's organizations in one query. The newest per
        // organization is then chosen in memory below.
        var subscriptions = await _db.OrganizationSubscriptions
            .AsNoTracking()
            .Include(s => s.Plan)
            .Where(s => orgIds.Contains(s.OrganizationId))
            .ToListAsync();

        var resultItems = new List<AdminOrganizationSubscriptionItemDto>();

        foreach (var org in orgs)
        {
            var sub = subscriptions
                .Where(s => s.OrganizationId == org.Id)
                .OrderByDescending(s => s.CreatedAt)
                .FirstOrDefault();

            // Null when the organization has no subscription. Otherwise it uses the same round-up,
            // floor-at-zero rule as the detail view.
            int? daysRemaining = sub == null ? null : (int)Math.Max(0, Math.Ceiling((sub.EndDate - DateTime.UtcNow).TotalDays));

            // Runs one sum query per organization on the page and totals all of its payments. A
            // zero total is labelled NO_PAYMENTS and anything above it PAID.
            decimal totalRevenue = await _db.Payments
                .Where(p => p.OrganizationId == org.Id)
                .SumAsync(p => p.AmountInr);

            resultItems.Add(new AdminOrganizationSubscriptionItemDto(
                org.Id,
                org.LegalName,
                org.OrgTypeCode,
                org.PanNumber,
                org.Gstin,
                sub?.Id,
                sub?.Plan?.PlanName ?? "Unassigned",
                sub?.Plan?.PlanCode ?? "NONE",
                sub?.Status ?? "NOT_SUBSCRIBED",
                sub?.StartDate,
                sub?.EndDate,
                daysRemaining,
                totalRevenue,
                totalRevenue > 0 ? "PAID" : "NO_PAYMENTS"
            ));
        }

        return new PagedResultDto<AdminOrganizationSubscriptionItemDto>(resultItems, totalCount, page, pageSize);
    }

    // ─── EXPIRY & BULK SWEEP DISPATCHER ──────────────────────────────────────

    public async Task CheckAndDispatchExpiryAlertsAsync()
    {
        // Step 1: Check subscriptions expiring within 7 days
        var soonExpiring = await _db.OrganizationSubscriptions
            .Include(s => s.Plan)
            .Include(s => s.Organization)
            .Where(s => s.Status == "ACTIVE" && s.EndDate <= DateTime.UtcNow.AddDays(7) && s.EndDate > DateTime.UtcNow)
            .ToListAsync();

        // Covers subscriptions ending more than now and at most seven days ahead.
        foreach (var sub in soonExpiring)
        {
            // The worker runs this sweep every minute, so the reminder is skipped when a billing alert
            // (stored with the /subscription link) already reached this organization today.
            if (await _db.Notifications.AnyAsync(n => n.OrganizationId == sub.OrganizationId && n.NavigationUrl == "/subscription" && n.CreatedAt >= DateTime.UtcNow.Date))
                continue;

            // Floored at 1 so a subscription ending later today is reported as 1 day away. For
            // example, 0.3 days left gives 1.
            int days = (int)Math.Max(1, Math.Ceiling((sub.EndDate - DateTime.UtcNow).TotalDays));
            await _alertService.RaiseAlertAsync("SUBSCRIPTION_EXPIRING", sub.OrganizationId, null, new Dictionary<string, string>
            {
                { "PlanName", sub.Plan.PlanName },
                { "DaysRemaining", days.ToString() },
                { "ExpiryDate", sub.EndDate.ToString("dd MMM yyyy") }
            });
        }

        // Step 2: Mark actually expired subscriptions and dispatch alert
        var expired = await _db.OrganizationSubscriptions
            .Include(s => s.Plan)
            .Include(s => s.Organization)
            .Where(s => s.Status == "ACTIVE" && s.EndDate < DateTime.UtcNow)
            .ToListAsync();

        // Status changes and alerts happen in the same pass. Once the save below succeeds, these
        // rows no longer match the ACTIVE filter, so the next run does not alert them again.
        foreach (var sub in expired)
        {
            sub.Status = "EXPIRED";
            sub.UpdatedAt = DateTime.UtcNow;

            await _alertService.RaiseAlertAsync("SUBSCRIPTION_EXPIRED", sub.OrganizationId, null, new Dictionary<string, string>
            {
                { "PlanName", sub.Plan.PlanName },
                { "ExpiryDate", sub.EndDate.ToString("dd MMM yyyy") }
            });
        }

        // One save commits every status change from this sweep.
        await _db.SaveChangesAsync();
    }

    // ─── MAPPING HELPERS ─────────────────────────────────────────────────────

    private static SubscriptionPlanDto MapToPlanDto(SubscriptionPlan p)
    {
        // Expects Features to be loaded. Every caller shown uses Include or builds the collection
        // itself first.
        return new SubscriptionPlanDto(
            p.Id,
            p.PlanCode,
            p.PlanName,
            p.MonthlyPriceInr,
            p.AnnualPriceInr,
            p.DealerMonthlyPriceInr,
            p.DealerAnnualPriceInr,
            p.HasOnlineDatabaseOption,
            p.IsActive,
            p.CreatedAt,
            p.UpdatedAt,
            p.Features.Select(f => new PlanFeatureDto(
                f.Id,
                f.PlanId,
                f.FeatureCode,
                f.QuotaValue,
                FormatFeatureName(f.FeatureCode),
                FormatFeatureLimit(f.FeatureCode, f.QuotaValue)
            )).ToList()
        );
    }

    /// <summary>
    /// Always returns the same seven codes in a fixed order, whatever the plan holds. A code
    /// missing from the plan shows Locked, a quota of zero or less shows Unlimited, and otherwise
    /// it shows usage over quota, such as 3 / 10. Missing usage counts as 0.
    /// </summary>
    private static List<FeatureEntitlementDto> BuildEntitlements(List<PlanFeature> features, Dictionary<string, long> usages)
    {
        var requiredCodes = new[] { "COMPLIANCE", "DOCUMENT_VAULT", "CHAT", "REPORTS", "CALENDAR", "MULTI_USER", "API_INTEGRATION" };
        var list = new List<FeatureEntitlementDto>();

        foreach (var code in requiredCodes)
        {
            var match = features.FirstOrDefault(f => f.FeatureCode == code);
            bool enabled = match != null;
            long quota = match?.QuotaValue ?? 0;
            usages.TryGetValue(code, out long usage);

            list.Add(new FeatureEntitlementDto(
                code,
                FormatFeatureName(code),
                enabled,
                quota,
                usage,
                enabled ? (quota > 0 ? $"{usage} / {quota}" : "Unlimited") : "Locked"
            ));
        }

        return list;
    }

    /// <summary>
    /// Always returns these three limits. When the plan does not define one, STORAGE_GB defaults to
    /// 5 and the others to 10.
    /// </summary>
    private static List<QuotaUsageDto> BuildQuotas(List<PlanFeature> features, Dictionary<string, long> usages)
    {
        var requiredQuotas = new[] { "MAX_CLIENTS", "MAX_USERS", "STORAGE_GB" };
        var list = new List<QuotaUsageDto>();

        foreach (var code in requiredQuotas)
        {
            var match = features.FirstOrDefault(f => f.FeatureCode == code);
            long quota = match?.QuotaValue ?? (code == "STORAGE_GB" ? 5 : 10);
            usages.TryGetValue(code, out long usage);

            // Rounded to one decimal and capped at 100. For example, 3 of 8 gives 37.5, and 12 of
            // 10 gives 100. A quota of zero or less, meaning unlimited, reports 0 percent.
            double percent = quota > 0 ? Math.Min(100.0, Math.Round((double)usage / quota * 100, 1)) : 0.0;

            list.Add(new QuotaUsageDto(
                code,
                FormatFeatureName(code),
                usage,
                quota,
                percent
            ));
        }

        return list;
    }

    private static string FormatFeatureName(string code)
    {
        // Unknown codes fall back to the code with underscores turned into spaces.
        return code switch
        {
            "COMPLIANCE" => "Statutory Compliance Workflows",
            "DOCUMENT_VAULT" => "Encrypted Document Vault",
            "CHAT" => "Real-Time Collaboration & Chat",
            "REPORTS" => "Compliance Analytics & Exports",
            "CALENDAR" => "Statutory Due Date Calendar",
            "MULTI_USER" => "Team Hierarchy & Roles",
            "API_INTEGRATION" => "GST & IT Portal Sync APIs",
            "MAX_CLIENTS" => "Active Client Limit",
            "MAX_USERS" => "Firm Staff / User Accounts",
            "STORAGE_GB" => "Document Storage (GB)",
            _ => code.Replace('_', ' ')
        };
    }

    private static string FormatFeatureLimit(string code, long quota)
    {
        // Zero or less is shown as Unlimited, matching how the feature checks treat it. Codes
        // without a specific unit are shown as units.
        if (quota <= 0) return "Unlimited";
        return code switch
        {
            "STORAGE_GB" => $"{quota} GB",
            "MAX_CLIENTS" => $"{quota} Clients",
            "MAX_USERS" => $"{quota} Users",
            _ => $"{quota} units"
        };
    }
}
