/*
 * Holds the password hash, two-factor settings and lockout end time for one MasterUser, linked by
 * UserId and the User navigation.
 */
namespace Garrora.Shared.Models.Master;

public class MasterUserCredential
{
    public Guid UserId { get; set; }
    public string PasswordHash { get; set; } = string.Empty;
    public string? TwoFactorSecret { get; set; } // OTP email/WhatsApp token
    public bool IsTwoFactorEnabled { get; set; } = false;
    public DateTime? LockoutEndAt { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    // Navigation
    public MasterUser? User { get; set; }
}
