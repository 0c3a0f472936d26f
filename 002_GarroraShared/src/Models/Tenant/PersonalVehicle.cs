using Garrora.Shared.Common;

namespace Garrora.Shared.Models.Tenant;

/// <summary>
/// A household vehicle whose expiry dates drive its compliance Status.
/// </summary>
public class PersonalVehicle
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string VehicleNumber { get; set; } = string.Empty;
    public string? Nickname { get; set; } // e.g. Dad's Car, My Activa
    /// <summary>
    /// A free string, so the listed values are a convention only.
    /// </summary>
    public string VehicleType { get; set; } = "CAR"; // CAR, MOTORCYCLE, TRUCK
    public string OwnerName { get; set; } = string.Empty;

    // Insurance Details
    public string? InsurancePolicyNumber { get; set; }
    public string? InsuranceCompany { get; set; }
    /// <summary>
    /// Each expiry is optional, and null means it is not tracked.
    /// </summary>
    public DateTime? InsuranceExpiryDate { get; set; }

    // Pollution Under Control (PUC)
    public string? PucCertificateNumber { get; set; }
    public DateTime? PucExpiryDate { get; set; }

    // Road Tax & Fitness
    public DateTime? RoadTaxDueDate { get; set; }
    public DateTime? FitnessExpiryDate { get; set; }

    // FASTag Integration details
    public string? FastagLinkedAccount { get; set; }

    public bool IsDeleted { get; set; } = false;
    /// <summary>
    /// Defaults to Ok, unlike firm compliances, which default to Ongoing.
    /// </summary>
    public ComplianceStatus Status { get; set; } = ComplianceStatus.Ok;

    // Offline Sync Mechanics
    public Guid RowVersion { get; set; } = Guid.NewGuid();
    public SyncState SyncState { get; set; } = SyncState.Synced;
}
