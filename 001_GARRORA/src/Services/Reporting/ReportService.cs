/*
 * Produces read-only report figures and paged lists over compliance jobs, compliance tasks and
 * document metadata. Each method gets its own context from the injected factory and builds a
 * no-tracking query. It narrows that query step by step with organization, view and filter
 * conditions. It then runs several count or sum queries, or one paged projection, against the same
 * narrowed query. The isClientView flag switches the organization match from controlling to owning
 * organization and adds extra restrictions for client users.
 */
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
        /// <summary>
        /// A factory is held instead of a single context so that each call creates and disposes its
        /// own DbContext, and no context state is shared between calls.
        /// </summary>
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

            // A null or empty Guid means no organization scope, so every job is counted. Client
            // view matches the owning organization, and staff view matches the controlling one.
            if (orgId.HasValue && orgId.Value != Guid.Empty)
            {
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
                // Both DueDate bounds are inclusive, and either bound may be given alone.
                query = query.Where(j => j.DueDate >= filter.FromDate.Value);
            }
            if (filter.ToDate.HasValue)
            {
                query = query.Where(j => j.DueDate <= filter.ToDate.Value);
            }

            // ClientOrgId is ignored in client view, because the owning organization is already
            // fixed by orgId there.
            if (filter.ClientOrgId.HasValue && !isClientView)
            {
                query = query.Where(j => j.OwningOrganizationId == filter.ClientOrgId.Value);
            }

            // The time is read once so that every overdue test in this call compares against the
            // same instant.
            var now = DateTime.UtcNow;

            // Each CountAsync below is a separate database query over the same filtered set.
            // Statuses outside the listed groups count only toward total, so the group counts can
            // add up to less than total. Overdue overlaps with pending and inProgress rather than
            // being a separate bucket.
            int total = await query.CountAsync();
            int completed = await query.CountAsync(j => j.Status == "COMPLETED" || j.Status == "FILED" || j.Status == "CLOSED");
            int inProgress = await query.CountAsync(j => j.Status == "IN_PROGRESS" || j.Status == "UNDER_REVIEW");
            int pending = await query.CountAsync(j => j.Status == "PENDING");
            int cancelled = await query.CountAsync(j => j.Status == "CANCELLED");
            int overdue = await query.CountAsync(j => (j.Status == "PENDING" || j.Status == "IN_PROGRESS" || j.Status == "UNDER_REVIEW") && j.DueDate < now);

            // For example, 8 completed out of 20 gives 40.0. When total is 0 the rate is 0, which
            // avoids dividing by zero.
            decimal compRate = total > 0 ? (decimal)completed / total * 100m : 0m;
            
            // A finished job counts as punctual only if CompletedAt is set and is not later than
            // DueDate. A finished job with no CompletedAt is not counted as punctual.
            int punctualCount = await query.CountAsync(j => (j.Status == "COMPLETED" || j.Status == "FILED" || j.Status == "CLOSED") && j.CompletedAt.HasValue && j.CompletedAt.Value <= j.DueDate);
            // This rate is measured against completed jobs, not total. For example, 6 punctual out
            // of 8 completed gives 75.0.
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
                // Client view requires both the owning organization and CLIENT_VISIBLE visibility.
                // Staff view sees every task of jobs their organization controls.
                query = isClientView 
                    ? query.Where(t => t.Step.Job.OwningOrganizationId == orgId.Value && t.VisibilityScope == "CLIENT_VISIBLE") 
                    : query.Where(t => t.Step.Job.ControllingOrganizationId == orgId.Value);
            }

            if (filter.FinancialYearId.HasValue && filter.FinancialYearId.Value != Guid.Empty)
            {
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
            if (!string.IsNullOrWhiteSpace(filter.Search))
            {
                // The term is trimmed and lower-cased, and both sides are lowered, so the match
                // ignores case. It searches the task title, the step title and the client's legal
                // name.
                string term = filter.Search.Trim().ToLower();
                query = query.Where(t => t.Title.ToLower().Contains(term) || t.Step.Title.ToLower().Contains(term) || t.Step.Job.OwningOrganization.LegalName.ToLower().Contains(term));
            }

            var now = DateTime.UtcNow;

            // The count is taken before paging so that totalCount reflects all matching tasks, not
            // just the current page.
            int totalCount = await query.CountAsync();

            // A page below 1 is treated as 1, and a pageSize below 1 falls back to 10. There is no
            // upper limit on pageSize.
            int page = filter.Page < 1 ? 1 : filter.Page;
            int pageSize = filter.PageSize < 1 ? 10 : filter.PageSize;

            // Tasks with no due date sort last because they are mapped to DateTime.MaxValue. For
            // example, page 3 with size 10 skips 20 rows.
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

            // The clamped page and pageSize are returned, not the raw filter values.
            return new PagedReportResultDto<TaskWorkloadReportItemDto>(items, totalCount, page, pageSize);
        }

        /// <summary>
        /// Forwards directly to GetClientReportAsync with the same arguments.
        /// </summary>
        public Task<PagedReportResultDto<ClientReportItemDto>> GetClientDirectoryReportAsync(
            Guid caOrgId, 
            ReportFilterDto filter) => GetClientReportAsync(caOrgId, filter);

        public async Task<DocumentSummaryReportDto> GetDocumentSummaryReportAsync(Guid? orgId, bool isClientView = false)
        {
            await using var _context = await _contextFactory.CreateDbContextAsync();
            IQueryable<DocumentMetadata> query = _context.DocumentMetadata.AsNoTracking();

            // With no organization given, documents from all organizations are summarized.
            if (orgId.HasValue && orgId.Value != Guid.Empty)
            {
                query = query.Where(d => d.OwningOrganizationId == orgId.Value);
            }

            // Client view hides two classifications, so the conf and rest counts below are always
            // 0 in that view.
            if (isClientView)
            {
                query = query.Where(d => d.Classification != "RESTRICTED_LEGAL" && d.Classification != "CONFIDENTIAL_FINANCIAL");
            }

            int total = await query.CountAsync();
            // An empty set sums to 0.
            long totalBytes = await query.SumAsync(d => d.FileSizeBytes);
            // Classifications other than these three count only toward total.
            int std = await query.CountAsync(d => d.Classification == "STANDARD");
            int conf = await query.CountAsync(d => d.Classification == "CONFIDENTIAL_FINANCIAL");
            int rest = await query.CountAsync(d => d.Classification == "RESTRICTED_LEGAL");
            // Counts documents whose IsArchived flag is false.
            int activeVersions = await query.CountAsync(d => !d.IsArchived);
            // A document counts as linked if it has at least one task evidence link.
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

            // This uses the same classification exclusion as the summary report, so client users
            // see the same set of documents in both reports.
            if (isClientView)
            {
                query = query.Where(d => d.Classification != "RESTRICTED_LEGAL" && d.Classification != "CONFIDENTIAL_FINANCIAL");
            }

            if (!string.IsNullOrWhiteSpace(filter.Search))
            {
                string term = filter.Search.Trim().ToLower();
                // Search matches the file name only, ignoring case.
                query = query.Where(d => d.FileName.ToLower().Contains(term));
            }

            int totalCount = await query.CountAsync();

            int page = filter.Page < 1 ? 1 : filter.Page;
            int pageSize = filter.PageSize < 1 ? 10 : filter.PageSize;

            // The newest documents come first. The party column shows the client organization when
            // one is set, and otherwise the owning organization.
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
                    d.ClientOrganization != null ? d.ClientOrganization.LegalName : d.OwningOrganization.LegalName,
                    d.CreatedAt
                ))
                .ToListAsync();

            return new PagedReportResultDto<DocumentActivityReportItemDto>(items, totalCount, page, pageSize);
        }
    }
}
