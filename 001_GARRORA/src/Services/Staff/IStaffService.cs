/*
 * Declares staff administration across staff members, departments, roles and permissions,
 * hierarchy levels and skills. Each area pairs a paged list with a full list or a single lookup,
 * and writes return a bool. Staff members and departments also have active toggles that take the
 * target state explicitly. Permission listing, role-permission calls and skills take no
 * organization id, and role permissions are keyed by role id alone.
 */
using GARRORA.DTOs;

namespace GARRORA.Services.Staff;

public interface IStaffService
{
    Task<PagedResult<StaffMemberDto>> GetStaffMembersAsync(Guid organizationId, StaffListFilterDto filter);
    Task<StaffMemberDto?> GetStaffMemberByIdAsync(Guid organizationId, Guid userId);
    Task<bool> SaveStaffMemberAsync(Guid organizationId, SaveStaffMemberRequest request);
    /// <summary>
    /// The desired active state is passed in, not flipped from the stored one.
    /// </summary>
    Task<bool> ToggleStaffActiveAsync(Guid organizationId, Guid userId, bool isActive);

    Task<PagedResult<DepartmentDto>> GetDepartmentsAsync(Guid organizationId, PagedRequest request);
    Task<List<DepartmentDto>> GetAllActiveDepartmentsAsync(Guid organizationId);
    Task<bool> SaveDepartmentAsync(Guid organizationId, SaveDepartmentRequest request);
    Task<bool> ToggleDepartmentActiveAsync(Guid organizationId, Guid departmentId, bool isActive);

    /// <summary>
    /// Roles have no save call here; only their permission ids are written.
    /// </summary>
    Task<PagedResult<RoleManagementDto>> GetRolesAsync(Guid organizationId, PagedRequest request);
    Task<List<RoleManagementDto>> GetAllRolesAsync(Guid organizationId);
    Task<List<PermissionDto>> GetAllPermissionsAsync();
    Task<List<Guid>> GetRolePermissionIdsAsync(Guid roleId);
    /// <summary>
    /// Permissions are saved as a list of ids against the role, matching what
    /// GetRolePermissionIdsAsync returns.
    /// </summary>
    Task<bool> SaveRolePermissionsAsync(Guid roleId, List<Guid> permissionIds);

    Task<PagedResult<HierarchyLevelDto>> GetHierarchyLevelsAsync(Guid organizationId, PagedRequest request);
    Task<List<HierarchyLevelDto>> GetAllHierarchyLevelsAsync(Guid organizationId);
    Task<bool> SaveHierarchyLevelAsync(Guid organizationId, SaveHierarchyLevelRequest request);

    Task<PagedResult<SkillDto>> GetSkillsAsync(PagedRequest request);
    Task<List<SkillDto>> GetAllSkillsAsync();
    Task<bool> SaveSkillAsync(SaveSkillRequest request);
}
