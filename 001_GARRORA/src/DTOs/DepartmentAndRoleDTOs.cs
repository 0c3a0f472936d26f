/*
 * Positional records carry department and role views with staff or member counts and permission
 * codes, plus a department save request whose IsActive defaults to true.
 */
namespace GARRORA.DTOs;
public record DepartmentDto(Guid Id, string Name, string Code, string Description, bool IsActive, int StaffCount, DateTime CreatedAt);
public record SaveDepartmentRequest(Guid? Id, string Name, string Code, string Description, bool IsActive = true);
public record RoleManagementDto(Guid Id, string RoleCode, string RoleName, string Description, bool IsSystemRole, int MemberCount, List<string> PermissionCodes);
