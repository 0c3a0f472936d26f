/*
 * Holds tenant-level settings: the active license key, the assigned dealer and support contacts,
 * backup and sync timestamps, local AI model options and a bring-your-own storage connector.
 */
using System;

namespace Garrora.Shared.Models.Tenant;

public class TenantConfiguration
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string ActiveLicenseKey { get; set; } = string.Empty;
    public Guid? AssignedDealerId { get; set; }
    public string DealerSupportPhone { get; set; } = "+91 0000000000";
    public string DealerSupportEmail { get; set; } = "support@vendor-helpdesk.example";

    // Backups & Restore
    public DateTime? LastSuccessfulSyncUtc { get; set; }
    /// <summary>
    /// LastBackupUtc is non-nullable and starts at construction time, so a fresh record looks as if
    /// a backup just ran. LastSuccessfulSyncUtc stays null until a sync is recorded.
    /// </summary>
    public DateTime LastBackupUtc { get; set; } = DateTime.UtcNow;
    public bool IsBackupEnforcedBlocked { get; set; } = false;

    public bool IsAiAssistantInstalled { get; set; } = false;
    public string? AiModelPath { get; set; }
    public decimal AiTemperature { get; set; } = 0.20m;

    // Cloud / BYO storage connector
    public string? ByoStorageProvider { get; set; } // OneDrive, Dropbox, GoogleDrive, UsbHDD
    public string? ByoStorageAuthJson { get; set; } // OAuth2 tokens if needed
    public string? ByoBackupFolderPath { get; set; }

    public bool AutoBackupOnClose { get; set; } = true;
}
