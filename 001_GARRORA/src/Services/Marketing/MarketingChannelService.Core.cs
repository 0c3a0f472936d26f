/*
 * Records a fulfilled partner order. It checks that the partner, customer and plan exist, picks a
 * financial year and gets a margin breakdown from CalculateMarginAsync. It then stages the order,
 * its license keys, margin and commission rows and target progress on the shared _db context.
 * Everything staged is written by a single SaveChangesAsync near the end. The alert is raised only
 * after that save returns, and the result is built from the in-memory entities rather than read
 * back.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Services;
using GARRORA.DTOs;
using GARRORA.Data;
using GARRORA.Data.Entities;
using System.Security.Cryptography;

namespace GARRORA.Services.Marketing;

public partial class MarketingChannelService : IMarketingChannelService
{
    /// <summary>
    /// Throws InvalidOperationException when the partner, customer, plan or margin rule is missing.
    /// The FirstAsync fallback for the financial year throws when no year exists at all.
    /// currentUserId is used only for the alert.
    /// </summary>
    public async Task<PartnerOrderListItemDto> CreatePartnerOrderAsync(CreatePartnerOrderRequest request, Guid currentUserId)
    {
        // 1. Verify partner organization
        var partnerOrg = await _db.Organizations.FirstOrDefaultAsync(o => o.Id == request.PartnerOrgId)
            ?? throw new InvalidOperationException("Partner organization not found.");

        // 2. Verify customer organization
        var customerOrg = await _db.Organizations.FirstOrDefaultAsync(o => o.Id == request.CustomerOrgId)
            ?? throw new InvalidOperationException("Customer organization not found.");

        // 3. Verify subscription plan
        var plan = await _db.SubscriptionPlans.FirstOrDefaultAsync(p => p.Id == request.PlanId)
            ?? throw new InvalidOperationException("Subscription plan not found.");

        // 4. Get active financial year
        var activeFy = await _db.FinancialYears
            .Where(f => f.IsActive)
            .OrderByDescending(f => f.StartDate)
            .FirstOrDefaultAsync()
            ?? await _db.FinancialYears.FirstAsync();

        // 5. Calculate margins based on partner type and hierarchy level
        var partnerProfile = await _db.PartnerProfiles
            .FirstOrDefaultAsync(p => p.OrganizationId == partnerOrg.Id);

        // Organizations without a partner profile are priced as SUB_DEALER at level 3, so they
        // still look up a margin rule instead of failing.
        string partnerTypeCode = partnerProfile?.PartnerTypeCode ?? "SUB_DEALER";
        int hierarchyLevel = partnerProfile?.HierarchyLevel ?? 3;

        // A null breakdown means no rule matched, and the method throws before anything is staged.
        var marginBreakdown = await CalculateMarginAsync(request.TotalAmountInr, plan.Id, partnerTypeCode, hierarchyLevel, DateTime.UtcNow)
            ?? throw new InvalidOperationException($"No active margin rule for {partnerTypeCode} level {hierarchyLevel}.");

        // 6. Generate unique Order Number
        var orderNum = $"ORD-PARTNER-{DateTime.UtcNow:yyyyMM}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(5))}";

        // 7. Create Partner Order record
        var order = new PartnerOrder
        {
            Id = Guid.NewGuid(),
            PartnerOrgId = request.PartnerOrgId,
            CustomerOrgId = request.CustomerOrgId,
            DealerStaffUserId = request.DealerStaffUserId,
            PlanId = request.PlanId,
            FinancialYearId = activeFy.Id,
            OrderNumber = orderNum,
            LicenseKeyCount = request.LicenseKeyCount,
            TotalAmountInr = request.TotalAmountInr,
            Status = "FULFILLED",
            OrderDate = DateTime.UtcNow,
            FulfilledAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };

        // AddAsync only stages the row. order.Id is already assigned, so the keys and transactions
        // below can reference it before the save.
        await _db.PartnerOrders.AddAsync(order);

        // 8. Auto-generate license keys
        var generatedKeys = new List<LicenseKey>();
        // A LicenseKeyCount of zero or less creates no keys, but the order, margin and commission
        // are still recorded.
        for (int i = 0; i < request.LicenseKeyCount; i++)
        {
            // Six random bytes give twelve hex characters, but only the first eight are used, as
            // two groups of four followed by the two-digit year and month. Collisions with
            // existing keys are not checked here.
            var raw = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToUpperInvariant();
            var keyCode = $"SOF-{raw.Substring(0, 4)}-{raw.Substring(4, 4)}-{DateTime.UtcNow:yyMM}";

            // Each key is active as soon as it is created and expires one year later.
            generatedKeys.Add(new LicenseKey
            {
                Id = Guid.NewGuid(),
                PartnerOrderId = order.Id,
                CustomerOrgId = customerOrg.Id,
                PlanId = plan.Id,
                KeyCode = keyCode,
                Status = "ACTIVE",
                ActivatedAt = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddYears(1),
                CreatedAt = DateTime.UtcNow
            });
        }
        await _db.LicenseKeys.AddRangeAsync(generatedKeys);

        // The partner's own row keeps the net margin and the up-line share in separate fields, so
        // EarnedMarginInr excludes what goes to the parent.
        var marginTx = new MarginTransaction
        {
            Id = Guid.NewGuid(),
            PartnerOrderId = order.Id,
            PartnerOrgId = partnerOrg.Id,
            PartnerTypeCode = partnerTypeCode,
            HierarchyLevel = hierarchyLevel,
            BaseAmountInr = request.TotalAmountInr,
            AppliedRatePercent = marginBreakdown.AppliedRatePercent,
            EarnedMarginInr = marginBreakdown.NetPartnerMarginAmount,
            SharedUpLineInr = marginBreakdown.UpLineShareAmount,
            CalculationBasis = marginBreakdown.ExplanationBasis,
            CalculatedAt = DateTime.UtcNow
        };
        await _db.MarginTransactions.AddAsync(marginTx);

        // If there's an up-line commission override parent dealer share, record up-line margin
        if (partnerProfile?.ParentDealerOrgId != null && marginBreakdown.UpLineShareAmount > 0)
        {
            // The parent's row is tagged PARENT_DEALER_SHARE one level up, clamped to at least 1:
            // level 3 becomes 2, and level 1 stays 1. It passes nothing further up.
            var parentMarginTx = new MarginTransaction
            {
                Id = Guid.NewGuid(),
                PartnerOrderId = order.Id,
                PartnerOrgId = partnerProfile.ParentDealerOrgId.Value,
                PartnerTypeCode = "PARENT_DEALER_SHARE",
                HierarchyLevel = Math.Max(1, hierarchyLevel - 1),
                BaseAmountInr = request.TotalAmountInr,
                AppliedRatePercent = marginBreakdown.UpLineSharePercent,
                EarnedMarginInr = marginBreakdown.UpLineShareAmount,
                SharedUpLineInr = 0,
                CalculationBasis = $"Up-line margin override on downline order {orderNum}",
                CalculatedAt = DateTime.UtcNow
            };
            await _db.MarginTransactions.AddAsync(parentMarginTx);
        }

        // 9. Calculate channel commission with a 10% TDS deduction
        var grossMarginAmount = Math.Round(request.TotalAmountInr * (15m / 100m), 2); // Typical 15% channel commission
        // The commission is a flat 15 percent, independent of the margin breakdown. TDS is 10
        // percent of the rounded gross, and net is gross minus TDS. For example, 10,000 gives
        // 1,500 gross, 150 TDS and 1,350 net.
        var tdsAmount = Math.Round(grossMarginAmount * 0.10m, 2);
        var netPayoutAmount = grossMarginAmount - tdsAmount;

        var commission = new CommissionTransaction
        {
            Id = Guid.NewGuid(),
            PartnerOrgId = partnerOrg.Id,
            PartnerOrderId = order.Id,
            FinancialYearId = activeFy.Id,
            GrossCommissionInr = grossMarginAmount,
            TdsDeductionInr = tdsAmount,
            NetPayoutInr = netPayoutAmount,
            Status = "PENDING",
            EarnedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
        await _db.CommissionTransactions.AddAsync(commission);

        // 10. Update active target definitions achieved values
        var activeTargets = await _db.TargetDefinitions
            .Where(t => (t.PartnerOrgId == partnerOrg.Id || (request.DealerStaffUserId.HasValue && t.StaffUserId == request.DealerStaffUserId.Value)) && t.Status == "ACTIVE")
            .ToListAsync();

        // Targets match the partner organization or, when one is given, the dealer staff user. A
        // target matching both is still one row and is updated once.
        foreach (var t in activeTargets)
        {
            // Targets with any other metric only get their percentage and status recalculated.
            if (t.TargetMetric == "REVENUE")
            {
                t.AchievedValue += request.TotalAmountInr;
            }
            else if (t.TargetMetric == "SUBSCRIPTION_COUNT")
            {
                t.AchievedValue += request.LicenseKeyCount;
            }
            else if (t.TargetMetric == "NEW_CUSTOMERS")
            {
                // Every order counts as one new customer, even a repeat order for the same
                // customer.
                t.AchievedValue += 1;
            }

            // For example, 7,500 achieved against a 10,000 target gives 75.0. A target of zero or
            // less always reads 100.
            t.AchievementPercentage = t.TargetValue > 0 ? Math.Round((t.AchievedValue / t.TargetValue) * 100, 1) : 100;
            // An ACHIEVED target no longer matches the ACTIVE filter, so later orders stop adding
            // to it.
            if (t.AchievedValue >= t.TargetValue)
            {
                t.Status = "ACHIEVED";
            }
            t.UpdatedAt = DateTime.UtcNow;
        }

        // This is the only save, so all the staged rows and target changes are written together.
        await _db.SaveChangesAsync();

        // 11. Raise automated executive alert notification
        await _alertService.RaiseAlertAsync("PARTNER_ORDER_FULFILLED", partnerOrg.Id, currentUserId, new Dictionary<string, string>
        {
            { "OrderNumber", orderNum },
            { "Amount", $"₹{request.TotalAmountInr:N2}" },
            { "PlanName", plan.PlanName }
        });

        // The fifth argument is passed as null. The margin is the partner's net margin, while the
        // commission is the gross amount before TDS.
        return new PartnerOrderListItemDto(
            order.Id, 
            order.OrderNumber, 
            partnerOrg.LegalName, 
            customerOrg.LegalName, 
            null, 
            plan.PlanName, 
            order.LicenseKeyCount, 
            order.TotalAmountInr, 
            order.Status, 
            order.OrderDate, 
            order.FulfilledAt, 
            marginTx.EarnedMarginInr, 
            commission.GrossCommissionInr);
    }
}
