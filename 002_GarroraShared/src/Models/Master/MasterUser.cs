namespace Garrora.Shared.Models.Master;

/// <summary>
/// A platform-level account, separate from the tenant staff in TenantUser.
/// </summary>
public class MasterUser
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Per its comment, this can carry a phone number used for OTP, so don't validate it as an
    /// email.
    /// </summary>
    public string Email { get; set; } = string.Empty; // Maps to PhoneNumber for OTP, or Email for fallback
    public string? PhoneNumber { get; set; }
    public string? AlternatePhoneNumber { get; set; }
    public string? AlternateEmail { get; set; }
    public string FullName { get; set; } = string.Empty;
    /// <summary>
    /// A free string that defaults to the most privileged role, so callers creating users must set
    /// it explicitly.
    /// </summary>
    public string Role { get; set; } = "SUPERADMIN"; // SUPERADMIN, DEALER, PROFESSIONAL, ADMIN, STAFF

    // Advanced Address Info (Split)
    public string? State { get; set; }
    public string? District { get; set; }
    public string? City { get; set; }
    public string? Pincode { get; set; }
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? Landmark { get; set; }
    public string Country { get; set; } = "India";

    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    // Navigation details for Master User
    public MasterUserCredential? Credential { get; set; }
    public Dealer? DealerProfile { get; set; }
}
