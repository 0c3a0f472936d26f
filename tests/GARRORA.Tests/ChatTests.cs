/*
 * Exercises the program's chat service, internal mail service and chat SignalR hub. Each test
 * builds a new CA firm with a partner and a staff member, plus a client the firm manages, so
 * conversation, unread and mailbox counts start from zero. Service calls take the acting user,
 * that user's organization and a flag that these tests set to true only for the client's admin.
 * Reading a thread through GetMessagesPagedAsync changes unread counts and read receipts, so the
 * order of calls within a test matters.
 */
using System.Text.Json;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Chat;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace GARRORA.Tests;

/// <summary>
/// Joining the "app" collection gives these tests the one running program and database that the
/// other test classes use, and xUnit does not run tests of one collection in parallel.
/// </summary>
[Collection("app")]
public class ChatTests(AppFixture app)
{
    /// <summary>A CA firm with a partner and a staff member, and a client it manages with a CLIENT_ADMIN.</summary>
    private static async Task<(Organization Firm, User Partner, User Staff, Organization Client, User ClientAdmin)> AddFirmAndClientAsync(GarroraDbContext db)
    {
        var firm = new Organization { LegalName = $"Chat Firm {Guid.NewGuid():N}", OrgTypeCode = "CA_FIRM" };
        var client = new Organization { LegalName = $"Chat Client {Guid.NewGuid():N}", OrgTypeCode = "CORPORATE_CLIENT" };
        var partner = await TestData.AddUserAsync(db, TestData.NewEmail(), "Pass#1234", "CA_PARTNER", firm);
        var staff = await TestData.AddUserAsync(db, TestData.NewEmail(), "Pass#1234", "CA_STAFF", firm);
        var clientAdmin = await TestData.AddUserAsync(db, TestData.NewEmail(), "Pass#1234", "CLIENT_ADMIN", client);
        // This CA_MANAGES_CLIENT link is what lets the firm's partner list and answer the client's
        // query in the internal-note test.
        db.OrganizationRelationships.Add(new OrganizationRelationship { FromOrganizationId = firm.Id, ToOrganizationId = client.Id, RelationshipType = "CA_MANAGES_CLIENT", StartDate = DateTime.UtcNow });
        await db.SaveChangesAsync();
        return (firm, partner, staff, client, clientAdmin);
    }

    [Fact]
    public async Task MessageFromOneMember_IsUnreadForTheOther_UntilTheyOpenTheThread()
    {
        await using var scope = app.CreateScope();
        var chat = scope.ServiceProvider.GetRequiredService<IChatService>();
        var (firm, partner, staff, _, _) = await AddFirmAndClientAsync(scope.ServiceProvider.GetRequiredService<GarroraDbContext>());
        // The empty last argument starts the conversation with no message, which is why exactly
        // one message is seen once the partner writes.
        var conv = await chat.CreateConversationAsync(partner.Id, firm.Id, false, new CreateConversationRequest("Chat with staff", "DIRECT_STAFF", null, null, [staff.Id], ""));

        var sent = await chat.SendMessageAsync(partner.Id, firm.Id, false, new SendMessageRequest(conv!.Id, "Please file GSTR-3B"));

        // From the staff side, the partner's message counts as one unread and is shown as the
        // snippet.
        var listed = Assert.Single(await chat.GetConversationsAsync(staff.Id, firm.Id, false, null), c => c.Id == conv.Id);
        Assert.Equal(1, listed.UnreadCount);
        Assert.Equal("Please file GSTR-3B", listed.LastMessageSnippet);

        // Opening page 1, up to 50 messages, as staff is what clears the unread count checked two
        // lines later.
        var opened = await chat.GetMessagesPagedAsync(conv.Id, staff.Id, firm.Id, false, 1, 50);

        // IsCurrentSender is false because the viewer is staff, not the partner who sent the
        // message.
        Assert.False(Assert.Single(opened!.Messages).IsCurrentSender);
        Assert.Equal(0, Assert.Single(await chat.GetConversationsAsync(staff.Id, firm.Id, false, null), c => c.Id == conv.Id).UnreadCount);
        var senderView = Assert.Single((await chat.GetMessagesPagedAsync(conv.Id, partner.Id, firm.Id, false, 1, 50))!.Messages, m => m.Id == sent!.Id);
        // Once staff has opened the thread, the sender's view of the same message carries two read
        // receipts.
        Assert.Equal(2, senderView.ReadReceipts.Count);
    }

    [Fact]
    public async Task InternalNote_OnAClientQuery_IsSeenByTheFirm_ButNotByTheClient()
    {
        await using var scope = app.CreateScope();
        var chat = scope.ServiceProvider.GetRequiredService<IChatService>();
        var (firm, partner, _, client, clientAdmin) = await AddFirmAndClientAsync(scope.ServiceProvider.GetRequiredService<GarroraDbContext>());
        // The client admin acts as the client with the flag true and raises a CLIENT_GENERAL query
        // about its own organization. The last argument becomes the thread's first message.
        var query = await chat.CreateConversationAsync(clientAdmin.Id, client.Id, true, new CreateConversationRequest("TDS query", "CLIENT_GENERAL", client.Id, null, [], "Is TDS due?"));

        // The partner sees the query from the firm side through the managing relationship.
        Assert.Contains(await chat.GetConversationsAsync(partner.Id, firm.Id, false, null), c => c.Id == query!.Id);
        // INTERNAL_ONLY marks a note for the firm only. The reply on the next line uses the
        // default visibility.
        await chat.SendMessageAsync(partner.Id, firm.Id, false, new SendMessageRequest(query!.Id, "Client is late again", "INTERNAL_ONLY"));
        await chat.SendMessageAsync(partner.Id, firm.Id, false, new SendMessageRequest(query.Id, "Yes, by the 7th"));

        var firmView = (await chat.GetMessagesPagedAsync(query.Id, partner.Id, firm.Id, false, 1, 50))!.Messages;
        var clientView = (await chat.GetMessagesPagedAsync(query.Id, clientAdmin.Id, client.Id, true, 1, 50))!.Messages;
        Assert.Contains(firmView, m => m.Content == "Client is late again");
        // The client sees its question and the public reply in order, without the note, and its
        // conversation snippet skips the note too.
        Assert.Equal(["Is TDS due?", "Yes, by the 7th"], clientView.Select(m => m.Content));
        Assert.Equal("Yes, by the 7th", Assert.Single(await chat.GetConversationsAsync(clientAdmin.Id, client.Id, true, null), c => c.Id == query.Id).LastMessageSnippet);
    }

    [Fact]
    public async Task EditAndDelete_AreAllowedOnlyToTheSender()
    {
        await using var scope = app.CreateScope();
        var chat = scope.ServiceProvider.GetRequiredService<IChatService>();
        var (firm, partner, staff, _, _) = await AddFirmAndClientAsync(scope.ServiceProvider.GetRequiredService<GarroraDbContext>());
        var conv = await chat.CreateConversationAsync(partner.Id, firm.Id, false, new CreateConversationRequest("Edit rules", "DIRECT_STAFF", null, null, [staff.Id], ""));
        var sent = await chat.SendMessageAsync(partner.Id, firm.Id, false, new SendMessageRequest(conv!.Id, "Original"));

        // A non-sender's edit returns null and their delete returns false. The message keeps its
        // text, as the staff view below shows.
        Assert.Null(await chat.EditMessageAsync(sent!.Id, staff.Id, new EditMessageRequest(sent.Id, "Hijacked")));
        Assert.False(await chat.DeleteMessageAsync(sent.Id, staff.Id));
        var edited = await chat.EditMessageAsync(sent.Id, partner.Id, new EditMessageRequest(sent.Id, "Corrected"));

        Assert.Equal("Corrected", edited!.Content);
        Assert.True(edited.IsEdited);
        Assert.Equal("Corrected", Assert.Single((await chat.GetMessagesPagedAsync(conv.Id, staff.Id, firm.Id, false, 1, 50))!.Messages).Content);
        Assert.True(await chat.DeleteMessageAsync(sent.Id, partner.Id));
        // After the sender deletes it, the thread lists no messages at all.
        Assert.Empty((await chat.GetMessagesPagedAsync(conv.Id, staff.Id, firm.Id, false, 1, 50))!.Messages);
    }

    [Fact]
    public async Task InternalEmail_ReachesEachRecipientsInbox_AndTheSendersSentFolder()
    {
        await using var scope = app.CreateScope();
        var mail = scope.ServiceProvider.GetRequiredService<IInternalMessagingService>();
        var (firm, partner, staff, _, _) = await AddFirmAndClientAsync(scope.ServiceProvider.GetRequiredService<GarroraDbContext>());
        // A second recipient shows that each recipient receives a separate inbox copy.
        var second = await TestData.AddUserAsync(scope.ServiceProvider.GetRequiredService<GarroraDbContext>(), TestData.NewEmail(), "Pass#1234", "CA_STAFF", firm);

        // The staff mail page sends with no CC list.
        await mail.SendInternalEmailAsync(firm.Id, partner.Id, [staff.Id, second.Id], null!, "Advance tax Q3", "Verify the data");

        // The send above passes null for the CC list, as the staff mail page does. Each recipient
        // then holds one unread inbox copy from the partner and has an unread count of one.
        foreach (var recipient in new[] { staff, second })
        {
            var inbox = Assert.Single(await mail.GetEmailsByFolderAsync(firm.Id, recipient.Id, "INBOX"));
            Assert.Equal(("Advance tax Q3", partner.Id, false), (inbox.Subject, inbox.SenderUserId, inbox.IsRead));
            Assert.Equal(1, await mail.GetUnreadEmailCountAsync(firm.Id, recipient.Id));
        }
        // The sender keeps one SENT copy and gets nothing in their own inbox.
        var sentCopy = Assert.Single(await mail.GetEmailsByFolderAsync(firm.Id, partner.Id, "SENT"));
        Assert.Equal("Advance tax Q3", sentCopy.Subject);
        Assert.Empty(await mail.GetEmailsByFolderAsync(firm.Id, partner.Id, "INBOX"));

        // The sender's trashed copy stays the sender's and does not reach the recipients' trash.
        Assert.True(await mail.MoveEmailToFolderAsync(sentCopy.Id, partner.Id, "TRASH"));
        // The trashed copy keeps its id and shows only in the partner's trash, never in a
        // recipient's.
        Assert.Equal(sentCopy.Id, Assert.Single(await mail.GetEmailsByFolderAsync(firm.Id, partner.Id, "TRASH")).Id);
        Assert.Empty(await mail.GetEmailsByFolderAsync(firm.Id, staff.Id, "TRASH"));
    }

    [Fact]
    public async Task HubClient_JoinedToAConversation_ReceivesMessageReceived()
    {
        await using var scope = app.CreateScope();
        var chat = scope.ServiceProvider.GetRequiredService<IChatService>();
        var (firm, partner, staff, _, _) = await AddFirmAndClientAsync(scope.ServiceProvider.GetRequiredService<GarroraDbContext>());
        var conv = await chat.CreateConversationAsync(partner.Id, firm.Id, false, new CreateConversationRequest("Live", "DIRECT_STAFF", null, null, [staff.Id], ""));
        // Completes on the first MessageReceived event; TrySetResult ignores any later ones.
        var received = new TaskCompletionSource<(Guid ConversationId, JsonElement Message)>();
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(app.Factory.Server.BaseAddress, "/hubs/chat"), o =>
            {
                // Routes the hub client through the in-memory test server. Long polling is used
                // because that server's handler carries plain HTTP requests, not WebSocket
                // upgrades.
                o.HttpMessageHandlerFactory = _ => app.Factory.Server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        hub.On<Guid, JsonElement>("MessageReceived", (id, message) => received.TrySetResult((id, message)));
        await hub.StartAsync();
        // The join must finish before the message is sent, or the event would go to a group this
        // client is not yet in.
        await hub.InvokeAsync("JoinConversation", conv!.Id.ToString());

        await chat.SendMessageAsync(partner.Id, firm.Id, false, new SendMessageRequest(conv.Id, "Live hello"));

        // Waits at most 15 seconds; WaitAsync throws TimeoutException if no event arrives.
        var (conversationId, message) = await received.Task.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.Equal(conv.Id, conversationId);
        // The payload arrives with camelCase property names, so the text is read from "content".
        Assert.Equal("Live hello", message.GetProperty("content").GetString());
    }
}
