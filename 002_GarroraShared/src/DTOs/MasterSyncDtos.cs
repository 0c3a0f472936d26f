/*
 * Data shapes for pulling master data. A pull request is identified by a license key, an optional
 * last sync time and a country. The payload returned bundles due date rules, circulars, downloads
 * and master compliances, and may also hold a support contact and plan limits.
 */
using System;
using System.Collections.Generic;
using Garrora.Shared.Common;

namespace Garrora.Shared.DTOs;

public class MasterSyncPullRequest
{
    public string LicenseKey { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a request can be sent without any earlier sync time.
    /// </summary>
    public DateTime? LastSyncUtc { get; set; }
    public string Country { get; set; } = "India";
}

public class MasterSyncPayloadDto
{
    public List<MasterDueDateRuleDto> DueDateRules { get; set; } = new();
    public List<ComplianceCircularDto> Circulars { get; set; } = new();
    public List<FormAndDownloadItemDto> DownloadsAndForms { get; set; } = new();
    /// <summary>
    /// This field and PlanLimits can both be null, so a consumer must check them before reading
    /// them.
    /// </summary>
    public SupportContactDto? SupportContact { get; set; }
    public PlanLimitsDto? PlanLimits { get; set; }
    public List<MasterComplianceDto> MasterCompliances { get; set; } = new();
    /// <summary>
    /// Stamped when the object is constructed, not when it is sent.
    /// </summary>
    public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;
}

public class MasterDueDateRuleDto
{
    public string ComplianceCode { get; set; } = string.Empty;
    public string FinancialYear { get; set; } = string.Empty;
    public string PeriodLabel { get; set; } = string.Empty;
    public DateTime CalculatedDueDate { get; set; }
    /// <summary>
    /// Stored apart from IsExtended, and nothing in this type keeps the two consistent.
    /// </summary>
    public DateTime? ExtendedDueDate { get; set; }
    public string? OfficialNotificationRef { get; set; }
    public bool IsExtended { get; set; }
}

public class SupportContactDto
{
    public string DealerBusinessName { get; set; } = "GARRORA Central Support";
    public string Phone { get; set; } = "+91 0000000000";
    public string Email { get; set; } = "support@helpdesk.example";
    public string? UpiQrImageUrl { get; set; }
    public string? BankAccountNumber { get; set; }
    public string? BankIfsc { get; set; }
}

public class PlanLimitsDto
{
    public string PlanCode { get; set; } = string.Empty;
    public string PlanName { get; set; } = string.Empty;
    public int MaxSubUsers { get; set; }
    public int MaxHierarchyLevels { get; set; }
    public int MaxWorkflowTemplates { get; set; }
    public int MaxStepsPerTemplate { get; set; }
    public int MaxClients { get; set; }
    public int MaxActiveCompliances { get; set; }
    /// <summary>
    /// All five feature flags default to false, so a limits object that is not filled in grants
    /// none of these features.
    /// </summary>
    public bool EnableLinkSharing { get; set; }
    public bool EnableClientPortal { get; set; }
    public bool EnableOcrScanning { get; set; }
    public bool EnableAiAssistant { get; set; }
    public bool EnableByoCloudStorage { get; set; }
    /// <summary>
    /// The only default in this type that is not empty or zero.
    /// </summary>
    public string DatabaseMode { get; set; } = "HYBRID";
    /// <summary>
    /// Holds DateTime.MinValue if it is not set.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; }
}
