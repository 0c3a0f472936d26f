using System;

namespace GARRORA.Services.Sync
{
    /// <summary>
    /// Represents a device registration request sent to the GARRORA Cloud License & Sync API.
    /// </summary>
    public record DeviceRegistrationDto(
        string DeviceHardwareId,
        string DeviceName,
        string Platform,
        string AppVersion,
        DateTime RegisteredAtUtc
    );

    /// <summary>
    /// Represents the results of a cloud synchronization attempt.
    /// </summary>
    public record SyncResult(
        bool Success,
        string Message,
        int RecordsUploaded,
        int RecordsDownloaded,
        DateTime SyncedAtUtc,
        TimeSpan Duration
    );

    /// <summary>
    /// Represents the subscription tier and license validation information.
    /// </summary>
    public record LicenseStatusDto(
        bool IsValid,
        string? LicenseKey,
        string TierCode,
        string PlanName,
        int MaxAllowedUsers,
        int MaxAllowedDevices,
        int CurrentActiveDevices,
        SyncMode AllowedSyncMode,
        bool AllowCloudDb,
        DateTime ExpiryDateUtc
    );
}
