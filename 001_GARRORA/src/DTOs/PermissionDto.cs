namespace GARRORA.DTOs;

/// <summary>Lightweight DTO for a permission row.</summary>
public record PermissionDto(
    Guid   Id,
    string Code,
    string Name,
    string Category);

/// <summary>Request body for saving the permissions of a role.</summary>
public record SaveRolePermissionsRequest(
    Guid       RoleId,
    List<Guid> PermissionIds);
