/*
 * Callbacks sent to chat clients: new, edited and deleted messages, read receipts and typing
 * notices, each for one conversation.
 */
namespace GARRORA.Hubs;

public interface IChatClient
{
    Task MessageReceived(Guid conversationId, object message);
    Task MessageUpdated(Guid conversationId, object message);
    Task MessageDeleted(Guid conversationId, Guid messageId);
    Task ConversationRead(Guid conversationId, Guid userId);
    Task UserTyping(Guid conversationId, string userName);
}
