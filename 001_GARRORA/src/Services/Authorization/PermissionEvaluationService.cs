/*
 * Works out the access level a user has to a workflow step, compliance job, document or
 * organization record. EvaluatePermissionAsync tries each source in turn and stops at the first
 * that decides. It checks active membership in the given organization, falling back to a
 * SUPERADMIN role when the user is not a member. Next come admin-style role codes, then unexpired,
 * unrevoked grants aimed at the record, then rules for each record type. The CanAccess methods
 * load the record to learn its organization, call EvaluatePermissionAsync, and compare the level
 * returned with the level required. Every query is read-only through AsNoTracking.
 */
using Microsoft.EntityFrameworkCore;
using Garrora.Shared.Common;
using GARRORA.Data;
using GARRORA.Data.Entities;

namespace GARRORA.Services.Authorization;

public class PermissionEvaluationService : IPermissionEvaluationService
{
    private readonly GarroraDbContext _context;
    private readonly ILogger<PermissionEvaluationService> _logger;

    public PermissionEvaluationService(GarroraDbContext context, ILogger<PermissionEvaluationService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<PermissionLevel> EvaluatePermissionAsync(Guid userId, Guid organizationId, RecordType recordType, Guid recordId)
    {
        try
        {
            // 0. Check Organization Membership & Roles
            var membership = await _context.OrganizationMemberships
                .AsNoTracking()
                .Include(m => m.MembershipRoles)
                    .ThenInclude(r => r.Role)
                .FirstOrDefaultAsync(m => m.UserId == userId && m.OrganizationId == organizationId && m.IsActive);

            if (membership == null)
            {
                // A non-member is still Admin if any of their memberships carries the SUPERADMIN
                // role; this query filters neither by organization nor by IsActive.
                var isSuperAdmin = await _context.OrganizationMembershipRoles
                    .AsNoTracking()
                    .Include(r => r.Role)
                    .Include(r => r.Membership)
                    .AnyAsync(r => r.Membership.UserId == userId && r.Role.RoleCode == "SUPERADMIN");

                return isSuperAdmin ? PermissionLevel.Admin : PermissionLevel.None;
            }

            var roleCodes = membership.MembershipRoles.Select(mr => mr.Role.RoleCode).ToList();
            // These role codes return Admin before grants are read, so an explicit deny grant
            // never limits them.
            if (roleCodes.Contains("SUPERADMIN") || roleCodes.Contains("ORG_ADMIN") || roleCodes.Contains("CA_ADMIN") || roleCodes.Contains("PARTNER"))
                return PermissionLevel.Admin;

            // 1. Resolve explicit grants
            var grantsQuery = _context.ResourceAccessGrants
                .AsNoTracking()
                .Where(g => (g.GranteeUserId == userId || (g.GranteeOrgId == organizationId && g.GranteeUserId == null)) &&
                            (g.ValidFrom <= DateTime.UtcNow) &&
                            (g.ValidTo == null || g.ValidTo >= DateTime.UtcNow) &&
                            g.RevokedAt == null);

            // The record type picks which target column must equal recordId; any type not listed
            // is matched against TargetOrganizationId.
            var targetedGrantsQuery = grantsQuery.Where(recordType switch
            {
                RecordType.WorkflowStep => g => g.TargetComplianceStepId == (Guid?)recordId,
                RecordType.Compliance => g => g.TargetComplianceJobId == (Guid?)recordId,
                RecordType.Document => g => g.TargetDocumentId == (Guid?)recordId,
                _ => g => g.TargetOrganizationId == (Guid?)recordId
            });
            var targetedGrants = await targetedGrantsQuery.ToListAsync();

            // A deny grant outweighs every positive grant. Otherwise the strongest capability
            // wins: a CanRead grant plus a CanEdit grant gives Update, and adding one deny turns
            // that into None.
            if (targetedGrants.Any(g => g.IsExplicitDeny))
                return PermissionLevel.None;
            if (targetedGrants.Any(g => g.CanApprove || g.CanEdit))
                return PermissionLevel.Update;
            if (targetedGrants.Any(g => g.CanComment))
                return PermissionLevel.Comment;
            if (targetedGrants.Any(g => g.CanRead))
                return PermissionLevel.View;

            // 2. Inherited permissions
            if (recordType == RecordType.WorkflowStep)
            {
                var step = await _context.ComplianceSteps.AsNoTracking()
                    .Include(s => s.Job)
                    .Include(s => s.Tasks)
                    .FirstOrDefaultAsync(s => s.Id == recordId);
                    
                // A step that is missing, or whose job did not load, gives no access.
                if (step?.Job == null) return PermissionLevel.None;
                
                // Without a grant, only the step's approver or the assignee of one of its tasks
                // gets access, and that access is Update. Other members of the organization get
                // None.
                if (step.ApprovedByUserId == userId) return PermissionLevel.Update;
                
                bool isAssigned = step.Tasks.Any(t => t.AssignedUserId == userId);
                if (isAssigned) return PermissionLevel.Update; // Assignee can edit their task
                
                return PermissionLevel.None;
            }
            
            if (recordType == RecordType.Compliance) // Job-level
            {
                // The job must be owned or controlled by the organization being evaluated. If so,
                // any member gets View.
                var job = await _context.ComplianceJobs.AsNoTracking().FirstOrDefaultAsync(j => j.Id == recordId && (j.OwningOrganizationId == organizationId || j.ControllingOrganizationId == organizationId));
                if (job == null) return PermissionLevel.None;
                return PermissionLevel.View; // Org member can read jobs
            }
            
            if (recordType == RecordType.Document)
            {
                var doc = await _context.DocumentMetadata.AsNoTracking()
                    .FirstOrDefaultAsync(d => d.Id == recordId && d.OwningOrganizationId == organizationId);
                    
                // Documents are only visible through membership in their owning organization.
                if (doc == null) return PermissionLevel.None;
                // Confidential check
                if (doc.Classification == "CONFIDENTIAL_FINANCIAL" || doc.Classification == "RESTRICTED_LEGAL")
                    return PermissionLevel.None; // Requires explicit grant
                    
                return PermissionLevel.View;
            }

            // Organization records and any other type give View to every active member who got
            // this far.
            return PermissionLevel.View; // Default org-internal read access
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error evaluating permission for User {UserId} on {RecordType}:{RecordId}", userId, recordType, recordId);
            // Any failure in a query or in evaluation is logged and treated as no access.
            return PermissionLevel.None; // Fail closed
        }
    }

    public async Task<bool> CanAccessWorkflowStepAsync(Guid userId, Guid stepId, PermissionLevel requiredLevel = PermissionLevel.View)
    {
        var step = await _context.ComplianceSteps.AsNoTracking()
            .Include(s => s.Job)
            .FirstOrDefaultAsync(s => s.Id == stepId);
            
        if (step?.Job == null) return false;
        
        // Permission is judged against the job's controlling organization, not its owning one.
        var level = await EvaluatePermissionAsync(userId, step.Job.ControllingOrganizationId, RecordType.WorkflowStep, stepId);
        // The comparison relies on the numeric order of PermissionLevel values.
        return level >= requiredLevel;
    }

    public async Task<bool> CanAccessDocumentAsync(Guid userId, Guid documentId, PermissionLevel requiredLevel = PermissionLevel.View)
    {
        var doc = await _context.DocumentMetadata.AsNoTracking().FirstOrDefaultAsync(d => d.Id == documentId);
        if (doc == null) return false;
        
        // For documents, membership in the owning organization is what counts.
        var level = await EvaluatePermissionAsync(userId, doc.OwningOrganizationId, RecordType.Document, documentId);
        return level >= requiredLevel;
    }

    public async Task<bool> CanAccessComplianceAsync(Guid userId, Guid complianceJobId, PermissionLevel requiredLevel = PermissionLevel.View)
    {
        var job = await _context.ComplianceJobs.AsNoTracking().FirstOrDefaultAsync(j => j.Id == complianceJobId);
        if (job == null) return false;
        
        // Only the controlling organization is passed in, even though the job branch would also
        // accept the owning organization.
        var level = await EvaluatePermissionAsync(userId, job.ControllingOrganizationId, RecordType.Compliance, complianceJobId);
        return level >= requiredLevel;
    }
}
