/*
 * One admin user-list row: contact details, active and lockout state, membership count, primary
 * organisation and roles.
 */
namespace GARRORA.DTOs;

public record AdminUserListItemDto(
    Guid Id,
    string FullName,
    string Email,
    string PhoneNumber,
    bool IsActive,
    bool IsLockedOut,
    DateTime? LockoutEndAt,
    int MembershipCount,
    string PrimaryOrgName,
    List<string> Roles,
    DateTime CreatedAt
);
