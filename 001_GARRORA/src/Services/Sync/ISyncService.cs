/*
 * Declares device sync: a hardware id, a cloud connectivity check, a sync trigger per
 * organization, license verification and the last sync time. Cloud URL arguments default to null.
 */
using GARRORA.Data.Entities;

namespace GARRORA.Services.Sync;

/// <summary>
/// Values 0 to 4 are assigned explicitly, so stored numbers do not shift if members are reordered.
/// </summary>
public enum SyncMode
{
    Disabled = 0,
    ManualOnly = 1,
    OnAppClose = 2,
    Hourly = 3,
    RealTime = 4
}

public interface ISyncService
{
    string GetDeviceHardwareId();
    Task<bool> CheckCloudConnectivityAsync(string? cloudApiUrl = null);
    Task<SyncResult> TriggerSyncAsync(Guid organizationId, string? cloudApiUrl = null);
    Task<LicenseStatusDto> VerifyLicenseAsync(string licenseKey, string? cloudApiUrl = null);
    Task<DateTime?> GetLastSyncTimeAsync(Guid organizationId);
}
