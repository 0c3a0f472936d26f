/*
 * Builds one page of a report on the client organizations that a given firm manages, with each
 * client's job and document counts. It reads the firm's CA_MANAGES_CLIENT relationships,
 * optionally narrowed by a name or PAN search, and counts every match before fetching a single
 * page ordered by legal name. Two grouped queries, limited to that page's client ids, then load
 * job and document counts. Those counts are merged in memory into the result rows, and a client
 * with no matching rows gets zero.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.DTOs;

namespace GARRORA.Services.Reporting;

public partial class ReportService : IReportService
{
    /// <summary>
    /// The result carries the total number of matching clients across all pages, not just this
    /// page, along with the page number and page size actually used.
    /// </summary>
    public async Task<PagedReportResultDto<ClientReportItemDto>> GetClientReportAsync(
        Guid caOrgId,
        ReportFilterDto filter)
    {
        // The context is created for this call and disposed when it returns, and the queries below
        // run one after another on it.
        await using var db = await _contextFactory.CreateDbContextAsync();

        // Read once so that every job is judged overdue against the same instant.
        var now = DateTime.UtcNow;

        // The client profile is loaded with each organization so that turnover and employee
        // bracket can be read without further queries.
        var relationshipsQuery = db.OrganizationRelationships
            .Include(r => r.ToOrganization)
            .ThenInclude(o => o.ClientProfile)
            .Where(r =>
                r.FromOrganizationId == caOrgId &&
                r.RelationshipType == "CA_MANAGES_CLIENT")
            .AsNoTracking();

        // A null, empty or whitespace-only search leaves the query unfiltered.
        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // Both sides are lowercased, so " Acme " becomes "acme" and matches "ACME Traders".
            var term = filter.Search.Trim().ToLower();

            relationshipsQuery =
                relationshipsQuery.Where(r =>
                    r.ToOrganization.LegalName.ToLower().Contains(term) ||
                    (r.ToOrganization.PanNumber != null &&
                     r.ToOrganization.PanNumber.ToLower().Contains(term)));
        }

        // Counted after the search filter but before paging.
        var total = await relationshipsQuery.CountAsync();

        // A page below 1 becomes 1, and a page size below 1 becomes 10; for example, page 3 with
        // size 10 skips 20 rows and takes 10.
        var page = filter.Page < 1 ? 1 : filter.Page;
        var pageSize = filter.PageSize < 1 ? 10 : filter.PageSize;

        var pagedRelationships =
            await relationshipsQuery
                .OrderBy(r => r.ToOrganization.LegalName)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(r => new
                {
                    ToOrganizationId = r.ToOrganizationId,
                    LegalName = r.ToOrganization.LegalName,
                    TradeName = r.ToOrganization.TradeName,
                    Pan = r.ToOrganization.PanNumber ?? "N/A",
                    Gstin = r.ToOrganization.Gstin,
                    OrgTypeCode = r.ToOrganization.OrgTypeCode,
                    IsActive = r.ToOrganization.IsActive,
                    ClientProfile = r.ToOrganization.ClientProfile,
                    StartDate = r.StartDate
                })
                .ToListAsync();

        // The metric queries below are limited to this page's clients. They count only jobs
        // controlled by this firm: active means PENDING, IN_PROGRESS or UNDER_REVIEW, and overdue
        // means active with a due date before now.
        var clientIds =
            pagedRelationships
                .Select(x => x.ToOrganizationId)
                .ToList();

        // -------- BATCH LOAD JOB METRICS --------
        var jobMetrics =
            await db.ComplianceJobs
                .Where(j =>
                    clientIds.Contains(j.OwningOrganizationId) &&
                    j.ControllingOrganizationId == caOrgId)
                .GroupBy(j => j.OwningOrganizationId)
                .Select(g => new
                {
                    ClientId = g.Key,
                    ActiveJobs = g.Count(j =>
                        j.Status == "PENDING" ||
                        j.Status == "IN_PROGRESS" ||
                        j.Status == "UNDER_REVIEW"),

                    OverdueJobs = g.Count(j =>
                        (j.Status == "PENDING" ||
                         j.Status == "IN_PROGRESS" ||
                         j.Status == "UNDER_REVIEW") &&
                        j.DueDate < now)
                })
                .ToDictionaryAsync(x => x.ClientId);

        // -------- BATCH LOAD DOC METRICS --------
        // A client's vault documents are those filed for it by this firm or by the client itself.
        var docMetrics =
            await db.DocumentMetadata
                .Where(d => d.ClientOrganizationId.HasValue && clientIds.Contains(d.ClientOrganizationId.Value) &&
                            (d.OwningOrganizationId == caOrgId || d.OwningOrganizationId == d.ClientOrganizationId))
                .GroupBy(d => d.ClientOrganizationId!.Value)
                .Select(g => new
                {
                    ClientId = g.Key,
                    Count = g.Count()
                })
                .ToDictionaryAsync(x => x.ClientId, x => x.Count);

        // -------- MATERIALIZE RESULT --------
        var items =
            pagedRelationships
                .Select(x =>
                {
                    // A client with no jobs has no entry, which leaves jobStats null, so both job
                    // counts fall back to 0.
                    jobMetrics.TryGetValue(
                        x.ToOrganizationId,
                        out var jobStats);

                    // A client with no documents leaves docCount at its default of 0.
                    docMetrics.TryGetValue(
                        x.ToOrganizationId,
                        out var docCount);

                    // Null names and GSTIN become empty strings, and turnover and bracket stay
                    // null when the client has no profile.
                    return new ClientReportItemDto(
                        x.ToOrganizationId,
                        x.LegalName ?? "",
                        x.TradeName ?? "",
                        x.Pan,
                        x.Gstin ?? "",
                        x.OrgTypeCode,
                        x.IsActive,
                        x.ClientProfile?.AnnualTurnoverInr,
                        x.ClientProfile?.EmployeeCountBracket,
                        jobStats?.ActiveJobs ?? 0,
                        jobStats?.OverdueJobs ?? 0,
                        docCount,
                        x.StartDate);
                })
                .ToList();

        return new PagedReportResultDto<ClientReportItemDto>(
            items,
            total,
            page,
            pageSize);
    }
}
