/*
 * Record describing one local AI audit entry, including token counts, duration and creation time.
 */
namespace GARRORA.DTOs;

public record LocalAiAuditLogItemDto(
    Guid Id,
    string UserFullName,
    string OrganizationLegalName,
    string OperationType,
    int ContextTokensCount,
    int OutputTokensCount,
    int DurationMs,
    DateTime CreatedAt);
