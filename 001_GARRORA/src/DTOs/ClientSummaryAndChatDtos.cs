/*
 * Declares positional records that carry chat and client data: a request to open a conversation
 * with members and a first message, one page of messages, and a flat client profile with counts.
 */
namespace GARRORA.DTOs
{
    /// <summary>
    /// Both link IDs are nullable, so a request may name neither a client organisation nor a
    /// compliance job.
    /// </summary>
    public record CreateConversationRequest(
        string Title,
        string ContextType,
        Guid? ClientOrgId,
        Guid? ComplianceJobId,
        List<Guid> MemberUserIds,
        string InitialMessage);

    /// <summary>
    /// HasMore and TotalCount are set separately; nothing in this record derives one from the other
    /// or from Messages.
    /// </summary>
    public record PagedMessagesResult(
        List<MessageDto> Messages,
        int TotalCount,
        bool HasMore);

    public record ClientSummaryDto(
        Guid Id,
        string LegalName,
        string? TradeName,
        string? PanNumber,
        string? Gstin,
        string? CinLlpin,
        string? OrgTypeCode,
        string? PrimaryContactName,
        string? PrimaryEmail,
        string? PrimaryPhone,
        string? City,
        string? State,
        int ActiveComplianceCount,
        int PendingTasksCount,
        bool IsActive,
        DateTime OnboardedAt);
}
