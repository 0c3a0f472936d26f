/*
 * Records one file uploaded as proof for a workflow step: its name, stored path, size in bytes,
 * uploader type and upload time, tied to the step by WorkflowStepId.
 */
using Garrora.Shared.Common;

namespace Garrora.Shared.Models.Tenant;

public class StepProof
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid WorkflowStepId { get; set; }

    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty; // Secure SQLCipher BLOB cache
    /// <summary>
    /// A long holds sizes beyond the int limit of about 2 GB.
    /// </summary>
    public long FileSizeBytes { get; set; }
    public string UploadedByType { get; set; } = "STAFF"; // STAFF or CLIENT_PORTAL
    public DateTime UploadedAt { get; set; } = DateTime.UtcNow;

    // Offline Sync Mechanics
    public Guid RowVersion { get; set; } = Guid.NewGuid();
    public SyncState SyncState { get; set; } = SyncState.Synced;

    // Navigation
    public WorkflowStep? WorkflowStep { get; set; }
}
