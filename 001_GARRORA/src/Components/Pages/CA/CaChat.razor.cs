/*
 * Code-behind for the chat page, reachable at two routes, which lists a user's conversations,
 * shows one conversation's messages and sends new ones through ChatService. On initialization it
 * redirects unauthenticated users, subscribes to ChatNotifier events, loads metadata and the
 * conversation list, and opens a job conversation when a JobId is in the query string. The fetched
 * list is kept whole and narrowed locally by context filter and search term into the displayed
 * list. Selecting a conversation resets the composer, loads its details and first page of
 * messages, and marks it read. Separate state fields back the new-conversation, vault-attachment
 * and edit-message modals.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using GARRORA.DTOs;
using GARRORA.Services.Chat;
using GARRORA.Services.Organizations;

namespace GARRORA.Components.Pages.CA
{
    [Route("/ca/chat")]
    [Route("/messages")]
    public partial class CaChat : ComponentBase, IDisposable
    {
        /// <summary>
        /// Read from the query string, so "/ca/chat?jobId=..." opens that job's conversation during
        /// initialization.
        /// </summary>
        [SupplyParameterFromQuery]
        public Guid? JobId { get; set; }

        private bool _isLoadingMessages = false;
        private bool _isMobileView = false;

        private Guid? _selectedConversationId = null;
        private ConversationDetailsDto? _activeConversationDetails = null;

        // Composer fields
        private bool _isInternalNote = false;
        /// <summary>
        /// SendMessageAsync calls Clear on this reference, so it has to point at the rendered
        /// composer before a message is sent.
        /// </summary>
        private MudTextField<string> _composerField = default!;

        // New Conversation Modal states
        private bool _showNewConversationModal = false;

        private Guid? _newConvClientOrgId = null;
        private Guid? _newConvSelectedStaffId = null;
        private Guid? _newConvSelectedClientUserId = null;
        private Guid? _newConvSelectedConsultantId = null;
        private string? _newConvInitialMessage = null;

        // Vault Attachment states
        private bool _showAttachVaultModal = false;

        // Edit Message states
        private bool _showEditModal = false;
        private MessageDto? _editingMessage = null;

        /// <summary>
        /// Only the CLIENT_ADMIN role counts as a client user, and this flag is passed to each
        /// ChatService call here to pick the client-side view.
        /// </summary>
        private bool IsClientUser => OrgContext.HasRole("CLIENT_ADMIN");

        protected override async Task OnInitializedAsync()
        {
            // The early return also skips the event subscriptions and data loads below.
            if (!OrgContext.IsAuthenticated)
            {
                Nav.NavigateTo("/login");
                return;
            }

            // Subscribe to real-time signals
            ChatNotifier.OnMessageBroadcast += HandleMessageReceived;
            ChatNotifier.OnMessageUpdatedBroadcast += HandleMessageUpdated;
            ChatNotifier.OnMessageDeletedBroadcast += HandleMessageDeleted;
            ChatNotifier.OnConversationReadBroadcast += HandleConversationRead;

            // Metadata is loaded before conversations, and the list load can auto-select a
            // conversation before the job conversation below replaces that selection.
            await LoadClientsAndStaffMetadata();
            await LoadConversationsAsync();

            // If query JobId exists, auto-open/create job thread
            if (JobId.HasValue && JobId.Value != Guid.Empty)
            {
                // Guid.Empty is treated as no job, so an empty or zero jobId does nothing.
                await OpenJobConversationAsync(JobId.Value);
            }
        }

        /// <summary>
        /// OnInitializedAsync runs before this, so the first conversation load still sees
        /// _isMobileView as false.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                try
                {
                    // If the JS call fails, the empty catch leaves the desktop layout in place.
                    bool isMobile = await JS.InvokeAsync<bool>("isMobileViewport");
                    _isMobileView = isMobile;
                    StateHasChanged();
                }
                catch { }
            }
        }

        private async Task LoadConversationsAsync()
        {
            _isLoadingConversations = true;
            try
            {
                // A missing context falls back to Guid.Empty instead of throwing.
                Guid userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
                Guid orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

                // The search term is passed to the service here and also applied again locally in
                // ApplyFilters.
                _allConversations = await ChatService.GetConversationsAsync(userId, orgId, IsClientUser, _searchTerm);
                ApplyFilters();

                // Auto select the latest conversation if none selected on desktop
                if (!_selectedConversationId.HasValue && _filteredConversations.Any() && !_isMobileView)
                {
                    // The filtered list is sorted newest first, so this picks the conversation
                    // with the latest LastMessageAt.
                    await SelectConversationAsync(_filteredConversations.First().Id);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add("Error loading conversations: " + ex.Message, Severity.Error);
            }
            finally
            {
                _isLoadingConversations = false;
            }
        }

        /// <summary>
        /// Filter values not matched below leave every conversation in the result. INTERNAL_FIRM
        /// also includes DIRECT_STAFF, so a DIRECT_STAFF conversation shows under both the
        /// DIRECT_STAFF and INTERNAL_FIRM filters.
        /// </summary>
        private void ApplyFilters()
        {
            var result = _allConversations.AsEnumerable();

            if (_contextFilter == "DIRECT_STAFF")
            {
                result = result.Where(c => c.ContextType == "DIRECT_STAFF");
            }
            else if (_contextFilter == "CLIENTS")
            {
                result = result.Where(c => c.ContextType == "CLIENT_GENERAL" || c.ContextType == "DIRECT_CLIENT");
            }
            else if (_contextFilter == "CONSULTANTS")
            {
                result = result.Where(c => c.ContextType == "CONSULTANT" || c.ContextType == "DIRECT_CONSULTANT");
            }
            else if (_contextFilter == "JOB_CONTEXT")
            {
                result = result.Where(c => c.ContextType == "JOB_CONTEXT");
            }
            else if (_contextFilter == "INTERNAL_FIRM")
            {
                result = result.Where(c => c.ContextType == "INTERNAL_FIRM" || c.ContextType == "DIRECT_STAFF");
            }

            // Search term filter locally
            if (!string.IsNullOrWhiteSpace(_searchTerm))
            {
                // Case-insensitive: a search for "tax" matches a title "Annual TAX Return".
                result = result.Where(c => c.Title.Contains(_searchTerm, StringComparison.OrdinalIgnoreCase));
            }

            // ToList materializes the query so the lambdas are not re-run against later changes to
            // _allConversations or _searchTerm.
            _filteredConversations = result.OrderByDescending(c => c.LastMessageAt).ToList();
        }

        /// <summary>
        /// Composer text, pending attachments and the internal-note toggle are reset before
        /// loading, so a draft never carries over to another conversation.
        /// </summary>
        private async Task SelectConversationAsync(Guid conversationId)
        {
            _selectedConversationId = conversationId;
            _isLoadingMessages = true;
            _composedMessage = "";
            _pendingAttachmentDocs.Clear();
            _isInternalNote = false;

            try
            {
                Guid userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
                Guid orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

                // Load details
                var details = await ChatService.GetConversationDetailsAsync(conversationId, userId, orgId, IsClientUser);

                // Load messages
                var pagination = await ChatService.GetMessagesPagedAsync(conversationId, userId, orgId, IsClientUser, 1, 50);
                // Results are applied only if this conversation is still the selected one.
                if (_selectedConversationId == conversationId)
                {
                    // Only the first page of 50 messages is loaded.
                    _activeConversationDetails = details;
                    _messagesList = pagination.Messages;
                }
                // This runs even when a newer selection has replaced this one, so the earlier
                // conversation is still marked read.
                await ChatService.MarkConversationAsReadAsync(conversationId, userId);

                // Clear unread locally
                var convItem = _allConversations.FirstOrDefault(c => c.Id == conversationId);
                if (convItem != null && convItem.UnreadCount > 0)
                {
                    // The item is replaced by index with a copy made by the with expression,
                    // keeping its place in the list while the unread count drops to 0.
                    int index = _allConversations.IndexOf(convItem);
                    _allConversations[index] = convItem with { UnreadCount = 0 };
                    ApplyFilters();
                }
            }
            catch (Exception ex)
            {
                // On any failure the pane ends with null details and an empty message list.
                _activeConversationDetails = null;
                _messagesList = new();
                Snackbar.Add("Error loading messages: " + ex.Message, Severity.Error);
            }
            finally
            {
                _isLoadingMessages = false;
            }
        }

        private async Task SendMessageAsync()
        {
            // A message needs a selected conversation and either text or at least one attachment;
            // whitespace-only text with one attachment is still sent.
            if (!_selectedConversationId.HasValue) return;
            if (string.IsNullOrWhiteSpace(_composedMessage) && !_pendingAttachmentDocs.Any()) return;

            try
            {
                Guid userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
                Guid orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

                // The request is built before the composer is cleared, and ToList copies the
                // attachment ids, because Select is lazy and would otherwise see the list after
                // Clear empties it.
                var request = new SendMessageRequest(
                    ConversationId: _selectedConversationId.Value,
                    Content: _composedMessage,
                    VisibilityScope: _isInternalNote ? "INTERNAL_ONLY" : "CLIENT_VISIBLE",
                    AttachedDocumentIds: _pendingAttachmentDocs.Select(d => d.Id).ToList()
                );

                // Clear composer instantly for high responsiveness; Clear also empties the text
                // field while it has focus (after Enter).
                await _composerField.Clear();
                _composedMessage = "";
                _pendingAttachmentDocs.Clear();
                _isInternalNote = false;

                // The composer is already cleared at this point, so if this call throws the typed
                // text and attachments are not restored.
                await ChatService.SendMessageAsync(userId, orgId, IsClientUser, request);
            }
            catch (Exception ex)
            {
                Snackbar.Add("Failed to send message: " + ex.Message, Severity.Error);
            }
        }

        /// <summary>
        /// Gets or creates the job's conversation, reloads the list so it appears there, then
        /// selects it.
        /// </summary>
        private async Task OpenJobConversationAsync(Guid jobId)
        {
            try
            {
                Guid userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
                Guid orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

                var details = await ChatService.GetOrCreateJobConversationAsync(jobId, userId, orgId);
                await LoadConversationsAsync();
                await SelectConversationAsync(details.Id);
            }
            catch (Exception ex)
            {
                Snackbar.Add("Failed to open filing chat: " + ex.Message, Severity.Error);
            }
        }

        private async Task OnComposerKeyDown(KeyboardEventArgs e)
        {
            // Shift+Enter is not handled here, so only a plain Enter sends.
            if (e.Key == "Enter" && !e.ShiftKey)
            {
                await SendMessageAsync();
            }
        }

        /// <summary>
        /// Filtering is local; no service call is made.
        /// </summary>
        private void SetContextFilter(string filter)
        {
            _contextFilter = filter;
            ApplyFilters();
        }

        /// <summary>
        /// Only the selection and details are cleared; _messagesList keeps its contents.
        /// </summary>
        private void CloseConversationOnMobile()
        {
            _selectedConversationId = null;
            _activeConversationDetails = null;
        }

        /// <summary>
        /// Every field of the new-conversation form is reset to the DIRECT_STAFF mode before the
        /// modal opens.
        /// </summary>
        private void OpenNewConversationModal()
        {
            _newConvMode = "DIRECT_STAFF";
            _newConvContextType = "DIRECT_STAFF";
            _newConvSelectedMemberIds.Clear();
            _newConvSelectedStaffId = null;
            _newConvSelectedClientUserId = null;
            _newConvSelectedConsultantId = null;
            _newConvClientOrgId = null;
            _newConvInitialMessage = null;
            _newConvTitle = "";

            var firstStaff = _staffList.FirstOrDefault();
            if (firstStaff != null)
            {
                // Selecting the first staff member also sets the title to "Chat with" plus that
                // member's name.
                OnStaffMemberSelected(firstStaff.UserId);
            }

            _showNewConversationModal = true;
        }

        /// <summary>
        /// Each mode clears the selected participants and pre-selects the first candidate of its
        /// kind, falling back to a fixed title when that list is empty.
        /// </summary>
        private void SetConvMode(string mode)
        {
            _newConvMode = mode;
            _newConvSelectedMemberIds.Clear();
            _newConvSelectedStaffId = null;
            _newConvSelectedClientUserId = null;
            _newConvSelectedConsultantId = null;

            if (mode == "DIRECT_STAFF")
            {
                var firstStaff = _staffList.FirstOrDefault();
                if (firstStaff != null) OnStaffMemberSelected(firstStaff.UserId);
                else _newConvTitle = "Staff Discussion";
            }
            else if (mode == "DIRECT_CLIENT")
            {
                if (_clientsList.Any())
                {
                    _newConvClientOrgId = _clientsList.First().Id;
                    // Started without awaiting, so SetConvMode returns before the client
                    // organization change finishes and any exception from it is not observed here.
                    _ = OnClientOrgChangedAsync(_newConvClientOrgId);
                }
                else _newConvTitle = "Client Direct Message";
            }
            else if (mode == "DIRECT_CONSULTANT")
            {
                var firstCons = _consultantsList.FirstOrDefault();
                if (firstCons != null) OnConsultantSelected(firstCons.UserId);
                else _newConvTitle = "Consultation Thread";
            }
            else if (mode == "INTERNAL_FIRM")
            {
                _newConvTitle = "Practice Working Group";
            }
            else if (mode == "CLIENT_GENERAL")
            {
                if (_clientsList.Any())
                {
                    _newConvClientOrgId = _clientsList.First().Id;
                    _ = OnClientOrgChangedAsync(_newConvClientOrgId);
                }
                // CLIENT_GENERAL sets this title whether or not a client organization was found.
                _newConvTitle = "Client Collaboration Channel";
            }
        }

        /// <summary>
        /// The title only changes when the id matches a staff member; null or an unknown id leaves
        /// the previous title.
        /// </summary>
        private void OnStaffMemberSelected(Guid? staffId)
        {
            _newConvSelectedStaffId = staffId;
            if (staffId.HasValue)
            {
                var staff = _staffList.FirstOrDefault(s => s.UserId == staffId.Value);
                if (staff != null) _newConvTitle = "Chat with " + staff.FullName;
            }
        }

        /// <summary>
        /// Searches reload from the service rather than only re-filtering locally.
        /// </summary>
        private async Task OnSearchChanged()
        {
            await LoadConversationsAsync();
        }

        private async Task OnSearchKeyDown(KeyboardEventArgs e)
        {
            if (e.Key == "Enter")
            {
                await LoadConversationsAsync();
            }
        }

        private async Task OnSearchCleared()
        {
            // The term is emptied before reloading so the service call and local filter both run
            // without a search.
            _searchTerm = "";
            await LoadConversationsAsync();
        }
    }
}
