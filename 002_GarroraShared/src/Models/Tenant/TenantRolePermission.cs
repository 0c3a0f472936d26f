using Garrora.Shared.Common;

namespace Garrora.Shared.Models.Tenant;

/// <summary>
/// One row per designation level and menu key grants the listed actions. View defaults to allowed,
/// while every other action defaults to denied.
/// </summary>
public class TenantRolePermission
{
    public Guid Id { get; set; } = Guid.NewGuid();

    // Custom eligibility/designation layer
    public int DesignationLevel { get; set; } // e.g. 1=Junior, 2=Senior, 3=Manager, 4=Admin

    // Menu definition - e.g. "users", "compliances", "workflows", "audit_logs", "settings"
    public string MenuKey { get; set; } = string.Empty;

    // Granular actions
    public bool CanView { get; set; } = true;
    public bool CanCreate { get; set; }
    public bool CanEdit { get; set; }
    public bool CanDelete { get; set; }
    public bool CanExport { get; set; }

    // Offline Sync Mechanics
    public Guid RowVersion { get; set; } = Guid.NewGuid();
    public SyncState SyncState { get; set; } = SyncState.Synced;
}
