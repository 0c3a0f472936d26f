/*
 * Builds a workload summary for each active member of one organization by counting the compliance
 * tasks assigned to them by status and due date. It runs three queries in order: active
 * memberships with one role name each, the tasks assigned to those users, and a count of steps
 * under review that need approval on jobs the organization controls. Grouping and counting then
 * happen in memory.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.DTOs;
using GARRORA.Data;
using GARRORA.Data.Entities;

namespace GARRORA.Services.Reporting
{
    public partial class ReportService : IReportService
    {
        public async Task<List<StaffWorkloadSummaryDto>> GetStaffWorkloadSummaryAsync(Guid caOrgId)
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            var now = DateTime.UtcNow;

            var staffUserIds = await context.OrganizationMemberships
                .Include(m => m.User)
                .Include(m => m.MembershipRoles).ThenInclude(mr => mr.Role)
                .Where(m => m.OrganizationId == caOrgId && m.IsActive)
                .Select(m => new 
                {
                    UserId = m.UserId,
                    FullName = m.User.FullName,
                    Email = m.User.Email,
                    PrimaryRole = m.MembershipRoles.Select(r => r.Role.RoleName).FirstOrDefault() ?? "Staff"
                })
                .ToListAsync();

            var staffIds = staffUserIds.Select(s => s.UserId).ToList();

            var query = context.ComplianceTasks
                .Where(t => t.AssignedUserId.HasValue && staffIds.Contains(t.AssignedUserId.Value))
                .Select(t => new 
                {
                    UserId = t.AssignedUserId.Value,
                    Status = t.Status,
                    DueDate = t.DueDate
                });

            var tasks = await query.ToListAsync();

            int pendingApprovalsCount = await context.ComplianceSteps
                .Where(s => s.Job.ControllingOrganizationId == caOrgId && s.RequiresApproval && s.Status == "UNDER_REVIEW")
                .CountAsync();

            var result = new List<StaffWorkloadSummaryDto>();

            foreach (var staff in staffUserIds)
            {
                // Filters the full task list again for each member, so the cost grows with members
                // times tasks.
                var myTasks = tasks.Where(t => t.UserId == staff.UserId).ToList();

                result.Add(new StaffWorkloadSummaryDto(
                    StaffUserId: staff.UserId,
                    StaffName: staff.FullName,
                    StaffEmail: staff.Email,
                    DepartmentName: "Audit & Tax Practice",
                    RoleName: staff.PrimaryRole,
                    TotalAssignedTasks: myTasks.Count,
                    CompletedTasks: myTasks.Count(t => t.Status == "COMPLETED"),
                    InProgressTasks: myTasks.Count(t => t.Status == "IN_PROGRESS"),
                    PendingTasks: myTasks.Count(t => t.Status == "PENDING" || t.Status == "ASSIGNED"),
                    OverdueTasks: myTasks.Count(t => t.Status != "COMPLETED" && t.Status != "CANCELLED" && t.DueDate.HasValue && t.DueDate.Value.Date < now.Date),
                    PendingApprovalSteps: staff.PrimaryRole.Contains("Partner", StringComparison.OrdinalIgnoreCase) ? pendingApprovalsCount : 0
                ));
            }

            // Members with the most assigned tasks come first, and ties keep the membership
            // query's order.
            return result.OrderByDescending(r => r.TotalAssignedTasks).ToList();
        }
    }
}
