/*
 * Describes one client business: identity and registration numbers, classification, contacts,
 * turnover, address and bank details, plus the offline sync fields shared by the tenant models.
 * The Compliances collection starts as an empty list, so entries can be added without a null
 * check.
 */
using Garrora.Shared.Common;

namespace Garrora.Shared.Models.Tenant;

public class ClientEntity
{
    public Guid Id { get; set; } = Guid.NewGuid();

    // Core Client Info
    public string EntityName { get; set; } = string.Empty;
    /// <summary>
    /// EntityType defaults to Proprietorship, and PanNumber is non-nullable and starts empty,
    /// unlike the optional registration numbers that follow it.
    /// </summary>
    public OrgType EntityType { get; set; } = OrgType.Proprietorship;
    public string PanNumber { get; set; } = string.Empty;
    public string? Gstin { get; set; }
    public string? TanNumber { get; set; }
    public string? CinOrLlpin { get; set; }

    // Firm classification
    public string? BusinessGroup { get; set; }
    public string? Sector { get; set; }
    public string? NatureOfBusiness { get; set; }
    public DateTime? IncorporationDate { get; set; }

    // Registration Numbers
    public string? UdyamRegistrationNumber { get; set; }
    public string? FssaiLicenseNumber { get; set; }
    public string? ShopActLicenseNumber { get; set; }
    public string? EpfRegistrationNumber { get; set; }
    public string? EsicRegistrationNumber { get; set; }

    // Contact Info
    public string? ContactPersonName { get; set; }
    public string? ContactPersonDesignation { get; set; }
    public string? PrimaryEmail { get; set; }
    public string? AlternateEmail { get; set; }
    public string? PrimaryPhone { get; set; }
    public string? AlternatePhone { get; set; }
    public string? WebsiteUrl { get; set; }

    // Financial Context
    public TurnoverSlab TurnoverSlab { get; set; } = TurnoverSlab.Below1_5Cr;
    /// <summary>
    /// The employee count is a text band such as "1-10", not a number, so it cannot be summed or
    /// compared numerically.
    /// </summary>
    public string NumberOfEmployees { get; set; } = "1-10";

    // Advanced Address Info (Split)
    public string Country { get; set; } = "India";
    /// <summary>
    /// State and District are non-nullable and start empty, while City and the rest of the address
    /// stay null until set.
    /// </summary>
    public string State { get; set; } = string.Empty;
    public string District { get; set; } = string.Empty;
    public string? City { get; set; }
    public string? Pincode { get; set; }
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? Landmark { get; set; }

    // Bank Details
    public string? BankName { get; set; }
    public string? BankAccountNumber { get; set; }
    public string? BankIfsc { get; set; }
    public string? BankBranch { get; set; }
    public string? UpiId { get; set; }

    public bool IsDeleted { get; set; } = false;

    // Offline Sync Mechanics
    public Guid RowVersion { get; set; } = Guid.NewGuid();
    /// <summary>
    /// A new instance gets a fresh RowVersion Guid and a LastModifiedUtc of its creation time, and
    /// it reads as Synced until SyncState is changed.
    /// </summary>
    public SyncState SyncState { get; set; } = SyncState.Synced;
    public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;

    // Navigation
    public ICollection<EntityCompliance> Compliances { get; set; } = new List<EntityCompliance>();
}
