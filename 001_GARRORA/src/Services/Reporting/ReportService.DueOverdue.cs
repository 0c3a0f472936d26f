/*
 * Builds one page of a compliance due/overdue report from compliance jobs, using a fresh database
 * context from the factory. Filters from the organization scope and the report filter narrow the
 * query, which is then counted, sorted and paged. The page is projected to plain values in the
 * database, then mapped in memory into DTOs with the assignee, overdue flag, day count and
 * approval state.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.DTOs;
using GARRORA.Data.Entities;

namespace GARRORA.Services.Reporting;

public partial class ReportService : IReportService
{
    public async Task<PagedReportResultDto<ComplianceDueOverdueItemDto>> GetDueOverdueReportAsync(Guid? orgId, ReportFilterDto filter, bool isClientView = false)
    {
        // Each call creates and disposes its own context, so calls share no tracked state, and
        // AsNoTracking suits this read-only query.
        await using var _context = await _contextFactory.CreateDbContextAsync();
        var query = _context.ComplianceJobs
            .Include(j => j.OwningOrganization)
            .Include(j => j.ComplianceDefinition).ThenInclude(d => d.Category)
            .Include(j => j.FinancialYear)
            .Include(j => j.Period)
            .Include(j => j.Steps).ThenInclude(s => s.Tasks).ThenInclude(t => t.AssignedUser)
            .AsNoTracking().AsQueryable();

        // A null or empty orgId applies no organization restriction; otherwise the staff view
        // matches the controlling organization and the client view matches the owning one.
        if (orgId.HasValue && orgId.Value != Guid.Empty)
        {
            if (!isClientView) query = query.Where(j => j.ControllingOrganizationId == orgId.Value);
            else query = query.Where(j => j.OwningOrganizationId == orgId.Value);
        }
        if (filter.FinancialYearId.HasValue && filter.FinancialYearId.Value != Guid.Empty) query = query.Where(j => j.FinancialYearId == filter.FinancialYearId.Value);
        // In the client view the client filter is ignored, so the owning-organization scope set
        // above stays in force.
        if (filter.ClientOrgId.HasValue && !isClientView) query = query.Where(j => j.OwningOrganizationId == filter.ClientOrgId.Value);
        if (filter.CategoryId.HasValue) query = query.Where(j => j.ComplianceDefinition.CategoryId == filter.CategoryId.Value);
        if (!string.IsNullOrWhiteSpace(filter.Status)) query = query.Where(j => j.Status == filter.Status);
        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // Both the term and the compared columns are lowercased, so the match ignores case;
            // for example " VAT " becomes "vat".
            var term = filter.Search.Trim().ToLower();
            query = query.Where(j => j.ComplianceDefinition.Code.ToLower().Contains(term) || j.ComplianceDefinition.Title.ToLower().Contains(term) || j.OwningOrganization.LegalName.ToLower().Contains(term));
        }
        var now = DateTime.UtcNow;
        // The count runs before sorting and paging, so the total covers every filtered job, not
        // just this page.
        var totalCount = await query.CountAsync();
        // A null or unrecognized SortBy falls back to sorting by due date.
        query = filter.SortBy?.ToLower() switch
        {
            "client" => filter.SortDescending ? query.OrderByDescending(j => j.OwningOrganization.LegalName) : query.OrderBy(j => j.OwningOrganization.LegalName),
            "code" => filter.SortDescending ? query.OrderByDescending(j => j.ComplianceDefinition.Code) : query.OrderBy(j => j.ComplianceDefinition.Code),
            "status" => filter.SortDescending ? query.OrderByDescending(j => j.Status) : query.OrderBy(j => j.Status),
            _ => filter.SortDescending ? query.OrderByDescending(j => j.DueDate) : query.OrderBy(j => j.DueDate)
        };
        // A page below 1 becomes 1 and a page size below 1 becomes 10; page 3 with size 10 skips
        // 20 rows.
        var page = filter.Page < 1 ? 1 : filter.Page; var pageSize = filter.PageSize < 1 ? 10 : filter.PageSize;
        // The projection selects only these values, and the assignee and approval flags are
        // computed from steps and tasks inside the same query.
        var results = await query.Skip((page - 1) * pageSize).Take(pageSize).Select(j => new 
        { 
            JobId = j.Id, 
            ClientName = j.OwningOrganization.LegalName, 
            j.ComplianceDefinition.Code, 
            j.ComplianceDefinition.Title, 
            Category = j.ComplianceDefinition.Category.Name, 
            Period = j.Period.PeriodCode, 
            FY = j.FinancialYear.Code, 
            j.DueDate, 
            j.Status,
            FirstAssignedName = j.Steps.SelectMany(s => s.Tasks).Where(t => t.AssignedUser != null).Select(t => t.AssignedUser!.FullName).FirstOrDefault(),
            NeedsApproval = j.Steps.Any(s => s.RequiresApproval),
            PendingApproval = j.Steps.Any(s => s.RequiresApproval && s.Status == "UNDER_REVIEW")
        }).ToListAsync();

        // Days past due (or, for a job not overdue, days remaining) is computed in memory after the
        // query and truncates partial days, so 2.9 days overdue shows as 2. Only the open statuses
        // can be overdue, as in the compliance summary.
        bool Overdue(DateTime due, string status) => due < now && status is "PENDING" or "IN_PROGRESS" or "UNDER_REVIEW";
        // A job with no assigned task user shows "Unassigned", and the approval column is
        // "UNDER_REVIEW" only when a step requiring approval is under review, otherwise null.
        var items = results.Select(x => new ComplianceDueOverdueItemDto(
            x.JobId,
            x.ClientName,
            x.Code,
            x.Title,
            x.Category,
            x.Period,
            x.FY,
            x.DueDate,
            x.Status,
            x.FirstAssignedName ?? "Unassigned",
            Overdue(x.DueDate, x.Status) ? (int)(now - x.DueDate).TotalDays : (int)(x.DueDate - now).TotalDays,
            Overdue(x.DueDate, x.Status),
            x.NeedsApproval,
            x.PendingApproval ? "UNDER_REVIEW" : null)).ToList();
        // The result carries the normalized page and size, not the raw filter values.
        return new PagedReportResultDto<ComplianceDueOverdueItemDto>(items, totalCount, page, pageSize);
    }
}
