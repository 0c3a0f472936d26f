/*
 * Sends each chat event (new message, edited message, deleted message, conversation read) two
 * ways. First it goes to SignalR clients in a group named by the conversation id. Then it goes to
 * in-process subscribers through plain C# events. The hub send is awaited before the local
 * handlers run. Each leg has its own try/catch, so a failure in either is logged as a warning and
 * swallowed, and callers never see an exception.
 */
using Microsoft.AspNetCore.SignalR;
using GARRORA.DTOs;
using GARRORA.Hubs;

namespace GARRORA.Services.Chat;

/// <summary>
/// IChatNotifier wrapping IHubContext. Allows any service or endpoint
/// to fire real-time messages without needing the SignalR hub directly.
/// </summary>
public class ChatNotifier : IChatNotifier
{
    /// <summary>
    /// A typed hub context: calls such as MessageReceived are IChatClient methods sent to connected
    /// clients, so no hub instance is needed.
    /// </summary>
    private readonly IHubContext<ChatHub, IChatClient> _hubContext;
    private readonly ILogger<ChatNotifier> _logger;

    // Local events for real-time circuit UI updates
    public event Action<Guid, MessageDto>? OnMessageBroadcast;
    public event Action<Guid, MessageDto>? OnMessageUpdatedBroadcast;
    public event Action<Guid, Guid>? OnMessageDeletedBroadcast;
    public event Action<Guid, Guid>? OnConversationReadBroadcast;

    public ChatNotifier(
        IHubContext<ChatHub, IChatClient> hubContext,
        ILogger<ChatNotifier> logger)
    {
        _hubContext = hubContext;
        _logger     = logger;
    }

    public async Task NotifyMessageSentAsync(Guid conversationId, MessageDto message)
    {
        try
        {
            // The group name is the Guid's default string form (lowercase and hyphenated), so
            // clients must have joined a group named in exactly that form.
            await _hubContext.Clients.Group(conversationId.ToString())
                .MessageReceived(conversationId, message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast message via SignalR to conversation {ConversationId}", conversationId);
        }

        // Runs even when the SignalR send above failed, so local UI still updates when the hub is
        // unreachable.
        try
        {
            // If one subscriber of the multicast event throws, the later subscribers are not
            // called. The exception is only logged.
            OnMessageBroadcast?.Invoke(conversationId, message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error in local circuit message handler");
        }
    }

    public async Task NotifyMessageUpdatedAsync(Guid conversationId, MessageDto message)
    {
        try
        {
            await _hubContext.Clients.Group(conversationId.ToString())
                .MessageUpdated(conversationId, message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast message update via SignalR");
        }

        try
        {
            OnMessageUpdatedBroadcast?.Invoke(conversationId, message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error in local circuit message update handler");
        }
    }

    public async Task NotifyMessageDeletedAsync(Guid conversationId, Guid messageId)
    {
        try
        {
            await _hubContext.Clients.Group(conversationId.ToString())
                .MessageDeleted(conversationId, messageId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast message deletion via SignalR");
        }

        try
        {
            OnMessageDeletedBroadcast?.Invoke(conversationId, messageId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error in local circuit message deletion handler");
        }
    }

    public async Task NotifyConversationReadAsync(Guid conversationId, Guid userId)
    {
        try
        {
            await _hubContext.Clients.Group(conversationId.ToString())
                .ConversationRead(conversationId, userId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast conversation read via SignalR");
        }

        try
        {
            OnConversationReadBroadcast?.Invoke(conversationId, userId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error in local circuit conversation read handler");
        }
    }
}
