/*
 * Row shapes for logging and reporting: per-entity change history with before and after values as
 * JSON text, security events, task actions, captured metric values, report definitions, and a
 * queue of report export requests. The classes hold no behaviour. The Table attribute maps each
 * one to a named table. Each gets a fresh Guid Id and, where it has a CreatedAt, the UTC time of
 * construction.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace GARRORA.Data.Entities;

[Table("EntityAuditLogs")]
public class EntityAuditLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid? FinancialYearId { get; set; }
    public Guid? UserId { get; set; }
    public string EntityName { get; set; } = string.Empty;
    /// <summary>
    /// Text rather than Guid, so keys of any form fit in this one column next to EntityName.
    /// </summary>
    public string EntityId { get; set; } = string.Empty;
    public string ActionType { get; set; } = string.Empty;
    /// <summary>
    /// The old, new and changed-field sets are each nullable JSON text, so an action can record
    /// only the sides it has.
    /// </summary>
    public string? OldValuesJson { get; set; }
    public string? NewValuesJson { get; set; }
    public string? ChangedFieldsJson { get; set; }
    /// <summary>
    /// Defaults to "WEB" unless the code writing the entry names another source.
    /// </summary>
    public string SourceType { get; set; } = "WEB";
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? CorrelationId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public Organization? Organization { get; set; }
    public User? User { get; set; }
}

[Table("SecurityEventLogs")]
public class SecurityEventLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Nullable, so an event can be logged when no user is known.
    /// </summary>
    public Guid? UserId { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string? Details { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public User? User { get; set; }
}

[Table("TaskAuditLogs")]
public class TaskAuditLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TaskId { get; set; }
    public Guid? UserId { get; set; }
    public string ActionType { get; set; } = string.Empty;
    public string? Details { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

[Table("DashboardMetricSnapshots")]
public class DashboardMetricSnapshot
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public string MetricCode { get; set; } = string.Empty;
    public decimal MetricValue { get; set; }
    /// <summary>
    /// Has no default, unlike CreatedAt. If the caller does not set it, it stays default(DateTime),
    /// which is DateTime.MinValue.
    /// </summary>
    public DateTime CapturedAt { get; set; }
}

[Table("ReportDefinitions")]
public class ReportDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string ReportCode { get; set; } = string.Empty;
    public string ReportName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

[Table("ReportExportJobs")]
public class ReportExportJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid? FinancialYearId { get; set; }
    public Guid? RequestedByUserId { get; set; }
    public string ReportCode { get; set; } = string.Empty;
    public string? ReportCatalogId { get; set; }
    public string? EntityType { get; set; }
    public string? EntityId { get; set; }
    /// <summary>
    /// ExportType and ExportFormat are separate fields, and both start as "CSV".
    /// </summary>
    public string ExportType { get; set; } = "CSV";
    public string ExportFormat { get; set; } = "CSV";
    public string? FilterJson { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    /// <summary>
    /// A new job starts as "QUEUED" with RowsExported 0. StartedAt, CompletedAt and ExpiresAt stay
    /// null until set. RequestedAt has no default, so the caller must fill it in.
    /// </summary>
    public string Status { get; set; } = "QUEUED";
    public int RowsExported { get; set; }
    public string? ErrorMessage { get; set; }
    public string Source { get; set; } = "WEB";
    public DateTime RequestedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
