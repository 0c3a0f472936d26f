/*
 * Pairs a per-user notification broadcast with an event of the same shape.
 */
using GARRORA.DTOs;

namespace GARRORA.Services.Alerts;

public interface INotificationNotifier
{
    event Action<Guid, NotificationItemDto>? OnNotificationBroadcast;
    Task BroadcastNotificationAsync(Guid userId, NotificationItemDto notification);
}
