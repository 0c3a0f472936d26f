/*
 * A positional record for one notification holds its read state and a list of delivery summaries.
 */
namespace GARRORA.DTOs;

public record NotificationItemDto(
    Guid Id,
    Guid UserId,
    Guid OrganizationId,
    string Title,
    string Body,
    string? NavigationUrl,
    bool IsRead,
    DateTime? ReadAt,
    DateTime CreatedAt,
    List<NotificationDeliverySummaryDto> Deliveries);
