/*
 * Reads compliance jobs for a month grid, a filtered and paged agenda list and a single-job quick
 * view, and passes each job through one shared mapper that works out task progress, overdue state
 * and days remaining. Access is scoped by organization: client users see jobs their organization
 * owns, while other users are filtered to jobs their organization controls. It also lists and
 * saves reminder schedules, and scans a controlling organization's open jobs to raise due-today,
 * due-soon or escalation alerts through the alert service, returning how many it raised.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Alerts;

namespace GARRORA.Services.Calendar;

public class ComplianceCalendarService : IComplianceCalendarService
{
    /// <summary>
    /// Used by every query and save below; the alert service is used only by the reminder scan.
    /// </summary>
    private readonly GarroraDbContext _context;
    private readonly IAlertService _alertService;

    public ComplianceCalendarService(GarroraDbContext context, IAlertService alertService)
    {
        _context = context;
        _alertService = alertService;
    }

    public async Task<CalendarMonthSummaryDto> GetCalendarMonthViewAsync(Guid currentOrgId, bool isClientUser, int year, int month)
    {
        var startDate = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
        // For month 3 the upper bound is midnight on the 8th of month 4, and the filter below also
        // reaches seven days before the 1st of month 3. This lets grid cells that spill into the
        // neighbouring months still show their jobs.
        var endDate = startDate.AddMonths(1).AddDays(7); // Include trailing weeks overflow

        var query = _context.ComplianceJobs
            .Include(j => j.OwningOrganization)
            .Include(j => j.ComplianceDefinition).ThenInclude(d => d.Category)
            .Include(j => j.Period)
            .Include(j => j.FinancialYear)
            .Include(j => j.Steps)
                .ThenInclude(s => s.Tasks)
                    .ThenInclude(t => t.AssignedUser)
            .Where(j => j.DueDate >= startDate.AddDays(-7) && j.DueDate <= endDate);

        // Client users are limited to jobs their own organization owns, while other users are
        // limited to jobs their organization controls.
        if (isClientUser)
        {
            query = query.Where(j => j.OwningOrganizationId == currentOrgId);
        }
        else if (currentOrgId != Guid.Empty && currentOrgId != Guid.Parse("00000000-0000-0000-0000-000000000000"))
        {
            query = query.Where(j => j.ControllingOrganizationId == currentOrgId);
        }

        // At most 250 jobs, earliest due first, are loaded, and the totals below count only the
        // jobs that were loaded.
        var jobs = await query.OrderBy(j => j.DueDate).Take(250).ToListAsync();

        var now = DateTime.UtcNow;
        var events = jobs.Select(j => MapToCalendarDto(j, isClientUser, now)).ToList();

        var total = events.Count;
        // Only FILED or COMPLETED counts as done. Pending is every other job, so overdue jobs are
        // counted in pending as well.
        var completed = events.Count(i => i.Status == "FILED" || i.Status == "COMPLETED");
        var overdue = events.Count(i => i.IsOverdue);
        var pending = total - completed;

        return new CalendarMonthSummaryDto(year, month, total, completed, overdue, pending, events);
    }

    public async Task<PagedResult<CalendarItemDto>> GetCalendarAgendaListAsync(Guid currentOrgId, bool isClientUser, CalendarFilterDto filter)
    {
        var query = _context.ComplianceJobs
            .Include(j => j.OwningOrganization)
            .Include(j => j.ComplianceDefinition).ThenInclude(d => d.Category)
            .Include(j => j.Period)
            .Include(j => j.FinancialYear)
            .Include(j => j.Steps)
                .ThenInclude(s => s.Tasks)
                    .ThenInclude(t => t.AssignedUser)
            .AsQueryable();

        if (isClientUser)
        {
            query = query.Where(j => j.OwningOrganizationId == currentOrgId);
        }
        else if (currentOrgId != Guid.Empty && currentOrgId != Guid.Parse("00000000-0000-0000-0000-000000000000"))
        {
            query = query.Where(j => j.ControllingOrganizationId == currentOrgId);
        }

        // Each filter is optional and narrows the query further. For category, status or financial
        // year, the literal ALL means no filter.
        if (filter.StartDate.HasValue)
        {
            query = query.Where(j => j.DueDate >= filter.StartDate.Value);
        }
        if (filter.EndDate.HasValue)
        {
            query = query.Where(j => j.DueDate <= filter.EndDate.Value);
        }
        if (filter.ClientOrgId.HasValue)
        {
            query = query.Where(j => j.OwningOrganizationId == filter.ClientOrgId.Value);
        }
        if (!string.IsNullOrWhiteSpace(filter.CategoryCode) && filter.CategoryCode != "ALL")
        {
            query = query.Where(j => j.ComplianceDefinition.Category.Code == filter.CategoryCode);
        }
        if (!string.IsNullOrWhiteSpace(filter.Status) && filter.Status != "ALL")
        {
            query = query.Where(j => j.Status == filter.Status);
        }
        if (!string.IsNullOrWhiteSpace(filter.FinancialYearCode) && filter.FinancialYearCode != "ALL")
        {
            query = query.Where(j => j.FinancialYear.Code == filter.FinancialYearCode);
        }
        // The assignee filter applies only to non-client users. A job matches when any task in any
        // of its steps is assigned to that user.
        if (!isClientUser && filter.AssigneeUserId.HasValue)
        {
            query = query.Where(j => j.Steps.Any(s => s.Tasks.Any(t => t.AssignedUserId == filter.AssigneeUserId.Value)));
        }

        var now = DateTime.UtcNow;
        // This uses the same now value as the mapping below, so every row kept by this filter also
        // comes out with IsOverdue true.
        if (filter.OnlyOverdue == true)
        {
            query = query.Where(j => j.DueDate < now && j.Status != "FILED" && j.Status != "COMPLETED");
        }

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // The term and every searched field are lower-cased, so matching ignores case. A job
            // matches when the term appears in the client's legal name, in its PAN number when one
            // is present, or in the compliance code or title.
            var term = filter.Search.Trim().ToLower();
            query = query.Where(j => j.OwningOrganization.LegalName.ToLower().Contains(term) ||
                                     (j.OwningOrganization.PanNumber != null && j.OwningOrganization.PanNumber.ToLower().Contains(term)) ||
                                     j.ComplianceDefinition.Code.ToLower().Contains(term) ||
                                     j.ComplianceDefinition.Title.ToLower().Contains(term));
        }

        // The count is taken before sorting and paging, so the total covers every matching job and
        // not just the current page.
        var totalCount = await query.CountAsync();

        // Any SortBy value other than Client, Compliance or Status, including a missing one, falls
        // back to due date.
        IOrderedQueryable<ComplianceJob> orderedQuery = filter.SortBy switch
        {
            "Client" => filter.SortDescending ? query.OrderByDescending(j => j.OwningOrganization.LegalName) : query.OrderBy(j => j.OwningOrganization.LegalName),
            "Compliance" => filter.SortDescending ? query.OrderByDescending(j => j.ComplianceDefinition.Code) : query.OrderBy(j => j.ComplianceDefinition.Code),
            "Status" => filter.SortDescending ? query.OrderByDescending(j => j.Status) : query.OrderBy(j => j.Status),
            _ => filter.SortDescending ? query.OrderByDescending(j => j.DueDate) : query.OrderBy(j => j.DueDate)
        };
        // The Id tie-break gives rows with equal sort keys a fixed order, so Skip and Take don't
        // repeat or drop rows from one page to the next.
        query = orderedQuery.ThenBy(j => j.Id);

        var page = Math.Max(1, filter.Page);
        // Page 0 becomes 1, PageSize 2 becomes 5 and PageSize 200 becomes 100. Page 3 with a page
        // size of 20 skips 40 jobs.
        var pageSize = Math.Clamp(filter.PageSize, 5, 100);
        var jobs = await query.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();

        var events = jobs.Select(j => MapToCalendarDto(j, isClientUser, now)).ToList();

        return new PagedResult<CalendarItemDto>(events, totalCount, page, pageSize);
    }

    public async Task<CalendarItemDto?> GetCalendarJobQuickViewAsync(Guid jobId, Guid currentOrgId, bool isClientUser)
    {
        var job = await _context.ComplianceJobs
            .Include(j => j.OwningOrganization)
            .Include(j => j.ComplianceDefinition).ThenInclude(d => d.Category)
            .Include(j => j.Period)
            .Include(j => j.FinancialYear)
            .Include(j => j.Steps)
                .ThenInclude(s => s.Tasks)
                    .ThenInclude(t => t.AssignedUser)
            .FirstOrDefaultAsync(j => j.Id == jobId);

        // A missing job and a job the caller may not see both return null, so the caller gets the
        // same result in both cases.
        if (job == null)
        {
            return null;
        }
        if (isClientUser && job.OwningOrganizationId != currentOrgId)
        {
            return null;
        }
        // Non-client users may see a job that their organization either controls or owns, which is
        // wider than the controlling-only filter in the list methods.
        if (!isClientUser && job.ControllingOrganizationId != currentOrgId && job.OwningOrganizationId != currentOrgId)
        {
            return null;
        }

        return MapToCalendarDto(job, isClientUser, DateTime.UtcNow);
    }

    public async Task<List<ReminderScheduleDto>> GetReminderSchedulesAsync(Guid organizationId)
    {
        // Returns shared schedules that have no organization together with this organization's own
        // schedules, ordered by compliance code.
        var schedules = await _context.ComplianceSchedules
            .Include(s => s.ComplianceDefinition)
            .Where(s => s.OrganizationId == null || s.OrganizationId == organizationId)
            .OrderBy(s => s.ComplianceDefinition.Code)
            .ToListAsync();

        return schedules.Select(s => new ReminderScheduleDto(
            s.Id,
            s.ComplianceDefinitionId,
            s.ComplianceDefinition.Code,
            s.ComplianceDefinition.Title,
            s.ScheduleName,
            s.DueDayOffset,
            s.ReminderDaysBeforeDue,
            s.EscalationDaysOverdue,
            s.AdjustForHolidays,
            s.IsActive,
            s.UpdatedAt)).ToList();
    }

    public async Task<bool> SaveReminderScheduleAsync(Guid organizationId, SaveReminderScheduleRequest request)
    {
        if (request.Id.HasValue)
        {
            // Updates only match schedules owned by this organization. Shared schedules, or
            // schedules of another organization, return false and stay unchanged.
            var existing = await _context.ComplianceSchedules
                .FirstOrDefaultAsync(s => s.Id == request.Id.Value && s.OrganizationId == organizationId);
            if (existing == null)
            {
                return false;
            }

            existing.ScheduleName = request.ScheduleName.Trim();
            existing.DueDayOffset = request.DueDayOffset;
            existing.ReminderDaysBeforeDue = request.ReminderDaysBeforeDue;
            existing.EscalationDaysOverdue = request.EscalationDaysOverdue;
            existing.AdjustForHolidays = request.AdjustForHolidays;
            existing.IsActive = request.IsActive;
            existing.UpdatedAt = DateTime.UtcNow;
        }
        else
        {
            // A new schedule always belongs to the calling organization. Its compliance definition
            // comes only from the request on this path.
            var newSchedule = new ComplianceSchedule
            {
                OrganizationId = organizationId,
                ComplianceDefinitionId = request.ComplianceDefinitionId,
                ScheduleName = request.ScheduleName.Trim(),
                DueDayOffset = request.DueDayOffset,
                ReminderDaysBeforeDue = request.ReminderDaysBeforeDue,
                EscalationDaysOverdue = request.EscalationDaysOverdue,
                AdjustForHolidays = request.AdjustForHolidays,
                IsActive = request.IsActive
            };
            await _context.ComplianceSchedules.AddAsync(newSchedule);
        }

        // One save commits either the update or the insert.
        await _context.SaveChangesAsync();
        return true;
    }

    public async Task<int> RunPendingRemindersCheckAsync(Guid organizationId)
    {
        var now = DateTime.UtcNow;
        // Fetch all active (not filed or completed) jobs
        var jobs = await _context.ComplianceJobs
            .Include(j => j.OwningOrganization)
            .Include(j => j.ComplianceDefinition)
            .Include(j => j.Period)
            .Where(j => j.ControllingOrganizationId == organizationId &&
                        j.Status != "FILED" && j.Status != "COMPLETED")
            .ToListAsync();

        int triggeredCount = 0;
        foreach (var job in jobs)
        {
            // Only calendar dates are compared, so the time of day is ignored. A job due later
            // today gives 0, one due tomorrow gives 1 and one due yesterday gives -1. Each job
            // raises at most one alert per run, and a job four or more days away raises none.
            var daysUntilDue = (job.DueDate.Date - now.Date).Days;
            if (daysUntilDue == 0)
            {
                // Due today
                await _alertService.RaiseAlertAsync("COMPLIANCE_DUE_TODAY",
                    organizationId,
                    null,
                    new Dictionary<string, string>
                    {
                        { "ComplianceName", job.ComplianceDefinition.Title },
                        { "ClientName", job.OwningOrganization.LegalName },
                        { "DueDate", job.DueDate.ToString("dd MMM yyyy") }
                    });
                triggeredCount++;
            }
            else if (daysUntilDue > 0 && daysUntilDue <= 3)
            {
                // Reminder state
                await _alertService.RaiseAlertAsync("COMPLIANCE_DUE_SOON",
                    organizationId,
                    null,
                    new Dictionary<string, string>
                    {
                        { "ComplianceName", job.ComplianceDefinition.Title },
                        { "ClientName", job.OwningOrganization.LegalName },
                        { "PeriodCode", job.Period.PeriodCode },
                        { "DueDate", job.DueDate.ToString("dd MMM yyyy") },
                        { "DaysRemaining", daysUntilDue.ToString() }
                    });
                triggeredCount++;
            }
            else if (daysUntilDue < 0)
            {
                // Escalation state (overdue)
                var daysOverdue = Math.Abs(daysUntilDue);
                // A job due five days ago gives -5, which is reported as 5 days overdue.
                await _alertService.RaiseAlertAsync("COMPLIANCE_ESCALATED",
                    organizationId,
                    null,
                    new Dictionary<string, string>
                    {
                        { "ComplianceName", job.ComplianceDefinition.Title },
                        { "ClientName", job.OwningOrganization.LegalName },
                        { "DueDate", job.DueDate.ToString("dd MMM yyyy") },
                        { "DaysOverdue", daysOverdue.ToString() }
                    });
                triggeredCount++;
            }
        }

        // This is the number of alerts raised in this run, one for each job that fell into any of
        // the three bands.
        return triggeredCount;
    }

    /// <summary>
    /// Shared by the month, agenda and quick-view methods. It reads steps with tasks and assigned
    /// users, the owning organization, the definition with its category, the period and the
    /// financial year, all of which the queries above include.
    /// </summary>
    private static CalendarItemDto MapToCalendarDto(ComplianceJob j, bool isClientUser, DateTime now)
    {
        // Progress uses these tasks after the client filter. The assignee lookup below reads every
        // task across all steps again, ignoring visibility.
        var tasks = j.Steps.SelectMany(s => s.Tasks).ToList();

        if (isClientUser)
        {
            // Client portal: filter out any internal-only tasks
            tasks = tasks.Where(t => t.VisibilityScope == "CLIENT_VISIBLE").ToList();
        }

        var totalTasks = tasks.Count;
        var completedTasks = tasks.Count(t => t.Status == "COMPLETED");
        // Progress is a whole-number percentage rounded down, so 2 of 3 completed tasks gives 66.
        // With no tasks, a FILED job shows 100 and any other status shows 0, including COMPLETED.
        var progress = totalTasks > 0
            ? completedTasks * 100 / totalTasks
            : (j.Status == "FILED" ? 100 : 0);

        // Resolve prominent assignee
        var assigneeUser = j.Steps.SelectMany(s => s.Tasks)
                                .Where(t => t.AssignedUser != null)
                                .Select(t => new { t.AssignedUserId, Name = t.AssignedUser!.FullName })
                                .FirstOrDefault();

        // IsOverdue compares full times while daysRemaining compares dates. A job due earlier
        // today is therefore overdue with daysRemaining 0, and daysRemaining goes negative once
        // the due date is past, whatever the status.
        var isOverdue = j.DueDate < now && j.Status != "FILED" && j.Status != "COMPLETED";
        var daysRemaining = (j.DueDate.Date - now.Date).Days;

        // The trade name falls back to the legal name and a missing PAN becomes N/A. The assignee
        // name and id are null for client users, and other users see Unassigned when no task has a
        // user.
        return new CalendarItemDto(
            j.Id,
            j.OwningOrganizationId,
            j.OwningOrganization.LegalName,
            j.OwningOrganization.TradeName ?? j.OwningOrganization.LegalName,
            j.OwningOrganization.PanNumber ?? "N/A",
            j.ComplianceDefinition.Code,
            j.ComplianceDefinition.Title,
            j.ComplianceDefinition.Category.Code,
            j.ComplianceDefinition.Category.Name,
            j.Period.PeriodCode,
            j.Period.PeriodName,
            j.FinancialYear.Code,
            j.DueDate,
            j.Status,
            totalTasks,
            completedTasks,
            progress,
            isClientUser ? null : (assigneeUser?.Name ?? "Unassigned"),
            isClientUser ? null : assigneeUser?.AssignedUserId,
            isOverdue,
            daysRemaining);
    }
}
