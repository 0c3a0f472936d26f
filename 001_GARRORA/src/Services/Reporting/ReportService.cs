using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Organizations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GARRORA.Services.Reporting
{
    public partial class ReportService : IReportService
    {
        private readonly IDbContextFactory<GarroraDbContext> _contextFactory;

        public ReportService(IDbContextFactory<GarroraDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        public async Task<ComplianceStatusSummaryDto> GetComplianceStatusSummaryAsync(
            Guid? orgId, 
            ReportFilterDto filter,
            bool isClientView = false)
        {
            await using var _context = await _contextFactory.CreateDbContextAsync();
            IQueryable<ComplianceJob> query = _context.ComplianceJobs.AsNoTracking();

            if (orgId.HasValue && orgId.Value != Guid.Empty)
            {
                // The organization role flips with the view. A client sees jobs it owns, while an
                // accounting firm sees jobs it controls. An empty or missing orgId applies no
                // organization scope at all.
                query = isClientView 
                    ? query.Where(j => j.OwningOrganizationId == orgId.Value) 
                    : query.Where(j => j.ControllingOrganizationId == orgId.Value);
            }

            if (filter.FinancialYearId.HasValue && filter.FinancialYearId.Value != Guid.Empty)
            {
                query = query.Where(j => j.FinancialYearId == filter.FinancialYearId.Value);
            }

            if (filter.FromDate.HasValue)
            {
                query = query.Where(j => j.DueDate >= filter.FromDate.Value);
            }
            if (filter.ToDate.HasValue)
            {
                query = query.Where(j => j.DueDate <= filter.ToDate.Value);
            }

            // A client filter only narrows a firm's view. In the client view ownership is already
            // fixed by orgId, so ClientOrgId is ignored there.
            if (filter.ClientOrgId.HasValue && !isClientView)
            {
                query = query.Where(j => j.OwningOrganizationId == filter.ClientOrgId.Value);
            }

            // The time is captured once so every count in this call compares against the same
            // instant.
            var now = DateTime.UtcNow;

            // Each count is a separate database round trip over the same filtered query, not a
            // single snapshot.
            int total = await query.CountAsync();
            // COMPLETED, FILED and CLOSED all count as done. This set must match the overdue rules
            // in the other reports, or the totals will disagree.
            int completed = await query.CountAsync(j => j.Status == "COMPLETED" || j.Status == "FILED" || j.Status == "CLOSED");
            int inProgress = await query.CountAsync(j => j.Status == "IN_PROGRESS" || j.Status == "UNDER_REVIEW");
            int pending = await query.CountAsync(j => j.Status == "PENDING");
            int cancelled = await query.CountAsync(j => j.Status == "CANCELLED");
            // Only the open statuses can be overdue. CANCELLED jobs and any status outside these
            // lists are never counted as overdue, so the buckets need not add up to total.
            int overdue = await query.CountAsync(j => (j.Status == "PENDING" || j.Status == "IN_PROGRESS" || j.Status == "UNDER_REVIEW") && j.DueDate < now);

            // The rate is a percentage of all matched jobs, cancelled ones included, rounded to
            // one decimal. For example, 3 completed of 7 gives 42.857, shown as 42.9. It is 0 when
            // nothing matches.
            decimal compRate = total > 0 ? (decimal)completed / total * 100m : 0m;
            
            // Punctuality is measured only over finished jobs that have CompletedAt set. A
            // finished job with no completion time counts toward completed but never toward
            // punctual, which lowers the on-time rate. For example, 8 finished with 6 on time
            // gives 75.0.
            int punctualCount = await query.CountAsync(j => (j.Status == "COMPLETED" || j.Status == "FILED" || j.Status == "CLOSED") && j.CompletedAt.HasValue && j.CompletedAt.Value <= j.DueDate);
            decimal onTimeRate = completed > 0 ? (decimal)punctualCount / completed * 100m : 0m;

            return new ComplianceStatusSummaryDto(
                total, 
                completed, 
                inProgress, 
                pending, 
                overdue, 
                cancelled, 
                Math.Round(compRate, 1), 
                Math.Round(onTimeRate, 1));
        }

        public async Task<PagedReportResultDto<ComplianceDueOverdueItemDto>> GetDueOverdueReportAsync(
            Guid? orgId, 
            ReportFilterDto filter,
            bool isClientView = false)
        {
            await using var _context = await _contextFactory.CreateDbContextAsync();
            IQueryable<ComplianceJob> query = _context.ComplianceJobs
                .Include(j => j.OwningOrganization)
                .Include(j => j.ControllingOrganization)
                .Include(j => j.ComplianceDefinition)
                .AsNoTracking();

            if (orgId.HasValue && orgId.Value != Guid.Empty)
            {
                query = isClientView 
                    ? query.Where(j => j.OwningOrganizationId == orgId.Value) 
                    : query.Where(j => j.ControllingOrganizationId == orgId.Value);
            }

            var now = DateTime.UtcNow;

                // Overdue here means past due and in none of the finished or cancelled statuses.
                // Unlike the summary, this is a negative list, so an unknown status still appears
                // as overdue.
                query = query.Where(j => j.DueDate < now && 
                                        j.Status != "COMPLETED" && 
                                        j.Status != "FILED" && 
                                        j.Status != "CLOSED" && 
                                        j.Status != "CANCELLED");
            
                // The order is applied before Skip/Take so that pages are stable, with the oldest
                // due date first.
                query = query.OrderBy(j => j.DueDate);

            int totalCount = await query.CountAsync();

            // A page below 1 is treated as 1, and a page size below 1 falls back to 10. For
            // example, page 3 with size 10 skips 20 rows.
            int page = filter.Page < 1 ? 1 : filter.Page;
            int pageSize = filter.PageSize < 1 ? 10 : filter.PageSize;

            var pagedRaw = await query
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync();

            // The projection runs in memory after the page is loaded. It relies on the Includes
            // above being present for the definition and organization names.
            var items = pagedRaw.Select(j => new ComplianceDueOverdueItemDto(
                j.Id,
                j.ComplianceDefinition.Code,
                j.ComplianceDefinition.Name,
                j.ComplianceDefinition.DefaultFrequency,
                j.OwningOrganization.LegalName,
                j.ControllingOrganization.LegalName,
                j.DueDate,
                (now - j.DueDate).Days,
                j.Status,
                j.RiskLevel,
                orgId.HasValue && orgId.Value != Guid.Empty && isClientView ? j.ControllingOrganizationId : j.OwningOrganizationId,
                DisclosureMapper.LabelFor(j.DisclosureLevel)
            )).ToList();

            return new PagedReportResultDto<ComplianceDueOverdueItemDto>(items, totalCount, page, pageSize);
        }

        public async Task<List<ClientComplianceSummaryDto>> GetClientComplianceSummaryAsync(
            Guid caOrgId, 
            ReportFilterDto filter)
        {
            await using var _context = await _contextFactory.CreateDbContextAsync();
            IQueryable<ComplianceJob> query = _context.ComplianceJobs
                .Include(j => j.OwningOrganization)
                .AsNoTracking()
                .Where(j => j.ControllingOrganizationId == caOrgId);

            if (filter.FinancialYearId.HasValue && filter.FinancialYearId.Value != Guid.Empty)
            {
                query = query.Where(j => j.FinancialYearId == filter.FinancialYearId.Value);
            }
            if (filter.FromDate.HasValue)
            {
                query = query.Where(j => j.DueDate >= filter.FromDate.Value);
            }
            if (filter.ToDate.HasValue)
            {
                query = query.Where(j => j.DueDate <= filter.ToDate.Value);
            }

            var now = DateTime.UtcNow;
            // All matching jobs are loaded and then grouped in memory, so the cost grows with the
            // firm's whole job count.
            var jobs = await query.ToListAsync();

            // Rows are grouped by the client's legal name, so two clients with the same legal name
            // are merged into one row.
            var grouped = jobs.GroupBy(j => j.OwningOrganization.LegalName)
                .Select(g => {
                    var t = g.Count();
                    var c = g.Count(j => j.Status == "COMPLETED" || j.Status == "FILED" || j.Status == "CLOSED");
                    var o = g.Count(j => (j.Status == "PENDING" || j.Status == "IN_PROGRESS" || j.Status == "UNDER_REVIEW") && j.DueDate < now);
                    return new ClientComplianceSummaryDto(
                        g.Key,
                        t,
                        c,
                        o,
                        t > 0 ? Math.Round((decimal)c / t * 100m, 1) : 0m
                    );
                })
                .OrderByDescending(g => g.TotalObligations)
                .ToList();

            return grouped;
        }

        public async Task<List<CategoryComplianceSummaryDto>> GetCategoryComplianceSummaryAsync(
            Guid? orgId, 
            ReportFilterDto filter,
            bool isClientView = false)
        {
            await using var _context = await _contextFactory.CreateDbContextAsync();
            IQueryable<ComplianceJob> query = _context.ComplianceJobs
                .Include(j => j.ComplianceCategory)
                .AsNoTracking();

            if (orgId.HasValue && orgId.Value != Guid.Empty)
            {
                query = isClientView 
                    ? query.Where(j => j.OwningOrganizationId == orgId.Value) 
                    : query.Where(j => j.ControllingOrganizationId == orgId.Value);
            }

                var now = DateTime.UtcNow;
                var jobs = await query.ToListAsync();

                // Jobs without a category are collected under "Unclassified" rather than dropped.
                var grouped = jobs.GroupBy(j => j.ComplianceCategory != null ? j.ComplianceCategory.Name : "Unclassified")
                    .Select(g => {
                        var t = g.Count();
                        var c = g.Count(j => j.Status == "COMPLETED" || j.Status == "FILED" || j.Status == "CLOSED");
                        var o = g.Count(j => (j.Status == "PENDING" || j.Status == "IN_PROGRESS" || j.Status == "UNDER_REVIEW") && j.DueDate < now);
                        return new CategoryComplianceSummaryDto(
                            g.Key,
                            t,
                            c,
                            o,
                            t > 0 ? Math.Round((decimal)c / t * 100m, 1) : 0m
                        );
                    })
                    .OrderByDescending(g => g.TotalObligations)
                    .ToList();

            return grouped;
        }

        public async Task<PagedReportResultDto<TaskWorkloadReportItemDto>> GetTaskWorkloadReportAsync(
            Guid? orgId, 
            ReportFilterDto filter,
            bool isClientView = false)
        {
            await using var _context = await _contextFactory.CreateDbContextAsync();
            IQueryable<ComplianceTask> query = _context.ComplianceTasks
                .Include(t => t.Step).ThenInclude(s => s.Job).ThenInclude(j => j.OwningOrganization)
                .Include(t => t.Step).ThenInclude(s => s.Job).ThenInclude(j => j.ComplianceDefinition)
                .Include(t => t.AssignedUser)
                .Include(t => t.AssignedDepartment)
                .Include(t => t.EvidenceItems)
                .AsNoTracking();

            if (orgId.HasValue && orgId.Value != Guid.Empty)
            {
                // In the client view a task must also be marked CLIENT_VISIBLE. Jobs are scoped by
                // owning organization only, so without this clause a client would see every task
                // on its own jobs, internal ones included.
                query = isClientView 
                    ? query.Where(t => t.Step.Job.OwningOrganizationId == orgId.Value && t.VisibilityScope == "CLIENT_VISIBLE") 
                    : query.Where(t => t.Step.Job.ControllingOrganizationId == orgId.Value);
            }

            if (filter.FinancialYearId.HasValue && filter.FinancialYearId.Value != Guid.Empty)
            {
                // Tasks are filtered by their own FinancialYearId, not by the job's.
                query = query.Where(t => t.FinancialYearId == filter.FinancialYearId.Value);
            }
            if (filter.StaffUserId.HasValue)
            {
                query = query.Where(t => t.AssignedUserId == filter.StaffUserId.Value);
            }
            if (!string.IsNullOrWhiteSpace(filter.Status))
            {
                query = query.Where(t => t.Status == filter.Status);
            }

            var now = DateTime.UtcNow;

            int totalCount = await query.CountAsync();

            int page = filter.Page < 1 ? 1 : filter.Page;
            int pageSize = filter.PageSize < 1 ? 10 : filter.PageSize;

            var items = await query
                .OrderBy(t => t.DueDate ?? DateTime.MaxValue)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(t => new TaskWorkloadReportItemDto(
                    t.Id,
                    t.Step.JobId,
                    t.Title,
                    t.Step.Job.OwningOrganization.LegalName,
                    t.Step.Job.ComplianceDefinition.Code,
                    t.Step.Title,
                    t.Status,
                    t.DueDate,
                    t.AssignedUser != null ? t.AssignedUser.FullName : "Unassigned",
                    t.AssignedDepartment != null ? t.AssignedDepartment.Name : "Unassigned",
                    t.EvidenceItems.Count,
                    (t.DueDate.HasValue && t.DueDate.Value < now && t.Status != "COMPLETED" && t.Status != "CANCELLED")
                ))
                .ToListAsync();

            return new PagedReportResultDto<TaskWorkloadReportItemDto>(items, totalCount, page, pageSize);
        }

        public async Task<List<StaffWorkloadSummaryDto>> GetStaffWorkloadSummaryAsync(Guid caOrgId)
        {
            await using var _context = await _contextFactory.CreateDbContextAsync();
            IQueryable<ComplianceTask> query = _context.ComplianceTasks
                .Include(t => t.AssignedUser)
                .AsNoTracking()
                .Where(t => t.Step.Job.ControllingOrganizationId == caOrgId);

            var now = DateTime.UtcNow;
            var tasks = await query.ToListAsync();

            // All unassigned tasks share one group, keyed by Guid.Empty with the name
            // "Unassigned".
            var grouped = tasks.GroupBy(t => new { 
                Id = t.AssignedUserId ?? Guid.Empty, 
                Name = t.AssignedUser != null ? t.AssignedUser.FullName : "Unassigned" 
            })
            .Select(g => {
                var total = g.Count();
                var pend = g.Count(t => t.Status == "PENDING" || t.Status == "IN_PROGRESS" || t.Status == "UNDER_REVIEW");
                // Task completion counts COMPLETED and CLOSED only; FILED is not included for
                // tasks. Statuses outside the pending and completed lists count toward total only.
                var comp = g.Count(t => t.Status == "COMPLETED" || t.Status == "CLOSED");
                // A task with no due date is never counted as overdue.
                var over = g.Count(t => (t.Status == "PENDING" || t.Status == "IN_PROGRESS" || t.Status == "UNDER_REVIEW") && t.DueDate.HasValue && t.DueDate.Value < now);
                
                return new StaffWorkloadSummaryDto(
                    g.Key.Id,
                    g.Key.Name,
                    total,
                    pend,
                    comp,
                    over
                );
            })
            .OrderByDescending(g => g.AssignedTasks)
            .ToList();

            return grouped;
        }

        public async Task<PagedReportResultDto<ClientReportItemDto>> GetClientDirectoryReportAsync(
            Guid caOrgId, 
            ReportFilterDto filter)
        {
            await using var _context = await _contextFactory.CreateDbContextAsync();
            // Load all active assignments for this CA org
            List<ClientAccountingFirmAssignment> assignments = await _context.ClientAccountingFirmAssignments
                .Include(a => a.ClientOrganization)
                .AsNoTracking()
                .Where(a => a.CaOrganizationId == caOrgId && a.RemovedAt == null)
                .ToListAsync();

            // Load all active service assignments by client org
            Dictionary<Guid, List<string>> serviceMap = await _context.ClientServiceAssignments
                .Include(s => s.ServiceCatalog)
                .AsNoTracking()
                .Where(s => s.CaOrganizationId == caOrgId && s.Status == "ACTIVE")
                .GroupBy(s => s.ClientOrganizationId)
                .Select(g => new {
                    ClientId = g.Key,
                    Services = g.Select(s => s.ServiceCatalog.ServiceName).ToList()
                })
                .ToDictionaryAsync(k => k.ClientId, v => v.Services);

            // Filter by Search
            if (!string.IsNullOrWhiteSpace(filter.Search))
            {
                // The search is case-insensitive and matches a substring of either the legal name
                // or the PAN. A null PAN simply does not match.
                string term = filter.Search.Trim().ToLower();
                assignments = assignments.Where(a => a.ClientOrganization.LegalName.ToLower().Contains(term) || 
                                                     (a.ClientOrganization.Pan != null && a.ClientOrganization.Pan.ToLower().Contains(term))).ToList();
            }

            // The total is taken after the search and before paging, so the pager reflects the
            // filtered count.
            int totalCount = assignments.Count;

            int page = filter.Page < 1 ? 1 : filter.Page;
            int pageSize = filter.PageSize < 1 ? 10 : filter.PageSize;

            var items = assignments
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(a => new ClientReportItemDto(
                    a.ClientOrganization.Id,
                    a.ClientOrganization.LegalName,
                    a.ClientOrganization.Pan,
                    a.ClientOrganization.EntityCategory,
                    a.ClientOrganization.Status,
                    serviceMap.ContainsKey(a.ClientOrganization.Id) ? serviceMap[a.ClientOrganization.Id] : new List<string>(),
                    a.ClientOrganization.PrimaryContact,
                    a.ClientOrganization.PrimaryEmail
                ))
                .ToList();

            return new PagedReportResultDto<ClientReportItemDto>(items, totalCount, page, pageSize);
        }

        public async Task<DocumentSummaryReportDto> GetDocumentSummaryReportAsync(Guid? orgId, bool isClientView = false)
        {
            await using var _context = await _contextFactory.CreateDbContextAsync();
            IQueryable<DocumentMetadata> query = _context.DocumentMetadata.AsNoTracking();

            if (orgId.HasValue && orgId.Value != Guid.Empty)
            {
                query = query.Where(d => d.OwningOrganizationId == orgId.Value);
            }

            if (isClientView)
            {
                // The client view leaves out both CONFIDENTIAL_FINANCIAL and RESTRICTED_LEGAL
                // documents, so those two counts below always come out zero there. The total and
                // byte sum cover only what the client may see.
                query = query.Where(d => d.Classification != "RESTRICTED_LEGAL" && d.Classification != "CONFIDENTIAL_FINANCIAL");
            }

            int total = await query.CountAsync();
            // The sum is nullable, so an empty set yields 0 instead of null.
            long totalBytes = await query.SumAsync(d => d.FileSizeBytes) ?? 0L;
            int std = await query.CountAsync(d => d.Classification == "STANDARD");
            int conf = await query.CountAsync(d => d.Classification == "CONFIDENTIAL_FINANCIAL");
            int rest = await query.CountAsync(d => d.Classification == "RESTRICTED_LEGAL");
            // Counts every document that is not archived.
            int activeVersions = await query.CountAsync(d => !d.IsArchived);
            // A document counts as linked if it is used as evidence by at least one task.
            int linked = await query.CountAsync(d => d.TaskEvidenceLinks.Any());

            return new DocumentSummaryReportDto(
                total,
                totalBytes,
                std,
                conf,
                rest,
                activeVersions,
                linked);
        }

        public async Task<PagedReportResultDto<DocumentActivityReportItemDto>> GetDocumentActivityReportAsync(
            Guid? orgId, 
            ReportFilterDto filter,
            bool isClientView = false)
        {
            await using var _context = await _contextFactory.CreateDbContextAsync();
            IQueryable<DocumentMetadata> query = _context.DocumentMetadata
                .Include(d => d.UploadedByUser)
                .Include(d => d.OwningOrganization)
                .Include(d => d.StorageConfig)
                .AsNoTracking();

            if (orgId.HasValue && orgId.Value != Guid.Empty)
            {
                query = query.Where(d => d.OwningOrganizationId == orgId.Value);
            }

            if (isClientView)
            {
                // This uses the same classification exclusion as the document summary, so the list
                // and its totals stay consistent for a client.
                query = query.Where(d => d.Classification != "RESTRICTED_LEGAL" && d.Classification != "CONFIDENTIAL_FINANCIAL");
            }

            if (!string.IsNullOrWhiteSpace(filter.Search))
            {
                string term = filter.Search.Trim().ToLower();
                query = query.Where(d => d.FileName.ToLower().Contains(term));
            }

            int totalCount = await query.CountAsync();

            int page = filter.Page < 1 ? 1 : filter.Page;
            int pageSize = filter.PageSize < 1 ? 10 : filter.PageSize;

            var items = await query
                .OrderByDescending(d => d.CreatedAt)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(d => new DocumentActivityReportItemDto(
                    d.Id,
                    d.FileName,
                    d.FileExtension,
                    d.FileSizeBytes,
                    d.Classification,
                    d.StorageConfig.ProviderType,
                    d.UploadedByUser.FullName,
                    d.OwningOrganization.LegalName,
                    d.CreatedAt
                ))
                .ToListAsync();

            return new PagedReportResultDto<DocumentActivityReportItemDto>(items, totalCount, page, pageSize);
        }
    }
}
