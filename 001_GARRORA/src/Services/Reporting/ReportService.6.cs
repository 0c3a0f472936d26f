using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;

namespace GARRORA.Services.Reporting;

public partial class ReportService : IReportService
{
    public async Task<PagedReportResultDto<ClientReportItemDto>> GetClientReportAsync(Guid caOrgId, ReportFilterDto filter)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync();

        // Only active relationships controlled by caOrgId are listed, so inactive assignments
        // never appear.
        var rels = ctx.OrganizationRelationships
            .Where(r => r.ControllingOrganizationId == caOrgId && r.IsActive)
            .Include(r => r.CaUser)

            .Include(r => r.MemberOrganization).ThenInclude(o => o.ClientProfile)
            .AsSplitQuery(); // splits the two heavy includes into separate DB queries

        if (!string.IsNullOrWhiteSpace(filter.ClientSearch))
            rels = rels.Where(r =>
                r.MemberOrganization.LegalName.Contains(filter.ClientSearch!) ||
                r.MemberOrganization.TradeName.Contains(filter.ClientSearch!) ||
                r.MemberOrganization.PanNumber.Contains(filter.ClientSearch!));

        // A null HasGstin leaves this filter off. A null or empty Gstin both count as having no
        // registration.
        if (filter.HasGstin == true)
            rels = rels.Where(r =>
                r.MemberOrganization.Gstin != null &&
                r.MemberOrganization.Gstin != "");

        if (filter.HasGstin == false)
            rels = rels.Where(r =>
                r.MemberOrganization.Gstin == null ||
                r.MemberOrganization.Gstin == "");

        // The state must match exactly.
        if (!string.IsNullOrEmpty(filter.State))
            rels = rels.Where(r => r.MemberOrganization.AddressState == filter.State);

        // The count runs on the filtered query before paging, so total is the full match count,
        // not the size of the page.
        var total = await rels.CountAsync();
        // A non-positive PageSize means one page holding every row, so the page is forced to 1.
        // For example, with 37 matches and PageSize 0, size becomes 37 and offset 0. With no
        // matches, size is 0 and Take returns nothing.
        var page = filter.Page < 1 || filter.PageSize <= 0
            ? 1
            : filter.Page;
        var size = filter.PageSize <= 0 ? total : filter.PageSize;
        var offset = (page - 1) * size;

        var rows = await rels
            .OrderBy(r => r.MemberOrganization.LegalName)
            .Skip(offset)
            .Take(size)
            .Select(r => new
            {
                r.MemberOrganization.Id,
                r.MemberOrganization.LegalName,
                r.MemberOrganization.TradeName,
                r.MemberOrganization.PanNumber,
                r.MemberOrganization.Gstin,
                r.MemberOrganization.AddressState,
                r.MemberOrganization.PortalAccess,
                r.MemberOrganization.ClientProfile,
                r.CreatedAt
            })
            .ToListAsync();

        // Open-job and last-completion lookups, one query each.
        var orgIds = rows.Select(r => r.Id).ToList();

        // Open means PENDING, IN_PROGRESS or UNDER_REVIEW. FyId comes from the open job with the
        // earliest due date. InProgress is a subset of Total, so a client with 3 open jobs, 1 of
        // them UNDER_REVIEW, gets Total 3 and InProgress 1.
        var openByClient = await ctx.ComplianceJobs
            .Where(j => orgIds.Contains(j.OwningOrganizationId)
                     && (j.Status == "PENDING" || j.Status == "IN_PROGRESS" || j.Status == "UNDER_REVIEW"))
            .GroupBy(j => j.OwningOrganizationId)
            .Select(g => new
            {
                OrgId = g.Key,
                FyId = g.OrderBy(j => j.DueDate).Select(j => j.FinancialYearId).First(),
                Total = g.Count(),
                InProgress = g.Count(j => j.Status == "IN_PROGRESS" || j.Status == "UNDER_REVIEW")
            })
            .ToDictionaryAsync(x => x.OrgId, x => new { x.FyId, x.Total, x.InProgress });

        // Whole days elapsed since the latest completion, measured against UTC now. The dictionary
        // holds only clients that have at least one completed job.
        var lastCompByClient = await ctx.ComplianceJobs
            .Where(j => orgIds.Contains(j.OwningOrganizationId) && j.CompletedAt != null)
            .GroupBy(j => j.OwningOrganizationId)
            .Select(g => new { OrgId = g.Key, LastCompletedAt = g.Max(j => j.CompletedAt) })
            .ToDictionaryAsync(x => x.OrgId, x => (DateTime.UtcNow - x.LastCompletedAt!.Value).Days);

        var items = rows.Select(r => new ClientReportItemDto
        {
            OwningOrganizationId = r.Id,
            LegalName = r.LegalName,
            TradeName = r.TradeName,
            Pan = r.PanNumber,
            Gstin = string.IsNullOrWhiteSpace(r.Gstin) ? "—" : r.Gstin,
            State = r.AddressState,
            AssignedSince = r.CreatedAt,
            PortalAccess = r.PortalAccess,
            IndustryType = r.ClientProfile?.IndustryType,
            TurnoverSlab = r.ClientProfile?.TurnoverSlab,
            ClientCategory = r.ClientProfile?.ClientCategory,
            RiskCategory = r.ClientProfile?.RiskCategory,
            OpenJobFyId = openByClient.TryGetValue(r.Id, out var open) ? open.FyId : null,
            OpenJobTotal = open?.Total ?? 0,
            OpenJobInProgress = open?.InProgress ?? 0,
            DaysSinceLastCompletion = lastCompByClient.TryGetValue(r.Id, out var ld) ? ld : -1
        }).ToList();

        return new PagedReportResultDto<ClientReportItemDto>(items, total, page, size);
    }

    /// <summary>
    /// Summarises each client's jobs by status. A client with no job in scope gets no row at all.
    /// </summary>
    public async Task<List<ClientComplianceSummaryDto>> GetClientComplianceSummaryAsync(Guid caOrgId, ReportFilterDto filter)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync();
        // One timestamp is captured so every overdue check in the query uses the same cutoff.
        var now = DateTime.UtcNow;

        var jobs = ctx.ComplianceJobs
            .Where(j => j.ControllingOrganizationId == caOrgId)
            .AsNoTracking();

        // A null or empty FinancialYearId means every financial year is included.
        if (filter.FinancialYearId is not null && filter.FinancialYearId != Guid.Empty)
            jobs = jobs.Where(j => j.FinancialYearId == filter.FinancialYearId);

        var result = await jobs
            .GroupBy(j => new { j.OwningOrganizationId, j.OwningOrganization.LegalName, j.OwningOrganization.PanNumber, j.OwningOrganization.Gstin })
            .Select(g => new
            {
                g.Key.OwningOrganizationId,
                g.Key.LegalName,
                Pan = g.Key.PanNumber ?? "N/A",
                g.Key.Gstin,
                Total = g.Count(),
                Completed = g.Count(j => j.Status == "COMPLETED" || j.Status == "FILED" || j.Status == "CLOSED"),
                InProgress = g.Count(j => j.Status == "IN_PROGRESS" || j.Status == "UNDER_REVIEW"),
                Pending = g.Count(j => j.Status == "PENDING"),
                Overdue = g.Count(j => (j.Status == "PENDING" || j.Status == "IN_PROGRESS" || j.Status == "UNDER_REVIEW") && j.DueDate < now),
            })
            .OrderBy(x => x.LegalName)
            .ToListAsync();

        return result.Select(x => new ClientComplianceSummaryDto(
            x.OwningOrganizationId,
            x.LegalName,
            x.Pan,
            x.Gstin,
            x.Total,
            x.Completed,
            x.InProgress,
            x.Pending,
            x.Overdue,
            x.Total > 0
                ? Math.Round((decimal)x.Completed / x.Total * 100, 1)
                : 0)).ToList();
    }
}
