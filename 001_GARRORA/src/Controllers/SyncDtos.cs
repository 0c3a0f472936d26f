/*
 * Request and response shapes for pushing one device's batch of changes to an organization.
 */
namespace GARRORA.Controllers;

public record SyncPushRequest(
    Guid OrganizationId,
    string DeviceId,
    List<SyncChangeItem> Changes
);

public record SyncPushResponse(
    bool Success,
    string Message,
    int AppliedCount,
    DateTime ServerTimeUtc
);
