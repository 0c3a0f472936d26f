/*
 * Code-behind for a chat page, reachable at two routes, that lists conversations, shows the
 * messages of the selected one and stages vault documents for sending. On init it subscribes to a
 * singleton polling event, reads the viewport width through JS interop and fetches the
 * conversation list. Each polling update reloads that list and, if a conversation is open, its
 * messages too. Data comes from api/Messages endpoints wrapped in ApiResponse<T>, and only a
 * success status with Success true and non-null Data replaces cached state, so failed requests
 * leave the previous data on screen. Search and context filtering run in memory over the cached
 * list.
 */
using GARRORA.DTOs;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace GARRORA.Components.Pages.CA;

[Microsoft.AspNetCore.Components.Route("/ca/chat")]
[Microsoft.AspNetCore.Components.Route("/messages")]
public partial class CaChat : Microsoft.AspNetCore.Components.ComponentBase, System.IDisposable
{
    // ---- STATE FIELDS ----
    private string _searchTerm = string.Empty;
    /// <summary>
    /// Compared by exact string against each item's ContextType in _filteredConversations, where
    /// "ALL" turns the context filter off.
    /// </summary>
    private string _contextFilter = "ALL"; // ALL, DIRECT_STAFF, CLIENTS, CONSULTANTS, JOB_CONTEXT, INTERNAL_FIRM

    /// <summary>
    /// Replaced wholesale by LoadChatDataAsync; edits made to its items in place (UnreadCount,
    /// MemberSummary) are overwritten with server data on the next reload.
    /// </summary>
    private List<ConversationListItemDto> _conversations = new();
    private List<MessageDto> _messagesList = new();
    /// <summary>
    /// Null means no conversation is open, and polling then reloads only the list, not messages.
    /// </summary>
    private Guid? _selectedConversationId;
    private ConversationDetailsDto? _activeConversationDetails;

    /// <summary>
    /// Starts true so the list shows as loading until the first fetch ends; the finally block
    /// clears it even when the request fails.
    /// </summary>
    private bool _isLoadingConversations = true;
    private bool _isLoadingMessages = false;
    private bool _isMobileView = false;

    private string _composedMessage = string.Empty;
    private bool _isInternalNote = false;
    /// <summary>
    /// Vault documents picked in the attach dialog are appended here; readonly keeps the same list
    /// instance for the component's lifetime.
    /// </summary>
    private readonly List<DocumentItemDto> _pendingAttachmentDocs = new();

    // Modals State
    private bool _showCreateConversationModal = false;
    private DocumentItemDto? _selectedDocToAttach;

    // Further extensions & advanced state
    private string _emojiQuery = string.Empty;
    /// <summary>
    /// Removes the same handler added in OnInitializedAsync; otherwise the singleton's event would
    /// keep referencing this component and keep calling it after it leaves the page.
    /// </summary>
    public void Dispose()
    {
        PollingService.Instance.OnPollingUpdate -= HandlePollingUpdateAsync;
    }

    // ---- FILTERED CONVERSATIONS IN C# ----
    private List<ConversationListItemDto> _filteredConversations =>
        _conversations
            .Where(c => string.IsNullOrWhiteSpace(_searchTerm) ||
                        c.Title.Contains(_searchTerm, StringComparison.OrdinalIgnoreCase) ||
                        (c.LastMessageSnippet != null && c.LastMessageSnippet.Contains(_searchTerm, StringComparison.OrdinalIgnoreCase)) ||
                        (c.ClientOrganizationName != null && c.ClientOrganizationName.Contains(_searchTerm, StringComparison.OrdinalIgnoreCase)))
            .Where(c => _contextFilter == "ALL" || c.ContextType == _contextFilter)
            .OrderByDescending(c => c.LastMessageAt ?? c.CreatedAt)
            .ToList();

    // ---- LIFECYCLE EVENTS ----
    protected override async Task OnInitializedAsync()
    {
        // Subscribing first means a polling update can arrive while the initial load is still
        // running.
        PollingService.Instance.OnPollingUpdate += HandlePollingUpdateAsync;
        await DetectMobileViewAsync();
        await LoadChatDataAsync();
    }

    private async Task HandlePollingUpdateAsync()
    {
        await InvokeAsync(async () =>
        {
        await LoadChatDataAsync();
        
        if (_selectedConversationId.HasValue && !IsDisposed())
        {
            await LoadMessagesAsync(_selectedConversationId.Value);
            ScrollToBottom();
        }
        
        // Polling updates can arrive off the renderer's synchronization context, so the whole
        // update is marshalled through InvokeAsync.
        StateHasChanged();
        });
    }

    // ---- API FETCH METHODS ----

    private async Task LoadChatDataAsync()
    {
        try
        {
            // A new client comes from the factory on each call; the relative path relies on the
            // client's configured base address.
            var client = HttpClientFactory.CreateClient();
            var response = await client.GetAsync("api/Messages");
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadFromJsonAsync<ApiResponse<List<ConversationListItemDto>>>();
                if (json?.Success == true && json.Data != null)
                {
                    _conversations = json.Data;
                }
            }
        }
        catch (Exception ex)
        {
            // Errors go only to debug output, so the user keeps seeing the previous list with no
            // notice.
            System.Diagnostics.Debug.WriteLine(ex.Message);
        }
        finally
        {
            _isLoadingConversations = false;
        }
    }

    private async Task SelectConversationAsync(Guid conversationId)
    {
        _selectedConversationId = conversationId;
        
        // Clear unread count dynamically
        var cachedItem = _conversations.FirstOrDefault(c => c.Id == conversationId);
        // The unread badge is cleared locally before the messages fetch, so it disappears at once;
        // a later list reload replaces the row with server values.
        if (cachedItem != null)
        {
            cachedItem.UnreadCount = 0;
        }

        await LoadMessagesAsync(conversationId);
        ScrollToBottom();
        StateHasChanged();
    }

    private async Task LoadMessagesAsync(Guid conversationId)
    {
        _isLoadingMessages = true;
        // Rendering here shows the loading indicator before the request is awaited.
        StateHasChanged();

        try
        {
            var client = HttpClientFactory.CreateClient();
            var response = await client.GetAsync($"api/Messages/{conversationId}");
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadFromJsonAsync<ApiResponse<ConversationDetailsDto>>();
                if (json?.Success == true && json.Data != null)
                {
                    _activeConversationDetails = json.Data;
                    // Messages are taken from the details payload, so after a successful load both
                    // fields describe the same conversation.
                    _messagesList = json.Data.Messages;
                    
                    // Sync member summary back into the list item cache row
                    var cachedItem = _conversations.FirstOrDefault(c => c.Id == conversationId);
                    if (cachedItem != null)
                    {
                        // Member user names are copied into the list row, so a conversation's
                        // members appear in the list once it has been opened.
                        cachedItem.MemberSummary = json.Data.Members.Select(m => m.UserName).ToList();
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(ex.Message);
        }
        finally
        {
            _isLoadingMessages = false;
        }
    }

    private async Task DownloadAttachmentAsync(System.Guid documentId, string fileName)
    {
        try
        {
            // An absolute URL from the app's base URI, because the browser-side fetch does not use
            // the HttpClient base address.
            var url = $"{NavigationManager.BaseUri}api/Documents/{documentId}/download";
            // JSON serialization yields quoted, escaped string literals, which are spliced into
            // the JavaScript source as string arguments.
            var urlLiteral = System.Text.Json.JsonSerializer.Serialize(url);
            var fileNameLiteral = System.Text.Json.JsonSerializer.Serialize(fileName);
            
            // The browser fetches the file as a blob, clicks a hidden temporary link carrying the
            // download name, then revokes the object URL. Fetch errors are caught in JavaScript
            // and logged to the console, so they do not reach the C# catch below.
            await JSRuntime.InvokeVoidAsync("eval", $"fetch({urlLiteral}).then(response => response.blob()).then(blob => {{ const url = window.URL.createObjectURL(blob); const a = document.createElement('a'); a.style.display = 'none'; a.href = url; a.download = {fileNameLiteral}; document.body.appendChild(a); a.click(); window.URL.revokeObjectURL(url); }}).catch(error => console.error('Error downloading attachment:', error));");
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to trigger file download natively: {ex.Message}", Severity.Error);
        }
    }

    private async Task OnComposerKeyDown(KeyboardEventArgs e)
    {
        // Only a plain Enter sends; Shift+Enter does not trigger sending.
        if (e.Key == "Enter" && !e.ShiftKey)
        {
            await SendMessageAsync();
        }
    }

    private async Task DeleteMessageAsync(System.Guid messId)
    {
        try
        {
            var client = HttpClientFactory.CreateClient();
            var response = await client.DeleteAsync($"api/Messages/{messId}");
            if (response.IsSuccessStatusCode)
            {
                if (_selectedConversationId.HasValue)
                {
                    // Messages reload first, then the list, since the conversation's last-message
                    // snippet and time may change after a deletion.
                    await LoadMessagesAsync(_selectedConversationId.Value);
                    await LoadChatDataAsync();
                }
                Snackbar.Add("Message deleted.", Severity.Warning);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to delete message: {ex.Message}", Severity.Error);
        }
    }

    // Modal Helpers

    public void OpenEditMessageModal(MessageDto message)
    {
        _composedMessage = message.Content;
    }

    public async Task OpenAttachVaultDocModal()
    {
        // Eligible documents are fetched per conversation, so nothing happens without an open
        // conversation.
        if (_selectedConversationId == null) return;
        try
        {
            var client = HttpClientFactory.CreateClient();
            var response = await client.GetAsync($"api/Messages/{_selectedConversationId.Value}/vault-eligible-documents");
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadFromJsonAsync<ApiResponse<List<DocumentItemDto>>>();
                if (json?.Success == true && json.Data != null)
                {
                    var parameters = new DialogParameters
                    {
                        { "Documents", json.Data },
                        { "ConversationId", _selectedConversationId.Value }
                    };
                    var options = new DialogOptions { MaxWidth = MaxWidth.Small, CloseButton = true };
                    var dialog = await DialogService.ShowAsync<AttachDocumentDialog>("Attach Vault Document", parameters, options);
                    var result = await dialog.Result;
                    // Only a DocumentItemDto result is accepted; the document is staged, not sent.
                    if (result != null && !result.Canceled && result.Data is DocumentItemDto selectedDoc)
                    {
                        _pendingAttachmentDocs.Add(selectedDoc);
                        Snackbar.Add("Vault document is staged and ready to upload!", Severity.Info);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to open vault: {ex.Message}", Severity.Error);
        }
    }

    public async Task OpenCreateConversationModal()
    {
        var parameters = new DialogParameters
        {
            { "AccessibleContexts", GetAccessibleContexts() }
        };
        var options = new DialogOptions { MaxWidth = MaxWidth.Small, CloseButton = true };
        var dialog = await DialogService.ShowAsync<CreateConversationDialog>("Create New Chat", parameters, options);
        var result = await dialog.Result;
        
        // The dialog returns the new conversation id. The list reloads first so the new row exists
        // when SelectConversationAsync clears its unread count and syncs its members.
        if (result != null && !result.Canceled && result.Data is System.Guid newConvId)
        {
            await LoadChatDataAsync();
            await SelectConversationAsync(newConvId);
        }
    }

    // ---- HELPER METHODS ----

    private async Task DetectMobileViewAsync()
    {
        try
        {
            // Read once at init, so later resizing does not change _isMobileView. With the 768 px
            // breakpoint, 767 counts as mobile and 768 does not; any interop failure leaves the
            // default false.
            var width = await JSRuntime.InvokeAsync<int>("eval", "window.innerWidth");
            _isMobileView = width < 768;
        }
        catch { }
    }

    private void CloseConversationOnMobile()
    {
        // Clearing the selection also stops polling from reloading messages.
        _selectedConversationId = null;
        _activeConversationDetails = null;
        _messagesList = new();
        StateHasChanged();
    }

    private void SetContextFilter(string filter)
    {
        _contextFilter = filter;
        // Changing the filter also closes the open conversation, which may no longer be in the
        // filtered list.
        _selectedConversationId = null;
        _activeConversationDetails = null;
    }

    private void ScrollToBottom()
    {
    }

    private bool IsDisposed()
    {
        return false;
    }

    /// <summary>
    /// Buckets by truncated elapsed time: 90 seconds gives "1m ago", 150 minutes "2h ago", 3.5 days
    /// "3d ago", and from 7 days on the date is shown. A future time gives a negative difference
    /// and so "Just now". ToUniversalTime treats Unspecified kind as local time, so the input's
    /// DateTimeKind changes the result.
    /// </summary>
    private string FormatTime(System.DateTime dateTime)
    {
        var now = DateTime.UtcNow;
        var diff = now - dateTime.ToUniversalTime();
        if (diff.TotalMinutes < 1) return "Just now";
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
        if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h ago";
        if (diff.TotalDays < 7) return $"{(int)diff.TotalDays}d ago";
        return dateTime.ToString("MMM dd, yyyy");
    }

    private string FormatContextType(string type)
    {
        // Known context codes get fixed labels; any other code has underscores replaced by spaces
        // and is upper-cased, e.g. "SOME_TYPE" becomes "SOME TYPE".
        return type switch
        {
            "JOB_CONTEXT" => "Job Filing",
            "DIRECT_STAFF" => "Staff Direct Chat",
            "CLIENTS" => "Clients Specialist",
            "CONSULTANTS" => "Consultants Channel",
            "INTERNAL_FIRM" => "Groups Coordination",
            _ => type.Replace("_", " ").Trim().ToUpper()
        };
    }

    /// <summary>
    /// Uses the same context codes as the filter, and unknown codes fall back to the default
    /// colour.
    /// </summary>
    private Color GetContextAvatarColor(string type)
    {
        return type switch
        {
            "JOB_CONTEXT" => Color.Info,
            "DIRECT_STAFF" => Color.Secondary,
            "CLIENTS" => Color.Primary,
            "CONSULTANTS" => Color.Warning,
            "INTERNAL_FIRM" => Color.Success,
            _ => Color.Default
        };
    }

    private string GetContextIcon(string type)
    {
        return type switch
        {
            "JOB_CONTEXT" => Icons.Material.Filled.Description,
            "DIRECT_STAFF" => Icons.Material.Filled.Person,
            "CLIENTS" => Icons.Material.Filled.Business,
            "CONSULTANTS" => Icons.Material.Filled.Engineering,
            "INTERNAL_FIRM" => Icons.Material.Filled.Group,
            _ => Icons.Material.Filled.Forum
        };
    }

    private string GetContextBadgeClass(string type)
    {
        // CLIENTS and CONSULTANTS share the same badge class, and unknown codes reuse the
        // JOB_CONTEXT class.
        return type switch
        {
            "JOB_CONTEXT" => "badge-info",
            "DIRECT_STAFF" => "badge-secondary",
            "CLIENTS" => "badge-warning",
            "CONSULTANTS" => "badge-warning",
            "INTERNAL_FIRM" => "badge-success",
            _ => "badge-info"
        };
    }

    private string GetRoleBadgeColor(string roleLabel)
    {
        // Empty or whitespace labels get no class. Substrings are tested in order and the first
        // match wins: "Client Admin" yields badge-info because "client" is checked before "admin".
        if (string.IsNullOrWhiteSpace(roleLabel)) return "";
        var low = roleLabel.ToLower();
        if (low.Contains("client")) return "badge-info";
        if (low.Contains("consultant")) return "badge-warning";
        if (low.Contains("staff") || low.Contains("employee")) return "badge-success";
        if (low.Contains("admin") || low.Contains("owner")) return "badge-primary";
        return "badge-secondary";
    }

}

/// <summary>
/// Envelope for API responses; this page reads Data only when Success is true and does not read
/// Message.
/// </summary>
public class ApiResponse<T>
{
    public bool Success { get; set; }
    public T? Data { get; set; }
    public string? Message { get; set; }
}
