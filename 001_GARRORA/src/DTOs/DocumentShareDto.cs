/*
 * Immutable record describing one share: recipient, download permission and limits, expiry, and
 * creator.
 */
using System;

namespace GARRORA.DTOs;

/// <summary>
/// IsExpired is a stored value, not computed from ExpiresAt by this record.
/// </summary>
public record DocumentShareDto(
    Guid Id,
    Guid? SharedWithUserId,
    string? SharedWithUserName,
    Guid? SharedWithOrgId,
    string? SharedWithOrgName,
    bool CanDownload,
    int MaxDownloadCount,
    int CurrentDownloadCount,
    DateTime? ExpiresAt,
    bool IsExpired,
    string CreatedByName,
    DateTime CreatedAt
);
