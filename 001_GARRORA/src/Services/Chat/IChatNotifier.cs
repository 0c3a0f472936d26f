/*
 * Pairs each of four Notify methods with an event that carries the same arguments: the
 * conversation id, then a message DTO or a second id.
 */
using GARRORA.DTOs;

namespace GARRORA.Services.Chat;

public interface IChatNotifier
{
    /// <summary>
    /// The events are nullable Action delegates, so raising one needs a null check when no handler
    /// is attached.
    /// </summary>
    event Action<Guid, MessageDto>? OnMessageBroadcast;
    event Action<Guid, MessageDto>? OnMessageUpdatedBroadcast;
    event Action<Guid, Guid>? OnMessageDeletedBroadcast;
    event Action<Guid, Guid>? OnConversationReadBroadcast;

    Task NotifyMessageSentAsync(Guid conversationId, MessageDto message);
    Task NotifyMessageUpdatedAsync(Guid conversationId, MessageDto message);
    Task NotifyMessageDeletedAsync(Guid conversationId, Guid messageId);
    Task NotifyConversationReadAsync(Guid conversationId, Guid userId);
}
