/*
 * Immutable record of one document access: user, action, optional IP, and timestamp.
 */
using System;

namespace GARRORA.DTOs;

public record DocumentAccessLogDto(
    Guid Id,
    string UserName,
    string ActionType,
    string? IpAddress,
    DateTime AccessedAt
);
