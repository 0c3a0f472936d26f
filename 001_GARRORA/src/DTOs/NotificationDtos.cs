/*
 * Immutable records carry notification data: per-channel delivery summaries, list filter and
 * paging options, per-event-type channel permissions and delivery log rows; they hold no logic.
 */
namespace GARRORA.DTOs;

// ----- Notification DTOs -----

public record NotificationDeliverySummaryDto(
    Guid Id,
    string Channel,
    string Status,
    DateTime? SentAt,
    DateTime? DeliveredAt);

/// <summary>
/// Omitted arguments give page 1 of 10 items sorted by CreatedAt newest first, with Search, IsRead
/// and Channel left null.
/// </summary>
public record NotificationFilterDto(
    string? Search = null,
    bool? IsRead = null,
    string? Channel = null,
    int Page = 1,
    int PageSize = 10,
    string SortBy = "CreatedAt",
    bool SortDescending = true);

// ----- User Preference DTOs -----

public record UserPreferenceDto(
    Guid Id,
    Guid UserId,
    string EventType,
    bool AllowInApp,
    bool AllowEmail,
    bool AllowPush,
    bool AllowWhatsApp,
    DateTime UpdatedAt);

// ----- Delivery Log DTOs -----

public record DeliveryLogItemDto(
    Guid DeliveryId,
    Guid NotificationId,
    string RecipientName,
    string RecipientEmailOrPhone,
    string Title,
    string Channel,
    string Status,
    string? GatewayResponse,
    DateTime CreatedAt,
    DateTime? SentAt,
    DateTime? DeliveredAt);
