/*
 * Handles partner profiles for the marketing channel service. It lists profiles with filters,
 * sorting and paging, loads a single profile with the same figures, creates or updates a profile,
 * and returns partner type definitions. If the type table is empty, it first seeds five default
 * types. Both read paths eager-load the organization, parent dealer, orders and commissions, then
 * run separate queries to count acquired-client relationships and sum margin transactions. All
 * work goes through the shared _db context.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;

namespace GARRORA.Services.Marketing;

public partial class MarketingChannelService : IMarketingChannelService
{
    /// <summary>
    /// Filters are applied in turn, and the total is counted before sorting and paging. The per-row
    /// figures are then computed only for the profiles on the returned page.
    /// </summary>
    public async Task<PagedResultDto<PartnerListItemDto>> GetPartnersPagedAsync(PartnerFilterDto filter)
    {
        var query = _db.PartnerProfiles
            .Include(p => p.Organization)
            .Include(p => p.ParentDealerOrg)
            .Include(p => p.Orders)
            .Include(p => p.Commissions)
            .AsNoTracking();

        // A blank code or "ALL" leaves the type unfiltered. The tier filter below follows the same
        // rule.
        if (!string.IsNullOrWhiteSpace(filter.PartnerTypeCode) && filter.PartnerTypeCode != "ALL")
        {
            query = query.Where(p => p.PartnerTypeCode == filter.PartnerTypeCode);
        }

        if (!string.IsNullOrWhiteSpace(filter.TierCode) && filter.TierCode != "ALL")
        {
            query = query.Where(p => p.TierCode == filter.TierCode);
        }

        if (filter.HierarchyLevel.HasValue)
        {
            query = query.Where(p => p.HierarchyLevel == filter.HierarchyLevel.Value);
        }

        if (filter.IsActive.HasValue)
        {
            query = query.Where(p => p.IsActive == filter.IsActive.Value);
        }

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // Both the search text and the names are lowercased, so the match ignores case. The
            // TradeName null check means a partner without a trade name can match only on its
            // legal name.
            var s = filter.Search.Trim().ToLower();
            query = query.Where(p =>
                p.Organization.LegalName.ToLower().Contains(s) ||
                (p.Organization.TradeName != null && p.Organization.TradeName.ToLower().Contains(s)));
        }

        // Counted before Skip/Take, so totalCount covers every matching profile, not just the
        // current page.
        int totalCount = await query.CountAsync();

        // A null or unrecognised SortBy falls back to sorting by legal name.
        query = filter.SortBy switch
        {
            "HierarchyLevel" => filter.SortDescending ? query.OrderByDescending(p => p.HierarchyLevel) : query.OrderBy(p => p.HierarchyLevel),
            "OnboardedAt" => filter.SortDescending ? query.OrderByDescending(p => p.OnboardedAt) : query.OrderBy(p => p.OnboardedAt),
            _ => filter.SortDescending ? query.OrderByDescending(p => p.Organization.LegalName) : query.OrderBy(p => p.Organization.LegalName)
        };

        // Page is raised to at least 1, and page size is held between 5 and 100. For example,
        // PageSize 0 becomes 5 and 500 becomes 100. Page 3 with size 20 skips 40 rows.
        int page = Math.Max(1, filter.Page);
        int pageSize = Math.Clamp(filter.PageSize, 5, 100);

        var profiles = await query
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        // Type names are loaded once per call rather than once per row. ToDictionaryAsync throws
        // if two definitions share a TypeCode.
        var partnerTypeNames = await _db.PartnerTypeDefinitions
            .ToDictionaryAsync(t => t.TypeCode, t => t.TypeName);

        var items = new List<PartnerListItemDto>();
        foreach (var p in profiles)
        {
            // Each row runs this count plus the margin sum below as separate queries, so a page of
            // 20 profiles issues 40 extra queries.
            int custCount = await _db.OrganizationRelationships
                .CountAsync(r => r.FromOrganizationId == p.OrganizationId && r.RelationshipType == "DEALER_ACQUIRED_CLIENT");

            // These sums use the orders and commissions loaded by Include, so no further query is
            // needed. An empty collection sums to 0.
            decimal totalSales = p.Orders.Sum(o => o.TotalAmountInr);
            decimal totalComm = p.Commissions.Sum(c => c.GrossCommissionInr);

            decimal earnedMargin = await _db.MarginTransactions
                .Where(m => m.PartnerOrgId == p.OrganizationId)
                .SumAsync(m => m.EarnedMarginInr);

            // For an unknown code, the name stays null and the code is shown with underscores
            // replaced by spaces. For example, "SUB_DEALER" becomes "SUB DEALER".
            partnerTypeNames.TryGetValue(p.PartnerTypeCode, out var dto_typeName);

            items.Add(new PartnerListItemDto(
                p.OrganizationId,
                p.Organization.LegalName,
                p.PartnerTypeCode,
                dto_typeName ?? p.PartnerTypeCode.Replace('_', ' '),
                p.TierCode,
                p.HierarchyLevel,
                p.ParentDealerOrgId,
                p.ParentDealerOrg?.LegalName,
                p.IsActive,
                p.OnboardedAt,
                custCount,
                p.Orders.Count,
                totalSales,
                earnedMargin,
                totalComm,
                100m));
        }

        return new PagedResultDto<PartnerListItemDto>(items, totalCount, page, pageSize);
    }

    /// <summary>
    /// Builds the same DTO as one list row, or returns null when the organization has no profile.
    /// If the type is unknown, the raw code is used with its underscores kept, unlike the list.
    /// </summary>
    public async Task<PartnerListItemDto?> GetPartnerProfileAsync(Guid organizationId)
    {
        var p = await _db.PartnerProfiles
            .Include(pr => pr.Organization)
            .Include(pr => pr.ParentDealerOrg)
            .Include(pr => pr.Orders)
            .Include(pr => pr.Commissions)
            .AsNoTracking()
            .FirstOrDefaultAsync(pr => pr.OrganizationId == organizationId);

        if (p == null) return null;

        int custCount = await _db.OrganizationRelationships
            .CountAsync(r => r.FromOrganizationId == p.OrganizationId && r.RelationshipType == "DEALER_ACQUIRED_CLIENT");

        decimal totalSales = p.Orders.Sum(o => o.TotalAmountInr);
        decimal totalComm = p.Commissions.Sum(c => c.GrossCommissionInr);

        decimal earnedMargin = await _db.MarginTransactions
            .Where(m => m.PartnerOrgId == p.OrganizationId)
            .SumAsync(m => m.EarnedMarginInr);

        var typeDef = await _db.PartnerTypeDefinitions.FirstOrDefaultAsync(t => t.TypeCode == p.PartnerTypeCode);

        return new PartnerListItemDto(
                p.OrganizationId,
                p.Organization.LegalName,
                p.PartnerTypeCode,
                typeDef?.TypeName ?? p.PartnerTypeCode,
                p.TierCode,
                p.HierarchyLevel,
                p.ParentDealerOrgId,
                p.ParentDealerOrg?.LegalName,
                p.IsActive,
                p.OnboardedAt,
                custCount,
                p.Orders.Count,
                totalSales,
                earnedMargin,
                totalComm,
                100m);
    }

    /// <summary>
    /// Creates or updates a profile keyed by OrganizationId. Only a new profile gets OnboardedAt
    /// and CreatedAt set to the current UTC time; an update keeps its onboarding date. The method
    /// returns true on both paths, and a failure in SaveChangesAsync surfaces as an exception
    /// instead.
    /// </summary>
    public async Task<bool> SavePartnerProfileAsync(SavePartnerProfileRequest request)
    {
        var profile = await _db.PartnerProfiles.FirstOrDefaultAsync(p => p.OrganizationId == request.OrganizationId);
        if (profile == null)
        {
            profile = new PartnerProfile
            {
                OrganizationId = request.OrganizationId,
                PartnerTypeCode = request.PartnerTypeCode,
                TierCode = request.TierCode,
                HierarchyLevel = request.HierarchyLevel,
                ParentDealerOrgId = request.ParentDealerOrgId,
                IsActive = request.IsActive,
                OnboardedAt = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            };
            await _db.PartnerProfiles.AddAsync(profile);
        }
        else
        {
            // The profile was loaded with tracking, so these assignments are written by
            // SaveChangesAsync below.
            profile.PartnerTypeCode = request.PartnerTypeCode;
            profile.TierCode = request.TierCode;
            profile.HierarchyLevel = request.HierarchyLevel;
            profile.ParentDealerOrgId = request.ParentDealerOrgId;
            profile.IsActive = request.IsActive;
        }

        await _db.SaveChangesAsync();
        return true;
    }

    public async Task<List<PartnerTypeDefinitionDto>> GetPartnerTypesAsync()
    {
        // Ordering by default hierarchy level puts the types in the order of levels 1 to 5.
        var defs = await _db.PartnerTypeDefinitions
            .OrderBy(t => t.DefaultHierarchyLevel)
            .AsNoTracking()
            .ToListAsync();

        // The first call on an empty table writes five default types. Later calls read them back
        // from the database.
        if (!defs.Any())
        {
            var defaultTypes = new List<PartnerTypeDefinition>
            {
                new PartnerTypeDefinition { TypeCode="MAIN_DEALER", TypeName="Main Dealer (State / Metro)", DefaultHierarchyLevel=1, DefaultMarginPercent=25m, AllowsSubDealers=true, IsActive=true },
                new PartnerTypeDefinition { TypeCode="PRIORITY_DEALER", TypeName="Priority Dealer (Regional)", DefaultHierarchyLevel=2, DefaultMarginPercent=20m, AllowsSubDealers=true, IsActive=true },
                new PartnerTypeDefinition { TypeCode="SUB_DEALER", TypeName="Sub Dealer (City / District)", DefaultHierarchyLevel=3, DefaultMarginPercent=15m, AllowsSubDealers=false, IsActive=true },
                new PartnerTypeDefinition { TypeCode="RESELLER", TypeName="Authorized Reseller", DefaultHierarchyLevel=4, DefaultMarginPercent=12m, AllowsSubDealers=false, IsActive=true },
                new PartnerTypeDefinition { TypeCode="REFERRAL_PARTNER", TypeName="Referral Partner", DefaultHierarchyLevel=5, DefaultMarginPercent=10m, AllowsSubDealers=false, IsActive=true }
            };
            await _db.PartnerTypeDefinitions.AddRangeAsync(defaultTypes);
            await _db.SaveChangesAsync();
            // The result is built from the seeded entities, which are already in level order, so
            // their Id is whatever each entity holds after SaveChangesAsync.
            defs = defaultTypes;
        }

        return defs.Select(t => new PartnerTypeDefinitionDto(
            t.Id, t.TypeCode, t.TypeName, t.DefaultHierarchyLevel, t.DefaultMarginPercent, t.AllowsSubDealers, t.IsActive)).ToList();
    }
}
