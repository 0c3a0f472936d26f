/*
 * Builds two paged compliance-job reports for the reporting service. Each method opens its own
 * context from the factory, optionally limits jobs to one organization, and in client view keeps
 * only jobs submitted to the client or completed. It then counts the filtered set and fetches one
 * page of 20 rows, newest first. The client report projects rows inside the query, while the
 * due/overdue report reads an intermediate shape and computes overdue days in memory.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;

namespace GARRORA.Services.Reporting;

public partial class ReportService : IReportService
{
    public async Task<PagedReportResultDto<ClientReportItemDto>> GetClientReportAsync(Guid? orgId, ReportFilterDto filter, bool isClientView)
    {
        // The context is disposed when the method returns, so the query must be fully materialized
        // before then.
        await using var ctx = await _db.CreateDbContextAsync();

        var q = ctx.ComplianceJobs.AsNoTracking()
            .Include(j => j.ComplianceTask!).ThenInclude(t => t.Complaince!)
            .Include(j => j.Organization)
            .Include(j => j.AssignedUser)
            .AsQueryable();

        if (orgId.HasValue) q = q.Where(j => j.OrganizationId == orgId.Value);
        // Client view hides every job still being worked on internally.
        if (isClientView) q = q.Where(j => j.Status == JobStatus.SubmittedToClient || j.Status == JobStatus.Completed);
        // A blank or whitespace search term applies no name filter; any other term matches as a
        // substring of the business name.
        if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            q = q.Where(j => j.Organization!.BusinessName.Contains(filter.SearchTerm));

        // The total is counted before paging, so it covers every match and not just the returned
        // page.
        var total = await q.CountAsync();

        var items = await q
            .OrderByDescending(j => j.CreatedDate)
            .Skip((Math.Max(filter.PageNumber, 1) - 1) * 20)
            .Take(20)
            .Select(j => new ClientReportItemDto(
                j.Id.ToString(),
                j.Organization != null ? j.Organization.BusinessName : string.Empty,
                j.ComplianceTask != null && j.ComplianceTask.Complaince != null ? j.ComplianceTask.Complaince.Title : string.Empty,
                j.ComplianceTask != null ? j.ComplianceTask.Frequency.ToString() : string.Empty,
                j.AssignedUser != null ? j.AssignedUser.FullName : "Unassigned",
                j.Status.ToString(),
                j.Status == JobStatus.Completed ? "Completed / Yes" : "In Progress",
                j.Status == JobStatus.Completed ? "Passed" : "Pending",
                null, null,
                j.CreatedDate,
                j.CompletedDate)).ToListAsync();

        // The page count rounds up, so 45 matches give Math.Ceiling(2.25) = 3 pages.
        return new(items, total, filter.PageNumber, 20, (int)Math.Ceiling(total / 20.0));
    }

    public async Task<PagedReportResultDto<ComplianceDueOverdueItemDto>> GetComplianceDueOverdueAsync(Guid? orgId, ReportFilterDto filter, bool isClientView)
    {
        await using var ctx = await _db.CreateDbContextAsync();

        var q = ctx.ComplianceJobs.AsNoTracking()
            .Include(j => j.ComplianceTask!).ThenInclude(t => t.Complaince!)
            .Include(j => j.ComplianceTask!)
            .Include(j => j.Organization)
            .Include(j => j.AssignedUser)
            .AsQueryable();

        if (orgId.HasValue) q = q.Where(j => j.OrganizationId == orgId.Value);
        if (isClientView) q = q.Where(j => j.Status == JobStatus.SubmittedToClient || j.Status == JobStatus.Completed);

        var total = await q.CountAsync();

        var items = await q
            .OrderByDescending(j => j.CreatedDate)
            .Skip((Math.Max(filter.PageNumber, 1) - 1) * 20)
            .Take(20)
            .Select(j => new
            {
                j.Id, j.ComplianceTask, j.Status, j.CreatedDate, j.CompletedDate,
                OrgName      = j.Organization != null ? j.Organization.BusinessName : string.Empty,
                OrgType      = j.Organization != null ? j.Organization.OrganizationType.ToString() : string.Empty,
                AssigneeName = j.AssignedUser != null ? j.AssignedUser.FullName : string.Empty,
            })
            .ToListAsync();

        var mapped = items.Select(x =>
        {
            var task = x.ComplianceTask;
            var comp = task?.Complaince;
            var isCompleted = x.Status == JobStatus.Completed;
            var dueDate     = task?.DueDate;
            // The current time is read separately for each row.
            var now         = DateTime.UtcNow;

            int? daysOverdue = null;
            // Overdue days are set only for jobs that are not completed and whose due date has
            // passed. Partial days are truncated, so 2.7 days overdue reports 2.
            if (dueDate.HasValue && !isCompleted && dueDate.Value < now)
                daysOverdue = (int)(now - dueDate.Value).TotalDays;

            // A task without a due date is reported with DateTime.MinValue.
            return new ComplianceDueOverdueItemDto(
                x.Id.ToString(),
                comp?.Title ?? string.Empty,
                x.OrgName, x.OrgType,
                comp?.ComplianceCategory.ToString() ?? string.Empty,
                x.AssigneeName,
                dueDate ?? DateTime.MinValue,
                x.Status.ToString(),
                daysOverdue,
                x.CreatedDate,
                x.CompletedDate);
        }).ToList();

        return new(mapped, total, filter.PageNumber, 20, (int)Math.Ceiling(total / 20.0));
    }
}
