using System.ComponentModel.DataAnnotations;
using GARRORA.Data.Entities;

namespace GARRORA.DTOs;

// ============================================================
// Auth Request DTOs (Client -> Server)
// ============================================================

/// <summary>
/// Login request with either password or OTP authentication.
/// </summary>
public record LoginRequest(
    [Required] string Username,
    string? Password,
    string? OtpCode,
    bool RememberMe
);

/// <summary>
/// Request to send OTP code.
/// </summary>
public record SendOtpRequest(
    [Required] string Username,
    string Channel = OtpChannel.Email
);

/// <summary>
/// Verify OTP code for login or 2FA.
/// </summary>
public record VerifyOtpRequest(
    [Required] string Username,
    [Required] string Code,
    OtpCodeType CodeType
);

/// <summary>
/// Request to reset password.
/// </summary>
public record ForgotPasswordRequest(
    [Required] string Email
);

/// <summary>
/// Validates a password reset token (used when landing on the reset page from an email link).
/// </summary>
public record ValidateResetTokenRequest(
    [Required] string Token
);

/// <summary>
/// Result of validating a password reset token.
/// </summary>
public record ValidateResetTokenResult(
    bool IsValid,
    string? MaskedEmail,
    string? ErrorMessage
);

/// <summary>
/// Completes a password reset using a token from the reset email.
/// </summary>
public record ResetPasswordByTokenRequest(
    [Required] string OtpToken,
    [Required] string NewPassword,
    [Required] string ConfirmPassword
);

/// <summary>
/// Result of a password reset operation (including token-based reset).
/// </summary>
public record PasswordResetResult(
    bool Success,
    string? ErrorMessage
);

/// <summary>
/// Change password for logged-in user.
/// </summary>
public record ChangePasswordRequest(
    [Required] string CurrentPassword,
    [Required] string NewPassword,
    [Required] string ConfirmPassword
);

/// <summary>
/// Request to refresh access token.
/// </summary>
public record RefreshTokenRequest(
    [Required] string RefreshToken
);

/// <summary>
/// Toggle 2FA setting.
/// </summary>
public record Toggle2FaRequest(
    bool Email2FA,
    bool Phone2FA
);

/// <summary>
/// Register a new user (admin only).
/// </summary>
public record RegisterUserRequest(
    [Required] string FirstName,
    string? MiddleName,
    [Required] string LastName,
    [Required][EmailAddress] string Email,
    string? MobileCode,
    string? PhoneNumber,
    [Required] List<Guid> OrganizationIds,
    List<Guid>? RoleIds,
    bool Email2FA,
    bool Phone2FA
);

// ============================================================
// Auth Response DTOs (Server -> Client)
// ============================================================

/// <summary>
/// Login response with tokens or 2FA requirement.
/// </summary>
public record LoginResponse(
    bool Success,
    string? AccessToken,
    string? RefreshToken,
    bool Requires2FA,
    ChallengeType? ChallengeType,
    bool RequiresPasswordChange,
    UserInfo? User,
    string? ErrorMessage
);

/// <summary>
/// User information returned after login.
/// </summary>
public record UserInfo(
    Guid Id,
    string FullName,
    string Email,
    string? PhoneNumber,
    string? ProfilePhotoUrl,
    List<OrganizationContext> Organizations,
    List<string> Roles,
    List<string> Permissions
);

/// <summary>
/// Organization context for multi-org support.
/// </summary>
public record OrganizationContext(
    Guid OrganizationId,
    string OrganizationName,
    string OrganizationType,
    Guid MembershipId,
    List<string> Roles
);

/// <summary>
/// Result of sending OTP.
/// </summary>
public record SendOtpResult(
    bool Success,
    string? OtpToken,
    string? ErrorMessage
);

/// <summary>
/// Result of OTP verification.
/// </summary>
public record VerifyOtpResult(
    bool Success,
    string? AccessToken,
    string? RefreshToken,
    UserInfo? User,
    string? ErrorMessage,
    bool RequiresPasswordChange
);

/// <summary>
/// Result of toggle 2FA operation.
/// </summary>
public record Toggle2FaResult(
    bool Success,
    string? ErrorMessage
);

/// <summary>
/// Result of register user operation.
/// </summary>
public record RegisterUserResult(
    bool Success,
    Guid? UserId,
    string? TemporaryPassword,
    string? ErrorMessage
);

/// <summary>
/// Generic operation result for add/remove organization,
/// edit user, add phone number, send email, etc.
/// </summary>
public record OperationResult(
    bool Success,
    string? ErrorMessage
);

/// <summary>
/// Validates an OTP used for email change.
/// </summary>
public record ValidateEmailOtpRequest(
    [Required] Guid UserId,
    [Required] string Otp,
    [Required] string OtpToken
);

/// <summary>
/// Validates an OTP used for phone change.
/// </summary>
public record ValidateMobileOtpRequest(
    [Required] Guid UserId,
    [Required] string Otp,
    [Required] string OtpToken
);

/// <summary>
/// Sends an OTP to a new email for email change.
/// </summary>
public record SendEmailOtpRequest(
    [Required] Guid UserId,
    [Required][EmailAddress] string NewEmail
);

/// <summary>
/// Sends an OTP to a new phone number for phone change.
/// </summary>
public record SendMobileOtpRequest(
    [Required] Guid UserId,
    [Required] string NewMobileNumber,
    [Required] string CountryCode
);

/// <summary>
/// Adds an organization membership to a user.
/// </summary>
public record AddOrganizationToUserRequest(
    [Required] Guid UserId,
    [Required] Guid OrganizationId,
    [Required] Guid RoleId
);

/// <summary>
/// Removes an organization membership from a user.
/// </summary>
public record RemoveOrganizationFromUserRequest(
    [Required] Guid UserId,
    [Required] Guid MembershipId
);

/// <summary>
/// Edits an existing user's core details.
/// </summary>
public record EditUserDetailsRequest(
    [Required] Guid UserId,
    [Required] string FirstName,
    string? MiddleName,
    [Required] string LastName
);

// ============================================================
// User / Organization Setup DTOs
// ============================================================

/// <summary>
/// Input for setting up 2FA preferences for a user during registration flows.
/// </summary>
public record User2FaSetupDto(
    bool Email2FA,
    bool Phone2FA
);

/// <summary>
/// Payload for registering a new organization together with its admin user.
/// </summary>
public record NewRegistrationDto(
    string OrganizationName,
    Guid OrganizationTypeId,
    // Address
    string AddressLine1,
    string? AddressLine2,
    string? AddressLine3,
    string? City,
    string? District,
    string? State,
    string Country,
    string? PostalCode,
    // Admin user
    string FirstName,
    string? MiddleName,
    string LastName,
    string Email,
    string? MobileCode,
    string? PhoneNumber,
    User2FaSetupDto TwoFactorSettings
);

// ============================================================
// Subscription / License / Partner
// ============================================================

/// <summary>
/// Result of creating a tenant license key for a customer from a partner.
/// </summary>
public record CreateCustomerLicenseKeyResult(
    bool Success,
    string? ErrorMessage,
    Guid? TenantLicenseId,
    string? PlainLicenseKey);
