/*
 * Admin save payload for a user, including an optional primary organisation and assigned role
 * codes.
 */
namespace GARRORA.DTOs;

public record SaveUserAdminRequest(
    Guid? Id,
    string FullName,
    string? Email,
    string? PhoneNumber,
    bool IsActive,
    Guid? PrimaryOrganizationId,
    List<string> AssignedRoleCodes
);
