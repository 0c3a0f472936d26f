/*
 * Produces one compliance summary row per client organization from compliance jobs, optionally
 * scoped to one controlling organization and one financial year. Grouping and status counting are
 * done in a single database query. The completion percentage is then computed in memory from the
 * counts.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;

namespace GARRORA.Services.Reporting;

public partial class ReportService : IReportService
{
    public async Task<List<ClientComplianceSummaryDto>> GetClientComplianceSummaryAsync(Guid caOrgId, ReportFilterDto filter)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync();
        // Captured once so every overdue comparison uses the same instant.
        var now = DateTime.UtcNow;

        // An empty caOrgId disables this filter and includes jobs from every controlling
        // organization.
        var jobs = ctx.ComplianceJobs
            .Where(j => caOrgId == Guid.Empty || j.ControllingOrganizationId == caOrgId)
            .AsNoTracking();

        if (filter.FinancialYearId is not null && filter.FinancialYearId != Guid.Empty)
            jobs = jobs.Where(j => j.FinancialYearId == filter.FinancialYearId);

        // Jobs with statuses outside the listed ones count only toward Total. Overdue overlaps
        // Pending and InProgress, so the buckets need not sum to Total.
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

        // The decimal cast avoids integer division, so 3 completed of 8 gives 37.5. A zero total
        // yields 0.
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
