using Garrora.Shared.Common;

namespace Garrora.Shared.Models.Tenant;

/// <summary>
/// One obligation instance for a period. ClientEntityId is null when the obligation belongs to the
/// firm itself, as flagged by IsInternalFirmCompliance.
/// </summary>
public class EntityCompliance
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? ClientEntityId { get; set; }

    // Classifier: True if it's an internal compliance of the CA firm itself
    public bool IsInternalFirmCompliance { get; set; } = false;

    // Core Compliance Info
    public string MasterComplianceCode { get; set; } = string.Empty; // Learnt from parent template
    public string ComplianceTitle { get; set; } = string.Empty;
    public string FinancialYear { get; set; } = string.Empty; // e.g. "2025-26"
    public string PeriodLabel { get; set; } = string.Empty; // e.g. "Q1 2025"
    /// <summary>
    /// Both dates default to DateTime.MinValue, so they must be set before they can be meaningfully
    /// compared.
    /// </summary>
    public DateTime StatutoryDueDate { get; set; }
    public DateTime InternalTargetDate { get; set; } // Lead time ahead of the statutory due date
    public ComplianceStatus Status { get; set; } = ComplianceStatus.Ongoing;

    // Verified Due Date
    public bool IsDueDateVerified { get; set; } = false;
    /// <summary>
    /// Expected to be set together with IsDueDateVerified, although nothing here enforces that.
    /// </summary>
    public Guid? VerifiedByUserId { get; set; }

    // Filing Details & Acknowledgment
    public string? FilingAcknowledgmentNumber { get; set; }
    /// <summary>
    /// Stays null until filed, and FilingAcknowledgmentNumber is likewise optional.
    /// </summary>
    public DateTime? FiledDate { get; set; }

    // Assignment
    public Guid? AssignedManagerId { get; set; }

    public bool IsDeleted { get; set; } = false;

    // Offline Sync Mechanics
    public Guid RowVersion { get; set; } = Guid.NewGuid();
    public SyncState SyncState { get; set; } = SyncState.Synced;
    public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;

    // Navigation
    public ClientEntity? ClientEntity { get; set; }
    public ICollection<WorkflowStep> Steps { get; set; } = new List<WorkflowStep>();
}
