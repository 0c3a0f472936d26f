using Garrora.Shared.Common;

namespace Garrora.Shared.Models.Tenant;

/// <summary>
/// Hierarchical Workflow Step with Multi-Stage Tier Escalation
/// </summary>
public class WorkflowStep
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid EntityComplianceId { get; set; }

    // Step details
    public string StepTitle { get; set; } = string.Empty;
    /// <summary>
    /// This sets the display and sequence order within the compliance, and it is not tied to
    /// StageNumber.
    /// </summary>
    public int StepOrder { get; set; }
    
    // Multi-Stage Tier Escalation (Raise & Accept & Sign-off)
    public int StageNumber { get; set; } = 1; // 1 = Junior -> 2 = Senior -> 3 = Manager -> 4 = CA -> 5 = Partner
    /// <summary>
    /// This is compared with TenantUser.DesignationLevel. Level 5 has no matching entry in the
    /// TenantUser comment's scale.
    /// </summary>
    public int RequiredDesignationLevel { get; set; } = 1; // 1, 2, 3, 4, 5
    
    // Status per step
    public ComplianceStatus Status { get; set; } = ComplianceStatus.Ongoing;
    public Guid? AssignedUserId { get; set; }
    /// <summary>
    /// Stays null until the step is done.
    /// </summary>
    public DateTime? CompletedAt { get; set; }
    public string? Notes { get; set; }

    // Offline Sync Mechanics
    public Guid RowVersion { get; set; } = Guid.NewGuid();
    public SyncState SyncState { get; set; } = SyncState.Synced;

    // Navigation
    public EntityCompliance? EntityCompliance { get; set; }
    public ICollection<StepProof> Proofs { get; set; } = new List<StepProof>();
}
