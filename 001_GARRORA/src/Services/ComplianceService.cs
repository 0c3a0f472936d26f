/*
 * Tracks compliance filing jobs that a controlling organization runs for client organizations,
 * using Entity Framework Core. Reads load jobs with their steps and tasks and turn them into DTOs
 * for a dashboard, a filtered list, a paged registry and a detail view. Client users see only jobs
 * their organization owns and only items marked CLIENT_VISIBLE. Writes create jobs, steps and
 * tasks, change task status, assign tasks, approve steps, add comments and attach evidence files.
 * Most of them look up the target under an organization check, change tracked entities, add audit
 * rows, may raise alerts, and save at the end.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Alerts;

namespace GARRORA.Services;

/// <summary>
/// Every status, scope and visibility value is compared as a literal string, such as "PENDING",
/// "COMPLETED" or "CLIENT_VISIBLE". Stored values must match them exactly, including case, or jobs
/// and tasks silently drop out of counts and filters.
/// </summary>
public class ComplianceService : IComplianceService
{
    /// <summary>
    /// One context serves both reads and writes. Each write method finishes with its own
    /// SaveChangesAsync, so tracked changes made earlier in that method are committed together.
    /// </summary>
    private readonly GarroraDbContext _context;
    /// <summary>
    /// Raises STEP_WAITING_APPROVAL, DOCUMENT_REQUIRED and TASK_ASSIGNED alerts. Each call is made
    /// before the calling method's SaveChangesAsync.
    /// </summary>
    private readonly Alerts.IAlertService _alertService;

    public ComplianceService(GarroraDbContext context, Alerts.IAlertService alertService)
    {
        _context = context;
        _alertService = alertService;
    }

    /// <summary>
    /// Builds dashboard figures from separate count queries that reuse one filtered job query. The
    /// categories overlap: a PENDING job past its due date counts as both pending and overdue.
    /// Statuses such as APPROVED or WAITING_DOC fall under none of pending or completed, so pending
    /// plus completed can be less than the total.
    /// </summary>
    public async Task<DashboardSummaryDto> GetCaDashboardSummaryAsync(Guid controllingOrgId)
    {
        // A client is counted as an ACTIVE relationship in which this organization is the From
        // side.
        var totalClients = await _context.OrganizationRelationships
            .Where(r => r.FromOrganizationId == controllingOrgId && r.Status == "ACTIVE")
            .CountAsync();

        // Base query for compliance jobs
        var jobsQuery = _context.ComplianceJobs
            .Include(j => j.OwningOrganization)
            .Include(j => j.ComplianceDefinition)
            .Include(j => j.Period)
            .Include(j => j.FinancialYear)
            .Include(j => j.Steps)
                .ThenInclude(s => s.Tasks)
            .Where(j => j.ControllingOrganizationId == controllingOrgId);

        // Only these three statuses count as pending. Other open statuses, such as ASSIGNED or
        // WAITING_DOC, are left out.
        var pendingCount = await jobsQuery
            .Where(j => j.Status == "PENDING" || j.Status == "IN_PROGRESS" || j.Status == "UNDER_REVIEW")
            .CountAsync();

        // Compares against the current UTC time when the query runs. Any job past due that is not
        // FILED or COMPLETED counts here, including APPROVED ones.
        var overdueCount = await jobsQuery
            .Where(j => j.DueDate < DateTime.UtcNow && j.Status != "FILED" && j.Status != "COMPLETED")
            .CountAsync();

        var completedCount = await jobsQuery
            .Where(j => j.Status == "FILED" || j.Status == "COMPLETED")
            .CountAsync();

        // Counts every job of this controlling organization whatever its status. This total is the
        // denominator of the success rate.
        var totalCount = await jobsQuery.CountAsync();
        // Example: 3 completed out of 8 jobs gives 3 / 8 * 100 = 37.5. With no jobs the rate is
        // reported as 100 instead of dividing by zero.
        decimal successRate = totalCount > 0 ? ((decimal)completedCount / (decimal)totalCount) * 100m : 100m;

        // Upcoming active filings (not completed/filed, ordered by due date)
        var upcomingRaw = await jobsQuery
            .Where(j => j.Status != "FILED" && j.Status != "COMPLETED")
            .OrderBy(j => j.DueDate)
            .Take(5)
            .ToListAsync();

        // Recently updated/filed jobs
        var recentRaw = await jobsQuery
            .OrderByDescending(j => j.UpdatedAt ?? j.CreatedAt)
            .Take(5)
            .ToListAsync();

        // MapToDto reads the organization, definition, period, financial year and step tasks. The
        // Include calls on jobsQuery load them, so both lists must come from that query.
        var upcoming = upcomingRaw.Select(MapToDto).ToList();
        var recentUpdates = recentRaw.Select(MapToDto).ToList();

        return new DashboardSummaryDto(
            totalClients,
            pendingCount,
            overdueCount,
            completedCount,
            Math.Round(successRate, 1),
            upcoming,
            recentUpdates);
    }

    /// <summary>
    /// Returns up to 100 jobs of the controlling organization, nearest due date first, with no
    /// paging information.
    /// </summary>
    public async Task<List<ComplianceJobDto>> GetComplianceJobsAsync(Guid controllingOrgId, string? status = null, string? search = null)
    {
        var query = _context.ComplianceJobs
            .Include(j => j.OwningOrganization)
            .Include(j => j.ComplianceDefinition)
            .Include(j => j.Period)
            .Include(j => j.FinancialYear)
            .Include(j => j.Steps)
                .ThenInclude(s => s.Tasks)
            .Where(j => j.ControllingOrganizationId == controllingOrgId)
            .AsQueryable();

        // A blank status or "ALL" disables the status filter. Any other value must equal the
        // stored status exactly.
        if (!string.IsNullOrWhiteSpace(status) && status != "ALL")
        {
            query = query.Where(j => j.Status == status);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term and the columns are both lowercased, so matching ignores case. For example,
            // "  abc " becomes "abc".
            var term = search.Trim().ToLower();
            // PanNumber is checked for null before it is lowercased. The search matches the legal
            // name, PAN, definition title or definition code.
            query = query.Where(j => j.OwningOrganization.LegalName.ToLower().Contains(term) ||
                                     (j.OwningOrganization.PanNumber != null && j.OwningOrganization.PanNumber.ToLower().Contains(term)) ||
                                     j.ComplianceDefinition.Title.ToLower().Contains(term) ||
                                     j.ComplianceDefinition.Code.ToLower().Contains(term));
        }

        // The 100-row cap is applied after ordering, so the jobs with the earliest due dates are
        // the ones kept.
        var jobs = await query
            .OrderBy(j => j.DueDate)
            .Take(100)
            .ToListAsync();

        return jobs.Select(MapToDto).ToList();
    }

    /// <summary>
    /// Pages through jobs for either side of the relationship. A client user gets jobs its
    /// organization owns, and anyone else gets jobs its organization controls. The optional filters
    /// are combined with AND. totalCount is taken before paging, so it covers the whole filtered
    /// set.
    /// </summary>
    public async Task<ComplianceRegistryListResultDto> GetComplianceRegistryAsync(Guid currentOrgId, bool isClientUser, ComplianceRegistryFilterDto filter)
    {
        var query = _context.ComplianceJobs
            .Include(j => j.OwningOrganization)
            .Include(j => j.ComplianceDefinition)
                .ThenInclude(d => d.Category)
            .Include(j => j.Period)
            .Include(j => j.FinancialYear)
            .Include(j => j.Steps)
                .ThenInclude(s => s.Tasks)
                .ThenInclude(t => t.AssignedUser)
            .AsQueryable();

        // This branch alone sets the row scope. The isClientUser flag also decides, further down,
        // whether task counts and the assignee are filtered or hidden.
        if (isClientUser)
        {
            query = query.Where(j => j.OwningOrganizationId == currentOrgId);
        }
        else
        {
            query = query.Where(j => j.ControllingOrganizationId == currentOrgId);
        }

        if (!string.IsNullOrWhiteSpace(filter.Status) && filter.Status != "ALL")
        {
            query = query.Where(j => j.Status == filter.Status);
        }

        // "ALL" or blank skips the filter. Otherwise the job's definition must sit in the category
        // with this exact code.
        if (!string.IsNullOrWhiteSpace(filter.CategoryCode) && filter.CategoryCode != "ALL")
        {
            query = query.Where(j => j.ComplianceDefinition.Category.Code == filter.CategoryCode);
        }

        if (!string.IsNullOrWhiteSpace(filter.FinancialYearCode) && filter.FinancialYearCode != "ALL")
        {
            query = query.Where(j => j.FinancialYear.Code == filter.FinancialYearCode);
        }

        // Both date bounds are inclusive. Giving only one of them leaves the range open on the
        // other side.
        if (filter.DueDateFrom.HasValue)
        {
            query = query.Where(j => j.DueDate >= filter.DueDateFrom.Value);
        }

        if (filter.DueDateTo.HasValue)
        {
            query = query.Where(j => j.DueDate <= filter.DueDateTo.Value);
        }

        // Unlike the plain list, this search also matches the trade name. Nullable columns are
        // checked for null before they are lowercased.
        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            var term = filter.Search.Trim().ToLower();
            query = query.Where(j => j.OwningOrganization.LegalName.ToLower().Contains(term) ||
                (j.OwningOrganization.TradeName != null && j.OwningOrganization.TradeName.ToLower().Contains(term)) ||
                (j.OwningOrganization.PanNumber != null && j.OwningOrganization.PanNumber.ToLower().Contains(term)) ||
                j.ComplianceDefinition.Title.ToLower().Contains(term) ||
                j.ComplianceDefinition.Code.ToLower().Contains(term));
        }

        // Counted before Skip and Take so the caller can work out how many pages there are.
        var totalCount = await query.CountAsync();

        // Page is raised to at least 1, and page size is held between 5 and 100. For example, Page
        // 0 becomes 1, PageSize 200 becomes 100 and PageSize 2 becomes 5. Page 3 with size 20
        // skips 40 rows.
        var page = Math.Max(1, filter.Page);
        var pageSize = Math.Clamp(filter.PageSize, 5, 100);

        var jobs = await query
            .OrderBy(j => j.DueDate)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        // Maps each job inline rather than through MapToDto. For client users the task totals
        // cover only CLIENT_VISIBLE tasks, and the assignee field is null.
        var items = jobs.Select(j =>
        {
            var tasks = j.Steps.SelectMany(s => s.Tasks).ToList();
            if (isClientUser)
            {
                tasks = tasks.Where(t => t.VisibilityScope == "CLIENT_VISIBLE").ToList();
            }

            // The first task with an assigned user supplies the name, searched over all tasks
            // before any visibility filter. That name is only exposed to non-client users, and
            // "Unassigned" is used when no task is assigned.
            var assigneeName = j.Steps.SelectMany(s => s.Tasks)
                .Where(t => t.AssignedUser != null)
                .Select(t => t.AssignedUser!.FullName)
                .FirstOrDefault();

            return new ComplianceJobDto(
                j.Id,
                j.OwningOrganization.LegalName,
                j.OwningOrganization.PanNumber ?? "N/A",
                j.ComplianceDefinition.Code,
                j.ComplianceDefinition.Title,
                j.Period.PeriodCode,
                j.DueDate,
                j.Status,
                tasks.Count,
                tasks.Count(t => t.Status == "COMPLETED"),
                isClientUser ? null : assigneeName ?? "Unassigned",
                j.FinancialYear.Code
            );
        }).ToList();

        // Returns the page and size that were actually used after clamping, not the raw filter
        // values.
        return new ComplianceRegistryListResultDto(items, totalCount, page, pageSize);
    }

    /// <summary>
    /// Loads one job with every navigation the detail view needs, then checks access. A missing job
    /// and a job the caller may not see both return null, so the caller cannot tell them apart.
    /// </summary>
    public async Task<ComplianceJobDetailDto?> GetComplianceJobDetailAsync(Guid jobId, Guid currentOrgId, bool isClientUser)
    {
        var job = await _context.ComplianceJobs
            .Include(j => j.OwningOrganization)
            .Include(j => j.ControllingOrganization)
            .Include(j => j.ComplianceDefinition)
                .ThenInclude(d => d.Category)
            .Include(j => j.Period)
            .Include(j => j.FinancialYear)
            .Include(j => j.Steps)
                .ThenInclude(s => s.Tasks)
                .ThenInclude(t => t.AssignedUser)
            .Include(j => j.Steps)
                .ThenInclude(s => s.Tasks)
                .ThenInclude(t => t.AssignedDepartment)
            .Include(j => j.Steps)
                .ThenInclude(s => s.Tasks)
                .ThenInclude(t => t.EvidenceItems)
                .ThenInclude(e => e.Document)
            .Include(j => j.Steps)
                .ThenInclude(s => s.Tasks)
                .ThenInclude(t => t.EvidenceItems)
                .ThenInclude(e => e.VerifiedByUser)
            .Include(j => j.Steps)
                .ThenInclude(s => s.ApprovedByUser)
            .Include(j => j.StateTransitions)
                .ThenInclude(st => st.TransitionedByUser)
            .FirstOrDefaultAsync(j => j.Id == jobId);

        if (job == null)
        {
            return null;
        }

        // A client user may only open jobs its own organization owns.
        if (isClientUser && job.OwningOrganizationId != currentOrgId)
        {
            return null;
        }

        // A non-client user may open a job its organization controls or owns.
        if (!isClientUser && job.ControllingOrganizationId != currentOrgId && job.OwningOrganizationId != currentOrgId)
        {
            return null;
        }

        // Soft-deleted comments, those with DeletedAt set, are excluded. Client users only get
        // CLIENT_VISIBLE comments, and the list runs oldest first.
        var commentsQuery = _context.Comments
            .Include(c => c.AuthorUser)
            .Where(c => c.ComplianceJobId == jobId && c.DeletedAt == null);

        if (isClientUser)
        {
            commentsQuery = commentsQuery.Where(c => c.VisibilityScope == "CLIENT_VISIBLE");
        }

        var jobComments = await commentsQuery.OrderBy(c => c.CreatedAt).ToListAsync();
        var commentDtos = jobComments.Select(c => new ComplianceCommentDto(
            c.Id,
            c.AuthorUserId,
            c.AuthorUser.FullName,
            c.Body,
            c.VisibilityScope,
            c.CreatedAt,
            c.ComplianceTaskId
        )).ToList();

        var stepDtos = new List<ComplianceStepDetailDto>();
        // Gathers the tasks shown in every step so the job-level totals count exactly the tasks
        // the caller can see.
        var allTasks = new List<ComplianceTask>();

        // Steps are listed in StepOrder, and tasks within each step are listed in TaskOrder.
        foreach (var step in job.Steps.OrderBy(s => s.StepOrder))
        {
            var filteredTasks = step.Tasks.AsEnumerable();
            if (isClientUser)
            {
                filteredTasks = filteredTasks.Where(t => t.VisibilityScope == "CLIENT_VISIBLE");
            }

            // The Select lambda adds each task to allTasks as a side effect. This only happens
            // because ToList runs it right away, so the job totals depend on that immediate
            // ToList.
            var taskDtos = filteredTasks.OrderBy(t => t.TaskOrder).Select(t =>
            {
                allTasks.Add(t);

                // Evidence items are not filtered by visibility. Each one needs its Document
                // loaded, which the Include chain above provides.
                var evidencesDto = t.EvidenceItems.Select(e => new TaskEvidenceDto(
                    e.Id,
                    e.TaskId,
                    e.DocumentId,
                    e.Document.FileName,
                    e.Document.FileExtension,
                    e.Document.FileSizeBytes,
                    e.Document.Classification,
                    e.IsVerified,
                    e.VerifiedByUser?.FullName,
                    e.VerifiedAt,
                    e.VerificationRemarks,
                    e.UploadedAt
                )).ToList();

                // Assignment details (user id, user name and department) are nulled out for client
                // users.
                return new ComplianceTaskDetailDto(
                    t.Id,
                    t.StepId,
                    t.TaskOrder,
                    t.Title,
                    t.Description,
                    t.Status,
                    t.VisibilityScope,
                    t.DueDate,
                    isClientUser ? null : t.AssignedUserId,
                    isClientUser ? null : t.AssignedUser?.FullName,
                    isClientUser ? null : t.AssignedDepartment?.Name,
                    evidencesDto.Count,
                    evidencesDto
                );
            }).ToList();

            // Per-step totals cover only the visible tasks. For example, a step with 4 tasks of
            // which 1 is client-visible shows a total of 1 to a client.
            var stepTotal = taskDtos.Count;
            var stepCompleted = taskDtos.Count(t => t.Status == "COMPLETED");

            stepDtos.Add(new ComplianceStepDetailDto(
                step.Id,
                step.StepOrder,
                step.Title,
                step.Status,
                step.RequiresApproval,
                step.RequiredApprovalLevelRank,
                step.ApprovedByUserId,
                step.ApprovedByUser?.FullName,
                step.ApprovedAt,
                null,
                stepTotal,
                stepCompleted,
                taskDtos
            ));
        }

        // Job totals count the same visible tasks, summed across all steps.
        var jobTotal = allTasks.Count;
        var jobCompleted = allTasks.Count(t => t.Status == "COMPLETED");
        // The percentage is truncated, not rounded. For example, 3 of 7 gives 300 / 7 = 42.857,
        // reported as 42. With no visible tasks a FILED job shows 100 and any other shows 0.
        var progressPercent = jobTotal > 0 ? (int)((jobCompleted * 100.0) / jobTotal) : (job.Status == "FILED" ? 100 : 0);

        // Transitions are listed newest first. A transition with no loaded user is labelled
        // "System".
        var transitionDtos = job.StateTransitions.OrderByDescending(st => st.TransitionedAt).Select(st => new WorkflowStateTransitionDto(
            st.Id,
            st.FromStatus,
            st.ToStatus,
            st.TransitionedByUser?.FullName ?? "System",
            st.Remarks,
            st.TransitionedAt
        )).ToList();

        // The trade name falls back to the legal name, and a missing PAN is shown as "N/A".
        return new ComplianceJobDetailDto(
            job.Id,
            job.OwningOrganizationId,
            job.ComplianceDefinitionId,
            job.OwningOrganization.LegalName,
            job.OwningOrganization.TradeName ?? job.OwningOrganization.LegalName,
            job.OwningOrganization.PanNumber ?? "N/A",
            job.OwningOrganization.Gstin,
            job.OwningOrganization.CinLlpin,
            job.ComplianceDefinition.Category.Code,
            job.ComplianceDefinition.Category.Name,
            job.ComplianceDefinition.Code,
            job.ComplianceDefinition.Title,
            job.ComplianceDefinition.SectionReference,
            job.Period.PeriodCode,
            job.Period.PeriodName,
            job.FinancialYear.Code,
            job.DueDate,
            job.StatutoryExtendedDueDate,
            job.Status,
            jobTotal,
            jobCompleted,
            progressPercent,
            job.FilingAcknowledgmentNumber,
            job.UdinNumber,
            job.StartedAt,
            job.CompletedAt,
            stepDtos,
            commentDtos,
            transitionDtos
        );
    }

    /// <summary>
    /// Sets a task's status and keeps its step and job in step with it. It logs a transition and
    /// may raise alerts. It returns false only when no task with this id is reachable from the
    /// caller's organization as controller or owner. newStatus is stored exactly as given.
    /// </summary>
    public async Task<bool> UpdateTaskStatusAsync(Guid taskId, string newStatus, Guid currentUserId, Guid currentOrgId, string? note = null)
    {
        var task = await _context.ComplianceTasks
            .Include(t => t.Step)
                .ThenInclude(s => s.Job)
                    .ThenInclude(j => j.OwningOrganization)
            .Include(t => t.Step)
                .ThenInclude(s => s.Job)
                    .ThenInclude(j => j.ControllingOrganization)
            .Include(t => t.Step)
                .ThenInclude(s => s.Job)
                    .ThenInclude(j => j.ComplianceDefinition)
            .FirstOrDefaultAsync(t => t.Id == taskId &&
                                      (t.Step.Job.ControllingOrganizationId == currentOrgId ||
                                       t.Step.Job.OwningOrganizationId == currentOrgId));

        if (task == null) return false;

        // The old status is kept for the transition record before it is overwritten.
        var oldStatus = task.Status;
        task.Status = newStatus;
        task.UpdatedAt = DateTime.UtcNow;

        // CompletedAt is reset on every move to COMPLETED. StartedAt is only set the first time
        // the task enters IN_PROGRESS.
        if (newStatus == "COMPLETED")
        {
            task.CompletedAt = DateTime.UtcNow;
        }
        else if (newStatus == "IN_PROGRESS" && task.StartedAt == null)
        {
            task.StartedAt = DateTime.UtcNow;
        }

        // Synchronize Stage Status & Trigger Approval Paths
        var step = await _context.ComplianceSteps
            .Include(s => s.Tasks)
            .FirstOrDefaultAsync(s => s.Id == task.StepId);

        // The step is queried again with all its tasks so the completion check can see the task's
        // siblings.
        if (step != null)
        {
            // The changed task is judged by newStatus explicitly, so the result does not rely on
            // what the loaded collection holds for it. For example, with tasks A COMPLETED and B
            // being set to COMPLETED, the check passes.
            var allStepTasksCompleted = step.Tasks.All(t => t.Id == taskId ? newStatus == "COMPLETED" : t.Status == "COMPLETED");
            if (allStepTasksCompleted)
            {
                // A step that needs approval waits at UNDER_REVIEW and alerts the controlling
                // organization with no specific user. Only ProcessStepApprovalAsync moves it on
                // from there.
                if (step.RequiresApproval)
                {
                    step.Status = "UNDER_REVIEW";
                    // Trigger automated alert for Step Waiting Approval
                    await _alertService.RaiseAlertAsync(
                        "STEP_WAITING_APPROVAL",
                        task.Step.Job.ControllingOrganizationId, null,
                        new Dictionary<string, string>
                        {
                            { "StepTitle", step.Title },
                            { "ClientName", task.Step.Job.OwningOrganization.LegalName },
                            { "ComplianceCode", task.Step.Job.ComplianceDefinition.Code }
                        });
                }
                else
                {
                    // A step with no approval closes as soon as its last task completes.
                    step.Status = "COMPLETED";
                    step.CompletedAt = DateTime.UtcNow;
                }
            }
            else if (newStatus == "IN_PROGRESS" && step.Status == "PENDING")
            {
                // Only a PENDING step is moved to IN_PROGRESS, and only when a task enters
                // IN_PROGRESS.
                step.Status = "IN_PROGRESS";
                step.StartedAt = DateTime.UtcNow;
            }
        }

        // Synchronize Job Status
        if (task.Step.Job.Status == "PENDING" && newStatus == "IN_PROGRESS")
        {
            task.Step.Job.Status = "IN_PROGRESS";
            task.Step.Job.StartedAt = DateTime.UtcNow;
        }

        // Audit Transition Log
        var transition = new WorkflowStateTransition
        {
            JobId = task.Step.JobId,
            StepId = task.StepId,
            FromStatus = oldStatus,
            ToStatus = newStatus,
            TransitionedByUserId = currentUserId,
            Remarks = string.IsNullOrWhiteSpace(note) ? $"Task '{task.Title}' status changed to {newStatus}" : note,
            TransitionedAt = DateTime.UtcNow
        };
        // One transition is logged per call, for the task's change. When no note is given, the
        // remarks are generated from the task title and new status. Changes to the step or job
        // status are not logged separately.
        await _context.WorkflowStateTransitions.AddAsync(transition);

        if (newStatus == "WAITING_DOC")
        {
            // Alerts the owning (client) organization. The due date is formatted as "dd MMM yyyy"
            // in the current culture, with a fallback text when the task has no due date.
            await _alertService.RaiseAlertAsync(
                "DOCUMENT_REQUIRED",
                task.Step.Job.OwningOrganizationId, null,
                new Dictionary<string, string>
                {
                    { "TaskName", task.Title },
                    { "ClientName", task.Step.Job.OwningOrganization.LegalName },
                    { "DueDate", task.DueDate?.ToString("dd MMM yyyy") ?? "As soon as possible" }
                });
        }

        // One save commits the task, step and job changes together with the transition row.
        await _context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Reassigns a task to another user, logs the history, alerts the new assignee and saves. It
    /// returns false if the task is not reachable from the caller's organization or the target user
    /// id is not found.
    /// </summary>
    public async Task<bool> AssignTaskAsync(Guid taskId, Guid targetUserId, Guid currentUserId, Guid currentOrgId, string reason)
    {
        var task = await _context.ComplianceTasks
            .Include(t => t.Step)
                .ThenInclude(s => s.Job)
                    .ThenInclude(j => j.OwningOrganization)
            .Include(t => t.Step)
                .ThenInclude(s => s.Job)
                    .ThenInclude(j => j.ControllingOrganization)
            .Include(t => t.Step)
                .ThenInclude(s => s.Job)
                    .ThenInclude(j => j.ComplianceDefinition)
            .FirstOrDefaultAsync(t => t.Id == taskId &&
                                      (t.Step.Job.ControllingOrganizationId == currentOrgId ||
                                       t.Step.Job.OwningOrganizationId == currentOrgId));

        if (task == null) return false;

        var targetUser = await _context.Users.FindAsync(targetUserId);
        if (targetUser == null) return false;

        // The previous assignee may be null for a task that was never assigned. It is kept for the
        // history row.
        var prevUserId = task.AssignedUserId;
        task.AssignedUserId = targetUserId;
        // Only a PENDING task becomes ASSIGNED. Tasks in any other status keep their status and
        // just change owner.
        if (task.Status == "PENDING")
        {
            task.Status = "ASSIGNED";
        }
        task.UpdatedAt = DateTime.UtcNow;

        // Log reassignment history
        var history = new TaskAssignmentHistory
        {
            TaskId = task.Id,
            FromUserId = prevUserId,
            ToUserId = targetUserId,
            AssignedByUserId = currentUserId,
            Reason = reason,
            TransitionedAt = DateTime.UtcNow
        };
        // The history is keyed by task id. FromUserId records the previous owner, or null.
        await _context.TaskAssignmentHistories.AddAsync(history);

        // Trigger automated assignment alert
        await _alertService.RaiseAlertAsync(
            "TASK_ASSIGNED",
            task.Step.Job.ControllingOrganizationId, targetUserId,
            new Dictionary<string, string>
            {
                { "UserName", targetUser.FullName },
                { "TaskName", task.Title },
                { "ClientName", task.Step.Job.OwningOrganization.LegalName },
                { "DueDate", task.DueDate?.ToString("dd MMM yyyy") ?? "Immediate" }
            });

        // The TASK_ASSIGNED alert above goes to the controlling organization and to the target
        // user, and it is raised before this save.
        await _context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Grants or rejects a step's approval and logs it. It returns false when the step is not
    /// found, is not reachable from the caller's organization, or does not require approval.
    /// Approving the last open step closes the job as APPROVED.
    /// </summary>
    public async Task<bool> ProcessStepApprovalAsync(Guid stepId, bool isApproved, Guid currentUserId, Guid currentOrgId, string remarks)
    {
        var step = await _context.ComplianceSteps
            .Include(s => s.Job)
                .ThenInclude(j => j.OwningOrganization)
            .Include(s => s.Job)
                .ThenInclude(j => j.ControllingOrganization)
            .Include(s => s.Job)
                .ThenInclude(j => j.ComplianceDefinition)
            .Include(s => s.Job)
                .ThenInclude(j => j.Steps)
            .FirstOrDefaultAsync(s => s.Id == stepId &&
                                      (s.Job.ControllingOrganizationId == currentOrgId ||
                                       s.Job.OwningOrganizationId == currentOrgId));

        if (step == null || !step.RequiresApproval) return false;

        // The status before the decision is kept for the transition record.
        var prevStatus = step.Status;
        if (isApproved)
        {
            step.Status = "APPROVED";
            step.ApprovedByUserId = currentUserId;
            step.ApprovedAt = DateTime.UtcNow;

            // Check if ALL stages under the job are now APPROVED or COMPLETED to close the Job
            var remainingPendingSteps = step.Job.Steps.All(s => s.Id == stepId || s.Status == "APPROVED" || s.Status == "COMPLETED");
            // The step being approved counts as done even though it is only updated in memory. For
            // example, if step 1 is COMPLETED and step 2 is being approved, the job becomes
            // APPROVED.
            if (remainingPendingSteps)
            {
                step.Job.Status = "APPROVED";
                step.Job.CompletedAt = DateTime.UtcNow;
            }
        }
        else
        {
            // On rejection the step returns to IN_PROGRESS. Completing its tasks again will send
            // it back to review.
            step.Status = "IN_PROGRESS"; // Rejected back to execution
        }

        // Record Partner Sign-off audit log
        var transition = new WorkflowStateTransition
        {
            JobId = step.JobId,
            StepId = step.Id,
            FromStatus = prevStatus,
            ToStatus = step.Status,
            TransitionedByUserId = currentUserId,
            Remarks = $"Partner Approval {(isApproved ? "GRANTED" : "REJECTED")}: {remarks}",
            TransitionedAt = DateTime.UtcNow
        };
        // ToStatus is the step's new status, and the remarks start with GRANTED or REJECTED
        // followed by the reviewer's text.
        await _context.WorkflowStateTransitions.AddAsync(transition);

        await _context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Adds a comment to a job, optionally tied to a task. It returns false for a blank body or for
    /// a job that is not reachable from the caller's organization. The visibility scope is stored
    /// as given, and the body is trimmed.
    /// </summary>
    public async Task<bool> AddCommentAsync(Guid jobId, Guid? taskId, string body, string visibilityScope, Guid currentUserId, Guid currentOrgId)
    {
        if (string.IsNullOrWhiteSpace(body)) return false;

        var jobAccessible = await _context.ComplianceJobs
            .AnyAsync(j => j.Id == jobId &&
                           (j.ControllingOrganizationId == currentOrgId || j.OwningOrganizationId == currentOrgId));
        if (!jobAccessible) return false;

        var comment = new Comment
        {
            OrganizationId = currentOrgId,
            ComplianceJobId = jobId,
            ComplianceTaskId = taskId,
            AuthorUserId = currentUserId,
            Body = body.Trim(),
            VisibilityScope = visibilityScope,
            CreatedAt = DateTime.UtcNow
        };

        // OrganizationId records the author's organization, not necessarily the organization that
        // owns the job.
        await _context.Comments.AddAsync(comment);
        await _context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Stores an uploaded evidence file for a task and records its metadata and the evidence link.
    /// If the task was waiting for a document, it moves to IN_PROGRESS. It returns false when the
    /// task is not reachable or the file write fails.
    /// </summary>
    public async Task<bool> AttachTaskEvidenceAsync(AttachEvidenceRequest request, Guid currentUserId, Guid currentOrgId)
    {
        var task = await _context.ComplianceTasks
            .Include(t => t.Step)
                .ThenInclude(s => s.Job)
            .FirstOrDefaultAsync(t => t.Id == request.TaskId &&
                                      (t.Step.Job.ControllingOrganizationId == currentOrgId ||
                                       t.Step.Job.OwningOrganizationId == currentOrgId));

        if (task == null) return false;

        // Find default Storage Configuration (Local Storage for dev)
        var storageConfig = await _context.StorageProviderConfigs.FirstOrDefaultAsync(sc => sc.IsActive) ?? new Data.Entities.StorageProviderConfig
        {
            ProviderType = "LOCAL",
            BucketOrBasePath = "App_Data/EvidenceVault",
            IsActive = true
        };

        // A configuration built in memory has an empty Id, and the table may also be empty. In
        // either case it is added and saved here, so the document's StorageConfigId points at a
        // stored row.
        if (storageConfig.Id == Guid.Empty || !(await _context.StorageProviderConfigs.AnyAsync()))
        {
            await _context.StorageProviderConfigs.AddAsync(storageConfig);
            await _context.SaveChangesAsync();
        }

        // The SHA-256 of the file bytes is stored as lowercase hex, 64 characters long.
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hashBytes = sha.ComputeHash(request.FileBytes);
        var hashString = Convert.ToHexString(hashBytes).ToLowerInvariant();

        // The extension keeps its leading dot and is lowercased, or is empty when the name has
        // none. For example, "report.PDF" is saved as the new document id followed by ".pdf".
        var ext = Path.GetExtension(request.FileName).ToLowerInvariant();
        var docId = Guid.NewGuid();
        var storageKey = $"{docId}{ext}";

        // The StorageKey recorded on the metadata has the form evidence/{jobId}/{docId}{ext}.
        var uploadPath = $"evidence/{task.Step.JobId}/{storageKey}";

        try
        {
            // The bytes are written under the local application data folder in GARRORA/Vault,
            // named by the bare storage key. The folder is created if it is missing.
            var vaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GARRORA", "Vault");
            Directory.CreateDirectory(vaultDir);
            var filePath = Path.Combine(vaultDir, storageKey);
            await System.IO.File.WriteAllBytesAsync(filePath, request.FileBytes);
        }
        catch (Exception ex)
        {
            // The failure is written to the console and false is returned before any document or
            // evidence is added. A default storage configuration saved above stays saved.
            Console.WriteLine($"[EVIDENCE VAULT STORAGE]: {ex.Message}");
            return false;
        }

        // OwningOrganizationId is the uploader's organization. ClientOrganizationId is the
        // organization that owns the job.
        var docMetadata = new DocumentMetadata
        {
            Id = docId,
            OwningOrganizationId = currentOrgId,
            ClientOrganizationId = task.Step.Job.OwningOrganizationId,
            FinancialYearId = task.FinancialYearId,
            StorageConfigId = storageConfig.Id,
            FileName = request.FileName,
            FileExtension = ext,
            ContentType = string.IsNullOrWhiteSpace(request.ContentType) ? "application/octet-stream" : request.ContentType,
            FileSizeBytes = request.FileBytes.Length,
            Sha256Hash = hashString,
            StorageKey = uploadPath,
            Classification = request.Classification,
            UploadedByUserId = currentUserId,
            CreatedAt = DateTime.UtcNow
        };

        // The evidence references the Document object rather than an id, so the link is resolved
        // when both are saved.
        var evidence = new TaskEvidence
        {
            TaskId = task.Id,
            Document = docMetadata,
            IsVerified = false,
            UploadedAt = DateTime.UtcNow
        };

        await _context.DocumentMetadata.AddAsync(docMetadata);
        await _context.TaskEvidence.AddAsync(evidence);

        // If task was in WAITING_DOC, advance it to IN_PROGRESS
        if (task.Status == "WAITING_DOC")
        {
            // Only WAITING_DOC is advanced, and no transition is logged for it.
            task.Status = "IN_PROGRESS";
        }

        // Saves the document, the evidence and any status change in one call.
        await _context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Lists users with an active membership in the organization whose user account is also active.
    /// No order is applied.
    /// </summary>
    public async Task<List<UserDto>> GetAssignableStaffAsync(Guid organizationId)
    {
        var staff = await _context.OrganizationMemberships
            .Where(m => m.OrganizationId == organizationId && m.IsActive)
            .Select(m => m.User)
            .Where(u => u.IsActive)
            .Select(u => new UserDto(u.Id, u.FullName, u.Email))
            .ToListAsync();

        return staff;
    }

    /// <summary>
    /// Creates a job for a client, with steps and tasks taken from the DTO or else from a template.
    /// It logs an initial NONE to PENDING transition and returns the new job id. It throws
    /// InvalidOperationException when the definition is missing, when a job for the same client,
    /// definition and period already exists, or when the save hits the duplicate index.
    /// </summary>
    public async Task<Guid> CreateComplianceJobAsync(Guid controllingOrgId, Guid currentUserId, CreateComplianceJobDto dto)
    {
        var definition = await _context.ComplianceDefinitions
            .Include(d => d.Templates)
                .ThenInclude(t => t.TemplateSteps)
            .FirstOrDefaultAsync(d => d.Id == dto.ComplianceDefinitionId);

        // The definition's templates and their steps are loaded here so the latest version can be
        // chosen without another query.
        if (definition == null)
            throw new InvalidOperationException("Compliance definition not found.");

        // Client-Controlled Portal Guardrail: Prevent duplicate compliance job creation for the same period and client
        var existingJob = await _context.ComplianceJobs
            .FirstOrDefaultAsync(j => j.OwningOrganizationId == dto.ClientOrganizationId &&
                                      j.ComplianceDefinitionId == dto.ComplianceDefinitionId &&
                                      j.PeriodId == dto.PeriodId);

        // The duplicate check ignores the existing job's status and its controlling organization.
        // Any match on client, definition and period blocks creation.
        if (existingJob != null)
        {
            throw new InvalidOperationException($"A filing job for '{definition.Code}' in this statutory period already exists for this client (Status: {existingJob.Status}). Please view or edit the existing job.");
        }

        // An explicit TemplateVersionId is looked up directly. If that id is not found, template
        // is null and a default is synthesized below; the latest version is not used instead.
        // Without an id, the highest VersionNumber is chosen.
        ComplianceTemplate? template = dto.TemplateVersionId != null && dto.TemplateVersionId != Guid.Empty
            ? await _context.ComplianceTemplates.Include(t => t.TemplateSteps).FirstOrDefaultAsync(t => t.Id == dto.TemplateVersionId)
            : definition.Templates.OrderByDescending(t => t.VersionNumber).FirstOrDefault();

        // A missing template is replaced by a default three-step template. It is saved in its own
        // SaveChangesAsync before the job, so it stays even if the job save fails.
        if (template == null)
        {
            // Synthesize a default template on-the-fly if missing
            template = new ComplianceTemplate
            {
                Id = Guid.NewGuid(),
                ComplianceDefinitionId = definition.Id,
                VersionNumber = 1,
                Title = definition.Title + " Standard Template",
                IsCurrentVersion = true,
                EffectiveFrom = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            };
            // The default steps run 1 to 3, and only the third, the review and filing step,
            // requires approval.
            template.TemplateSteps.Add(new TemplateStep
            {
                Id = Guid.NewGuid(),
                TemplateId = template.Id,
                StepSequence = 1,
                Title = "Document Collection & Verification",
                Description = "Gather and review statutory vouchers and ledgers.",
                RequiresApproval = false,
                CreatedAt = DateTime.UtcNow
            });
            template.TemplateSteps.Add(new TemplateStep
            {
                Id = Guid.NewGuid(),
                TemplateId = template.Id,
                StepSequence = 2,
                Title = "Reconciliation & Computations",
                Description = "Reconcile portal records against books of account.",
                RequiresApproval = false,
                CreatedAt = DateTime.UtcNow
            });
            template.TemplateSteps.Add(new TemplateStep
            {
                Id = Guid.NewGuid(),
                TemplateId = template.Id,
                StepSequence = 3,
                Title = "Partner Review & Portal Filing",
                Description = "Final CA partner sign-off and portal filing with acknowledgment generation.",
                RequiresApproval = true,
                CreatedAt = DateTime.UtcNow
            });

            await _context.ComplianceTemplates.AddAsync(template);
            await _context.SaveChangesAsync();
        }

        // Every new job starts as PENDING, linked to the chosen template and to the financial year
        // and period from the DTO.
        var job = new ComplianceJob
        {
            Id = Guid.NewGuid(),
            OwningOrganizationId = dto.ClientOrganizationId,
            ControllingOrganizationId = controllingOrgId,
            ComplianceDefinitionId = dto.ComplianceDefinitionId,
            TemplateVersionId = template.Id,
            FinancialYearId = dto.FinancialYearId,
            PeriodId = dto.PeriodId,
            DueDate = dto.DueDate,
            Status = "PENDING",
            CreatedAt = DateTime.UtcNow
        };

        // Steps given in the DTO replace the template entirely. They get no TemplateStepId or
        // approval rank, and their tasks get no assignment history rows.
        if (dto.Steps != null && dto.Steps.Count > 0)
        {
            foreach (var stepDto in dto.Steps)
            {
                var step = new ComplianceStep
                {
                    Id = Guid.NewGuid(),
                    JobId = job.Id,
                    StepOrder = stepDto.StepOrder,
                    Title = stepDto.Title,
                    RequiresApproval = stepDto.RequiresApproval,
                    Status = "PENDING",
                    CreatedAt = DateTime.UtcNow
                };

                if (stepDto.Tasks != null)
                {
                    foreach (var taskDto in stepDto.Tasks)
                    {
                        // A task's due date defaults to the job's, and its visibility defaults to
                        // INTERNAL_ONLY. A task with an assignee starts as ASSIGNED, otherwise
                        // PENDING.
                        step.Tasks.Add(new ComplianceTask
                        {
                            Id = Guid.NewGuid(),
                            StepId = step.Id,
                            FinancialYearId = dto.FinancialYearId,
                            Title = taskDto.Title,
                            Description = taskDto.Description,
                            TaskOrder = taskDto.TaskOrder,
                            DueDate = taskDto.DueDate ?? dto.DueDate,
                            VisibilityScope = string.IsNullOrWhiteSpace(taskDto.VisibilityScope) ? "INTERNAL_ONLY" : taskDto.VisibilityScope,
                            AssignedUserId = taskDto.AssignedUserId,
                            Status = taskDto.AssignedUserId.HasValue ? "ASSIGNED" : "PENDING",
                            CreatedAt = DateTime.UtcNow
                        });
                    }
                }

                job.Steps.Add(step);
            }
        }
        else
        {
            // Each template step becomes one job step holding a single internal task. For example,
            // "Reconciliation & Computations" yields the task "Execute Reconciliation &
            // Computations".
            foreach (var tStep in template.TemplateSteps.OrderBy(s => s.StepSequence))
            {
                var step = new ComplianceStep
                {
                    Id = Guid.NewGuid(),
                    JobId = job.Id,
                    TemplateStepId = tStep.Id,
                    StepOrder = tStep.StepSequence,
                    Title = tStep.Title,
                    RequiresApproval = tStep.RequiresApproval,
                    RequiredApprovalLevelRank = tStep.RequiredApprovalLevelRank,
                    Status = "PENDING",
                    CreatedAt = DateTime.UtcNow
                };

                step.Tasks.Add(new ComplianceTask
                {
                    Id = Guid.NewGuid(),
                    StepId = step.Id,
                    FinancialYearId = dto.FinancialYearId,
                    Title = "Execute " + tStep.Title,
                    Description = tStep.Description,
                    TaskOrder = 1,
                    DueDate = dto.DueDate,
                    VisibilityScope = "INTERNAL_ONLY",
                    Status = "PENDING",
                    CreatedAt = DateTime.UtcNow
                });

                job.Steps.Add(step);
            }
        }

        // Add initial workflow transition log
        job.StateTransitions.Add(new WorkflowStateTransition
        {
            Id = Guid.NewGuid(),
            JobId = job.Id,
            FromStatus = "NONE",
            ToStatus = "PENDING",
            TransitionedByUserId = currentUserId,
            Remarks = "Statutory filing job scheduled and initialized.",
            TransitionedAt = DateTime.UtcNow
        });

        // Adding the job also adds its steps, tasks and transition through the navigation
        // collections.
        try
        {
            await _context.ComplianceJobs.AddAsync(job);
            await _context.SaveChangesAsync();
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("IX_compliance_jobs") == true || 
                                           ex.Message.Contains("IX_compliance_jobs"))
        {
            throw new InvalidOperationException($"A filing job for '{definition.Code}' in this statutory period already exists for this client. Please select an alternate return period or client.");
        }

        return job.Id;
    }

    /// <summary>
    /// Adds a step to a job the caller's organization controls, and throws when the job is not
    /// found under that organization. It returns the new step id.
    /// </summary>
    public async Task<Guid> AddComplianceStepAsync(Guid jobId, Guid controllingOrgId, Guid currentUserId, CreateComplianceStepDto dto)
    {
        var job = await _context.ComplianceJobs
            .Include(j => j.Steps)
            .FirstOrDefaultAsync(j => j.Id == jobId && j.ControllingOrganizationId == controllingOrgId);

        if (job == null)
            throw new InvalidOperationException("Compliance job not found.");

        var maxStepOrder = job.Steps.Any() ? job.Steps.Max(s => s.StepOrder) : 0;
        // A positive StepOrder is used as given, even if another step already has it. Zero or less
        // appends after the highest order. For example, with steps 1, 2 and 3, zero gives 4, and a
        // job with no steps gives 1.
        var nextStepOrder = dto.StepOrder > 0 ? dto.StepOrder : maxStepOrder + 1;

        var step = new ComplianceStep
        {
            Id = Guid.NewGuid(),
            JobId = job.Id,
            StepOrder = nextStepOrder,
            Title = dto.Title.Trim(),
            RequiresApproval = dto.RequiresApproval,
            Status = "PENDING",
            CreatedAt = DateTime.UtcNow
        };

        // Tasks follow the same defaults as in job creation, and no assignment history is written
        // for them.
        if (dto.Tasks != null)
        {
            foreach (var taskDto in dto.Tasks)
            {
                step.Tasks.Add(new ComplianceTask
                {
                    Id = Guid.NewGuid(),
                    StepId = step.Id,
                    FinancialYearId = job.FinancialYearId,
                    Title = taskDto.Title.Trim(),
                    Description = taskDto.Description?.Trim(),
                    TaskOrder = taskDto.TaskOrder,
                    DueDate = taskDto.DueDate ?? job.DueDate,
                    VisibilityScope = string.IsNullOrWhiteSpace(taskDto.VisibilityScope) ? "INTERNAL_ONLY" : taskDto.VisibilityScope,
                    AssignedUserId = taskDto.AssignedUserId,
                    Status = taskDto.AssignedUserId.HasValue ? "ASSIGNED" : "PENDING",
                    CreatedAt = DateTime.UtcNow
                });
            }
        }

        // Saving the step also saves its tasks through the Tasks collection.
        await _context.ComplianceSteps.AddAsync(step);
        await _context.SaveChangesAsync();

        return step.Id;
    }

    /// <summary>
    /// Adds a task to a step of a job the caller's organization controls. It throws when the step
    /// is not found under that organization and returns the new task id.
    /// </summary>
    public async Task<Guid> AddComplianceTaskAsync(Guid stepId, Guid controllingOrgId, Guid currentUserId, CreateComplianceTaskDto dto)
    {
        var step = await _context.ComplianceSteps
            .Include(s => s.Job)
            .Include(s => s.Tasks)
            .FirstOrDefaultAsync(s => s.Id == stepId && s.Job.ControllingOrganizationId == controllingOrgId);

        if (step == null)
            throw new InvalidOperationException("Compliance stage not found.");

        var maxTaskOrder = step.Tasks.Any() ? step.Tasks.Max(t => t.TaskOrder) : 0;
        // Same rule as for steps. For example, with task orders 1 and 2 and a DTO value of 0, the
        // new task gets 3.
        var nextTaskOrder = dto.TaskOrder > 0 ? dto.TaskOrder : maxTaskOrder + 1;

        var task = new ComplianceTask
        {
            Id = Guid.NewGuid(),
            StepId = step.Id,
            FinancialYearId = step.Job.FinancialYearId,
            Title = dto.Title.Trim(),
            Description = dto.Description?.Trim(),
            TaskOrder = nextTaskOrder,
            DueDate = dto.DueDate ?? step.Job.DueDate,
            VisibilityScope = string.IsNullOrWhiteSpace(dto.VisibilityScope) ? "INTERNAL_ONLY" : dto.VisibilityScope,
            AssignedUserId = dto.AssignedUserId,
            Status = dto.AssignedUserId.HasValue ? "ASSIGNED" : "PENDING",
            CreatedAt = DateTime.UtcNow
        };

        // An initial assignee gets a history row with FromUserId null, so the first allocation
        // shows in the reassignment history.
        if (dto.AssignedUserId.HasValue)
        {
            task.AssignmentHistories.Add(new TaskAssignmentHistory
            {
                Id = Guid.NewGuid(),
                TaskId = task.Id,
                FromUserId = null,
                ToUserId = dto.AssignedUserId.Value,
                AssignedByUserId = currentUserId,
                Reason = "Initial stage allocation",
                TransitionedAt = DateTime.UtcNow
            });
        }

        // The history row is saved along with the task through the AssignmentHistories collection.
        await _context.ComplianceTasks.AddAsync(task);
        await _context.SaveChangesAsync();

        return task.Id;
    }

    /// <summary>
    /// Shapes a job for the dashboard and the plain list. It counts every task in every step with
    /// no visibility filter, and the assignee field is the fixed text "Staff Audit Team". The
    /// caller's query must include the organization, definition, period, financial year and step
    /// tasks.
    /// </summary>
    private static ComplianceJobDto MapToDto(ComplianceJob j)
    {
        var allTasks = j.Steps.SelectMany(s => s.Tasks).ToList();
        var total = allTasks.Count;
        var completed = allTasks.Count(t => t.Status == "COMPLETED");

        return new ComplianceJobDto(
            j.Id,
            j.OwningOrganization.LegalName,
            j.OwningOrganization.PanNumber ?? "N/A",
            j.ComplianceDefinition.Code,
            j.ComplianceDefinition.Title,
            j.Period.PeriodCode,
            j.DueDate,
            j.Status,
            total,
            completed,
            "Staff Audit Team",
            j.FinancialYear.Code
        );
    }
}
