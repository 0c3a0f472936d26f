/*
 * Entity classes for retention periods per organization and entity type, archive job runs with
 * their record counts, logs of local AI operations with token counts and durations, and
 * lightweight portal users tied to a tenant. Only LocalAiAuditLog has navigation properties. The
 * others refer to related rows by Guid alone.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace GARRORA.Data.Entities;

[Table("RetentionPolicies")]
public class RetentionPolicy
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public string EntityType { get; set; } = string.Empty;
    /// <summary>
    /// RetentionDays has no initializer, so a new policy holds 0 days until it is set.
    /// </summary>
    public int RetentionDays { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

[Table("ArchiveJobs")]
public class ArchiveJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// A job starts as "PENDING" with null StartedAt and CompletedAt, and RecordsArchived at 0.
    /// These change only when code assigns them.
    /// </summary>
    public string Status { get; set; } = "PENDING";
    public int RecordsArchived { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

[Table("LocalAiAuditLogs")]
public class LocalAiAuditLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid? UserId { get; set; }
    public string OperationType { get; set; } = string.Empty;
    public int ContextTokensCount { get; set; }
    public int OutputTokensCount { get; set; }
    public int DurationMs { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public Organization? Organization { get; set; }
    public User? User { get; set; }
}

[Table("PortalLiteUsers")]
public class PortalLiteUser
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string TargetRole { get; set; } = "CLIENT";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
