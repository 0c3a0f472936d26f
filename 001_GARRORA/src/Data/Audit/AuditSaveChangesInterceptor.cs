/*
 * Hooks both synchronous and asynchronous EF Core saves and, before the save runs, turns each
 * added, modified or deleted tracked entity into an EntityAuditLog row added to the same context,
 * so the audit rows are saved with the changes. Entities of excluded types are skipped, as are
 * entities that cannot be tied to an organization. The organization comes from an Organization
 * entity's own Id, or from an OrganizationId or OwningOrganizationId property, or from the current
 * organization context when such a property exists but is empty. Property values are captured as
 * JSON with sensitive names replaced by a marker, and updates where no value actually changed
 * produce no row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using GARRORA.Data.Entities;
using GARRORA.Services.Organizations;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace GARRORA.Data.Audit;

[SuppressMessage("Maintainability", "S3358", Justification = "EF Core interceptor pipeline requires nested query shaping inside LINQ expressions.")]
[SuppressMessage("Reliability", "S2583", Justification = "Runtime null-guards are required for defensive EF behavior across partial context instances.")]
[SuppressMessage("Reliability", "S4457", Justification = "Interceptor override intentionally delegates to shared audit-save pipeline.")]
public class AuditSaveChangesInterceptor : SaveChangesInterceptor
{
    /// <summary>
    /// Checked against the runtime type name, ignoring case. EntityAuditLog is listed, so audit
    /// rows added by this interceptor are not themselves audited.
    /// </summary>
    private static readonly HashSet<string> ExcludedEntityNames = new(StringComparer.OrdinalIgnoreCase)
    {
        nameof(EntityAuditLog),
        nameof(SecurityEventLog),
        nameof(TaskAuditLog),
        nameof(DocumentAccessLog),
        nameof(RuleEvaluationLog),
        nameof(DashboardMetricSnapshot),
        nameof(LocalAiAuditLog),
        nameof(Message),
        nameof(MessageRead),
        nameof(MessageAttachment),
        nameof(Notification),
        nameof(NotificationPreference),
        nameof(NotificationDelivery),
        nameof(WorkflowStateTransition),
        nameof(TaskAssignmentHistory),
        nameof(TaskEvidence),
        nameof(UserCredential)
    };

    /// <summary>
    /// Matched against whole property names ignoring case, not substrings: "password" is redacted,
    /// but a property named "UserPassword" is not.
    /// </summary>
    private static readonly HashSet<string> SensitivePropertyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "PasswordHash",
        "TwoFactorSecret",
        "TokenHash",
        "EncryptedCredentialsJson",
        "PrivateKey",
        "SecretKey",
        "AccessKey",
        "ApiKey",
        "Password",
        "Secret",
        "Credentials"
    };

    private readonly IOrganizationContextService? _orgContextService;

    /// <summary>
    /// The service is optional; without it, every log has null user and financial-year ids, and the
    /// organization can only come from the entity itself.
    /// </summary>
    public AuditSaveChangesInterceptor(IOrganizationContextService? orgContextService = null)
    {
        _orgContextService = orgContextService;
    }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        CreateAuditEntries(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        CreateAuditEntries(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private void CreateAuditEntries(DbContext? context)
    {
        // A null context gives nothing to read, so nothing is audited.
        if (context == null) return;

        var activeCtx = _orgContextService?.CurrentContext;
        var activeUserId = activeCtx?.UserId;
        var activeOrgId = activeCtx?.OrganizationId ?? Guid.Empty;
        var activeFyId = activeCtx?.FinancialYearId;

        // ToList fixes the set of entries before any audit rows are added to the context at the
        // end.
        var entries = context.ChangeTracker
            .Entries()
            .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .ToList();

        var auditLogs = new List<EntityAuditLog>();

        foreach (var entry in entries)
        {
            var entityName = entry.Entity.GetType().Name;
            if (ExcludedEntityNames.Contains(entityName))
                continue;

            // Read before the save, so an insert's store-generated key may still be a temporary or
            // default value. An entity with no key gives an empty string, which is recorded as
            // "(PendingKey)".
            var entityId = GetPrimaryKeyString(entry);

            var actionType = entry.State switch
            {
                EntityState.Added => "INSERT",
                EntityState.Modified => "UPDATE",
                EntityState.Deleted => "DELETE",
                _ => "UNKNOWN"
            };

            // 1. Resolve OrganizationId
            var targetOrgId = Guid.Empty;

            // An Organization with a non-empty Id is attributed to itself.
            if (entry.Entity is Organization orgEntity && orgEntity.Id != Guid.Empty)
            {
                targetOrgId = orgEntity.Id;
            }
            else
            {
                // Check for an OrganizationId or OwningOrganizationId property
                var orgIdProp = entry.Properties.FirstOrDefault(p => p.Metadata.Name == "OrganizationId" || p.Metadata.Name == "OwningOrganizationId");
                
                // Example: an insert whose OrganizationId is Guid.Empty while organization A is
                // active is logged under A. The same insert with no active organization, or an
                // entity with no such property at all, is skipped below.
                Guid resolvedOrgIdFromProp = Guid.Empty;
                if (orgIdProp != null)
                {
                    var val = orgIdProp.CurrentValue;
                    if (val is Guid gVal && gVal != Guid.Empty)
                    {
                        resolvedOrgIdFromProp = gVal;
                    }
                }

                if (resolvedOrgIdFromProp != Guid.Empty)
                {
                    targetOrgId = resolvedOrgIdFromProp;
                }
                else if (orgIdProp != null && activeOrgId != Guid.Empty)
                {
                    // Fall back to the active organization
                    targetOrgId = activeOrgId;
                }
            }

            // 2. Skip global tables unless it has property mapping to an organization
            if (targetOrgId == Guid.Empty)
            {
                continue;
            }

            // 3. Serialize old & new values, skipping shadow props, applying heavy-redaction, and skipping no-op updates
            var oldValues = new Dictionary<string, object?>();
            var newValues = new Dictionary<string, object?>();
            var changedFields = new List<string>();

            foreach (var prop in entry.Properties)
            {
                var propName = prop.Metadata.Name;

                // Shadow properties are left out of every value map and out of ChangedFields.
                if (prop.Metadata.IsShadowProperty()) continue;

                bool isSensitive = SensitivePropertyNames.Contains(propName);

                // Inserts record every non-shadow property as new values and deletes record them
                // all as old values, so ChangedFields lists all columns for those two actions.
                if (entry.State == EntityState.Added)
                {
                    var currentValue = isSensitive ? "[REDACTED_SECRET]" : prop.CurrentValue;
                    newValues[propName] = currentValue;
                    changedFields.Add(propName);
                }
                else if (entry.State == EntityState.Deleted)
                {
                    var originalValue = isSensitive ? "[REDACTED_SECRET]" : prop.OriginalValue;
                    oldValues[propName] = originalValue;
                    changedFields.Add(propName);
                }
                else if (entry.State == EntityState.Modified && prop.IsModified)
                {
                    // Only properties EF flags as modified are considered, and object.Equals drops
                    // those set to an equal value. Example: Name set from "A" to "A" is flagged
                    // but not logged, and if no property remains the entry is skipped below.
                    var originalValue = prop.OriginalValue;
                    var currentValue = prop.CurrentValue;

                    if (!object.Equals(originalValue, currentValue))
                    {
                        oldValues[propName] = isSensitive ? "[REDACTED_SECRET]" : originalValue;
                        newValues[propName] = isSensitive ? "[REDACTED_SECRET]" : currentValue;
                        changedFields.Add(propName);
                    }
                }
            }

            // Skip completely static updates with no column alterations
            if (entry.State == EntityState.Modified && changedFields.Count == 0)
            {
                continue;
            }

            // Empty maps are stored as null rather than "{}". CorrelationId is generated anew for
            // each row, SourceType is fixed to "WEB", and the IP address and user agent are left
            // null.
            var auditLog = new EntityAuditLog
            {
                Id = Guid.NewGuid(),
                OrganizationId = targetOrgId,
                FinancialYearId = activeFyId,
                UserId = activeUserId,
                EntityName = entityName,
                EntityId = string.IsNullOrEmpty(entityId) ? "(PendingKey)" : entityId,
                ActionType = actionType,
                OldValuesJson = oldValues.Count > 0 ? JsonSerializer.Serialize(oldValues) : null,
                NewValuesJson = newValues.Count > 0 ? JsonSerializer.Serialize(newValues) : null,
                ChangedFieldsJson = changedFields.Count > 0 ? JsonSerializer.Serialize(changedFields) : null,
                SourceType = "WEB",
                IpAddress = null,
                UserAgent = null,
                CorrelationId = Guid.NewGuid().ToString("N"),
                CreatedAt = DateTime.UtcNow
            };

            auditLogs.Add(auditLog);
        }

        // Rows added to the context here, during SavingChanges, are saved in the same operation as
        // the changes that produced them.
        if (auditLogs.Count > 0)
        {
            context.Set<EntityAuditLog>().AddRange(auditLogs);
        }
    }

    /// <summary>
    /// Key parts are joined with ":" in the order entry.Properties lists them; for example, parts 5
    /// and "X" give "5:X", and a null part becomes an empty segment.
    /// </summary>
    private static string GetPrimaryKeyString(EntityEntry entry)
    {
        var pkProps = entry.Properties.Where(p => p.Metadata.IsPrimaryKey()).ToList();
        if (pkProps.Count == 0) return string.Empty;

        return string.Join(":", pkProps.Select(p => p.CurrentValue?.ToString() ?? ""));
    }
}
