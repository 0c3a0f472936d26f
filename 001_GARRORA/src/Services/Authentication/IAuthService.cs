/*
 * Signs users in by email and password, returning an ActiveUserContext on success, and runs a
 * token-based password reset. It lists a user's organization memberships and builds a new context
 * when switching. It also lets users edit their profile, password and two-factor setting.
 */
using GARRORA.DTOs;
using GARRORA.Services.Organizations;

namespace GARRORA.Services.Authentication;

public interface IAuthService
{
    Task<(bool Success, string Message, ActiveUserContext? Context)> LoginAsync(string email, string password);
    /// <summary>
    /// The token goes back to the caller, which must pass it with the same email to
    /// ResetPasswordAsync.
    /// </summary>
    Task<(bool Success, string Message, string? Token)> GeneratePasswordResetTokenAsync(string email);
    Task<(bool Success, string Message)> ResetPasswordAsync(string email, string token, string newPassword);
    
    // Multi-tenancy context switching
    Task<List<OrganizationMembershipDto>> GetUserOrganizationsAsync(Guid userId);
    Task<ActiveUserContext?> SwitchOrganizationAsync(Guid userId, Guid organizationId);
    
    // User self-service settings and profile
    Task<UserProfileDto?> GetUserProfileAsync(Guid userId);
    Task<(bool Success, string Message)> UpdateUserProfileAsync(Guid userId, string fullName, string? phoneNumber);
    Task<(bool Success, string Message)> ChangePasswordAsync(Guid userId, string currentPassword, string newPassword);
    Task<(bool Success, string Message)> ToggleTwoFactorAsync(Guid userId, bool enable2Fa);
}
