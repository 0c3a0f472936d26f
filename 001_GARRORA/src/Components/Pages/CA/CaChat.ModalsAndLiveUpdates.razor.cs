/*
 * Handles the chat page's modal dialogs and its live updates. The new-conversation flow fills the
 * client-user list and suggests a title as selections change. ExecuteCreateConversationAsync then
 * checks the chosen mode, builds a CreateConversationRequest for ChatService, reloads the list and
 * selects the new conversation. Vault documents are picked into a pending attachment list, and
 * downloads go to the browser as base64. Four notifier handlers patch _messagesList and
 * _allConversations in place through InvokeAsync, and Dispose detaches them. Static helpers map a
 * context type to a label, badge class, avatar colour and icon markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using MudBlazor;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Chat;
using GARRORA.Services.Organizations;
using GARRORA.Services.Storage;

namespace GARRORA.Components.Pages.CA;

public partial class CaChat : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private Microsoft.AspNetCore.Components.NavigationManager Nav { get; set; } = default!;
    [Inject] private GarroraDbContext Db { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IDocumentVaultService DocumentVault { get; set; } = default!;
    [Inject] private IChatNotifier ChatNotifier { get; set; } = default!;
    [Inject] private IChatService ChatService { get; set; } = default!;

    /// <summary>
    /// The dependent selections are cleared before the query runs, so no client user from the
    /// previously chosen organisation can stay selected. A null or empty id leaves the user list
    /// empty and the title unchanged. The query loads active memberships with their users, skips
    /// memberships without a user, labels each one as a client representative with role "CLIENT",
    /// and sorts by name. Any exception is swallowed, which leaves the list empty and the title as
    /// it was.
    /// </summary>
    private async Task OnClientOrgChangedAsync(Guid? clientOrgId)
    {
        _newConvClientOrgId = clientOrgId;
        _clientUsersList.Clear();
        _newConvSelectedClientUserId = null;
        if (clientOrgId.HasValue && clientOrgId.Value != Guid.Empty)
        {
            try
            {
                var memberships = await Db.OrganizationMemberships
                    .AsNoTracking()
                    .Include(m => m.User)
                    .Where(m => m.OrganizationId == clientOrgId.Value && m.IsActive)
                    .ToListAsync();

                _clientUsersList = memberships
                    .Where(m => m.User != null)
                    .Select(m => new ChatParticipantDto(m.UserId, m.User!.FullName, m.User!.Email, "Client Representative", "CLIENT"))
                    .OrderBy(u => u.FullName)
                    .ToList();

                // A null Name on the matched client entry falls back to the text "Client".
                var clientName = _clientsList.FirstOrDefault(c => c.Id == clientOrgId.Value).Name ?? "Client";
                // In DIRECT_CLIENT mode with exactly one active user, that user is preselected and
                // named in the title. With two or more users, or none, only the organisation is
                // named. Every other mode gets a channel title. Any title typed earlier is
                // overwritten.
                if (_newConvMode == "DIRECT_CLIENT")
                {
                    if (_clientUsersList.Count == 1)
                    {
                        _newConvSelectedClientUserId = _clientUsersList[0].UserId;
                        _newConvTitle = $"Chat with {_clientUsersList[0].FullName} ({clientName})";
                    }
                    else
                    {
                        _newConvTitle = $"Chat with {clientName}";
                    }
                }
                else
                {
                    _newConvTitle = $"{clientName} - Client Channel";
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Clearing the selection (null) leaves the title as it is. The title is rebuilt only when the
    /// chosen id is found in _clientUsersList.
    /// </summary>
    private void OnClientUserIdChanged(Guid? userId)
    {
        _newConvSelectedClientUserId = userId;
        if (userId.HasValue)
        {
            var selectedUser = _clientUsersList.FirstOrDefault(x => x.UserId == userId.Value);
            var clientName = _clientsList.FirstOrDefault(c => c.Id == _newConvClientOrgId).Name ?? "Client";
            if (selectedUser != null)
            {
                _newConvTitle = $"Chat with {selectedUser.FullName} ({clientName})";
            }
        }
    }

    /// <summary>
    /// As with client users, the title changes only when the id matches an entry in
    /// _consultantsList. A null selection keeps the current title.
    /// </summary>
    private void OnConsultantSelected(Guid? consultantId)
    {
        _newConvSelectedConsultantId = consultantId;
        if (consultantId.HasValue)
        {
            var selected = _consultantsList.FirstOrDefault(x => x.UserId == consultantId.Value);
            if (selected != null)
            {
                _newConvTitle = $"Consultation: {selected.FullName}";
            }
        }
    }

    /// <summary>
    /// Each call flips membership of one id, so two clicks on the same user leave the selection as
    /// it was. The set feeds the participant list for INTERNAL_FIRM and client channels.
    /// </summary>
    private void ToggleMemberSelection(Guid userId)
    {
        if (_newConvSelectedMemberIds.Contains(userId))
            _newConvSelectedMemberIds.Remove(userId);
        else
            _newConvSelectedMemberIds.Add(userId);
    }

    /// <summary>
    /// These close the modals and keep their inputs. CancelNewConversationModal also clears the
    /// typed title and initial message.
    /// </summary>
    private void CloseNewConversationModal() { _showNewConversationModal = false; StateHasChanged(); }
    private void CloseAttachVaultModal() { _showAttachVaultModal = false; StateHasChanged(); }
    /// <summary>
    /// Clearing _editingMessage makes a later ExecuteEditMessageAsync call return at its guard.
    /// </summary>
    private void CloseEditModal() { _showEditModal = false; _editingMessage = null; StateHasChanged(); }

    private void CancelNewConversationModal()
    {
        _showNewConversationModal = false;
        _newConvTitle = "";
        _newConvInitialMessage = "";
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Each mode checks its own required input and shows a warning if it is missing, leaving the
    /// modal open. It then sets the context type and, for direct modes, fills a blank title. Any
    /// mode not listed falls through to the client channel branch.
    /// </summary>
    private async Task ExecuteCreateConversationAsync()
    {
        var participantUserIds = new List<Guid>();
        if (_newConvMode == "DIRECT_STAFF")
        {
            if (_newConvSelectedStaffId == null || _newConvSelectedStaffId.Value == Guid.Empty)
            {
                Snackbar.Add("Please select a specific staff member to chat with.", Severity.Warning);
                return;
            }
            participantUserIds.Add(_newConvSelectedStaffId.Value);
            _newConvContextType = "DIRECT_STAFF";
            if (string.IsNullOrWhiteSpace(_newConvTitle))
            {
                var target = _staffList.FirstOrDefault(x => x.UserId == _newConvSelectedStaffId.Value);
                _newConvTitle = $"Chat with {target?.FullName ?? "Colleague"}";
            }
        }
        else if (_newConvMode == "DIRECT_CLIENT")
        {
            if (_newConvClientOrgId == null || _newConvClientOrgId.Value == Guid.Empty)
            {
                Snackbar.Add("Please select a client organization.", Severity.Warning);
                return;
            }
            // A client chat may be created with no specific user. In that case participantUserIds
            // stays empty and only the organisation id identifies the client.
            if (_newConvSelectedClientUserId != null && _newConvSelectedClientUserId.Value != Guid.Empty)
            {
                participantUserIds.Add(_newConvSelectedClientUserId.Value);
            }
            _newConvContextType = "DIRECT_CLIENT";
            if (string.IsNullOrWhiteSpace(_newConvTitle))
            {
                var clientName = _clientsList.FirstOrDefault(c => c.Id == _newConvClientOrgId.Value).Name ?? "Client";
                _newConvTitle = $"Client Chat - {clientName}";
            }
        }
        else if (_newConvMode == "DIRECT_CONSULTANT")
        {
            if (_newConvSelectedConsultantId == null || _newConvSelectedConsultantId.Value == Guid.Empty)
            {
                Snackbar.Add("Please select a consultant or professional.", Severity.Warning);
                return;
            }
            participantUserIds.Add(_newConvSelectedConsultantId.Value);
            // The consultant mode stores the context type "CONSULTANT". The display helpers below
            // map both this value and "DIRECT_CONSULTANT".
            _newConvContextType = "CONSULTANT";
            if (string.IsNullOrWhiteSpace(_newConvTitle))
            {
                var target = _consultantsList.FirstOrDefault(x => x.UserId == _newConvSelectedConsultantId.Value);
                _newConvTitle = $"Consultation - {target?.FullName ?? "External Advisor"}";
            }
        }
        else if (_newConvMode == "INTERNAL_FIRM")
        {
            if (string.IsNullOrWhiteSpace(_newConvTitle))
            {
                Snackbar.Add("Please enter a channel title for the practice group.", Severity.Warning);
                return;
            }
            _newConvContextType = "INTERNAL_FIRM";
            participantUserIds.AddRange(_newConvSelectedMemberIds);
        }
        else
        {
            if (_newConvClientOrgId == null || _newConvClientOrgId.Value == Guid.Empty)
            {
                Snackbar.Add("Please select a client organization.", Severity.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(_newConvTitle))
            {
                Snackbar.Add("Please enter a collaboration channel title.", Severity.Warning);
                return;
            }
            _newConvContextType = "CLIENT_GENERAL";
            participantUserIds.AddRange(_newConvSelectedMemberIds);
        }

        try
        {
            // With no current context, Guid.Empty is sent as both the user id and the organisation
            // id.
            var currentUserId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            var currentOrgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

            var request = new CreateConversationRequest(
                Title: _newConvTitle,
                ContextType: _newConvContextType,
                ClientOrgId: _newConvClientOrgId,
                ComplianceJobId: null,
                MemberUserIds: participantUserIds,
                InitialMessage: _newConvInitialMessage ?? "");

            // The modal closes only after the service returns. A thrown error keeps it open with
            // the inputs intact and shows the exception message.
            var created = await ChatService.CreateConversationAsync(currentUserId, currentOrgId, IsClientUser, request);

            _showNewConversationModal = false;
            Snackbar.Add("Conversation created successfully!", Severity.Success);

            // The list is reloaded first. The new conversation is then selected by the Id the
            // service returned.
            await LoadConversationsAsync();
            await SelectConversationAsync(created.Id);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to create conversation: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Loads one page of 20 vault documents, sorted on UploadedAt, for the active conversation's
    /// client organisation. Only those 20 are offered for attachment. The modal opens only if the
    /// query succeeds.
    /// </summary>
    private async Task OpenAttachVaultDocModal()
    {
        try
        {
            var currentUserId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            var currentOrgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            var filters = new DocumentFilterDto(null, _activeConversationDetails?.ClientOrganizationId, null, "ALL", "ALL", null, "UploadedAt", true, 1, 20);
            var res = await DocumentVault.GetDocumentsAsync(currentUserId, currentOrgId, IsClientUser, filters);
            _availableVaultDocs = res.Items;
            _showAttachVaultModal = true;
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to load vault documents: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Picking a document that is already pending adds nothing. The modal closes in either case.
    /// </summary>
    private void SelectVaultDocForAttachment(DocumentItemDto doc)
    {
        if (!_pendingAttachmentDocs.Any(d => d.Id == doc.Id))
        {
            _pendingAttachmentDocs.Add(doc);
        }
        _showAttachVaultModal = false;
    }

    private void RemovePendingAttachment(Guid docId)
    {
        _pendingAttachmentDocs.RemoveAll(d => d.Id == docId);
    }

    /// <summary>
    /// A null result from the vault is reported as an access failure. Otherwise the whole document
    /// is buffered in memory and sent to the browser function downloadFileFromBase64 as a base64
    /// string.
    /// </summary>
    private async Task DownloadAttachmentAsync(Guid docId, string fileName)
    {
        try
        {
            var currentUserId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            var currentOrgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            var res = await DocumentVault.DownloadDocumentAsync(docId, null, currentUserId, currentOrgId, ipAddress: null);
            
            if (res == null)
            {
                Snackbar.Add("Unable to stream document. Access unauthorized.", Severity.Error);
                return;
            }

            using var ms = new MemoryStream();
            // The content stream is disposed as soon as it has been copied. Base64 grows the
            // payload by a third: a 3 MB document crosses JS interop as a string of about 4 MB.
            await using (res.ContentStream) await res.ContentStream.CopyToAsync(ms);
            var bytes = ms.ToArray();
            var base64 = Convert.ToBase64String(bytes);

            await JS.InvokeVoidAsync("downloadFileFromBase64", fileName, res.ContentType, base64);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Download error: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// The text is copied into _editContent, so typing in the modal does not change msg until the
    /// edit is saved.
    /// </summary>
    private void OpenEditMessageModal(MessageDto msg)
    {
        _editingMessage = msg;
        _editContent = msg.Content;
        _showEditModal = true;
    }

    /// <summary>
    /// Blank text is ignored without a message. Nothing here changes _messagesList.
    /// HandleMessageUpdated is the handler that replaces an edited entry.
    /// </summary>
    private async Task ExecuteEditMessageAsync()
    {
        if (_editingMessage == null || string.IsNullOrWhiteSpace(_editContent)) return;
        try
        {
            var currentUserId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            await ChatService.EditMessageAsync(_editingMessage.Id, currentUserId, new EditMessageRequest(_editingMessage.Id, _editContent));
            _showEditModal = false;
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Edit failed: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// The message is not removed here. HandleMessageDeleted removes it from the open thread.
    /// </summary>
    private async Task DeleteMessageAsync(Guid messageId)
    {
        try
        {
            var currentUserId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            await ChatService.DeleteMessageAsync(messageId, currentUserId);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Delete failed: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Notifier events can fire outside the component's dispatcher. All list changes and
    /// StateHasChanged therefore run inside InvokeAsync.
    /// </summary>
    private void HandleMessageReceived(Guid conversationId, MessageDto msg)
    {
        InvokeAsync(async () =>
        {
            // The broadcast carries the sender's view of the message: a client never sees an
            // internal note, and another member's message is shown as theirs and marked read while
            // its thread is open.
            if (IsClientUser && msg.VisibilityScope == "INTERNAL_ONLY") return;
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            // A message is appended only to the open thread, and only if no entry with the same Id
            // exists. A repeated broadcast therefore adds nothing.
            if (_selectedConversationId == conversationId && !_messagesList.Any(m => m.Id == msg.Id))
            {
                _messagesList.Add(msg.SenderUserId == userId ? msg : msg with { IsCurrentSender = false, SenderRoleName = null! });
            }

            var convIdx = _allConversations.FirstOrDefault(c => c.Id == conversationId);
            if (convIdx != null)
            {
                var idx = _allConversations.IndexOf(convIdx);
                // Content longer than 60 characters is cut to 57 and given "...", so a
                // 75-character message becomes a 60-character snippet. Content of exactly 60
                // characters is kept whole.
                var snippet = msg.Content.Length > 60 ? msg.Content.Substring(0, 57) + "..." : msg.Content;
                // The unread count rises by one only for another user's message in a conversation
                // that is not open. Own messages and messages in the open thread add 0.
                int increment = (msg.SenderUserId != OrgContext.CurrentContext?.UserId && _selectedConversationId != conversationId) ? 1 : 0;

                // Entries are records, so the changed copy replaces the old one at the same index.
                _allConversations[idx] = convIdx with
                {
                    LastMessageSnippet = snippet,
                    LastMessageSenderName = msg.SenderUserName,
                    LastMessageAt = msg.CreatedAt,
                    UnreadCount = convIdx.UnreadCount + increment
                };
                // ApplyFilters runs after the replacement, so anything it derives from
                // _allConversations picks up the new snippet and count.
                ApplyFilters();
            }

            StateHasChanged();
            // The read call is made after rendering, and only for another user's message in the
            // open thread.
            if (_selectedConversationId == conversationId && msg.SenderUserId != userId) await ChatService.MarkConversationAsReadAsync(conversationId, userId);
        });
    }

    private void HandleMessageUpdated(Guid conversationId, MessageDto msg)
    {
        InvokeAsync(() =>
        {
            if (_selectedConversationId == conversationId)
            {
                var idx = _messagesList.FindIndex(m => m.Id == msg.Id);
                if (idx >= 0)
                {
                    // Only a message already in the open thread is replaced. An edit to a message
                    // that is not loaded is ignored. Another user's message is reshaped the same
                    // way as in HandleMessageReceived.
                    _messagesList[idx] = msg.SenderUserId == OrgContext.CurrentContext?.UserId ? msg : msg with { IsCurrentSender = false, SenderRoleName = null! };
                    StateHasChanged();
                }
            }
        });
    }

    private void HandleMessageDeleted(Guid conversationId, Guid messageId)
    {
        InvokeAsync(() =>
        {
            if (_selectedConversationId == conversationId)
            {
                // Deletions in other conversations are ignored, because only the open thread's
                // messages are held.
                _messagesList.RemoveAll(m => m.Id == messageId);
                StateHasChanged();
            }
        });
    }

    private void HandleConversationRead(Guid conversationId, Guid userId)
    {
        InvokeAsync(() =>
        {
            // Another member's read adds their receipt to the open thread, so its read ticks advance.
            if (_selectedConversationId == conversationId && userId != OrgContext.CurrentContext?.UserId)
            {
                // Messages that already have a receipt from this user are left as they are, so
                // repeated read events add no duplicates. The added receipt has an empty name and
                // the local receive time in UTC.
                _messagesList = _messagesList.Select(m => m.ReadReceipts.Any(r => r.UserId == userId) ? m
                    : m with { ReadReceipts = [.. m.ReadReceipts, new MessageReadStatusDto(userId, "", DateTime.UtcNow)] }).ToList();
                StateHasChanged();
            }
        });
    }

    /// <summary>
    /// The notifier keeps references to these handlers through its events. Detaching them stops it
    /// calling into the component after disposal.
    /// </summary>
    public void Dispose()
    {
        ChatNotifier.OnMessageBroadcast -= HandleMessageReceived;
        ChatNotifier.OnMessageUpdatedBroadcast -= HandleMessageUpdated;
        ChatNotifier.OnMessageDeletedBroadcast -= HandleMessageDeleted;
        ChatNotifier.OnConversationReadBroadcast -= HandleConversationRead;
    }

    /// <summary>
    /// The date is compared with the current UTC date. Today's times show as 12-hour time with an
    /// AM/PM marker, the previous UTC day shows "Yesterday", and any other date shows as day and
    /// abbreviated month.
    /// </summary>
    private static string FormatTime(DateTime dt)
    {
        if (dt.Date == DateTime.UtcNow.Date) return dt.ToString("hh:mm tt");
        if (dt.Date == DateTime.UtcNow.Date.AddDays(-1)) return "Yesterday";
        return dt.ToString("dd MMM");
    }

    /// <summary>
    /// Unknown context types show as "Channel". The matching helpers below fall back to
    /// badge-secondary, Color.Primary and a default icon.
    /// </summary>
    private static string FormatContextType(string ctx) => ctx switch
    {
        "DIRECT_STAFF" => "Staff Direct",
        "DIRECT_CLIENT" => "Client Direct",
        "DIRECT_CONSULTANT" => "Consultant",
        "CONSULTANT" => "Consultant",
        "JOB_CONTEXT" => "Filing Job",
        "CLIENT_GENERAL" => "Client Channel",
        "INTERNAL_FIRM" => "Practice Group",
        _ => "Channel"
    };

    private static string GetContextBadgeClass(string ctx) => ctx switch
    {
        "DIRECT_STAFF" => "badge-primary",
        "DIRECT_CLIENT" => "badge-success",
        "DIRECT_CONSULTANT" => "badge-warning",
        "CONSULTANT" => "badge-warning",
        "JOB_CONTEXT" => "badge-info",
        "CLIENT_GENERAL" => "badge-success",
        "INTERNAL_FIRM" => "badge-secondary",
        _ => "badge-secondary"
    };

    private static Color GetContextAvatarColor(string ctx) => ctx switch
    {
        "DIRECT_STAFF" => Color.Primary,
        "DIRECT_CLIENT" => Color.Success,
        "DIRECT_CONSULTANT" => Color.Warning,
        "CONSULTANT" => Color.Warning,
        "JOB_CONTEXT" => Color.Info,
        "CLIENT_GENERAL" => Color.Success,
        "INTERNAL_FIRM" => Color.Secondary,
        _ => Color.Primary
    };

    /// <summary>
    /// Returns inner SVG markup for the context type's icon. The markup is rendered inside an svg
    /// element by the caller.
    /// </summary>
    private static string GetContextIcon(string ctx) => ctx switch
    {
        "DIRECT_STAFF" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm0 2c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>",
        "DIRECT_CLIENT" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 5.9c1.16 0 2.1.94 2.1 2.1s-.94 2.1-2.1 2.1S9.9 9.16 9.9 8s.94-2.1 2.1-2.1m0 9c2.97 0 6.1 1.46 6.1 2.1v1.1H5.9V17c0-.64 3.13-2.1 6.1-2.1M12 4C9.79 4 8 5.79 8 8s1.79 4 4 4 4-1.79 4-4-1.79-4-4-4zm0 9c-2.67 0-8 1.34-8 4v3h16v-3c0-2.66-5.33-4-8-4z\"/>",
        "DIRECT_CONSULTANT" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16.5 12c1.38 0 2.49-1.12 2.49-2.5S17.88 7 16.5 7C15.12 7 14 8.12 14 9.5s1.12 2.5 2.5 2.5zM9 11c1.66 0 2.99-1.34 2.99-3S10.66 5 9 5C7.34 5 6 6.34 6 8s1.34 3 3 3zm7.5 3c-1.83 0-5.5.92-5.5 2.75V19h11v-2.25c0-1.83-3.67-2.75-5.5-2.75zM9 13c-2.33 0-7 1.17-7 3.5V19h7v-2.25c0-.85.33-2.34 2.37-3.47C10.5 13.1 9.66 13 9 13z\"/>",
        "CONSULTANT" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16.5 12c1.38 0 2.49-1.12 2.49-2.5S17.88 7 16.5 7C15.12 7 14 8.12 14 9.5s1.12 2.5 2.5 2.5zM9 11c1.66 0 2.99-1.34 2.99-3S10.66 5 9 5C7.34 5 6 6.34 6 8s1.34 3 3 3zm7.5 3c-1.83 0-5.5.92-5.5 2.75V19h11v-2.25c0-1.83-3.67-2.75-5.5-2.75zM9 13c-2.33 0-7 1.17-7 3.5V19h7v-2.25c0-.85.33-2.34 2.37-3.47C10.5 13.1 9.66 13 9 13z\"/>",
        "JOB_CONTEXT" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3h-4.18C14.4 1.84 13.3 1 12 1c-1.3 0-2.4.84-2.82 2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-7 0c.55 0 1 .45 1 1s-.45 1-1 1-1-.45-1-1 .45-1 1-1zm-2 14l-4-4 1.41-1.41L10 14.17l6.59-6.59L18 9l-8 8z\"/>",
        "CLIENT_GENERAL" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 7V3H2v18h20V7H12zM6 19H4v-2h2v2zm0-4H4v-2h2v2zm0-4H4V9h2v2zm0-4H4V5h2v2zm4 12H8v-2h2v2zm0-4H8v-2h2v2zm0-4H8V9h2v2zm0-4H8V5h2v2zm10 12h-8v-2h2v-2h-2v-2h2v-2h-2V9h8v10zm-2-8h-2v2h2v-2zm0 4h-2v2h2v-2z\"/>",
        "INTERNAL_FIRM" => "<rect fill=\"none\" height=\"24\" width=\"24\"/><g><path d=\"M12,12.75c1.63,0,3.07,0.39,4.24,0.9c1.08,0.48,1.76,1.56,1.76,2.73L18,18H6l0-1.61c0-1.18,0.68-2.26,1.76-2.73 C8.93,13.14,10.37,12.75,12,12.75z M4,13c1.1,0,2-0.9,2-2c0-1.1-0.9-2-2-2s-2,0.9-2,2C2,12.1,2.9,13,4,13z M5.13,14.1 C4.76,14.04,4.39,14,4,14c-0.99,0-1.93,0.21-2.78,0.58C0.48,14.9,0,15.62,0,16.43V18l4.5,0v-1.61C4.5,15.56,4.73,14.78,5.13,14.1z M20,13c1.1,0,2-0.9,2-2c0-1.1-0.9-2-2-2s-2,0.9-2,2C18,12.1,18.9,13,20,13z M24,16.43c0-0.81-0.48-1.53-1.22-1.85 C21.93,14.21,20.99,14,20,14c-0.39,0-0.76,0.04-1.13,0.1c0.4,0.68,0.63,1.46,0.63,2.29V18l4.5,0V16.43z M12,6c1.66,0,3,1.34,3,3 c0,1.66-1.34,3-3,3s-3-1.34-3-3C9,7.34,10.34,6,12,6z\"/></g>",
        _ => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M21 6h-2v9H6v2c0 .55.45 1 1 1h11l4 4V7c0-.55-.45-1-1-1zm-4 6V3c0-.55-.45-1-1-1H3c-.55 0-1 .45-1 1v14l4-4h10c.55 0 1-.45 1-1z\"/>"
    };
}
