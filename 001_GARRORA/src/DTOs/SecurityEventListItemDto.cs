/*
 * Security event list row, with a nullable UserId beside plain-string user name and email.
 */
namespace GARRORA.DTOs;

public record SecurityEventListItemDto(
    Guid Id,
    Guid? UserId,
    string UserFullName,
    string UserEmail,
    string EventType,
    string IpAddress,
    string UserAgent,
    string Details,
    DateTime CreatedAt
);
