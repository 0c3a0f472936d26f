/*
 * SignalR hub that lets a connection join or leave a group named by a conversation id and relays
 * typing notices to the group's other members.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using System;

namespace GARRORA.Hubs;

/// <summary>
/// Real-time Firm-to-Client communication Hub.
/// </summary>
public class ChatHub : Hub<IChatClient>
{
    public async Task JoinConversation(string conversationId)
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, conversationId);
    }

    public async Task LeaveConversation(string conversationId)
    {
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, conversationId);
    }

    public async Task NotifyTyping(string conversationId, string userName)
    {
        // Typing notices go out only for ids that parse as a Guid; join and leave accept any
        // string.
        if (Guid.TryParse(conversationId, out var convGuid))
        {
            await Clients.OthersInGroup(conversationId).UserTyping(convGuid, userName);
        }
    }
}
