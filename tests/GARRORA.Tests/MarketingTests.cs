/*
 * Checks the marketing channel service: margin rules, partner profiles, leads, partner orders with
 * their licence keys and margin transactions, commissions and dashboard figures. Each test builds
 * a fresh partner type code from a GUID, so only the rules that test adds apply to its partners.
 * Rules are saved before profiles and orders because order creation looks up the rule for the
 * partner's type and level and throws when none matches. In the expected numbers, the margin is
 * the rule's percentage of the order amount, and the share percentage of that margin goes to the
 * parent partner.
 */
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Marketing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GARRORA.Tests;

[Collection("app")]
public class MarketingTests(AppFixture app)
{
    /// <summary>A partner organization of a new partner type with a 25% level-1 margin rule.</summary>
    private static async Task<Guid> AddPartnerAsync(GarroraDbContext db, IMarketingChannelService svc)
    {
        var type = $"T_{Guid.NewGuid():N}";
        var partner = await AddOrgAsync(db);
        await AddRuleAsync(svc, type, 1, 25m, 0m);
        await svc.SavePartnerProfileAsync(new SavePartnerProfileRequest(partner, type, "STANDARD", 1, null, true));
        return partner;
    }

    private static async Task<Guid> AddOrgAsync(GarroraDbContext db, string orgTypeCode = "CORPORATE_CLIENT")
    {
        var org = new Organization { LegalName = $"Org {Guid.NewGuid():N}", OrgTypeCode = orgTypeCode };
        db.Organizations.Add(org);
        await db.SaveChangesAsync();
        return org.Id;
    }

    /// <summary>
    /// A null id saves a new rule. It runs from yesterday with no end date, so it already applies
    /// when the test calls the service.
    /// </summary>
    private static Task<MarginRuleDto?> AddRuleAsync(IMarketingChannelService svc, string typeCode, int level, decimal margin, decimal share, Guid? planId = null) =>
        svc.SaveMarginRuleAsync(new SaveMarginRuleRequest(null, typeCode, planId, level, margin, share, 10, DateTime.UtcNow.AddDays(-1), null, true));

    [Fact]
    public async Task CalculateMargin_PicksTheMatchingRule_AndSplitsTheUpLineShare()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var svc = scope.ServiceProvider.GetRequiredService<IMarketingChannelService>();
        var type = $"T_{Guid.NewGuid():N}";
        // Needs at least two seeded plans; ordering by PlanCode makes the choice repeatable.
        var plans = await db.SubscriptionPlans.OrderBy(p => p.PlanCode).Select(p => p.Id).Take(2).ToListAsync();
        await AddRuleAsync(svc, type, 2, 20m, 5m);
        // Same type and level as the rule above but tied to plans[0], so it wins for that plan
        // while the general rule covers every other plan.
        await AddRuleAsync(svc, type, 2, 30m, 10m, plans[0]);
        await AddRuleAsync(svc, type, 3, 50m, 50m);

        // For plans[0]: 30% of 10000 is 3000, the 10% up-line share of that is 300, and 2700
        // remains. Any other plan falls back to 20%: 2000, then 100, then 1900.
        var forPlan = await svc.CalculateMarginAsync(10000m, plans[0], type, 2);
        var anyPlan = await svc.CalculateMarginAsync(10000m, plans[1], type, 2);

        Assert.Equal((30m, 3000m, 300m, 2700m), (forPlan!.AppliedRatePercent, forPlan.GrossMarginAmount, forPlan.UpLineShareAmount, forPlan.NetPartnerMarginAmount));
        Assert.Equal((20m, 2000m, 100m, 1900m), (anyPlan!.AppliedRatePercent, anyPlan.GrossMarginAmount, anyPlan.UpLineShareAmount, anyPlan.NetPartnerMarginAmount));
        // With no rule at level 4, the result is null rather than an exception, and the level-3
        // rule is not used for level 4.
        Assert.Null(await svc.CalculateMarginAsync(10000m, plans[0], type, 4));
    }

    [Fact]
    public async Task ConvertLead_CreatesItsOrganization_AndMarksTheLeadConverted()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var svc = scope.ServiceProvider.GetRequiredService<IMarketingChannelService>();
        var name = $"Lead Co {Guid.NewGuid():N}";
        var lead = await svc.SaveLeadAsync(new SaveLeadRequest(null, "Asha Rao", name, "asha@lead.test", "9000000000", "WEBSITE", "NEW", null, null, null));

        // Conversion creates an organization named after the lead's company; the unique legal name
        // finds it below.
        var result = await svc.ConvertLeadAsync(new ConvertLeadRequest(lead!.Id, null, "", "", "", null, "ANNUAL", ""), Guid.Empty);

        var org = await db.Organizations.SingleAsync(o => o.LegalName == name);
        var detail = await svc.GetLeadDetailAsync(lead.Id);
        Assert.Equal(org.Id, result.OrganizationId);
        Assert.Equal(("CONVERTED", org.Id), (detail!.Status, detail.ConvertedToOrganizationId!.Value));
    }

    [Fact]
    public async Task PartnerOrder_IssuesItsKeys_AndOneMarginTransactionPerLevelWithTheUpLineShare()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var svc = scope.ServiceProvider.GetRequiredService<IMarketingChannelService>();
        var type = $"T_{Guid.NewGuid():N}";
        var (parent, partner, customer) = (await AddOrgAsync(db), await AddOrgAsync(db), await AddOrgAsync(db));
        var plan = await db.SubscriptionPlans.FirstAsync(p => p.PlanCode == "PROFESSIONAL");
        // Only a level-2 rule exists; the parent gets its margin row without a profile or rule of
        // its own.
        await AddRuleAsync(svc, type, 2, 20m, 10m);
        await svc.SavePartnerProfileAsync(new SavePartnerProfileRequest(partner, type, "STANDARD", 2, parent, true));

        // Quantity 3 at 10000 should give three ACTIVE keys for the customer and a 20% margin of
        // 2000. The partner keeps 1800 and passes 200 to the parent, which is recorded as a second
        // transaction at hierarchy level 1.
        var order = await svc.CreatePartnerOrderAsync(new CreatePartnerOrderRequest(partner, customer, null, plan.Id, 3, 10000m), Guid.Empty);

        var keys = await svc.GetLicenseKeysAsync(order!.Id);
        var margins = await db.MarginTransactions.Where(m => m.PartnerOrderId == order.Id).ToListAsync();
        Assert.Equal(3, keys.Count);
        Assert.All(keys, k => Assert.Equal(("ACTIVE", customer), (k.Status, k.CustomerOrgId!.Value)));
        Assert.Equal(2, margins.Count);
        Assert.Equal((1800m, 200m), (margins.Single(m => m.PartnerOrgId == partner).EarnedMarginInr, margins.Single(m => m.PartnerOrgId == partner).SharedUpLineInr));
        Assert.Equal((200m, 1), (margins.Single(m => m.PartnerOrgId == parent).EarnedMarginInr, margins.Single(m => m.PartnerOrgId == parent).HierarchyLevel));
    }

    [Fact]
    public async Task PartnerList_CountsThePartnersOrdersAndSales_AndARefusedOrderIsNeverSaved()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var svc = scope.ServiceProvider.GetRequiredService<IMarketingChannelService>();
        var (partner, unruled) = (await AddPartnerAsync(db, svc), await AddOrgAsync(db));
        // This partner's type has no rule, so any order from it must be refused.
        await svc.SavePartnerProfileAsync(new SavePartnerProfileRequest(unruled, $"T_{Guid.NewGuid():N}", "STANDARD", 2, null, true));
        var plan = await db.SubscriptionPlans.FirstAsync();
        await svc.CreatePartnerOrderAsync(new CreatePartnerOrderRequest(partner, await AddOrgAsync(db), null, plan.Id, 1, 3000m), Guid.Empty);

        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.CreatePartnerOrderAsync(new CreatePartnerOrderRequest(unruled, partner, null, plan.Id, 2, 500m), Guid.Empty));
        // Flushing the shared context after the failure writes anything the failed call left
        // tracked, so the two checks below would catch a half-saved order or keys.
        await db.SaveChangesAsync();

        var listed = (await svc.GetPartnersPagedAsync(new PartnerFilterDto(PageSize: 100))).Items.Single(p => p.OrganizationId == partner);
        // One order of 3000; the expected commission of 450 is 15% of sales, not the 25% margin.
        Assert.Equal((1, 3000m, 450m), (listed.OrderCount, listed.TotalSalesInr, listed.EarnedCommissionInr));
        Assert.False(await db.PartnerOrders.AnyAsync(o => o.PartnerOrgId == unruled));
        Assert.False(await db.LicenseKeys.AnyAsync(k => k.CustomerOrgId == partner));
    }

    [Fact]
    public async Task CommissionStatusChanges_AreKept()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var svc = scope.ServiceProvider.GetRequiredService<IMarketingChannelService>();
        var partner = await AddPartnerAsync(db, svc);
        var plan = await db.SubscriptionPlans.FirstAsync();
        await svc.CreatePartnerOrderAsync(new CreatePartnerOrderRequest(partner, await AddOrgAsync(db), null, plan.Id, 1, 2000m), Guid.Empty);
        // The single order yields the single commission found here.
        var commission = (await svc.GetCommissionsPagedAsync(new CommissionFilterDto(PartnerOrgId: partner))).Items.Single();

        Assert.True(await svc.UpdateCommissionStatusAsync(commission.Id, "APPROVED"));
        Assert.Equal("APPROVED", (await svc.GetCommissionsPagedAsync(new CommissionFilterDto(PartnerOrgId: partner))).Items.Single().Status);
        Assert.True(await svc.UpdateCommissionStatusAsync(commission.Id, "PAID"));

        var paid = (await svc.GetCommissionsPagedAsync(new CommissionFilterDto(PartnerOrgId: partner))).Items.Single();
        Assert.Equal("PAID", paid.Status);
        // After the move to PAID, PaidAt is filled.
        Assert.NotNull(paid.PaidAt);
    }

    [Fact]
    public async Task DashboardKpis_FollowTheData()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var svc = scope.ServiceProvider.GetRequiredService<IMarketingChannelService>();
        var partner = await AddPartnerAsync(db, svc);
        foreach (var status in new[] { "NEW", "NEW", "QUALIFIED" })
            await svc.SaveLeadAsync(new SaveLeadRequest(null, "Contact", $"Kpi Co {Guid.NewGuid():N}", "k@kpi.test", "9", "REFERRAL", status, null, partner, null));
        var converted = await svc.SaveLeadAsync(new SaveLeadRequest(null, "Contact", $"Kpi Co {Guid.NewGuid():N}", "k@kpi.test", "9", "REFERRAL", "NEW", null, partner, null));
        // This fourth lead is converted, so it counts as a converted customer rather than as NEW.
        var customer = (await svc.ConvertLeadAsync(new ConvertLeadRequest(converted!.Id, null, "", "", "", null, "ANNUAL", ""), Guid.Empty)).OrganizationId;
        var plan = await db.SubscriptionPlans.FirstAsync();
        await svc.CreatePartnerOrderAsync(new CreatePartnerOrderRequest(partner, customer, null, plan.Id, 2, 4000m), Guid.Empty);

        var k = await svc.GetMarketingDashboardKpisAsync(partner);

        // Four leads in all: two still NEW, one QUALIFIED, one converted.
        Assert.Equal((4, 2, 1, 1), (k.TotalLeads, k.NewLeadsCount, k.QualifiedLeadsCount, k.ConvertedCustomersCount));
        // Revenue is the 4000 order amount, and the margin is 25% of it, 1000.
        Assert.Equal((1, 4000m, 1000m), (k.TotalPartnerOrders, k.TotalPartnerRevenueInr, k.GrossMarginEarnedInr));
        // The expected gross commission, 600, is again 15% of sales, as in the partner list test;
        // 540 is the pending amount the service must report.
        Assert.Equal((600m, 540m), (k.GrossCommissionEarnedInr, k.CommissionPendingInr));
    }
}
