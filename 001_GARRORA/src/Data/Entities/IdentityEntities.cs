/*
 * Identity and access data: users, a credential row linked to each user by UserId, roles that can
 * be tied to an organization, permissions linked to roles through RolePermission rows, and stored
 * refresh tokens. Password hashes, two-factor secrets and token hashes are plain string fields
 * here. No hashing or verifying happens in these classes.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace GARRORA.Data.Entities;

public class User
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Email { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public UserCredential? Credential { get; set; }
    public ICollection<OrganizationMembership> Memberships { get; set; } = new List<OrganizationMembership>();
    public ICollection<UserDepartmentRole> DepartmentRoles { get; set; } = new List<UserDepartmentRole>();
}

public class UserCredential
{
    /// <summary>
    /// Has no Id of its own. UserId is both its identity in this class and its link to User.
    /// </summary>
    public Guid UserId { get; set; }
    public string PasswordHash { get; set; } = string.Empty;
    /// <summary>
    /// AccessFailedCount starts at 0 and LockoutEndAt at null. This class does not count failures
    /// or apply a lockout.
    /// </summary>
    public int AccessFailedCount { get; set; }
    public bool IsTwoFactorEnabled { get; set; }
    public DateTime? LockoutEndAt { get; set; }
    public bool MustResetPassword { get; set; }
    public DateTime? PasswordChangedAt { get; set; }
    public string? TwoFactorSecret { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public User User { get; set; } = null!;
}

public class Role
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Nullable, so a role can exist without being tied to one organization.
    /// </summary>
    public Guid? OrganizationId { get; set; }
    public string RoleCode { get; set; } = string.Empty;
    public string RoleName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public ICollection<OrganizationMembershipRole> MembershipRoles { get; set; } = new List<OrganizationMembershipRole>();
    public ICollection<RolePermission> RolePermissions { get; set; } = new List<RolePermission>();
}

public class Permission
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Category { get; set; }
}

public class RolePermission
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid RoleId { get; set; }
    public Guid PermissionId { get; set; }
    public Permission Permission { get; set; } = null!;
}

public class UserRefreshToken
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    /// <summary>
    /// A token row stays unrevoked while RevokedAt is null. ExpiresAt has no default and must be
    /// set by the code that issues the token.
    /// </summary>
    public string TokenHash { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
    public DateTime? RevokedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
