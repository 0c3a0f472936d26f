/*
 * Runs compliance work for a controlling organization: a dashboard summary, job lists, a filtered
 * registry and job detail. Work is organized as jobs holding steps, and steps holding tasks. Tasks
 * are created, assigned, moved through statuses, approved per step, commented on and given
 * evidence. Every write takes the acting user and organization ids.
 */
using GARRORA.DTOs;

namespace GARRORA.Services;

public interface IComplianceService
{
    Task<DashboardSummaryDto> GetCaDashboardSummaryAsync(Guid controllingOrgId);
    Task<List<ComplianceJobDto>> GetComplianceJobsAsync(Guid controllingOrgId, string? status = null, string? search = null);
    /// <summary>
    /// These reads take the caller's organization together with a flag saying whether the caller is
    /// a client user.
    /// </summary>
    Task<ComplianceRegistryListResultDto> GetComplianceRegistryAsync(Guid currentOrgId, bool isClientUser, ComplianceRegistryFilterDto filter);
    Task<ComplianceJobDetailDto?> GetComplianceJobDetailAsync(Guid jobId, Guid currentOrgId, bool isClientUser);
    Task<bool> UpdateTaskStatusAsync(Guid taskId, string newStatus, Guid currentUserId, Guid currentOrgId, string? note = null);
    Task<bool> AssignTaskAsync(Guid taskId, Guid targetUserId, Guid currentUserId, Guid currentOrgId, string reason);
    Task<bool> ProcessStepApprovalAsync(Guid stepId, bool isApproved, Guid currentUserId, Guid currentOrgId, string? remarks);
    /// <summary>
    /// taskId is optional, so a comment can attach to the job alone, and visibilityScope is passed
    /// as a free string.
    /// </summary>
    Task<bool> AddCommentAsync(Guid jobId, Guid? taskId, string body, string visibilityScope, Guid currentUserId, Guid currentOrgId);
    Task<bool> AttachTaskEvidenceAsync(AttachEvidenceRequest request, Guid currentUserId, Guid currentOrgId);
    Task<List<UserDto>> GetAssignableStaffAsync(Guid organizationId);
    Task<Guid> CreateComplianceJobAsync(Guid controllingOrgId, Guid currentUserId, CreateComplianceJobDto dto);
    Task<Guid> AddComplianceStepAsync(Guid jobId, Guid controllingOrgId, Guid currentUserId, CreateComplianceStepDto dto);
    Task<Guid> AddComplianceTaskAsync(Guid stepId, Guid controllingOrgId, Guid currentUserId, CreateComplianceTaskDto dto);
}
