/*
 * Lists partner orders, license keys and commissions, and maintains and applies margin rules, all
 * through the shared `_db` context. The two paged lists follow the same sequence: apply the
 * optional filters, count the matching rows, sort on a small set of keys with a date fallback,
 * clamp the page values, and project each row to a DTO inside the database query. Reading margin
 * rules writes four default rules when the table is empty. Saving a rule either updates an
 * existing row or inserts a new one. Calculating a margin picks the one rule in force and splits
 * the margin between the partner and the up-line.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;

namespace GARRORA.Services.Marketing;

public partial class MarketingChannelService : IMarketingChannelService
{
    // ==========================================
    // 1. Partner Order Placement & Fulfillment
    // ==========================================

    public async Task<PagedResultDto<PartnerOrderListItemDto>> GetPartnerOrdersPagedAsync(PartnerOrderFilterDto filter)
    {
        // The query is read-only and untracked. The navigation properties feed the search filter
        // and the DTO projection below.
        var query = _db.PartnerOrders
            .Include(o => o.PartnerOrg)
            .Include(o => o.CustomerOrg)
            .Include(o => o.DealerStaffUser)
            .Include(o => o.Plan)
            .Include(o => o.Commissions)
            .Include(o => o.Margins)
            .AsNoTracking();

        // An empty Guid is treated the same as no partner filter.
        if (filter.PartnerOrgId.HasValue && filter.PartnerOrgId.Value != Guid.Empty)
        {
            query = query.Where(o => o.PartnerOrgId == filter.PartnerOrgId.Value);
        }

        // A blank status or the value "ALL" leaves every status in the result.
        if (!string.IsNullOrWhiteSpace(filter.Status) && filter.Status != "ALL")
        {
            query = query.Where(o => o.Status == filter.Status);
        }

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // Both the search text and the column are lowercased, so the match is a
            // case-insensitive substring. The customer name is checked only when the order has a
            // customer organisation.
            var s = filter.Search.Trim().ToLower();
            query = query.Where(o => o.OrderNumber.ToLower().Contains(s) ||
                                     o.PartnerOrg.LegalName.ToLower().Contains(s) ||
                                     (o.CustomerOrg != null && o.CustomerOrg.LegalName.ToLower().Contains(s)));
        }

        // The count is taken after filtering but before paging, so it is the size of the whole
        // matched set.
        var totalCount = await query.CountAsync();

        // A null or unrecognised SortBy falls back to sorting by OrderDate.
        query = filter.SortBy switch
        {
            "OrderNumber" => filter.SortDescending ? query.OrderByDescending(o => o.OrderNumber) : query.OrderBy(o => o.OrderNumber),
            "TotalAmount" => filter.SortDescending ? query.OrderByDescending(o => o.TotalAmountInr) : query.OrderBy(o => o.TotalAmountInr),
            _ => filter.SortDescending ? query.OrderByDescending(o => o.OrderDate) : query.OrderBy(o => o.OrderDate)
        };

        // Page values below 1 become 1, and the page size is forced into 5..100. For example, size
        // 0 becomes 5 and size 500 becomes 100. Page 3 at size 20 skips 40 rows.
        var page = Math.Max(1, filter.Page);
        var pageSize = Math.Clamp(filter.PageSize, 5, 100);

        // The margin and commission columns are totals of the order's margin and commission rows,
        // summed in the same query.
        var items = await query
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(o => new PartnerOrderListItemDto(
                o.Id, o.OrderNumber,
                o.PartnerOrg.LegalName,
                o.CustomerOrg != null ? o.CustomerOrg.LegalName : null,
                o.DealerStaffUser != null ? o.DealerStaffUser.FullName : null,
                o.Plan.PlanName,
                o.LicenseKeyCount,
                o.TotalAmountInr,
                o.Status,
                o.OrderDate,
                o.FulfilledAt,
                o.Margins.Sum(m => m.EarnedMarginInr),
                o.Commissions.Sum(c => c.GrossCommissionInr)
            ))
            .ToListAsync();

        // The result carries the clamped page and size, not the raw values from the filter.
        return new PagedResultDto<PartnerOrderListItemDto>(items, totalCount, page, pageSize);
    }

    /// <summary>
    /// Each filter is optional, and a null or empty Guid skips it. When both are given, a key must
    /// match both.
    /// </summary>
    public async Task<List<LicenseKeyDto>> GetLicenseKeysAsync(Guid? partnerOrderId = null, Guid? customerOrgId = null)
    {
        var query = _db.LicenseKeys
            .Include(k => k.PartnerOrder)
            .Include(k => k.CustomerOrg)
            .Include(k => k.Plan)
            .AsNoTracking();

        if (partnerOrderId.HasValue && partnerOrderId.Value != Guid.Empty)
        {
            query = query.Where(k => k.PartnerOrderId == partnerOrderId.Value);
        }

        if (customerOrgId.HasValue && customerOrgId.Value != Guid.Empty)
        {
            query = query.Where(k => k.CustomerOrgId == customerOrgId.Value);
        }

        // Keys are loaded newest first and mapped in memory. A key without an order or a customer
        // gets null for that name.
        var keys = await query.OrderByDescending(k => k.CreatedAt).ToListAsync();

        return keys.Select(k => new LicenseKeyDto(
            k.Id,
            k.PartnerOrderId,
            k.PartnerOrder?.OrderNumber,
            k.CustomerOrgId,
            k.CustomerOrg?.LegalName,
            k.Plan.PlanName,
            k.KeyCode,
            k.Status,
            k.ActivatedAt,
            k.ExpiresAt,
            k.CreatedAt
        )).ToList();
    }

    // ==========================================
    // 2. Margin Rules & Settlements Calculations
    // ==========================================

    public async Task<List<MarginRuleDto>> GetMarginRulesAsync()
    {
        // Rules come back with the highest priority first, then in ascending hierarchy level.
        var rules = await _db.MarginRules
            .Include(r => r.Plan)
            .AsNoTracking()
            .OrderByDescending(r => r.RulePriority)
            .ThenBy(r => r.HierarchyLevel)
            .ToListAsync();

        // If database is empty, initialize default standard rules in request thread
        if (!rules.Any())
        {
            // The defaults cover four partner types at levels 1 to 4, all at priority 10 and with
            // no plan. The margin falls and the up-line share stays small as the level goes down.
            var defaultRules = new List<MarginRule>
            {
                new MarginRule { PartnerTypeCode = "MAIN_DEALER", HierarchyLevel = 1, MarginPercent = 25m, SharePercent = 0m, RulePriority = 10, IsActive = true },
                new MarginRule { PartnerTypeCode = "PRIORITY_DEALER", HierarchyLevel = 2, MarginPercent = 20m, SharePercent = 5m, RulePriority = 10, IsActive = true },
                new MarginRule { PartnerTypeCode = "SUB_DEALER", HierarchyLevel = 3, MarginPercent = 15m, SharePercent = 5m, RulePriority = 10, IsActive = true },
                new MarginRule { PartnerTypeCode = "RESELLER", HierarchyLevel = 4, MarginPercent = 12m, SharePercent = 3m, RulePriority = 10, IsActive = true },
            };
            // The defaults are saved and then returned directly rather than re-queried. Their list
            // order (level 1 to 4) matches the sort the query would give, and their plan name is
            // null.
            await _db.MarginRules.AddRangeAsync(defaultRules);
            await _db.SaveChangesAsync();
            rules = defaultRules;
        }

        return rules.Select(r => new MarginRuleDto(
            r.Id,
            r.PartnerTypeCode,
            r.PlanId,
            r.Plan?.PlanName,
            r.HierarchyLevel,
            r.MarginPercent,
            r.SharePercent,
            r.RulePriority,
            r.EffectiveFrom,
            r.EffectiveTo,
            r.IsActive
        )).ToList();
    }

    /// <summary>
    /// A non-empty Id updates that rule. A missing or empty Id creates a new one.
    /// </summary>
    public async Task<MarginRuleDto> SaveMarginRuleAsync(SaveMarginRuleRequest request)
    {
        MarginRule rule;
        if (request.Id.HasValue && request.Id.Value != Guid.Empty)
        {
            // An unknown Id throws instead of silently creating a rule.
            rule = await _db.MarginRules.Include(r => r.Plan).FirstOrDefaultAsync(r => r.Id == request.Id.Value) 
                   ?? throw new InvalidOperationException("Margin rule not found.");
            // Every editable field is overwritten from the request, including null PlanId and
            // EffectiveTo. CreatedAt is left unchanged.
            rule.PartnerTypeCode = request.PartnerTypeCode;
            rule.PlanId = request.PlanId;
            rule.HierarchyLevel = request.HierarchyLevel;
            rule.MarginPercent = request.MarginPercent;
            rule.SharePercent = request.SharePercent;
            rule.RulePriority = request.RulePriority;
            rule.EffectiveFrom = request.EffectiveFrom;
            rule.EffectiveTo = request.EffectiveTo;
            rule.IsActive = request.IsActive;
        }
        else
        {
            // A new rule gets a fresh Guid and a UTC creation time.
            rule = new MarginRule
            {
                Id = Guid.NewGuid(),
                PartnerTypeCode = request.PartnerTypeCode,
                PlanId = request.PlanId,
                HierarchyLevel = request.HierarchyLevel,
                MarginPercent = request.MarginPercent,
                SharePercent = request.SharePercent,
                RulePriority = request.RulePriority,
                EffectiveFrom = request.EffectiveFrom,
                EffectiveTo = request.EffectiveTo,
                IsActive = request.IsActive,
                CreatedAt = DateTime.UtcNow
            };
            await _db.MarginRules.AddAsync(rule);
        }

        // The rule is read back with its Plan after saving, so the returned DTO carries the plan
        // name for the PlanId that was saved.
        await _db.SaveChangesAsync();
        var saved = await _db.MarginRules.Include(r => r.Plan).FirstAsync(r => r.Id == rule.Id);
        return new MarginRuleDto(
            saved.Id,
            saved.PartnerTypeCode,
            saved.PlanId,
            saved.Plan?.PlanName,
            saved.HierarchyLevel,
            saved.MarginPercent,
            saved.SharePercent,
            saved.RulePriority,
            saved.EffectiveFrom,
            saved.EffectiveTo,
            saved.IsActive
        );
    }

    public async Task<MarginCalculationBreakdownDto?> CalculateMarginAsync(decimal saleAmount, Guid planId, string partnerTypeCode, int hierarchyLevel, DateTime? transactionDate = null)
    {
        // The active rule for this partner type and level in force on the date: highest
        // RulePriority first, then a rule for this plan over one with no plan (any plan).
        var onDate = transactionDate ?? DateTime.UtcNow;
        // Both date bounds are inclusive, and a null EffectiveTo means no end date. Sorting on
        // PlanId != null descending puts plan-specific rules ahead of any-plan rules when
        // priorities are equal.
        var rule = await _db.MarginRules
            .AsNoTracking()
            .Where(r => r.IsActive
                     && r.PartnerTypeCode == partnerTypeCode
                     && r.HierarchyLevel == hierarchyLevel
                     && (r.PlanId == null || r.PlanId == planId)
                     && r.EffectiveFrom <= onDate
                     && (r.EffectiveTo == null || r.EffectiveTo >= onDate))
            .OrderByDescending(r => r.RulePriority)
            .ThenByDescending(r => r.PlanId != null)
            .FirstOrDefaultAsync();
        // When no rule matches, the caller gets null rather than a zero breakdown.
        if (rule == null) return null;

        // The margin is MarginPercent of the sale; the up-line gets SharePercent of that margin
        // and the partner keeps the rest. For example 10,000 at 20% gives 2,000, 5% of which
        // (100) goes up-line, leaving 1,900.
        var margin = Math.Round(saleAmount * rule.MarginPercent / 100m, 2);
        // Each step rounds to 2 decimals with Math.Round's default to-even midpoint rule, and the
        // net is taken from the rounded values, so margin always equals up-line share plus net.
        // For example, 999.99 at 15% is 149.9985, which rounds to 150.00; 5% of that is 7.50,
        // leaving 142.50.
        var upLineShare = Math.Round(margin * rule.SharePercent / 100m, 2);
        // The last argument is a readable explanation of the figures. It adds "(any plan)" for a
        // rule without a plan and formats amounts with N2 in the current culture.
        return new MarginCalculationBreakdownDto(
            saleAmount,
            rule.PartnerTypeCode,
            rule.HierarchyLevel,
            rule.MarginPercent,
            margin,
            rule.SharePercent,
            upLineShare,
            margin - upLineShare,
            $"{rule.PartnerTypeCode} level {rule.HierarchyLevel}{(rule.PlanId == null ? " (any plan)" : "")}: {rule.MarginPercent}% of {saleAmount:N2} = {margin:N2}; up-line {rule.SharePercent}% of margin = {upLineShare:N2}; net {margin - upLineShare:N2}");
    }

    // ==========================================
    // 3. Partner Commission Workbench
    // ==========================================

    public async Task<PagedResultDto<CommissionListItemDto>> GetCommissionsPagedAsync(CommissionFilterDto filter)
    {
        // Same sequence as the order list: read-only query, optional filters, count, sort, clamp,
        // then project.
        var query = _db.CommissionTransactions
            .Include(c => c.PartnerOrg)
            .Include(c => c.PartnerOrder)
            .Include(c => c.FinancialYear)
            .AsNoTracking();

        // An empty Guid is ignored, as in the order list.
        if (filter.PartnerOrgId.HasValue && filter.PartnerOrgId.Value != Guid.Empty)
        {
            query = query.Where(c => c.PartnerOrgId == filter.PartnerOrgId.Value);
        }

        if (!string.IsNullOrWhiteSpace(filter.Status) && filter.Status != "ALL")
        {
            query = query.Where(c => c.Status == filter.Status);
        }

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // The search matches the partner name or the linked order number, case-insensitively.
            var s = filter.Search.Trim().ToLower();
            query = query.Where(c => c.PartnerOrg.LegalName.ToLower().Contains(s) ||
                                     c.PartnerOrder.OrderNumber.ToLower().Contains(s));
        }

        // The total is counted before paging so the caller can work out the page count.
        var totalCount = await query.CountAsync();

        // Status sorts as plain string order. Any other SortBy value sorts by EarnedAt.
        query = filter.SortBy switch
        {
            "GrossCommission" => filter.SortDescending ? query.OrderByDescending(c => c.GrossCommissionInr) : query.OrderBy(c => c.GrossCommissionInr),
            "Status" => filter.SortDescending ? query.OrderByDescending(c => c.Status) : query.OrderBy(c => c.Status),
            _ => filter.SortDescending ? query.OrderByDescending(c => c.EarnedAt) : query.OrderBy(c => c.EarnedAt)
        };

        // The page is clamped the same way as for orders, to at least 1 with a size of 5..100.
        var page = Math.Max(1, filter.Page);
        var pageSize = Math.Clamp(filter.PageSize, 5, 100);

        // The financial year appears as its Code. Gross, TDS and net amounts are copied as stored,
        // not recalculated here.
        var items = await query
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(c => new CommissionListItemDto(
                c.Id,
                c.PartnerOrg.LegalName,
                c.PartnerOrder.OrderNumber,
                c.FinancialYear.Code,
                c.GrossCommissionInr,
                c.TdsDeductionInr,
                c.NetPayoutInr,
                c.Status,
                c.EarnedAt,
                c.PaidAt
            ))
            .ToListAsync();

        // The result reports the clamped page and size along with the pre-paging total.
        return new PagedResultDto<CommissionListItemDto>(items, totalCount, page, pageSize);
    }
}
