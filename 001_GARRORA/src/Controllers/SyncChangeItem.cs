namespace GARRORA.Controllers;

/// <summary>
/// Standard structure representing a single change delta (added, modified, or deleted item) during sync.
/// </summary>
public record SyncChangeItem(
    string EntityName,
    Guid EntityId,
    string Operation, // "Insert", "Update", "Delete"
    string JsonPayload,
    DateTime TimestampUtc
);
