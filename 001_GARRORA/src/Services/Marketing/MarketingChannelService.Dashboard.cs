/*
 * Builds one marketing dashboard snapshot of lead, opportunity, order, margin, commission, target
 * and incentive figures. Each source starts as a no-tracking query, may be narrowed to one partner
 * organisation, and then feeds a series of separately awaited counts and sums. Target totals give
 * an achievement percentage, which then selects the active incentive rules whose threshold it
 * meets.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;

namespace GARRORA.Services.Marketing
{
    public partial class MarketingChannelService : IMarketingChannelService
    {
        public async Task<MarketingDashboardKpisDto> GetMarketingDashboardKpisAsync(Guid? partnerOrgId)
        {
            var leadsQ = _db.Leads.AsNoTracking();
            var oppQ   = _db.Opportunities.AsNoTracking();
            var ordQ   = _db.PartnerOrders.AsNoTracking();
            var commQ  = _db.CommissionTransactions.AsNoTracking();
            var marginsQ = _db.MarginTransactions.AsNoTracking();

            // A null or empty Guid leaves every query unfiltered, so the totals cover all partner
            // organisations.
            if (partnerOrgId.HasValue && partnerOrgId.Value != Guid.Empty)
            {
                leadsQ   = leadsQ.Where(l => l.PartnerOrgId == partnerOrgId.Value);
                oppQ     = oppQ.Where(o => o.PartnerOrgId == partnerOrgId.Value);
                ordQ     = ordQ.Where(o => o.PartnerOrgId == partnerOrgId.Value);
                commQ    = commQ.Where(c => c.PartnerOrgId == partnerOrgId.Value);
                marginsQ = marginsQ.Where(m => m.PartnerOrgId == partnerOrgId.Value);
            }

            var totalLeads     = await leadsQ.CountAsync();
            var newLeads       = await leadsQ.CountAsync(l => l.Status == "NEW");
            var qualLeads      = await leadsQ.CountAsync(l => l.Status == "QUALIFIED");
            var convertedLeads = await leadsQ.CountAsync(l => l.Status == "CONVERTED");

            // An opportunity counts as active, and adds to the pipeline value, when its stage is
            // neither WON nor LOST.
            var activeOpps   = await oppQ.CountAsync(o => o.Stage != "WON" && o.Stage != "LOST");
            var oppPipeline  = await oppQ.Where(o => o.Stage != "WON" && o.Stage != "LOST").SumAsync(o => o.EstimatedValueInr);

            // This count ignores the partner filter, so it is the same whichever organisation is
            // requested.
            var activePartners = await _db.PartnerProfiles.CountAsync(p => p.IsActive);
            var openOrders     = await ordQ.CountAsync();
            var orderValue     = await ordQ.SumAsync(o => o.TotalAmountInr);

            var earnedMargins  = await marginsQ.SumAsync(m => m.EarnedMarginInr);
            var grossComm      = await commQ.SumAsync(c => c.GrossCommissionInr);
            var pendingPayouts = await commQ.Where(c => c.Status == "PENDING").SumAsync(c => c.NetPayoutInr);

            // Targets
            var targetsQuery = _db.TargetDefinitions.AsNoTracking();
            if (partnerOrgId.HasValue && partnerOrgId.Value != Guid.Empty)
                targetsQuery = targetsQuery.Where(t => t.PartnerOrgId == partnerOrgId.Value);
            
            // Targets are loaded into memory, and both totals are summed there.
            var targets = await targetsQuery.ToListAsync();
            var totalTargetValue = targets.Sum(t => t.TargetValue);
            var achievedTargetValue = targets.Sum(t => t.AchievedValue);
            // For example, a total target of 200 with 150 achieved gives 75.0. When the total
            // target is zero or less the percentage is 100, so every active rule with a threshold
            // up to 100 matches. The incentive rules below are not narrowed by partner.
            var targetAchievedPct = totalTargetValue > 0 ? Math.Round((achievedTargetValue / totalTargetValue) * 100, 1) : 100;

            // Incentives based on matching rules
            var estimatedIncentives = await _db.IncentiveRules
                .Where(r => r.IsActive && r.MinAchievementPercent <= targetAchievedPct)
                .SumAsync(r => r.IncentiveAmountInr) ?? 0;

            // The arguments are positional, so their order must match the DTO constructor's
            // parameters.
            return new MarketingDashboardKpisDto(
                totalLeads, newLeads, qualLeads, activeOpps,
                oppPipeline, convertedLeads,
                activePartners, openOrders, orderValue,
                earnedMargins, grossComm, pendingPayouts,
                targetAchievedPct, estimatedIncentives
            );
        }
    }
}
