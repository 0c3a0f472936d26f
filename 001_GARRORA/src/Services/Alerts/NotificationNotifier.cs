using GARRORA.DTOs;

namespace GARRORA.Services.Alerts;

/// <summary>
/// In-process broadcast of new notifications to the open circuits (NotificationCenterPage), in
/// the manner of ChatNotifier without SignalR.
/// </summary>
public class NotificationNotifier(ILogger<NotificationNotifier> logger) : INotificationNotifier
{
    public event Action<Guid, NotificationItemDto>? OnNotificationBroadcast;

    public Task BroadcastNotificationAsync(Guid userId, NotificationItemDto notification)
    {
        try
        {
            OnNotificationBroadcast?.Invoke(userId, notification);
        }
        catch (Exception ex)
        {
            // A failing subscriber must not fail the alert that raised the notification.
            logger.LogWarning(ex, "Error in a notification broadcast handler for user {UserId}", userId);
        }
        return Task.CompletedTask;
    }
}
