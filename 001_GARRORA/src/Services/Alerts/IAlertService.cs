/*
 * Raises alerts by code for an organization and/or user, filling template placeholders from a
 * dictionary, and edits the templates behind them. It also covers each user's notifications and
 * read state, per-event channel preferences, and delivery logs, plus dispatch of pending
 * deliveries and manual alerts.
 */
using GARRORA.Data.Entities;
using GARRORA.DTOs;

namespace GARRORA.Services.Alerts;

public interface IAlertService
{
    Task RaiseAlertAsync(string alertCode, Guid? organizationId, Guid? recipientUserId, Dictionary<string, string> placeholderValues);
    Task<List<NotificationTemplate>> GetAlertDefinitionsAsync();
    Task UpdateTemplateAsync(Guid id, string titleTemplate, string bodyTemplate);
    Task<PagedResultDto<NotificationItemDto>> GetUserNotificationsAsync(Guid userId, NotificationFilterDto filter);
    Task<int> GetUnreadCountAsync(Guid userId);
    Task MarkAsReadAsync(Guid notificationId, Guid userId);
    Task MarkAllAsReadAsync(Guid userId);

    // Preferences
    Task<List<UserPreferenceDto>> GetUserPreferencesAsync(Guid userId);
    /// <summary>
    /// One call sets all four channel switches for a single user and event type.
    /// </summary>
    Task SaveUserPreferenceAsync(Guid userId, string eventType, bool allowInApp, bool allowEmail, bool allowPush, bool allowWhatsApp);
    
    // Logs & Dispatch
    Task<PagedResultDto<DeliveryLogItemDto>> GetDeliveryLogsAsync(int page, int pageSize, string? channel = null, string? status = null);
    Task<bool> DispatchPendingDeliveriesAsync();
    Task<bool> SendManualAlertAsync(ManualAlertRequestDto request);
}
