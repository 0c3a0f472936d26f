/*
 * Stores one family member's name, relation, birth date and ID numbers, and owns that person's
 * DocumentLocker records; Documents starts as an empty list.
 */
using Garrora.Shared.Common;

namespace Garrora.Shared.Models.Tenant;

public class FamilyMember
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string FullName { get; set; } = string.Empty;
    public string Relation { get; set; } = "SELF"; // SELF, SPOUSE, PARENT, CHILD
    public DateTime? DateOfBirth { get; set; }
    
    // Legal ID Numbers (Partial or Full)
    public string? PanNumber { get; set; }
    public string? AadhaarMasked { get; set; } // e.g. XXXX-XXXX-1234
    public string? PassportNumber { get; set; }
    /// <summary>
    /// Both passport fields are nullable, so a member without a passport leaves them null.
    /// </summary>
    public DateTime? PassportExpiry { get; set; }

    public bool IsDeleted { get; set; } = false;

    // Offline Sync Mechanics
    public Guid RowVersion { get; set; } = Guid.NewGuid();
    public SyncState SyncState { get; set; } = SyncState.Synced;

    // Navigation
    public ICollection<DocumentLocker> Documents { get; set; } = new List<DocumentLocker>();
}
