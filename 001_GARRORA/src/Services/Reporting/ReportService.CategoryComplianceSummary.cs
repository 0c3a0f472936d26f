/*
 * Builds a per-category compliance summary from compliance jobs. It filters jobs by organization
 * and financial year, groups and counts them in the database by category, and then computes each
 * category's completion percentage in memory.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.DTOs;
using GARRORA.Data.Entities;
namespace GARRORA.Services.Reporting;
public partial class ReportService : IReportService
{
    // ── Category Score ────────────────────────────────────────────────────────

    public async Task<List<CategoryComplianceSummaryDto>> GetCategoryComplianceSummaryAsync(
        Guid? orgId, ReportFilterDto filter, bool isClientView = false)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Captured once so every overdue comparison in the query uses the same UTC instant.
        var now   = DateTime.UtcNow;
        var query = context.ComplianceJobs
            .AsNoTracking()
            .Include(j => j.ComplianceDefinition)
            .ThenInclude(d => d.Category).AsQueryable();

        // A null or empty orgId skips this filter, so jobs of every organization are counted.
        // Client view matches the owning organization and otherwise the controlling one.
        if (orgId.HasValue && orgId.Value != Guid.Empty)
            query = isClientView
                ? query.Where(j => j.OwningOrganizationId == orgId.Value)
                : query.Where(j => j.ControllingOrganizationId == orgId.Value);

        // A null or empty financial year likewise leaves all years in.
        if (filter.FinancialYearId.HasValue && filter.FinancialYearId.Value != Guid.Empty)
            query = query.Where(j => j.FinancialYearId == filter.FinancialYearId.Value);

        // Overdue counts only open jobs whose DueDate is strictly before now. A PENDING job can
        // therefore be overdue without being in progress. Statuses outside these lists count only
        // toward Total.
        var grouped = await query
            .GroupBy(j => new
            {
                j.ComplianceDefinition.CategoryId,
                j.ComplianceDefinition.Category.Code,
                j.ComplianceDefinition.Category.Name
            })
            .Select(g => new
            {
                g.Key.CategoryId,
                g.Key.Code,
                g.Key.Name,
                Total    = g.Count(),
                Completed= g.Count(j => j.Status == "COMPLETED" ||
                                        j.Status == "FILED"     ||
                                        j.Status == "CLOSED"),
                InProgress=g.Count(j => j.Status == "IN_PROGRESS" ||
                                        j.Status == "UNDER_REVIEW"),
                Overdue  = g.Count(j => (j.Status == "PENDING"     ||
                                         j.Status == "IN_PROGRESS" ||
                                         j.Status == "UNDER_REVIEW")
                                        && j.DueDate < now)
            })
            .OrderBy(g => g.Name)
            .ToListAsync();

        // The percentage uses decimal division rounded to one place with Math.Round's default
        // to-even midpoint rule. For example, 2 completed of 3 gives 66.666… and becomes 66.7.
        return grouped.Select(x => new CategoryComplianceSummaryDto(
            x.CategoryId,
            x.Code,
            x.Name,
            x.Total,
            x.Completed,
            x.InProgress,
            x.Overdue,
            x.Total > 0
                ? Math.Round((decimal)x.Completed / x.Total * 100, 1)
                : 0
        )).ToList();
    }
}
