/*
 * Runs the client portal's chat page as an interactive server component that builds all of its UI
 * in code: a filterable conversation list beside the open thread, a composer that can carry vault
 * attachments, and dialogs for raising a query, attaching a document and editing a message. User
 * actions call IChatService and IDocumentVaultService with the user and organization taken from
 * IOrganizationContextService, passing isClientUser: true wherever a call takes that flag.
 * Sending, editing and deleting only call the service. The open thread and the list rows change
 * when the IChatNotifier handlers patch _messagesList and _allConversations. Those handlers are
 * attached in OnInitializedAsync and detached in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using Microsoft.JSInterop;
using GARRORA.Components.Common;
using GARRORA.Data;
using GARRORA.DTOs;
using GARRORA.Services.Organizations;
using GARRORA.Services.Storage;
using GARRORA.Services.Chat;

namespace GARRORA.Components.Pages.Client;

/// <summary>
/// The page answers at /client/chat. The nested InteractiveServerRenderModeAttribute at the end of
/// the class supplies the render-mode attribute, so UI events and notifier callbacks run over the
/// server circuit.
/// </summary>
[Route("/client/chat")]
[ClientChat.InteractiveServerRenderMode]
public class ClientChat : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private GarroraDbContext Db { get; set; } = null!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = null!;
    [Inject] private IDocumentVaultService DocumentVault { get; set; } = null!;
    /// <summary>
    /// Source of the broadcast events handled in the SignalR region. Its callbacks arrive outside
    /// the renderer's context, so every handler wraps its work in InvokeAsync.
    /// </summary>
    [Inject] private IChatNotifier ChatNotifier { get; set; } = null!;
    [Inject] private IChatService ChatService { get; set; } = null!;

    /// <summary>
    /// Starts as true so the first render shows the spinner rather than the "No Discussions"
    /// placeholder. Without it, that placeholder would show before OnInitializedAsync has loaded
    /// anything.
    /// </summary>
    private bool _isLoadingConversations = true;
    private bool _isLoadingMessages = false;
    /// <summary>
    /// Stays false until OnAfterRenderAsync asks the browser. It decides which pane is hidden,
    /// whether the back button appears, and whether LoadConversationsAsync auto-selects a thread.
    /// </summary>
    private bool _isMobileView = false;

    /// <summary>
    /// Holds what the service returned for the current _searchTerm. The list renders
    /// _filteredConversations, which ApplyFilters rebuilds from this list, so every change here
    /// must be followed by ApplyFilters or the visible rows go stale.
    /// </summary>
    private List<ConversationListItemDto> _allConversations = new();
    private List<ConversationListItemDto> _filteredConversations = new();
    /// <summary>
    /// Null means no thread is open. The notifier handlers compare incoming conversation ids
    /// against it to decide whether the open thread must change.
    /// </summary>
    private Guid? _selectedConversationId;

    /// <summary>
    /// Together with _messagesList, this describes the open thread. SelectConversationAsync
    /// replaces both, and both are reset when loading fails.
    /// </summary>
    private ConversationDetailsDto? _activeConversationDetails;
    private List<MessageDto> _messagesList = new();

    // Filters state
    private string _searchTerm = "";
    /// <summary>
    /// Holds one of the three chip keys: "ALL", "JOB_CONTEXT" or "CLIENT_GENERAL". ApplyFilters
    /// treats "ALL" as matching every row.
    /// </summary>
    private string _contextFilter = "ALL";

    // Composer state
    private string _composedMessage = "";
    /// <summary>
    /// Assigned by the reference capture in RenderComposer, so it exists only after a thread has
    /// rendered its composer. That composer is the only place SendMessageAsync is triggered from.
    /// </summary>
    private MudTextField<string> _composerField = null!;
    /// <summary>
    /// Documents picked from the vault for the next message. SendMessageAsync sends their Ids and
    /// then empties the list. SelectConversationAsync also empties it, so picks never carry over
    /// into another thread.
    /// </summary>
    private List<DocumentItemDto> _pendingAttachmentDocs = new();

    // New Query Dialog state
    private bool _showNewQueryModal = false;
    private string _newQueryTitle = "";
    /// <summary>
    /// Stays null unless the user types in the initial-message field. It is passed unchanged as
    /// CreateConversationRequest.InitialMessage.
    /// </summary>
    private string? _newQueryInitialMessage = null;

    // Attach Document state
    private bool _showAttachVaultModal = false;
    /// <summary>
    /// Refilled from the vault each time OpenAttachVaultDocModal succeeds. The attach dialog lists
    /// exactly these items.
    /// </summary>
    private List<DocumentItemDto> _availableVaultDocs = new();

    // Message Edit state
    private bool _showEditModal = false;
    /// <summary>
    /// The MessageDto whose Id ExecuteEditMessageAsync saves against. _editContent holds the edited
    /// text, starting from that message's Content.
    /// </summary>
    private MessageDto? _editingMessage;
    private string _editContent = "";

    #region Layout

    /// <summary>
    /// Builds the page by hand with RenderTreeBuilder. The number passed to each Open or Add call
    /// is a sequence number that Blazor uses to diff renders, so each source position must keep its
    /// own constant value. Output order is the page title, the header with its Refresh and New
    /// Filing Query buttons, the two-pane paper, and then the three dialogs. The dialogs sit
    /// outside the paper and are always emitted, shown or hidden only through their Visible
    /// parameters.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Filing & Advisor Chat | Client Portal");
        }));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Statutory Filing & Advisor Chat");
        builder.AddComponentParameter(6, "Subtitle", "Direct collaboration with your CA firm, filing query resolutions, and encrypted document attachments.");
        builder.AddComponentParameter(7, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M21 6h-2v9H6v2c0 .55.45 1 1 1h11l4 4V7c0-.55-.45-1-1-1zm-4 6V3c0-.55-.45-1-1-1H3c-.55 0-1 .45-1 1v14l4-4h10c.55 0 1-.45 1-1z\"/>");
        // Shows the context's FinancialYearCode. When CurrentContext or that code is null, the
        // fixed literal is shown instead.
        builder.AddComponentParameter(8, "BadgeText", OrgContext.CurrentContext?.FinancialYearCode ?? "FY 2025-26");
        builder.AddAttribute(9, "ActionContent", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(10);
            actions.AddComponentParameter(11, "Variant", Variant.Outlined);
            actions.AddComponentParameter(12, "Color", Color.Secondary);
            actions.AddComponentParameter(13, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>");
            actions.AddComponentParameter(14, "Size", Size.Small);
            // Refresh reloads the list with the current _searchTerm and re-applies the chip
            // filter. It does not reload the open thread's messages.
            actions.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadConversationsAsync));
            actions.AddComponentParameter(16, "Class", "font-weight-medium");
            actions.AddAttribute(17, "ChildContent", (RenderFragment)(content => content.AddContent(18, "Refresh")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(20);
            actions.AddComponentParameter(21, "Variant", Variant.Filled);
            actions.AddComponentParameter(22, "Color", Color.Primary);
            actions.AddComponentParameter(23, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21.99 4c0-1.1-.89-2-1.99-2H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h14l4 4-.01-18zM17 11h-4v4h-2v-4H7V9h4V5h2v4h4v2z\"/>");
            actions.AddComponentParameter(24, "Size", Size.Small);
            // Opens the dialog through OpenNewQueryModal, which first clears the title and initial
            // message left over from the previous use.
            actions.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNewQueryModal));
            actions.AddComponentParameter(26, "Class", "font-weight-bold");
            actions.AddAttribute(27, "ChildContent", (RenderFragment)(content => content.AddContent(28, "New Filing Query")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(30);
        builder.AddComponentParameter(31, "Elevation", 0);
        builder.AddComponentParameter(32, "Class", "rounded-lg border overflow-hidden");
        // The paper's height is the viewport height minus 220px but never less than 580px.
        // display:flex lays the conversation pane and the thread pane side by side.
        builder.AddComponentParameter(33, "Style", "border-color: #E2E8F0; background-color: #FFFFFF; height: calc(100vh - 220px); min-height: 580px; display: flex;");
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(paper =>
        {
            RenderConversationPane(paper);
            RenderThreadPane(paper);
        }));
        builder.CloseComponent();

        // These dialogs are emitted on every render, whether or not they are visible.
        RenderNewQueryDialog(builder);
        RenderAttachVaultDialog(builder);
        RenderEditDialog(builder);
    }

    /// <summary>
    /// On mobile, once a conversation is selected, the pane gets d-none so that only the thread
    /// shows. Otherwise it is a column that is full width on mobile and 360px wide on desktop.
    /// </summary>
    private void RenderConversationPane(RenderTreeBuilder builder)
    {
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", _selectedConversationId.HasValue && _isMobileView ? "d-none" : "d-flex flex-column");
        builder.AddAttribute(37, "style", "width: " + (_isMobileView ? "100%" : "360px") + "; min-width: 300px; border-right: 1px solid #E2E8F0; background-color: #FAFAFA;");

        // Search and context filters
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "pa-3 border-b");
        builder.AddAttribute(40, "style", "background-color: #FFFFFF; border-color: #E2E8F0;");

        // With Immediate false, ValueChanged updates _searchTerm when the field loses focus rather
        // than on each keystroke. Blur and Enter both reload the list through the service, and the
        // clear button empties _searchTerm itself before reloading.
        builder.OpenComponent<MudTextField<string>>(41);
        builder.AddComponentParameter(42, "Placeholder", "Search conversations...");
        builder.AddComponentParameter(43, "Adornment", Adornment.Start);
        builder.AddComponentParameter(44, "AdornmentIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>");
        builder.AddComponentParameter(45, "Immediate", false);
        builder.AddComponentParameter(46, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnSearchChanged));
        builder.AddComponentParameter(47, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKeyDown));
        builder.AddComponentParameter(48, "Variant", Variant.Outlined);
        builder.AddComponentParameter(49, "Margin", Margin.Dense);
        builder.AddComponentParameter(50, "Clearable", true);
        builder.AddComponentParameter(51, "OnClearButtonClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSearchCleared));
        builder.AddComponentParameter(52, "Class", "mb-2");
        builder.AddComponentParameter(53, "Value", _searchTerm);
        builder.AddComponentParameter(54, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _searchTerm = value));
        builder.CloseComponent();

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "d-flex align-center gap-1 overflow-x-auto");
        builder.AddAttribute(58, "style", "scrollbar-width: none;");
        // Each chip passes its own key. Clicking a chip filters the rows already loaded and makes
        // no service call.
        RenderFilterChip(builder, "ALL", "All Discussions");
        RenderFilterChip(builder, "JOB_CONTEXT", "Filing Jobs");
        RenderFilterChip(builder, "CLIENT_GENERAL", "Advisory Channels");
        builder.CloseElement();

        builder.CloseElement();

        // Conversation list
        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "flex-grow-1 overflow-y-auto");
        // The pane has three states: a spinner while loading, a placeholder when the filtered list
        // is empty, and the rows otherwise. The placeholder also appears when conversations exist
        // but none match the active chip.
        if (_isLoadingConversations)
        {
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "d-flex flex-column align-center justify-center pa-8");
            builder.OpenComponent<MudProgressCircular>(90);
            builder.AddComponentParameter(91, "Size", Size.Small);
            builder.AddComponentParameter(92, "Indeterminate", true);
            builder.AddComponentParameter(93, "Color", Color.Primary);
            builder.AddComponentParameter(94, "Class", "mb-2");
            builder.CloseComponent();
            builder.OpenComponent<MudText>(96);
            builder.AddComponentParameter(97, "Typo", Typo.caption);
            builder.AddComponentParameter(98, "Color", Color.Secondary);
            builder.AddAttribute(99, "ChildContent", (RenderFragment)(content => content.AddContent(100, "Loading discussions...")));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (!_filteredConversations.Any())
        {
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "pa-8 text-center");
            builder.OpenComponent<MudIcon>(103);
            builder.AddComponentParameter(104, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 2H4c-1.1 0-2 .9-2 2v18l4-4h14c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm0 14H6l-2 2V4h16v12z\"/>");
            builder.AddComponentParameter(105, "Size", Size.Large);
            builder.AddComponentParameter(106, "Color", Color.Secondary);
            builder.AddComponentParameter(107, "Class", "mb-2");
            builder.CloseComponent();
            builder.OpenComponent<MudText>(109);
            builder.AddComponentParameter(110, "Typo", Typo.body2);
            builder.AddComponentParameter(111, "Class", "font-weight-bold");
            builder.AddAttribute(112, "ChildContent", (RenderFragment)(content => content.AddContent(113, "No Discussions")));
            builder.CloseComponent();
            builder.OpenComponent<MudText>(115);
            builder.AddComponentParameter(116, "Typo", Typo.caption);
            builder.AddComponentParameter(117, "Color", Color.Secondary);
            builder.AddAttribute(118, "ChildContent", (RenderFragment)(content => content.AddContent(119, "You do not have any open queries or chat threads.")));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<MudList<ConversationListItemDto>>(120);
            builder.AddComponentParameter(121, "ReadOnly", false);
            builder.AddComponentParameter(122, "Dense", true);
            builder.AddComponentParameter(123, "Class", "pa-0");
            builder.AddAttribute(124, "ChildContent", (RenderFragment)(list =>
            {
                // Where keeps the order the service returned, so rows appear in that order. The
                // rows carry no key, so Blazor matches them to earlier renders by position.
                foreach (var conv in _filteredConversations)
                {
                    RenderConversationRow(list, conv);
                }
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// A chip counts as active when its key equals _contextFilter. The lambda captures filter, so
    /// each chip sets its own key through SetContextFilter.
    /// </summary>
    private void RenderFilterChip(RenderTreeBuilder builder, string filter, string label)
    {
        var isActive = _contextFilter == filter;
        builder.OpenComponent<MudChip<string>>(59);
        builder.AddComponentParameter(60, "Size", Size.Small);
        builder.AddComponentParameter(61, "Color", isActive ? Color.Primary : Color.Default);
        builder.AddComponentParameter(62, "Variant", isActive ? Variant.Filled : Variant.Outlined);
        builder.AddComponentParameter(63, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetContextFilter(filter)));
        builder.AddComponentParameter(64, "Style", "font-size: 11px;");
        builder.AddAttribute(65, "ChildContent", (RenderFragment)(content => content.AddContent(66, label)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders one clickable row. The selected row gets a blue left border. The avatar colour, icon
    /// and badge all come from the ContextType helpers at the end of the class.
    /// </summary>
    private void RenderConversationRow(RenderTreeBuilder builder, ConversationListItemDto conv)
    {
        var isSelected = _selectedConversationId == conv.Id;

        builder.OpenElement(125, "div");
        // Each row's lambda captures its own conv.Id. Clicking the row that is already selected
        // runs SelectConversationAsync again, which reloads that thread and clears the composer.
        builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectConversationAsync(conv.Id)));
        builder.AddAttribute(127, "class", "pa-3 border-b d-flex align-start gap-2 cursor-pointer transition-all");
        builder.AddAttribute(128, "style", (isSelected ? "background-color: #EFF6FF; border-left: 4px solid #2563EB;" : "background-color: #FFFFFF;") + "; border-color: #F1F5F9;");

        builder.OpenComponent<MudAvatar>(129);
        builder.AddComponentParameter(130, "Color", GetContextAvatarColor(conv.ContextType));
        builder.AddComponentParameter(131, "Size", Size.Medium);
        builder.AddComponentParameter(132, "Variant", Variant.Filled);
        builder.AddAttribute(133, "ChildContent", (RenderFragment)(avatar =>
        {
            avatar.OpenComponent<MudIcon>(134);
            avatar.AddComponentParameter(135, "Icon", GetContextIcon(conv.ContextType));
            avatar.AddComponentParameter(136, "Size", Size.Small);
            avatar.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(138, "div");
        builder.AddAttribute(139, "class", "flex-grow-1 overflow-hidden");

        builder.OpenElement(140, "div");
        builder.AddAttribute(141, "class", "d-flex align-center justify-space-between gap-1");
        builder.OpenElement(142, "div");
        builder.AddAttribute(143, "class", "font-weight-bold text-truncate");
        builder.AddAttribute(144, "style", "font-size: 13.5px; color: #1E293B;");
        builder.AddAttribute(145, "title", conv.Title);
        builder.AddContent(146, conv.Title);
        builder.CloseElement();
        // The time is shown only when LastMessageAt has a value, formatted by FormatTime.
        if (conv.LastMessageAt.HasValue)
        {
            builder.OpenElement(147, "span");
            builder.AddAttribute(148, "class", "text-muted");
            builder.AddAttribute(149, "style", "font-size: 10.5px; white-space: nowrap;");
            builder.AddContent(150, FormatTime(conv.LastMessageAt.Value));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(152, "div");
        builder.AddAttribute(153, "class", "d-flex align-center gap-1 mt-1");
        builder.OpenElement(154, "span");
        builder.AddAttribute(155, "class", "badge " + GetContextBadgeClass(conv.ContextType));
        builder.AddAttribute(156, "style", "font-size: 9.5px; padding: 1px 5px;");
        builder.AddContent(157, FormatContextType(conv.ContextType));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(159, "div");
        builder.AddAttribute(160, "class", "d-flex align-center justify-space-between mt-1");
        builder.OpenElement(161, "div");
        builder.AddAttribute(162, "class", "text-muted text-truncate");
        builder.AddAttribute(163, "style", "font-size: 12px; max-width: 200px;");
        // A null or whitespace snippet is shown as "No messages yet".
        builder.AddContent(164, string.IsNullOrWhiteSpace(conv.LastMessageSnippet) ? "No messages yet" : conv.LastMessageSnippet);
        builder.CloseElement();
        // The badge appears only for counts above zero. HandleMessageReceived raises the count,
        // while SelectConversationAsync and HandleConversationRead set it back to 0.
        if (conv.UnreadCount > 0)
        {
            builder.OpenComponent<MudChip<string>>(165);
            builder.AddComponentParameter(166, "Color", Color.Error);
            builder.AddComponentParameter(167, "Size", Size.Small);
            builder.AddComponentParameter(168, "Variant", Variant.Filled);
            builder.AddComponentParameter(169, "Style", "height: 18px; font-size: 10px; font-weight: 700; padding: 0 6px;");
            builder.AddAttribute(170, "ChildContent", (RenderFragment)(content => content.AddContent(171, conv.UnreadCount)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Mirrors the conversation pane: on mobile with nothing selected this pane is hidden. The
    /// placeholder shows whenever either the id or the details are null, which includes a selected
    /// thread whose load failed and cleared the details.
    /// </summary>
    private void RenderThreadPane(RenderTreeBuilder builder)
    {
        builder.OpenElement(173, "div");
        builder.AddAttribute(174, "class", !_selectedConversationId.HasValue && _isMobileView ? "d-none" : "d-flex flex-column flex-grow-1");
        builder.AddAttribute(175, "style", "background-color: #FFFFFF; height: 100%;");

        if (_selectedConversationId == null || _activeConversationDetails == null)
        {
            builder.OpenElement(176, "div");
            builder.AddAttribute(177, "class", "d-flex flex-column align-center justify-center h-100 pa-12 text-center");
            builder.AddAttribute(178, "style", "background-color: #F8FAFC;");
            builder.OpenComponent<MudIcon>(179);
            builder.AddComponentParameter(180, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M21 6h-2v9H6v2c0 .55.45 1 1 1h11l4 4V7c0-.55-.45-1-1-1zm-4 6V3c0-.55-.45-1-1-1H3c-.55 0-1 .45-1 1v14l4-4h10c.55 0 1-.45 1-1z\"/>");
            builder.AddComponentParameter(181, "Size", Size.Large);
            builder.AddComponentParameter(182, "Color", Color.Primary);
            builder.AddComponentParameter(183, "Style", "font-size: 64px; opacity: 0.6;");
            builder.AddComponentParameter(184, "Class", "mb-3");
            builder.CloseComponent();
            builder.OpenComponent<MudText>(186);
            builder.AddComponentParameter(187, "Typo", Typo.h6);
            builder.AddComponentParameter(188, "Class", "font-weight-bold");
            builder.AddComponentParameter(189, "Style", "color: #334155;");
            builder.AddAttribute(190, "ChildContent", (RenderFragment)(content => content.AddContent(191, "Select a Discussion")));
            builder.CloseComponent();
            builder.OpenComponent<MudText>(193);
            builder.AddComponentParameter(194, "Typo", Typo.body2);
            builder.AddComponentParameter(195, "Color", Color.Secondary);
            builder.AddComponentParameter(196, "Style", "max-width: 400px;");
            builder.AddComponentParameter(197, "Class", "mt-1");
            builder.AddAttribute(198, "ChildContent", (RenderFragment)(content => content.AddContent(199, "Select an ongoing filing thread or raise a new query with your chartered accountant.")));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            // Header, message list and composer are rendered in that order inside one column, so
            // the composer sits below the scrolling message list.
            RenderThreadHeader(builder, _activeConversationDetails);
            RenderMessages(builder);
            RenderComposer(builder);
        }

        builder.CloseElement();
    }

    private void RenderThreadHeader(RenderTreeBuilder builder, ConversationDetailsDto details)
    {
        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "pa-3 px-4 border-b d-flex align-center justify-space-between");
        builder.AddAttribute(202, "style", "background-color: #FFFFFF; border-color: #E2E8F0; min-height: 60px;");
        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "class", "d-flex align-center gap-2 overflow-hidden");

        // The back button is rendered only on mobile, because on desktop the list is always
        // visible beside the thread.
        if (_isMobileView)
        {
            builder.OpenComponent<MudIconButton>(205);
            builder.AddComponentParameter(206, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>");
            builder.AddComponentParameter(207, "Size", Size.Small);
            builder.AddComponentParameter(208, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseConversationOnMobile));
            builder.AddAttribute(209, "aria-label", "Back to discussions");
            builder.CloseComponent();
        }

        builder.OpenComponent<MudAvatar>(210);
        builder.AddComponentParameter(211, "Color", GetContextAvatarColor(details.ContextType));
        builder.AddComponentParameter(212, "Size", Size.Medium);
        builder.AddComponentParameter(213, "Variant", Variant.Filled);
        builder.AddAttribute(214, "ChildContent", (RenderFragment)(avatar =>
        {
            avatar.OpenComponent<MudIcon>(215);
            avatar.AddComponentParameter(216, "Icon", GetContextIcon(details.ContextType));
            avatar.AddComponentParameter(217, "Size", Size.Small);
            avatar.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(219, "div");
        builder.AddAttribute(220, "class", "overflow-hidden");
        builder.OpenElement(221, "div");
        builder.AddAttribute(222, "class", "font-weight-bold text-truncate");
        builder.AddAttribute(223, "style", "font-size: 15px; color: #0F172A;");
        builder.AddContent(224, details.Title);
        builder.CloseElement();
        builder.OpenElement(226, "div");
        builder.AddAttribute(227, "class", "d-flex align-center gap-2");
        builder.AddAttribute(228, "style", "font-size: 11.5px; color: #64748B;");
        builder.OpenElement(229, "span");
        builder.AddContent(230, FormatContextType(details.ContextType));
        builder.CloseElement();
        builder.OpenElement(232, "span");
        builder.AddContent(233, "• ");
        // The participant count is details.Members.Count as loaded by SelectConversationAsync. The
        // notifier handlers do not refresh it.
        builder.AddContent(234, details.Members.Count);
        builder.AddContent(235, " participants");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderMessages(RenderTreeBuilder builder)
    {
        builder.OpenElement(236, "div");
        builder.AddAttribute(237, "id", "client-chat-messages-container");
        builder.AddAttribute(238, "class", "flex-grow-1 pa-4 overflow-y-auto d-flex flex-column gap-3");
        builder.AddAttribute(239, "style", "background-color: #F8FAFC;");

        // The list has three states: a spinner while loading, an empty-thread prompt when there
        // are no messages, and otherwise each message in _messagesList order. New broadcasts are
        // appended at the end of that list.
        if (_isLoadingMessages)
        {
            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "d-flex align-center justify-center pa-8");
            builder.OpenComponent<MudProgressCircular>(242);
            builder.AddComponentParameter(243, "Size", Size.Medium);
            builder.AddComponentParameter(244, "Indeterminate", true);
            builder.AddComponentParameter(245, "Color", Color.Primary);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (!_messagesList.Any())
        {
            builder.OpenElement(246, "div");
            builder.AddAttribute(247, "class", "text-center pa-12 text-muted");
            builder.OpenComponent<MudIcon>(248);
            builder.AddComponentParameter(249, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M21 6h-2v9H6v2c0 .55.45 1 1 1h11l4 4V7c0-.55-.45-1-1-1zm-4 6V3c0-.55-.45-1-1-1H3c-.55 0-1 .45-1 1v14l4-4h10c.55 0 1-.45 1-1z\"/>");
            builder.AddComponentParameter(250, "Size", Size.Large);
            builder.AddComponentParameter(251, "Class", "mb-2");
            builder.CloseComponent();
            builder.AddMarkupContent(253, "<div>No messages posted yet. Start the conversation below.</div>");
            builder.CloseElement();
        }
        else
        {
            foreach (var msg in _messagesList)
            {
                RenderMessage(builder, msg);
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// IsCurrentSender decides the side and colours of the bubble, and whether the edit/delete menu
    /// and read ticks appear. The notifier handlers force it to false for messages sent by other
    /// users.
    /// </summary>
    private void RenderMessage(RenderTreeBuilder builder, MessageDto msg)
    {
        var isMine = msg.IsCurrentSender;

        builder.OpenElement(254, "div");
        builder.AddAttribute(255, "class", "d-flex " + (isMine ? "justify-end" : "justify-start"));
        builder.OpenElement(256, "div");
        builder.AddAttribute(257, "class", "d-flex flex-column " + (isMine ? "align-end" : "align-start"));
        builder.AddAttribute(258, "style", "max-width: 75%;");

        // Sender line
        builder.OpenElement(259, "div");
        builder.AddAttribute(260, "class", "d-flex align-center gap-1 mb-1 px-1");
        builder.AddAttribute(261, "style", "font-size: 11px; color: #64748B;");
        builder.OpenElement(262, "span");
        builder.AddAttribute(263, "class", "font-weight-bold");
        builder.AddContent(264, msg.SenderUserName);
        builder.CloseElement();
        // The role is shown in parentheses only when it is non-empty. The handlers set it to null
        // for other users' broadcast messages, so it is omitted on those.
        if (!string.IsNullOrWhiteSpace(msg.SenderRoleName))
        {
            builder.OpenElement(265, "span");
            builder.AddContent(266, "(");
            builder.AddContent(267, msg.SenderRoleName);
            builder.AddContent(268, ")");
            builder.CloseElement();
        }
        builder.OpenElement(269, "span");
        builder.AddContent(270, "• ");
        // CreatedAt is written as a 12-hour clock with AM/PM, and its DateTimeKind is not
        // converted.
        builder.AddContent(271, msg.CreatedAt.ToString("hh:mm tt"));
        builder.CloseElement();
        if (msg.IsEdited)
        {
            builder.AddMarkupContent(272, "<span class=\"text-muted\">(edited)</span>");
        }
        builder.CloseElement();

        // Bubble
        builder.OpenElement(274, "div");
        builder.AddAttribute(275, "class", "pa-3 rounded-lg shadow-xs");
        builder.AddAttribute(276, "style", isMine ? "background-color: #2563EB; color: #FFFFFF;" : "background-color: #FFFFFF; color: #1E293B; border: 1px solid #E2E8F0;");
        builder.OpenElement(277, "div");
        builder.AddAttribute(278, "style", "font-size: 13.5px; white-space: pre-wrap; word-break: break-word;");
        // AddContent writes the string as encoded text, so message content never renders as HTML.
        // pre-wrap keeps the line breaks typed with Shift+Enter.
        builder.AddContent(279, msg.Content);
        builder.CloseElement();
        if (msg.Attachments.Any())
        {
            builder.OpenElement(280, "div");
            builder.AddAttribute(281, "class", "d-flex flex-column gap-1 mt-2");
            foreach (var att in msg.Attachments)
            {
                builder.OpenElement(282, "div");
                builder.AddAttribute(283, "class", "pa-2 rounded d-flex align-center justify-space-between gap-2");
                builder.AddAttribute(284, "style", isMine ? "background-color: rgba(255,255,255,0.15);" : "background-color: #F1F5F9; border: 1px solid #E2E8F0;");
                builder.OpenElement(285, "div");
                builder.AddAttribute(286, "class", "d-flex align-center gap-2 overflow-hidden");
                builder.OpenComponent<MudIcon>(287);
                builder.AddComponentParameter(288, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16.5 6v11.5c0 2.21-1.79 4-4 4s-4-1.79-4-4V5c0-1.38 1.12-2.5 2.5-2.5s2.5 1.12 2.5 2.5v10.5c0 .55-.45 1-1 1s-1-.45-1-1V6H10v9.5c0 1.38 1.12 2.5 2.5 2.5s2.5-1.12 2.5-2.5V5c0-2.21-1.79-4-4-4S7 2.79 7 5v12.5c0 3.04 2.46 5.5 5.5 5.5s5.5-2.46 5.5-5.5V6h-1.5z\"/>");
                builder.AddComponentParameter(289, "Size", Size.Small);
                builder.CloseComponent();
                builder.OpenElement(291, "div");
                builder.AddAttribute(292, "class", "text-truncate font-weight-medium");
                builder.AddAttribute(293, "style", "font-size: 12px;");
                builder.AddAttribute(294, "title", att.FileName);
                builder.AddContent(295, att.FileName);
                builder.AddContent(296, " (");
                builder.AddContent(297, att.FormattedSize);
                builder.AddContent(298, ")");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenComponent<MudIconButton>(300);
                builder.AddComponentParameter(301, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>");
                builder.AddComponentParameter(302, "Size", Size.Small);
                builder.AddComponentParameter(303, "Color", isMine ? Color.Surface : Color.Primary);
                // The lambda captures att, so each button downloads its own DocumentId under its
                // own FileName.
                builder.AddComponentParameter(304, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadAttachmentAsync(att.DocumentId, att.FileName)));
                builder.AddAttribute(305, "aria-label", "Download attachment");
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Actions and read state
        builder.OpenElement(307, "div");
        builder.AddAttribute(308, "class", "d-flex align-center gap-2 mt-1 px-1");
        builder.AddAttribute(309, "style", "font-size: 11px;");
        // Only the viewer's own messages get the action menu and the delivery ticks.
        if (isMine)
        {
            builder.OpenComponent<MudMenu>(310);
            builder.AddComponentParameter(311, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 10c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2zm12 0c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2zm-6 0c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2z\"/>");
            builder.AddComponentParameter(312, "Size", Size.Small);
            builder.AddComponentParameter(313, "Dense", true);
            builder.AddAttribute(314, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<MudMenuItem>(315);
                menu.AddComponentParameter(316, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>");
                // Passes the MessageDto instance that was in _messagesList at render time. The
                // dialog's starting text is copied from it.
                menu.AddComponentParameter(317, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditMessageModal(msg)));
                menu.AddAttribute(318, "ChildContent", (RenderFragment)(content => content.AddContent(319, "Edit")));
                menu.CloseComponent();

                menu.OpenComponent<MudMenuItem>(321);
                menu.AddComponentParameter(322, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>");
                menu.AddComponentParameter(323, "IconColor", Color.Error);
                // Deletes at once, with no confirmation. The message leaves the thread only when
                // HandleMessageDeleted runs for the matching broadcast.
                menu.AddComponentParameter(324, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteMessageAsync(msg.Id)));
                menu.AddAttribute(325, "ChildContent", (RenderFragment)(content => content.AddContent(326, "Delete")));
                menu.CloseComponent();
            }));
            builder.CloseComponent();

            // A double tick appears when ReadReceipts holds more than one entry. For example, one
            // entry shows the grey Sent tick, while two entries show the blue "Read by
            // participants" tick.
            if (msg.ReadReceipts.Count > 1)
            {
                builder.OpenComponent<MudIcon>(327);
                builder.AddComponentParameter(328, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18 7l-1.41-1.41-6.34 6.34 1.41 1.41L18 7zm4.24-1.41L11.66 16.17 7.48 12l-1.41 1.41L11.66 19l12-12-1.42-1.41zM.41 13.41L6 19l1.41-1.41L1.83 12 .41 13.41z\"/>");
                builder.AddComponentParameter(329, "Size", Size.Small);
                builder.AddComponentParameter(330, "Color", Color.Primary);
                builder.AddComponentParameter(331, "Title", "Read by participants");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudIcon>(332);
                builder.AddComponentParameter(333, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.2L4.8 12l-1.4 1.4L9 19 21 7l-1.4-1.4L9 16.2z\"/>");
                builder.AddComponentParameter(334, "Size", Size.Small);
                builder.AddComponentParameter(335, "Style", "color: #94A3B8;");
                builder.AddComponentParameter(336, "Title", "Sent");
                builder.CloseComponent();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The composer has three parts: pending attachment chips, the attach button, and a multi-line
    /// field with a Send button. It is rendered only while a thread is open.
    /// </summary>
    private void RenderComposer(RenderTreeBuilder builder)
    {
        builder.OpenElement(337, "div");
        builder.AddAttribute(338, "class", "pa-3 border-t");
        builder.AddAttribute(339, "style", "background-color: #FFFFFF; border-color: #E2E8F0;");

        if (_pendingAttachmentDocs.Any())
        {
            builder.OpenElement(340, "div");
            builder.AddAttribute(341, "class", "d-flex align-center gap-2 mb-2 flex-wrap");
            foreach (var doc in _pendingAttachmentDocs)
            {
                builder.OpenComponent<MudChip<string>>(342);
                builder.AddComponentParameter(343, "Color", Color.Primary);
                builder.AddComponentParameter(344, "Size", Size.Small);
                // Closing a chip removes that document from the pending list by Id. The vault
                // document itself is untouched.
                builder.AddComponentParameter(345, "OnClose", EventCallback.Factory.Create<MudChip<string>>(this, () => RemovePendingAttachment(doc.Id)));
                builder.AddAttribute(346, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(347, doc.FileName);
                    content.AddContent(348, " (");
                    content.AddContent(349, doc.FormattedSize);
                    content.AddContent(350, ")");
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        builder.OpenElement(351, "div");
        builder.AddAttribute(352, "class", "d-flex align-end gap-2");

        builder.OpenComponent<MudIconButton>(353);
        builder.AddComponentParameter(354, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16.5 6v11.5c0 2.21-1.79 4-4 4s-4-1.79-4-4V5c0-1.38 1.12-2.5 2.5-2.5s2.5 1.12 2.5 2.5v10.5c0 .55-.45 1-1 1s-1-.45-1-1V6H10v9.5c0 1.38 1.12 2.5 2.5 2.5s2.5-1.12 2.5-2.5V5c0-2.21-1.79-4-4-4S7 2.79 7 5v12.5c0 3.04 2.46 5.5 5.5 5.5s5.5-2.46 5.5-5.5V6h-1.5z\"/>");
        builder.AddComponentParameter(355, "Color", Color.Default);
        // Opens the attach dialog only after the vault fetch succeeds. A failure shows a snackbar
        // and leaves the dialog closed.
        builder.AddComponentParameter(356, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAttachVaultDocModal));
        builder.AddAttribute(357, "aria-label", "Attach document");
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(359);
        builder.AddComponentParameter(360, "Placeholder", "Type your message to the CA team... (Shift+Enter for newline)");
        builder.AddComponentParameter(361, "Lines", 2);
        builder.AddComponentParameter(362, "MaxLines", 4);
        builder.AddComponentParameter(363, "Variant", Variant.Outlined);
        builder.AddComponentParameter(364, "Margin", Margin.Dense);
        builder.AddComponentParameter(365, "Class", "flex-grow-1");
        // Enter is handled on key up, after the text field has sent its text; Immediate keeps
        // _composedMessage current for the Send button.
        builder.AddComponentParameter(366, "OnKeyUp", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnComposerKeyDown));
        builder.AddComponentParameter(367, "Value", _composedMessage);
        builder.AddComponentParameter(368, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _composedMessage = value));
        builder.AddComponentParameter(369, "Immediate", true);
        // Captures the field instance on each render so that SendMessageAsync can call Clear on
        // it.
        builder.AddComponentReferenceCapture(358, field => _composerField = (MudTextField<string>)field);
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(370);
        builder.AddComponentParameter(371, "Variant", Variant.Filled);
        builder.AddComponentParameter(372, "Color", Color.Primary);
        builder.AddComponentParameter(373, "EndIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2.01 21L23 12 2.01 3 2 10l15 2-15 2z\"/>");
        builder.AddComponentParameter(374, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SendMessageAsync));
        // Send is disabled only when the text is blank and nothing is attached. For example,
        // whitespace plus one pending document leaves it enabled, and an empty-text message with
        // that attachment is sent.
        builder.AddComponentParameter(375, "Disabled", string.IsNullOrWhiteSpace(_composedMessage) && !_pendingAttachmentDocs.Any());
        builder.AddComponentParameter(376, "Style", "height: 52px; padding: 0 20px;");
        builder.AddAttribute(377, "ChildContent", (RenderFragment)(content => content.AddContent(378, "Send")));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderNewQueryDialog(RenderTreeBuilder builder)
    {
        // The dialog stays in the render tree; Visible opens and closes it (an inline dialog
        // removed from the tree stays open).
        builder.OpenComponent<MudDialog>(379);
        builder.AddComponentParameter(380, "Options", new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        builder.AddComponentParameter(381, "Visible", _showNewQueryModal);
        builder.AddComponentParameter(382, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _showNewQueryModal = value));
        builder.AddAttribute(383, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(384, "div");
            title.AddAttribute(385, "class", "d-flex align-center gap-2");
            title.OpenComponent<MudIcon>(386);
            title.AddComponentParameter(387, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21.99 4c0-1.1-.89-2-1.99-2H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h14l4 4-.01-18zM17 11h-4v4h-2v-4H7V9h4V5h2v4h4v2z\"/>");
            title.AddComponentParameter(388, "Color", Color.Primary);
            title.CloseComponent();
            title.OpenComponent<MudText>(390);
            title.AddComponentParameter(391, "Typo", Typo.h6);
            title.AddAttribute(392, "ChildContent", (RenderFragment)(content => content.AddContent(393, "Raise Query with CA Firm")));
            title.CloseComponent();
            title.CloseElement();
        }));
        builder.AddAttribute(394, "DialogContent", (RenderFragment)(body =>
        {
            body.OpenElement(395, "div");
            body.AddAttribute(396, "class", "d-flex flex-column gap-3");

            body.OpenComponent<MudTextField<string>>(397);
            body.AddComponentParameter(398, "Label", "Query Subject");
            body.AddComponentParameter(399, "Placeholder", "e.g. Question on TDS deduction for Oct services");
            body.AddComponentParameter(400, "Variant", Variant.Outlined);
            body.AddComponentParameter(401, "Margin", Margin.Dense);
            body.AddComponentParameter(402, "Required", true);
            // The title field is not Immediate, so _newQueryTitle updates when the field loses
            // focus. The initial-message field is Immediate and tracks each keystroke.
            body.AddComponentParameter(403, "Value", _newQueryTitle);
            body.AddComponentParameter(404, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newQueryTitle = value));
            body.CloseComponent();

            body.OpenComponent<MudTextField<string>>(406);
            body.AddComponentParameter(407, "Label", "Initial Message / Question");
            body.AddComponentParameter(408, "Lines", 3);
            body.AddComponentParameter(409, "Variant", Variant.Outlined);
            body.AddComponentParameter(410, "Margin", Margin.Dense);
            body.AddComponentParameter(411, "Immediate", true);
            body.AddComponentParameter(412, "Value", _newQueryInitialMessage);
            body.AddComponentParameter(413, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newQueryInitialMessage = value));
            body.CloseComponent();

            body.CloseElement();
        }));
        builder.AddAttribute(414, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(415);
            // Cancel only hides the dialog. The typed values stay until OpenNewQueryModal resets
            // them on the next open.
            actions.AddComponentParameter(416, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showNewQueryModal = false));
            actions.AddAttribute(417, "ChildContent", (RenderFragment)(content => content.AddContent(418, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(420);
            actions.AddComponentParameter(421, "Color", Color.Primary);
            actions.AddComponentParameter(422, "Variant", Variant.Filled);
            actions.AddComponentParameter(423, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExecuteCreateQueryAsync));
            actions.AddAttribute(424, "ChildContent", (RenderFragment)(content => content.AddContent(425, "Submit Query")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lists the documents fetched by OpenAttachVaultDocModal. Picking one adds it to the composer
    /// and closes the dialog, so the user attaches one document per opening.
    /// </summary>
    private void RenderAttachVaultDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(426);
        builder.AddComponentParameter(427, "Options", new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        builder.AddComponentParameter(428, "Visible", _showAttachVaultModal);
        builder.AddComponentParameter(429, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _showAttachVaultModal = value));
        builder.AddAttribute(430, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(431, "div");
            title.AddAttribute(432, "class", "d-flex align-center gap-2");
            title.OpenComponent<MudIcon>(433);
            title.AddComponentParameter(434, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 6h-8l-2-2H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm-5 3c1.1 0 2 .9 2 2s-.9 2-2 2-2-.9-2-2 .9-2 2-2zm4 8h-8v-1c0-1.33 2.67-2 4-2s4 .67 4 2v1z\"/>");
            title.AddComponentParameter(435, "Color", Color.Primary);
            title.CloseComponent();
            title.OpenComponent<MudText>(437);
            title.AddComponentParameter(438, "Typo", Typo.h6);
            title.AddAttribute(439, "ChildContent", (RenderFragment)(content => content.AddContent(440, "Attach Document")));
            title.CloseComponent();
            title.CloseElement();
        }));
        builder.AddAttribute(441, "DialogContent", (RenderFragment)(body =>
        {
            body.OpenElement(442, "div");
            body.AddAttribute(443, "class", "d-flex flex-column gap-3");
            body.OpenComponent<MudText>(444);
            body.AddComponentParameter(445, "Typo", Typo.caption);
            body.AddComponentParameter(446, "Color", Color.Secondary);
            body.AddAttribute(447, "ChildContent", (RenderFragment)(content => content.AddContent(448, "Select an uploaded file from your vault repository to share in this thread.")));
            body.CloseComponent();

            if (_availableVaultDocs.Any())
            {
                body.OpenComponent<MudList<DocumentItemDto>>(449);
                body.AddComponentParameter(450, "ReadOnly", false);
                body.AddComponentParameter(451, "Dense", true);
                body.AddComponentParameter(452, "Class", "border rounded-lg");
                body.AddComponentParameter(453, "Style", "max-height: 250px; overflow-y: auto;");
                body.AddAttribute(454, "ChildContent", (RenderFragment)(list =>
                {
                    foreach (var d in _availableVaultDocs)
                    {
                        list.OpenComponent<MudListItem<DocumentItemDto>>(455);
                        // Each item's lambda captures its own DocumentItemDto d.
                        list.AddComponentParameter(456, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectVaultDocForAttachment(d)));
                        list.AddAttribute(457, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenElement(458, "div");
                            item.AddAttribute(459, "class", "d-flex align-center justify-space-between w-100");
                            item.OpenElement(460, "div");
                            item.AddAttribute(461, "class", "d-flex align-center gap-2");
                            item.OpenComponent<MudIcon>(462);
                            item.AddComponentParameter(463, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 2c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6H6zm7 7V3.5L18.5 9H13z\"/>");
                            item.AddComponentParameter(464, "Size", Size.Small);
                            item.AddComponentParameter(465, "Color", Color.Primary);
                            item.CloseComponent();
                            item.OpenElement(467, "span");
                            item.AddAttribute(468, "style", "font-size: 13px;");
                            item.AddContent(469, d.FileName);
                            item.CloseElement();
                            item.CloseElement();
                            item.OpenElement(471, "span");
                            item.AddAttribute(472, "class", "text-muted");
                            item.AddAttribute(473, "style", "font-size: 11px;");
                            item.AddContent(474, d.FormattedSize);
                            item.CloseElement();
                            item.CloseElement();
                        }));
                        list.CloseComponent();
                    }
                }));
                body.CloseComponent();
            }
            else
            {
                // Shown when the fetch returned no items, including when the vault holds documents
                // that the filter excludes.
                body.AddMarkupContent(475, "<div class=\"pa-4 text-center text-muted\">No documents available in your vault.</div>");
            }

            body.CloseElement();
        }));
        builder.AddAttribute(476, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(477);
            actions.AddComponentParameter(478, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAttachVaultModal = false));
            actions.AddAttribute(479, "ChildContent", (RenderFragment)(content => content.AddContent(480, "Close")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Passes no Options, so the dialog uses its defaults. Its text field is not Immediate, so
    /// _editContent updates when the field loses focus.
    /// </summary>
    private void RenderEditDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(481);
        builder.AddComponentParameter(482, "Visible", _showEditModal);
        builder.AddComponentParameter(483, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _showEditModal = value));
        builder.AddAttribute(484, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(485);
            title.AddComponentParameter(486, "Typo", Typo.h6);
            title.AddAttribute(487, "ChildContent", (RenderFragment)(content => content.AddContent(488, "Edit Message")));
            title.CloseComponent();
        }));
        builder.AddAttribute(489, "DialogContent", (RenderFragment)(body =>
        {
            body.OpenComponent<MudTextField<string>>(490);
            body.AddComponentParameter(491, "Label", "Message Content");
            body.AddComponentParameter(492, "Lines", 3);
            body.AddComponentParameter(493, "Variant", Variant.Outlined);
            body.AddComponentParameter(494, "Margin", Margin.Dense);
            body.AddComponentParameter(495, "Value", _editContent);
            body.AddComponentParameter(496, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _editContent = value));
            body.CloseComponent();
        }));
        builder.AddAttribute(497, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(498);
            // Cancel leaves _editingMessage set. OpenEditMessageModal overwrites it on the next
            // open, so the stale value is never saved.
            actions.AddComponentParameter(499, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showEditModal = false));
            actions.AddAttribute(500, "ChildContent", (RenderFragment)(content => content.AddContent(501, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(503);
            actions.AddComponentParameter(504, "Color", Color.Primary);
            actions.AddComponentParameter(505, "Variant", Variant.Filled);
            // Saving goes through ExecuteEditMessageAsync, which keeps the dialog open if the edit
            // is blank or the call fails.
            actions.AddComponentParameter(506, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExecuteEditMessageAsync));
            actions.AddAttribute(507, "ChildContent", (RenderFragment)(content => content.AddContent(508, "Save Changes")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    #endregion

    /// <summary>
    /// Requires an authenticated context, attaches the notifier handlers, and then loads the list.
    /// The render mode makes all of this run over the server circuit.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!OrgContext.IsAuthenticated)
        {
            // Redirects and returns before attaching any handlers. Dispose still detaches them,
            // which is a no-op for delegates that were never added.
            Nav.NavigateTo("/login");
            return;
        }

        // Subscribe events
        ChatNotifier.OnMessageBroadcast += HandleMessageReceived;
        // The handlers are attached before the first load, so broadcasts that arrive while it runs
        // are already applied to the lists.
        ChatNotifier.OnMessageUpdatedBroadcast += HandleMessageUpdated;
        ChatNotifier.OnMessageDeletedBroadcast += HandleMessageDeleted;
        ChatNotifier.OnConversationReadBroadcast += HandleConversationRead;

        // At this point OnAfterRenderAsync has not run yet, so _isMobileView is still false during
        // this load.
        await LoadConversationsAsync();
    }

    /// <summary>
    /// Finds out the viewport type once. JS interop can only be called after the component has
    /// rendered, so this cannot happen in OnInitializedAsync.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                // Calls the browser function named isMobileViewport and expects a bool back.
                var isMobile = await JS.InvokeAsync<bool>("isMobileViewport");
                _isMobileView = isMobile;
                // OnAfterRenderAsync does not re-render by itself, so this call is what applies
                // the mobile layout. Any interop failure is swallowed and the desktop layout
                // stays.
                StateHasChanged();
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// Fetches the conversations for the current search term, applies the chip filter, and on
    /// desktop opens the first row when nothing is selected. Callers include Refresh, the search
    /// events, new-query creation and HandleMessageReceived.
    /// </summary>
    private async Task LoadConversationsAsync()
    {
        _isLoadingConversations = true;
        try
        {
            // With no current context, Guid.Empty is passed for both ids and the service decides
            // what that returns.
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

            // The search term is applied by the service, while the chip filter is applied locally
            // afterwards by ApplyFilters.
            _allConversations = await ChatService.GetConversationsAsync(userId, orgId, isClientUser: true, searchTerm: _searchTerm);
            ApplyFilters();

            // Auto-select first conversation if non is selected and on desktop
            if (_selectedConversationId == null && _filteredConversations.Any() && !_isMobileView)
            {
                await SelectConversationAsync(_filteredConversations.First().Id);
            }
        }
        catch (Exception ex)
        {
            // On failure, the earlier _allConversations and _filteredConversations stay as they
            // were.
            Snackbar.Add("Error loading conversations: " + ex.Message, Severity.Error);
        }
        finally
        {
            // Runs even after an error, so the list never stays stuck on its spinner.
            _isLoadingConversations = false;
        }
    }

    /// <summary>
    /// Rebuilds _filteredConversations as a new list from _allConversations, keeping rows whose
    /// ContextType equals _contextFilter exactly. For example, with the filter set to
    /// "JOB_CONTEXT", a "CLIENT_GENERAL" row is dropped, while "ALL" keeps every row.
    /// </summary>
    private void ApplyFilters()
    {
        _filteredConversations = _allConversations.Where(c =>
        {
            var matchesCategory = _contextFilter == "ALL" || c.ContextType == _contextFilter;
            return matchesCategory;
        }).ToList();
    }

    /// <summary>
    /// Opens a thread by loading its details and its first page of messages. The selection, spinner
    /// and composer reset happen before any await, so the new row highlights and the previous
    /// thread's draft and attachments are discarded at once.
    /// </summary>
    private async Task SelectConversationAsync(Guid conversationId)
    {
        _selectedConversationId = conversationId;
        _isLoadingMessages = true;
        _composedMessage = "";
        _pendingAttachmentDocs.Clear();

        try
        {
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

            // Load conversation details & messages via the service layer
            var details = await ChatService.GetConversationDetailsAsync(conversationId, userId, orgId, isClientUser: true);
            // Only page 1 with a pageSize of 50 is requested. Older messages beyond what that page
            // returns are not loaded by this component.
            var pagedMessages = await ChatService.GetMessagesPagedAsync(conversationId, userId, orgId, isClientUser: true, page: 1, pageSize: 50);
            // Results are applied only if this conversation is still the selected one.
            if (_selectedConversationId == conversationId)
            {
                // For example, click thread A, then thread B before A's calls return. When A
                // resumes, _selectedConversationId is B, so A's details and messages are
                // discarded.
                _activeConversationDetails = details;
                _messagesList = pagedMessages.Messages;
            }

            // Locally clear the unread counter in the conversation list
            var convLocal = _allConversations.FirstOrDefault(c => c.Id == conversationId);
            if (convLocal != null && convLocal.UnreadCount > 0)
            {
                var idx = _allConversations.IndexOf(convLocal);
                // The with-expression produces a copy with UnreadCount 0, and writing it back at
                // the same index keeps the row order.
                _allConversations[idx] = convLocal with { UnreadCount = 0 };
                ApplyFilters();
            }
        }
        catch (Exception ex)
        {
            // On failure the thread is emptied and its details set to null, so the thread pane
            // falls back to its placeholder while the id stays selected.
            _activeConversationDetails = null;
            _messagesList = new();
            Snackbar.Add("Error loading messages: " + ex.Message, Severity.Error);
        }
        finally
        {
            // Runs in all cases, so the message spinner always clears.
            _isLoadingMessages = false;
        }
    }

    /// <summary>
    /// Repeats the Send button's disabled rule, because Enter reaches this method without going
    /// through the button. With no thread selected it does nothing.
    /// </summary>
    private async Task SendMessageAsync()
    {
        if (_selectedConversationId == null || (string.IsNullOrWhiteSpace(_composedMessage) && !_pendingAttachmentDocs.Any()))
            return;

        try
        {
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

            // Every message from this page is sent as "CLIENT_VISIBLE". ToList copies the
            // attachment Ids before the pending list is cleared below.
            var request = new SendMessageRequest(
                ConversationId: _selectedConversationId.Value,
                Content: _composedMessage,
                VisibilityScope: "CLIENT_VISIBLE",
                AttachedDocumentIds: _pendingAttachmentDocs.Select(d => d.Id).ToList()
            );

            // Clear input immediately for smooth UX; Clear also empties the text field while it
            // has focus (after Enter).
            await _composerField.Clear();
            // Once these lines run, the draft and the pending attachments are gone. A later
            // failure in SendMessageAsync shows a snackbar but does not restore them.
            _composedMessage = "";
            _pendingAttachmentDocs.Clear();

            // No local append happens here. In this component, only HandleMessageReceived adds
            // messages to _messagesList.
            await ChatService.SendMessageAsync(userId, orgId, isClientUser: true, request: request);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Failed to send message: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Despite its name, this handler is wired to OnKeyUp. Enter without Shift sends the message,
    /// while Shift+Enter falls through so the field inserts a newline.
    /// </summary>
    private async Task OnComposerKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && !e.ShiftKey)
        {
            await SendMessageAsync();
        }
    }

    /// <summary>
    /// Changes only the local filter. The selected thread stays open even if its row is now hidden.
    /// </summary>
    private void SetContextFilter(string filter)
    {
        _contextFilter = filter;
        ApplyFilters();
    }

    /// <summary>
    /// Runs on blur, so leaving the search box always refetches, even when the term has not
    /// changed.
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

    /// <summary>
    /// The clear button empties _searchTerm itself before refetching, so the reload runs with an
    /// empty term.
    /// </summary>
    private async Task OnSearchCleared()
    {
        _searchTerm = "";
        await LoadConversationsAsync();
    }

    /// <summary>
    /// Clearing the selection shows the list again on mobile. _messagesList is left as it was until
    /// the next selection, but because the id is null the handlers stop changing it.
    /// </summary>
    private void CloseConversationOnMobile()
    {
        _selectedConversationId = null;
        _activeConversationDetails = null;
    }

    #region New Query Dialog

    /// <summary>
    /// Resets the dialog fields each time it opens, so a cancelled draft is not shown again.
    /// </summary>
    private void OpenNewQueryModal()
    {
        _newQueryTitle = "";
        _newQueryInitialMessage = null;
        _showNewQueryModal = true;
    }

    /// <summary>
    /// Creates a new advisory conversation and opens it. A blank or whitespace subject stops with a
    /// warning before any service call.
    /// </summary>
    private async Task ExecuteCreateQueryAsync()
    {
        if (string.IsNullOrWhiteSpace(_newQueryTitle))
        {
            Snackbar.Add("Query subject is required.", Severity.Warning);
            return;
        }

        try
        {
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

            // Client queries are always created as "CLIENT_GENERAL" for the current organization,
            // with no compliance job and an empty list of extra members.
            var request = new CreateConversationRequest(
                Title: _newQueryTitle,
                ContextType: "CLIENT_GENERAL",
                ClientOrgId: orgId,
                ComplianceJobId: null,
                MemberUserIds: new List<Guid>(),
                InitialMessage: _newQueryInitialMessage
            );

            var created = await ChatService.CreateConversationAsync(userId, orgId, isClientUser: true, request: request);
            // The dialog closes only after a successful create. On failure it stays open with the
            // typed values so the user can retry.
            _showNewQueryModal = false;

            Snackbar.Add("Query submitted successfully to your CA firm!", Severity.Success);
            // Reloads first so the new row is in the list. If nothing was selected on desktop,
            // that reload auto-opens the top row, and the next line then switches to the created
            // conversation.
            await LoadConversationsAsync();
            await SelectConversationAsync(created.Id);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Failed to submit query: " + ex.Message, Severity.Error);
        }
    }

    #endregion

    #region Vault Document Attachments

    /// <summary>
    /// Loads vault documents for the current organization and then shows the picker.
    /// </summary>
    private async Task OpenAttachVaultDocModal()
    {
        try
        {
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

            // Requests page 1 of 20 items, sorted by UploadedAt newest first, with no search and
            // every classification and status.
            var filter = new DocumentFilterDto(
                Search: null,
                ClientId: orgId,
                Classification: "ALL",
                Status: "ALL",
                SortBy: "UploadedAt",
                SortDescending: true,
                Page: 1,
                PageSize: 20
            );

            var res = await DocumentVault.GetDocumentsAsync(userId, orgId, isClientUser: true, filter);
            _availableVaultDocs = res.Items;
            _showAttachVaultModal = true;
        }
        catch (Exception ex)
        {
            Snackbar.Add("Failed to load vault documents: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Adds the document only if no pending item has the same Id, so picking it twice attaches it
    /// once. The dialog closes either way.
    /// </summary>
    private void SelectVaultDocForAttachment(DocumentItemDto doc)
    {
        if (!_pendingAttachmentDocs.Any(d => d.Id == doc.Id))
        {
            _pendingAttachmentDocs.Add(doc);
        }
        _showAttachVaultModal = false;
    }

    /// <summary>
    /// RemoveAll removes every pending item with that Id and does nothing when none match.
    /// </summary>
    private void RemovePendingAttachment(Guid docId)
    {
        _pendingAttachmentDocs.RemoveAll(d => d.Id == docId);
    }

    /// <summary>
    /// Streams a vault document into memory, base64-encodes it, and hands it to browser script for
    /// saving. Any exception surfaces as a snackbar.
    /// </summary>
    private async Task DownloadAttachmentAsync(Guid docId, string fileName)
    {
        try
        {
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

            // The second argument and the IP address are both passed as null.
            var result = await DocumentVault.DownloadDocumentAsync(docId, null, userId, orgId, ipAddress: null);
            // A null result is reported as an access failure, and nothing is sent to the browser.
            if (result == null)
            {
                Snackbar.Add("Unable to stream document. Access unauthorized.", Severity.Error);
                return;
            }

            using var ms = new MemoryStream();
            // The whole document is buffered in memory, and the await using disposes the source
            // stream once the copy finishes.
            await using (result.ContentStream) await result.ContentStream.CopyToAsync(ms);
            // Base64 grows the payload to about four thirds of its size. For example, a 3 MB file
            // becomes about 4 MB of text crossing the interop channel.
            var base64 = Convert.ToBase64String(ms.ToArray());

            // Calls the browser function named downloadFileFromBase64 with the file name, the
            // content type and the encoded data.
            await JS.InvokeVoidAsync("downloadFileFromBase64", fileName, result.ContentType, base64);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Download error: " + ex.Message, Severity.Error);
        }
    }

    #endregion

    #region Edit & Delete Messages

    /// <summary>
    /// Copies the message text into the edit buffer so the dialog opens pre-filled. The original
    /// MessageDto is not changed.
    /// </summary>
    private void OpenEditMessageModal(MessageDto msg)
    {
        _editingMessage = msg;
        _editContent = msg.Content;
        _showEditModal = true;
    }

    /// <summary>
    /// Silently does nothing when no message is being edited or the new text is blank. The dialog
    /// stays open in that case.
    /// </summary>
    private async Task ExecuteEditMessageAsync()
    {
        if (_editingMessage == null || string.IsNullOrWhiteSpace(_editContent)) return;

        try
        {
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            var request = new EditMessageRequest(_editingMessage.Id, _editContent);
            // The shown message is not patched here. The new text appears when
            // HandleMessageUpdated receives the broadcast.
            await ChatService.EditMessageAsync(_editingMessage.Id, userId, request);

            // The dialog closes only on success. After a failure it stays open with the edited
            // text.
            _showEditModal = false;
            _editingMessage = null;
        }
        catch (Exception ex)
        {
            Snackbar.Add("Failed to edit message: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Asks the service to delete the message and reports the outcome in a snackbar. The thread is
    /// updated by HandleMessageDeleted.
    /// </summary>
    private async Task DeleteMessageAsync(Guid messageId)
    {
        try
        {
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            await ChatService.DeleteMessageAsync(messageId, userId);
            Snackbar.Add("Message deleted.", Severity.Info);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Failed to delete message: " + ex.Message, Severity.Error);
        }
    }

    #endregion

    #region SignalR Event Handlers

    /// <summary>
    /// This handler is async void because it is attached to a notifier event. InvokeAsync moves the
    /// work onto the renderer's context so that list changes and StateHasChanged do not race with
    /// rendering.
    /// </summary>
    private async void HandleMessageReceived(Guid conversationId, MessageDto message)
    {
        await InvokeAsync(async () =>
        {
            // Internal notes never reach the client portal.
            if (message.VisibilityScope == "INTERNAL_ONLY") return;
            if (_selectedConversationId == conversationId)
            {
                // Add if not a duplicate; the broadcast carries the sender's view, so another
                // member's message is shown as theirs.
                if (!_messagesList.Any(m => m.Id == message.Id))
                {
                    _messagesList.Add(message.SenderUserId == OrgContext.CurrentContext?.UserId ? message : message with { IsCurrentSender = false, SenderRoleName = null! });
                    StateHasChanged();
                }
            }

            // Update row preview snippet and time, bump unread count if not viewing it
            var conv = _allConversations.FirstOrDefault(c => c.Id == conversationId);
            if (conv != null)
            {
                bool isCurrent = _selectedConversationId == conversationId;
                // Rows are looked up in _allConversations, so rows hidden by the chip still
                // update. For example, a closed row with UnreadCount 2 becomes 3 with the new
                // snippet and time, while the open row stays at 0.
                var updated = conv with
                {
                    LastMessageSnippet = message.Content,
                    LastMessageAt = message.CreatedAt,
                    UnreadCount = isCurrent ? 0 : conv.UnreadCount + 1
                };

                var idx = _allConversations.IndexOf(conv);
                _allConversations[idx] = updated;
                ApplyFilters();
                StateHasChanged();
            }
            else
            {
                // New conversation, reload list
                await LoadConversationsAsync();
                StateHasChanged();
            }
            // A message arriving in the open thread is read, so the sender's read ticks advance.
            if (_selectedConversationId == conversationId && message.SenderUserId != OrgContext.CurrentContext?.UserId)
                await ChatService.MarkConversationAsReadAsync(conversationId, OrgContext.CurrentContext?.UserId ?? Guid.Empty);
        });
    }

    /// <summary>
    /// Replaces a message only when it is in the open thread and already listed. The list row's
    /// snippet is not updated by edits.
    /// </summary>
    private void HandleMessageUpdated(Guid conversationId, MessageDto message)
    {
        // The task returned by InvokeAsync is not awaited here.
        InvokeAsync(() =>
        {
            if (_selectedConversationId == conversationId)
            {
                var existing = _messagesList.FirstOrDefault(m => m.Id == message.Id);
                if (existing != null)
                {
                    var idx = _messagesList.IndexOf(existing);
                    // This applies the same rule as HandleMessageReceived: another user's message
                    // is copied with IsCurrentSender false and SenderRoleName null.
                    _messagesList[idx] = message.SenderUserId == OrgContext.CurrentContext?.UserId ? message : message with { IsCurrentSender = false, SenderRoleName = null! };
                    StateHasChanged();
                }
            }
        });
    }

    /// <summary>
    /// Removes every message with that Id from the open thread. Deletions in other threads are
    /// ignored, and the list row's snippet stays as it was.
    /// </summary>
    private void HandleMessageDeleted(Guid conversationId, Guid messageId)
    {
        InvokeAsync(() =>
        {
            if (_selectedConversationId == conversationId)
            {
                _messagesList.RemoveAll(m => m.Id == messageId);
                StateHasChanged();
            }
        });
    }

    /// <summary>
    /// Read events for any other user are ignored here, so the tick icons on the open thread are
    /// not refreshed by this handler.
    /// </summary>
    private void HandleConversationRead(Guid conversationId, Guid userId)
    {
        // Clear the unread badge when the current user has read the conversation
        InvokeAsync(() =>
        {
            var myUserId = OrgContext.CurrentContext?.UserId;
            if (myUserId == userId)
            {
                var conv = _allConversations.FirstOrDefault(c => c.Id == conversationId);
                if (conv != null && conv.UnreadCount > 0)
                {
                    var idx = _allConversations.IndexOf(conv);
                    _allConversations[idx] = conv with { UnreadCount = 0 };
                    ApplyFilters();
                    StateHasChanged();
                }
            }
        });
    }

    /// <summary>
    /// Detaches the four handlers that OnInitializedAsync attached. Otherwise the notifier would
    /// keep calling into a component that has left the page.
    /// </summary>
    public void Dispose()
    {
        ChatNotifier.OnMessageBroadcast -= HandleMessageReceived;
        ChatNotifier.OnMessageUpdatedBroadcast -= HandleMessageUpdated;
        ChatNotifier.OnMessageDeletedBroadcast -= HandleMessageDeleted;
        ChatNotifier.OnConversationReadBroadcast -= HandleConversationRead;
    }

    #endregion

    #region Formatting Helpers

    /// <summary>
    /// Compares the date part of dt with today's date taken from DateTime.UtcNow. Today gives a
    /// 12-hour time with AM/PM, the day before gives "Yesterday", and anything else gives a
    /// two-digit day with an abbreviated month name.
    /// </summary>
    private static string FormatTime(DateTime dt)
    {
        if (dt.Date == DateTime.UtcNow.Date)
            return dt.ToString("hh:mm tt");
        if (dt.Date == DateTime.UtcNow.Date.AddDays(-1))
            return "Yesterday";
        return dt.ToString("dd MMM");
    }

    /// <summary>
    /// Maps the two known context keys to labels, and any other value, including an unknown key, to
    /// "Discussion".
    /// </summary>
    private static string FormatContextType(string ctx) => ctx switch
    {
        "JOB_CONTEXT" => "Filing Job",
        "CLIENT_GENERAL" => "Advisory",
        _ => "Discussion"
    };

    /// <summary>
    /// Returns a CSS class for the row badge, with badge-secondary for any unrecognised context.
    /// </summary>
    private static string GetContextBadgeClass(string ctx) => ctx switch
    {
        "JOB_CONTEXT" => "badge-info",
        "CLIENT_GENERAL" => "badge-success",
        _ => "badge-secondary"
    };

    /// <summary>
    /// Uses the same keys as FormatContextType, falling back to Color.Primary.
    /// </summary>
    private static Color GetContextAvatarColor(string ctx) => ctx switch
    {
        "JOB_CONTEXT" => Color.Info,
        "CLIENT_GENERAL" => Color.Success,
        _ => Color.Primary
    };

    /// <summary>
    /// Returns the inline SVG markup for each context key. Unknown keys get the same markup that
    /// the empty-thread placeholders use.
    /// </summary>
    private static string GetContextIcon(string ctx) => ctx switch
    {
        "JOB_CONTEXT" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3h-4.18C14.4 1.84 13.3 1 12 1c-1.3 0-2.4.84-2.82 2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-7 0c.55 0 1 .45 1 1s-.45 1-1 1-1-.45-1-1 .45-1 1-1zm-2 14l-4-4 1.41-1.41L10 14.17l6.59-6.59L18 9l-8 8z\"/>",
        "CLIENT_GENERAL" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 2H4c-1.1 0-1.99.9-1.99 2L2 22l4-4h14c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zM6 9h12v2H6V9zm8 5H6v-2h8v2zm4-6H6V6h12v2z\"/>",
        _ => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M21 6h-2v9H6v2c0 .55.45 1 1 1h11l4 4V7c0-.55-.45-1-1-1zm-4 6V3c0-.55-.45-1-1-1H3c-.55 0-1 .45-1 1v14l4-4h10c.55 0 1-.45 1-1z\"/>"
    };

    #endregion

    /// <summary>
    /// Derives from RenderModeAttribute so that the [ClientChat.InteractiveServerRenderMode]
    /// attribute on the class applies InteractiveServer rendering to this code-only page.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
