using System;
using System.Collections.Generic;

namespace GARRORA.DTOs
{
    /// <summary>
    /// Represents a conversation list item.
    /// </summary>
    public record ConversationListItemDto(
        Guid Id,
        string Title,
        string ContextType,
        Guid? ClientOrganizationId,
        string? ClientOrganizationName,
        Guid? ComplianceJobId,
        string? ComplianceJobTitle,
        string? LastMessageSnippet,
        string? LastMessageSenderName,
        DateTime? LastMessageAt,
        int UnreadCount,
        List<string> MemberNames,
        bool IsArchived);

    /// <summary>
    /// Represents a conversation with its members.
    /// </summary>
    public record ConversationDetailsDto(
        Guid Id,
        string Title,
        string ContextType,
        Guid? ClientOrganizationId,
        string? ClientOrganizationName,
        Guid? ComplianceJobId,
        string? ComplianceJobTitle,
        DateTime CreatedAt,
        List<ConversationMemberDto> Members);

    /// <summary>
    /// Represents a conversation member.
    /// </summary>
    public record ConversationMemberDto(
        Guid UserId,
        string FullName,
        string RoleName,
        string? Email,
        DateTime JoinedAt);
}
