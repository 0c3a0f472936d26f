/*
 * Declares chat operations for listing, opening, paging and creating conversations, and for
 * sending, editing, deleting and read-marking messages. Listing, opening, paging, sending and
 * creating take the caller's user id, organization id and client-user flag. Edit, delete and
 * mark-read take only the user id. Every method except the conversation list returns either a
 * nullable value or a bool.
 */
using GARRORA.DTOs;

namespace GARRORA.Services.Chat;

public interface IChatService
{
    Task<List<ConversationListItemDto>> GetConversationsAsync(Guid currentUserId, Guid currentOrgId, bool isClientUser, string? searchTerm);
    Task<ConversationDetailsDto?> GetConversationDetailsAsync(Guid conversationId, Guid currentUserId, Guid currentOrgId, bool isClientUser);
    /// <summary>
    /// Page and pageSize are plain ints, and the signature fixes neither a starting index nor a
    /// limit.
    /// </summary>
    Task<PagedMessagesResult?> GetMessagesPagedAsync(Guid conversationId, Guid currentUserId, Guid currentOrgId, bool isClientUser, int page, int pageSize);
    Task<MessageDto?> SendMessageAsync(Guid currentUserId, Guid currentOrgId, bool isClientUser, SendMessageRequest request);
    Task<MessageDto?> EditMessageAsync(Guid messageId, Guid currentUserId, EditMessageRequest request);
    Task<bool> DeleteMessageAsync(Guid messageId, Guid currentUserId);
    Task<bool> MarkConversationAsReadAsync(Guid conversationId, Guid currentUserId);
    /// <summary>
    /// Unlike the other conversation lookups, this one takes no client-user flag.
    /// </summary>
    Task<ConversationDetailsDto?> GetOrCreateJobConversationAsync(Guid jobId, Guid currentUserId, Guid currentOrgId);
    Task<ConversationDetailsDto?> CreateConversationAsync(Guid currentUserId, Guid currentOrgId, bool isClientUser, CreateConversationRequest request);
}
