/*
 * Positional records for lead follow-ups, one shaped for reading and one for saving.
 */
namespace GARRORA.DTOs;

/// <summary>
/// Read model that carries the contact, organization and user names beside their ids, plus an
/// IsOverdue flag.
/// </summary>
public record LeadFollowUpDto(
    Guid Id,
    Guid LeadId,
    string ContactName,
    string OrganizationName,
    Guid UserId,
    string UserName,
    string InteractionNotes,
    DateTime InteractionAt,
    DateTime? NextFollowUpDate,
    bool IsCompleted,
    bool IsOverdue,
    DateTime CreatedAt
);

public record SaveFollowUpRequest(
    Guid? Id,
    Guid LeadId,
    string InteractionNotes,
    DateTime InteractionAt,
    DateTime? NextFollowUpDate,
    bool IsCompleted
);
