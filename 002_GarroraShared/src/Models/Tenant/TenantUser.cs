/*
 * Describes one user inside a tenant: contact and address details, email and name, a numeric
 * designation level with a display title, active and deleted flags, and the offline sync fields.
 */
using Garrora.Shared.Common;

namespace Garrora.Shared.Models.Tenant;

public class TenantUser
{
    public Guid Id { get; set; } = Guid.NewGuid();

    // Profile info
    public string? AlternateEmail { get; set; }
    public string? PhoneNumber { get; set; }
    public string? AlternatePhoneNumber { get; set; }
    public string? Department { get; set; }

    // Advanced Address Info (Split)
    public string? State { get; set; }
    public string? District { get; set; }
    public string? City { get; set; }
    public string? Pincode { get; set; }
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }

    public string Email { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;

    // Custom eligibility/designation layer
    public int DesignationLevel { get; set; } = 1; // e.g. 1=Junior, 2=Senior, 3=Manager, 4=Admin
    /// <summary>
    /// DesignationTitle is free text stored apart from DesignationLevel, so changing one does not
    /// change the other. A new user starts at level 1 as "Junior Associate".
    /// </summary>
    public string DesignationTitle { get; set; } = "Junior Associate";
    public string Country { get; set; } = "India";
    
    public bool IsActive { get; set; } = true;
    public bool IsDeleted { get; set; } = false;

    // Offline Sync Mechanics
    public Guid RowVersion { get; set; } = Guid.NewGuid();
    public SyncState SyncState { get; set; } = SyncState.Synced;
    public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;
}
