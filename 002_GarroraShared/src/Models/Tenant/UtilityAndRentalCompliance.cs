using Garrora.Shared.Common;

namespace Garrora.Shared.Models.Tenant;

/// <summary>
/// A recurring household bill or rental obligation.
/// </summary>
public class UtilityAndRentalCompliance
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string ObligationName { get; set; } = string.Empty; // e.g. House Electricity Bill, Rental Agreement
    public string Category { get; set; } = "ELECTRICITY"; // ELECTRICITY, WATER, GAS, RENTAL, INTERNET

    // Biller/Landlord details
    public string BillerOrLandlordName { get; set; } = string.Empty;
    public string? ConsumerOrAccountNumber { get; set; }

    // Scheduling
    public FrequencyType Frequency { get; set; } = FrequencyType.Monthly;
    /// <summary>
    /// A plain integer with no range check. Values above 28 do not exist in every month, so
    /// schedulers must clamp them.
    /// </summary>
    public int DueDayOfMonth { get; set; } = 15; // e.g. 15th of every month

    // Rental Agreement specific fields
    public decimal? ApproximateAmount { get; set; }
    /// <summary>
    /// Only meaningful when the Category is RENTAL.
    /// </summary>
    public DateTime? AgreementExpiryDate { get; set; }
    public string? LandlordPan { get; set; }

    public bool IsDeleted { get; set; } = false;
    public ComplianceStatus Status { get; set; } = ComplianceStatus.Ongoing;

    // Offline Sync Mechanics
    public Guid RowVersion { get; set; } = Guid.NewGuid();
    public SyncState SyncState { get; set; } = SyncState.Synced;
}
