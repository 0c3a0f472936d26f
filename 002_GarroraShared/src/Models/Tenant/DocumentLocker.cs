/*
 * Records one identity or bill document for a family member, with its number, optional expiry and
 * the path to its stored file, tied back through FamilyMemberId.
 */
using Garrora.Shared.Common;

namespace Garrora.Shared.Models.Tenant;

public class DocumentLocker
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid FamilyMemberId { get; set; }

    public string DocumentType { get; set; } = "AADHAAR"; // AADHAAR, PAN, LICENSE, BILL
    public string? DocumentNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// Lead time in days before ExpiryDate, 30 by default; it has no effect on its own while
    /// ExpiryDate is null.
    /// </summary>
    public int ExpiryAlertDaysBefore { get; set; } = 30;
    
    // File Storage
    public string EncryptedFilePath { get; set; } = string.Empty; // SQLCipher secure path
    public ComplianceStatus Status { get; set; } = ComplianceStatus.Ok;

    // Offline Sync Mechanics
    public Guid RowVersion { get; set; } = Guid.NewGuid();
    public SyncState SyncState { get; set; } = SyncState.Synced;

    // Navigation
    public FamilyMember? FamilyMember { get; set; }
}
