/*
 * Builds a two-panel staff chat page in code: a searchable conversation list on the left, the
 * selected conversation's messages and input on the right, and a dialog for starting a discussion
 * with one colleague. On initialization it loads the user's conversations, selects the remembered
 * or first one, and then loads colleagues for the dialog. Selecting a conversation fetches its
 * details and first page of messages and marks it read. Sending appends the returned message
 * locally, and creating a discussion reloads the list and switches to the new conversation.
 * Handlers only change private fields, and the render methods read those fields when Blazor
 * re-renders.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using GARRORA.DTOs;
using GARRORA.Services.Chat;
using GARRORA.Services.Organizations;
using GARRORA.Services.Staff;

namespace GARRORA.Components.Pages.Staff
{
    /// <summary>
    /// The page is served at /staff/chat and needs an authenticated user. It builds its markup by
    /// overriding BuildRenderTree, with no Razor template.
    /// </summary>
    [Authorize]
    [Route("/staff/chat")]
    public class GlobalStaffChatPage : ComponentBase
    {
        /// <summary>
        /// Each icon constant holds SVG path markup, passed as an Icon, StartIcon or AdornmentIcon
        /// parameter so MudBlazor draws it inside its own svg element.
        /// </summary>
        private const string EmailIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm0 4l-8 5-8-5V6l8 5 8-5v2z\"/>";
        private const string AddCommentIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21.99 4c0-1.1-.89-2-1.99-2H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h14l4 4-.01-18zM17 11h-4v4h-2v-4H7V9h4V5h2v4h4v2z\"/>";
        private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.650 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
        private const string SearchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
        private const string ForumIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M21 6h-2v9H6v2c0 .55.45 1 1 1h11l4 4V7c0-.55-.45-1-1-1zm-4 6V3c0-.55-.45-1-1-1H3c-.55 0-1 .45-1 1v14l4-4h10c.55 0 1-.45 1-1z\"/>";
        private const string ChatBubbleIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 2H4c-1.1 0-2 .9-2 2v18l4-4h14c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm0 14H6l-2 2V4h16v12z\"/>";
        private const string SendIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2.01 21L23 12 2.01 3 2 10l15 2-15 2z\"/>";
        private const string CloseIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";
        /// <summary>
        /// The placeholder select item and the select's ToStringFunc both use this text, so a null,
        /// empty or unknown recipient shows the same label.
        /// </summary>
        private const string ChooseColleagueText = "-- Choose Colleague --";

        /// <summary>
        /// The injected properties are set by the framework before the lifecycle methods run; the
        /// null! initializers only quiet nullable warnings.
        /// </summary>
        [Inject] private NavigationManager Nav { get; set; } = null!;
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private IStaffService StaffService { get; set; } = null!;
        [Inject] private IOrganizationContextService OrgContext { get; set; } = null!;
        [Inject] private IChatService ChatService { get; set; } = null!;

        /// <summary>
        /// This field holds the full, unfiltered list from the last successful load. Each load
        /// replaces it, and the search box filters it only through FilteredConversations.
        /// </summary>
        private List<ConversationListItemDto> _conversations = new();
        /// <summary>
        /// This stays null until a selection succeeds, and the right panel shows its placeholder
        /// while it is null. Once set, it keeps the last loaded conversation until another load
        /// finishes.
        /// </summary>
        private ConversationDetailsDto? _currentConversation;
        /// <summary>
        /// SelectConversationAsync replaces this list, sorted oldest first, and SendMessageAsync
        /// appends to it, so new sends appear at the bottom.
        /// </summary>
        private List<MessageDto> _messages = new();
        /// <summary>
        /// This starts true so the first render, before OnInitializedAsync finishes, shows the
        /// spinner instead of the empty-list message.
        /// </summary>
        private bool _isLoadingList = true;
        /// <summary>
        /// A blank or whitespace search term returns the whole list. Any other term keeps
        /// conversations whose Title contains it in any case, e.g. "gst" matches "GST Audit
        /// Queries".
        /// </summary>
        private IEnumerable<ConversationListItemDto> FilteredConversations =>
            string.IsNullOrWhiteSpace(_searchTerm)
                ? _conversations
                : _conversations.Where(c => c.Title.Contains(_searchTerm, StringComparison.OrdinalIgnoreCase));

        private string _searchTerm = "";
        /// <summary>
        /// This holds the conversation the user picked last. It is set before its data arrives, so
        /// it can differ from _currentConversation while a load is in flight.
        /// </summary>
        private Guid? _selectedConversationId;
        /// <summary>
        /// The message input keeps this field current on each keystroke, and both the send button's
        /// Disabled state and SendMessageAsync's guard read it.
        /// </summary>
        private string _newMessageText = "";
        /// <summary>
        /// The reference capture in RenderMessageInput fills this after render, and
        /// SendMessageAsync uses it to clear the field.
        /// </summary>
        private MudTextField<string> _messageField = null!;

        // Start New Discussion Modal state variables
        private bool _showNewChatModal = false;
        /// <summary>
        /// The dialog's title, recipient and visibility are reset by OpenNewChatModal and read by
        /// CreateChatAsync and the Create button's Disabled check.
        /// </summary>
        private string _newChatTitle = "";
        private Guid? _newChatRecipientId;
        /// <summary>
        /// This list never includes the current user, because LoadStaffAsync filters that user out.
        /// </summary>
        private List<StaffMemberDto> _staffList = new();

        /// <summary>
        /// Each builder call carries a constant sequence number tied to its place in the code, and
        /// Blazor's diff matches frames by these numbers. When editing, keep each number fixed and
        /// unique within its method or fragment. Loop bodies reuse the same numbers on every pass.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // PageTitle sets the browser tab title while this page is shown.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Global Practice & Staff Chat | GARRORA")));
            builder.CloseComponent();

            RenderHeader(builder);

            // The grid has two items: xs 12 stacks them on narrow screens, and md 4 and 8 split
            // the 12 columns into a list and a wider conversation area.
            builder.OpenComponent<MudGrid>(38);
            builder.AddComponentParameter(39, "Spacing", 3);
            builder.AddAttribute(40, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(41);
                grid.AddComponentParameter(42, "xs", 12);
                grid.AddComponentParameter(43, "md", 4);
                // The method group is cast to RenderFragment so the list panel renders as the
                // item's child content and is rebuilt on each render.
                grid.AddAttribute(44, "ChildContent", (RenderFragment)RenderConversationListPanel);
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(138);
                grid.AddComponentParameter(139, "xs", 12);
                grid.AddComponentParameter(140, "md", 8);
                grid.AddAttribute(141, "ChildContent", (RenderFragment)RenderConversationPanel);
                grid.CloseComponent();
            }));
            builder.CloseComponent();

            // The dialog stays in the tree; Visible (the flag) opens and closes it, since an inline
            // dialog removed from the tree stays open.
            RenderNewChatDialog(builder);
        }

        /// <summary>
        /// The header row has the page heading on the left and two action buttons on the right.
        /// </summary>
        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "d-flex align-center justify-space-between mb-4");

            builder.OpenElement(6, "div");
            builder.OpenComponent<MudText>(7);
            builder.AddComponentParameter(8, "Typo", Typo.h5);
            builder.AddComponentParameter(9, "Class", "font-weight-bold");
            builder.AddComponentParameter(10, "Style", "color: #0F172A;");
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(12, "Practice & Staff Real-Time Chat")));
            builder.CloseComponent();
            builder.OpenComponent<MudText>(14);
            builder.AddComponentParameter(15, "Typo", Typo.caption);
            builder.AddComponentParameter(16, "Color", Color.Secondary);
            builder.AddAttribute(17, "ChildContent", (RenderFragment)(text => text.AddContent(18, "Collaborate securely across statutory filing teams, audit reviewers, and management.")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "d-flex gap-2");
            builder.OpenComponent<MudButton>(22);
            builder.AddComponentParameter(23, "Variant", Variant.Outlined);
            builder.AddComponentParameter(24, "Color", Color.Primary);
            builder.AddComponentParameter(25, "StartIcon", EmailIcon);
            // The memos button only navigates to another route. Nothing on this page is saved
            // first.
            builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/staff/messages")));
            builder.AddAttribute(27, "ChildContent", (RenderFragment)(text => text.AddContent(28, "Staff Internal Memos")));
            builder.CloseComponent();
            builder.OpenComponent<MudButton>(30);
            builder.AddComponentParameter(31, "Variant", Variant.Filled);
            builder.AddComponentParameter(32, "Color", Color.Primary);
            builder.AddComponentParameter(33, "StartIcon", AddCommentIcon);
            // Start Discussion goes through OpenNewChatModal, which resets the dialog's fields
            // before showing it.
            builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNewChatModal));
            builder.AddAttribute(35, "ChildContent", (RenderFragment)(text => text.AddContent(36, "Start Discussion")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// The list panel has a title row with a refresh button, a search field, and then one of
        /// three bodies: a spinner, an empty message, or the conversation list.
        /// </summary>
        private void RenderConversationListPanel(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudPaper>(45);
            builder.AddComponentParameter(46, "Elevation", 0);
            builder.AddComponentParameter(47, "Class", "pa-3 rounded-xl border");
            builder.AddComponentParameter(48, "Style", "border-color: #E2E8F0; background-color: #FFFFFF; min-height: 600px;");
            builder.AddAttribute(49, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenElement(50, "div");
                paper.AddAttribute(51, "class", "px-2 mb-2 d-flex align-center justify-space-between");
                paper.OpenComponent<MudText>(52);
                paper.AddComponentParameter(53, "Typo", Typo.subtitle2);
                paper.AddComponentParameter(54, "Class", "font-weight-bold");
                paper.AddAttribute(55, "ChildContent", (RenderFragment)(text => text.AddContent(56, "Channels & Conversations")));
                paper.CloseComponent();
                paper.OpenComponent<MudIconButton>(58);
                paper.AddComponentParameter(59, "Icon", RefreshIcon);
                paper.AddComponentParameter(60, "Size", Size.Small);
                // Refresh reuses LoadConversationsAsync, which keeps the current selection and
                // reloads its messages.
                paper.AddComponentParameter(61, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadConversationsAsync));
                paper.CloseComponent();
                paper.CloseElement();

                // Immediate makes ValueChanged fire on each keystroke, so _searchTerm changes as
                // the user types and the next render refilters the list.
                paper.OpenComponent<MudTextField<string>>(63);
                paper.AddComponentParameter(64, "Placeholder", "Search conversations...");
                paper.AddComponentParameter(65, "Adornment", Adornment.Start);
                paper.AddComponentParameter(66, "AdornmentIcon", SearchIcon);
                paper.AddComponentParameter(67, "Variant", Variant.Outlined);
                paper.AddComponentParameter(68, "Margin", Margin.Dense);
                paper.AddComponentParameter(69, "Immediate", true);
                paper.AddComponentParameter(70, "Class", "mb-3");
                paper.AddComponentParameter(71, "Value", _searchTerm);
                paper.AddComponentParameter(72, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _searchTerm = value; }));
                paper.CloseComponent();

                // The empty check below reads the unfiltered _conversations. When a search matches
                // nothing, the list renders with no items instead of showing the "No active
                // conversations" message.
                if (_isLoadingList)
                {
                    paper.OpenElement(73, "div");
                    paper.AddAttribute(74, "class", "d-flex flex-column align-center justify-center pa-8");
                    paper.OpenComponent<MudProgressCircular>(75);
                    paper.AddComponentParameter(76, "Color", Color.Primary);
                    paper.AddComponentParameter(77, "Indeterminate", true);
                    paper.AddComponentParameter(78, "Size", Size.Small);
                    paper.AddComponentParameter(79, "Class", "mb-2");
                    paper.CloseComponent();
                    paper.OpenComponent<MudText>(81);
                    paper.AddComponentParameter(82, "Typo", Typo.caption);
                    paper.AddComponentParameter(83, "Color", Color.Secondary);
                    paper.AddAttribute(84, "ChildContent", (RenderFragment)(text => text.AddContent(85, "Loading channels...")));
                    paper.CloseComponent();
                    paper.CloseElement();
                }
                else if (!_conversations.Any())
                {
                    paper.OpenElement(86, "div");
                    paper.AddAttribute(87, "class", "text-center pa-8");
                    paper.OpenComponent<MudIcon>(88);
                    paper.AddComponentParameter(89, "Icon", ForumIcon);
                    paper.AddComponentParameter(90, "Size", Size.Medium);
                    paper.AddComponentParameter(91, "Color", Color.Secondary);
                    paper.AddComponentParameter(92, "Class", "mb-2");
                    paper.CloseComponent();
                    paper.OpenComponent<MudText>(94);
                    paper.AddComponentParameter(95, "Typo", Typo.body2);
                    paper.AddComponentParameter(96, "Class", "font-weight-bold");
                    paper.AddAttribute(97, "ChildContent", (RenderFragment)(text => text.AddContent(98, "No active conversations")));
                    paper.CloseComponent();
                    paper.OpenComponent<MudText>(100);
                    paper.AddComponentParameter(101, "Typo", Typo.caption);
                    paper.AddComponentParameter(102, "Color", Color.Secondary);
                    paper.AddAttribute(103, "ChildContent", (RenderFragment)(text => text.AddContent(104, "Start a new discussion with a colleague or channel.")));
                    paper.CloseComponent();
                    paper.CloseElement();
                }
                else
                {
                    // The MudList only hosts the items. Selection is handled by each item's
                    // OnClick and the isSelected styling, not by the list's own selected value.
                    paper.OpenComponent<MudList<ConversationListItemDto>>(105);
                    paper.AddComponentParameter(107, "Dense", true);
                    paper.AddAttribute(108, "ChildContent", (RenderFragment)RenderConversationItems);
                    paper.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// This renders one list item per conversation that passes the search filter, in the order
        /// the service returned them.
        /// </summary>
        private void RenderConversationItems(RenderTreeBuilder builder)
        {
            foreach (var conversation in FilteredConversations)
            {
                // Highlighting follows _selectedConversationId, so an item lights up as soon as it
                // is clicked, before its messages finish loading.
                var isSelected = _selectedConversationId == conversation.Id;

                builder.OpenComponent<MudListItem<ConversationListItemDto>>(109);
                // The lambda captures this pass's conversation variable, which C# gives each
                // foreach pass its own copy of, so each item selects its own id.
                builder.AddComponentParameter(110, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectConversationAsync(conversation.Id)));
                builder.AddComponentParameter(111, "Class", isSelected ? "rounded-lg mb-1 mud-theme-primary" : "rounded-lg mb-1");
                builder.AddComponentParameter(112, "Style", isSelected ? "background-color: #EFF6FF; border-left: 3px solid #2563EB;" : "");
                builder.AddAttribute(113, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenElement(114, "div");
                    item.AddAttribute(115, "class", "d-flex align-center gap-3 w-100 py-1");

                    item.OpenComponent<MudAvatar>(116);
                    item.AddComponentParameter(117, "Color", Color.Primary);
                    item.AddComponentParameter(118, "Size", Size.Small);
                    // The avatar shows the title's first character in upper case, e.g. "audit
                    // queries" shows "A".
                    item.AddAttribute(119, "ChildContent", (RenderFragment)(avatar => avatar.AddContent(120, conversation.Title.Substring(0, 1).ToUpperInvariant())));
                    item.CloseComponent();

                    item.OpenElement(122, "div");
                    item.AddAttribute(123, "class", "text-truncate flex-grow-1");
                    item.OpenElement(124, "div");
                    item.AddAttribute(125, "class", "font-weight-bold text-truncate");
                    item.AddAttribute(126, "style", "font-size: 13px;");
                    item.AddContent(127, conversation.Title);
                    item.CloseElement();
                    item.OpenElement(129, "div");
                    item.AddAttribute(130, "class", "text-truncate text-secondary");
                    item.AddAttribute(131, "style", "font-size: 11px;");
                    // A null snippet is shown as "No messages yet".
                    item.AddContent(132, conversation.LastMessageSnippet ?? "No messages yet");
                    item.CloseElement();
                    item.CloseElement();

                    // A badge is added only when UnreadCount is above zero. The count is boxed to
                    // object for the Content parameter.
                    if (conversation.UnreadCount > 0)
                    {
                        item.OpenComponent<MudBadge>(133);
                        item.AddComponentParameter(134, "Content", (object)conversation.UnreadCount);
                        item.AddComponentParameter(135, "Color", Color.Error);
                        item.AddComponentParameter(136, "Overlap", false);
                        item.CloseComponent();
                    }

                    item.CloseElement();
                }));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// The panel has a fixed 600px height as a flex column, so the message area, which grows
        /// and scrolls, takes the space between the header and the input row.
        /// </summary>
        private void RenderConversationPanel(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudPaper>(142);
            builder.AddComponentParameter(143, "Elevation", 0);
            builder.AddComponentParameter(144, "Class", "d-flex flex-column rounded-xl border");
            builder.AddComponentParameter(145, "Style", "border-color: #E2E8F0; background-color: #FFFFFF; height: 600px;");
            builder.AddAttribute(146, "ChildContent", (RenderFragment)(paper =>
            {
                // The header, messages and input render only when details have loaded. A selection
                // whose load failed leaves the placeholder or the previous conversation on screen.
                if (_currentConversation != null)
                {
                    RenderConversationHeader(paper, _currentConversation);
                    RenderMessages(paper);
                    RenderMessageInput(paper);
                }
                else
                {
                    paper.OpenElement(223, "div");
                    paper.AddAttribute(224, "class", "text-center my-auto pa-12");
                    paper.OpenComponent<MudIcon>(225);
                    paper.AddComponentParameter(226, "Icon", ForumIcon);
                    paper.AddComponentParameter(227, "Size", Size.Large);
                    paper.AddComponentParameter(228, "Color", Color.Secondary);
                    paper.AddComponentParameter(229, "Class", "mb-3");
                    paper.CloseComponent();
                    paper.OpenComponent<MudText>(231);
                    paper.AddComponentParameter(232, "Typo", Typo.h6);
                    paper.AddComponentParameter(233, "Class", "font-weight-bold");
                    paper.AddAttribute(234, "ChildContent", (RenderFragment)(text => text.AddContent(235, "Select a conversation")));
                    paper.CloseComponent();
                    paper.OpenComponent<MudText>(237);
                    paper.AddComponentParameter(238, "Typo", Typo.body2);
                    paper.AddComponentParameter(239, "Color", Color.Secondary);
                    paper.AddAttribute(240, "ChildContent", (RenderFragment)(text => text.AddContent(241, "Choose an active team channel from the left or start a new discussion.")));
                    paper.CloseComponent();
                    paper.CloseElement();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The header shows the conversation's initial and title, plus a line made of ContextType,
        /// a bullet and the member count, e.g. three members gives "&lt;context&gt; • 3 Members".
        /// </summary>
        private void RenderConversationHeader(RenderTreeBuilder builder, ConversationDetailsDto conversation)
        {
            builder.OpenElement(147, "div");
            builder.AddAttribute(148, "class", "px-4 py-3 border-b d-flex align-center justify-space-between");
            builder.AddAttribute(149, "style", "border-color: #E2E8F0;");
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "d-flex align-center gap-3");

            builder.OpenComponent<MudAvatar>(152);
            builder.AddComponentParameter(153, "Color", Color.Primary);
            builder.AddComponentParameter(154, "Size", Size.Small);
            builder.AddAttribute(155, "ChildContent", (RenderFragment)(avatar => avatar.AddContent(156, conversation.Title.Substring(0, 1).ToUpperInvariant())));
            builder.CloseComponent();

            builder.OpenElement(158, "div");
            builder.OpenElement(159, "div");
            builder.AddAttribute(160, "class", "font-weight-bold");
            builder.AddAttribute(161, "style", "font-size: 14px;");
            builder.AddContent(162, conversation.Title);
            builder.CloseElement();
            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "text-secondary");
            builder.AddAttribute(166, "style", "font-size: 11px;");
            builder.AddContent(167, conversation.ContextType);
            builder.AddContent(168, " • ");
            builder.AddContent(169, conversation.Members.Count);
            builder.AddContent(170, " Members");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Messages are drawn in _messages order: oldest first after a selection, then any sent
        /// messages in the order they were added.
        /// </summary>
        private void RenderMessages(RenderTreeBuilder builder)
        {
            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "flex-grow-1 pa-4 overflow-y-auto d-flex flex-column gap-3");
            builder.AddAttribute(173, "style", "background-color: #F8FAFC;");

            // An empty message list shows a prompt in the message area instead of bubbles.
            if (!_messages.Any())
            {
                builder.OpenElement(174, "div");
                builder.AddAttribute(175, "class", "text-center my-auto pa-8");
                builder.OpenComponent<MudIcon>(176);
                builder.AddComponentParameter(177, "Icon", ChatBubbleIcon);
                builder.AddComponentParameter(178, "Size", Size.Large);
                builder.AddComponentParameter(179, "Color", Color.Secondary);
                builder.AddComponentParameter(180, "Class", "mb-2");
                builder.CloseComponent();
                builder.OpenComponent<MudText>(182);
                builder.AddComponentParameter(183, "Typo", Typo.body2);
                builder.AddComponentParameter(184, "Color", Color.Secondary);
                builder.AddAttribute(185, "ChildContent", (RenderFragment)(text => text.AddContent(186, "No messages in this discussion yet. Send the first message below!")));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                foreach (var message in _messages)
                {
                    // The current user id is read for each message. Without an organization
                    // context it is Guid.Empty, so only senders with an empty id would count as
                    // the user's own.
                    var currentUserId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
                    // The user's own messages sit on the right with blue styling, and everyone
                    // else's sit on the left with white styling.
                    var isMine = message.SenderUserId == currentUserId;

                    builder.OpenElement(187, "div");
                    builder.AddAttribute(188, "class", isMine ? "d-flex justify-end" : "d-flex justify-start");
                    builder.OpenElement(189, "div");
                    builder.AddAttribute(190, "class", "pa-3 rounded-lg border shadow-xs");
                    builder.AddAttribute(191, "style", "max-width: 75%; " + (isMine
                        ? "background-color: #2563EB; color: #FFFFFF; border-color: #1D4ED8;"
                        : "background-color: #FFFFFF; color: #0F172A; border-color: #E2E8F0;"));

                    // The sender's name is shown only on other people's messages.
                    if (!isMine)
                    {
                        builder.OpenElement(192, "div");
                        builder.AddAttribute(193, "class", "font-weight-bold mb-1");
                        builder.AddAttribute(194, "style", "font-size: 11px; color: #64748B;");
                        builder.AddContent(195, message.SenderUserName);
                        builder.CloseElement();
                    }

                    builder.OpenElement(196, "div");
                    builder.AddAttribute(197, "style", "font-size: 13px; line-height: 1.5; word-break: break-word;");
                    builder.AddContent(198, message.Content);
                    builder.CloseElement();
                    builder.OpenElement(200, "div");
                    builder.AddAttribute(201, "class", "text-end mt-1");
                    builder.AddAttribute(202, "style", "font-size: 10px; opacity: 0.8;");
                    // "hh:mm tt" gives a 12-hour time with an AM/PM designator and no date, e.g.
                    // 14:05 shows as "02:05 PM" in an English culture. CreatedAt is formatted as
                    // stored, with no time zone conversion here.
                    builder.AddContent(203, message.CreatedAt.ToString("hh:mm tt"));
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        /// <summary>
        /// The input row has a text field and a send button, and both paths lead into
        /// SendMessageAsync.
        /// </summary>
        private void RenderMessageInput(RenderTreeBuilder builder)
        {
            builder.OpenElement(204, "div");
            builder.AddAttribute(205, "class", "pa-3 border-t bg-white rounded-b-xl d-flex align-center gap-2");
            builder.AddAttribute(206, "style", "border-color: #E2E8F0;");

            // Immediate keeps _newMessageText in step with every keystroke, so pressing Enter
            // sends what is currently typed, not a value that lags one change behind.
            builder.OpenComponent<MudTextField<string>>(207);
            builder.AddComponentParameter(208, "Placeholder", "Type a message to team...");
            builder.AddComponentParameter(209, "Variant", Variant.Outlined);
            builder.AddComponentParameter(210, "Margin", Margin.Dense);
            builder.AddComponentParameter(211, "Immediate", true);
            // Only the Enter key sends. SendMessageAsync's own guard ignores Enter when the text
            // is blank, because the disabled button does not cover this path.
            builder.AddComponentParameter(212, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, async (KeyboardEventArgs e) =>
            {
                if (e.Key == "Enter")
                {
                    await SendMessageAsync();
                }
            }));
            // Binding Value to _newMessageText lets the re-render after a send show the cleared
            // text.
            builder.AddComponentParameter(213, "Value", _newMessageText);
            builder.AddComponentParameter(214, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _newMessageText = value; }));
            // The captured instance is what SendMessageAsync calls Clear on after a successful
            // send.
            builder.AddComponentReferenceCapture(215, field => _messageField = (MudTextField<string>)field);
            builder.CloseComponent();

            builder.OpenComponent<MudIconButton>(216);
            builder.AddComponentParameter(217, "Icon", SendIcon);
            builder.AddComponentParameter(218, "Color", Color.Primary);
            builder.AddComponentParameter(219, "Variant", Variant.Filled);
            builder.AddComponentParameter(220, "Size", Size.Medium);
            // A click is handled by the same SendMessageAsync that Enter uses.
            builder.AddComponentParameter(221, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SendMessageAsync));
            // The button stays disabled while the text is empty or whitespace, and re-enables on
            // the keystroke that adds visible text.
            builder.AddComponentParameter(222, "Disabled", string.IsNullOrWhiteSpace(_newMessageText));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// The new-discussion dialog has a custom title with its own close button, a title field
        /// plus colleague select as content, and Cancel and Create actions.
        /// </summary>
        private void RenderNewChatDialog(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(242);
            // CloseButton is off because the custom title content supplies its own close icon.
            builder.AddComponentParameter(244, "Options", new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true, CloseButton = false });
            // Visible is bound two ways: the dialog reports its own closing through
            // VisibleChanged, and the page's buttons change _showNewChatModal directly.
            builder.AddComponentParameter(245, "Visible", _showNewChatModal);
            builder.AddComponentParameter(246, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _showNewChatModal = value; }));

            builder.AddAttribute(247, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenElement(248, "div");
                title.AddAttribute(249, "class", "d-flex align-center justify-space-between w-100");
                title.OpenElement(250, "div");
                title.AddAttribute(251, "class", "d-flex align-center gap-2");
                title.OpenComponent<MudIcon>(252);
                title.AddComponentParameter(253, "Icon", AddCommentIcon);
                title.AddComponentParameter(254, "Color", Color.Primary);
                title.CloseComponent();
                title.OpenComponent<MudText>(256);
                title.AddComponentParameter(257, "Typo", Typo.h6);
                title.AddAttribute(258, "ChildContent", (RenderFragment)(text => text.AddContent(259, "Start New Staff Discussion")));
                title.CloseComponent();
                title.CloseElement();
                title.OpenComponent<MudIconButton>(261);
                title.AddComponentParameter(262, "Icon", CloseIcon);
                title.AddComponentParameter(263, "Size", Size.Small);
                // Closing only clears the flag. The typed title and chosen recipient stay until
                // the next OpenNewChatModal resets them.
                title.AddComponentParameter(264, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showNewChatModal = false; }));
                title.AddComponentParameter(265, "aria-label", "Close");
                title.CloseComponent();
                title.CloseElement();
            }));

            builder.AddAttribute(266, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenElement(267, "div");
                content.AddAttribute(268, "class", "d-flex flex-column gap-3 py-2");

                // Immediate updates _newChatTitle on each keystroke, so the Create button enables
                // as soon as the title has visible text.
                content.OpenComponent<MudTextField<string>>(269);
                content.AddComponentParameter(270, "Label", "Discussion Topic / Title *");
                content.AddComponentParameter(271, "Variant", Variant.Outlined);
                content.AddComponentParameter(272, "Margin", Margin.Dense);
                content.AddComponentParameter(273, "Immediate", true);
                content.AddComponentParameter(274, "Placeholder", "e.g. GST GSTR-3B Sep2025 Audit Queries");
                content.AddComponentParameter(275, "Value", _newChatTitle);
                content.AddComponentParameter(276, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _newChatTitle = value; }));
                content.CloseComponent();

                // The select's values are nullable Guids, and the first item uses null to stand
                // for "no colleague chosen".
                content.OpenComponent<MudSelect<Guid?>>(278);
                content.AddComponentParameter(279, "Label", "Select Colleague *");
                content.AddComponentParameter(280, "Variant", Variant.Outlined);
                content.AddComponentParameter(281, "Margin", Margin.Dense);
                content.AddComponentParameter(282, "Required", true);
                // This turns the selected value into its display text. Null or Guid.Empty shows
                // the placeholder, an id found in _staffList shows that person's FullName, and an
                // id not in the list falls back to the placeholder.
                content.AddComponentParameter(283, "ToStringFunc", new Func<Guid?, string>(id =>
                {
                    if (!id.HasValue || id.Value == Guid.Empty)
                        return ChooseColleagueText;
                    return _staffList.FirstOrDefault(s => s.UserId == id.Value)?.FullName ?? ChooseColleagueText;
                }));
                content.AddComponentParameter(284, "Value", _newChatRecipientId);
                content.AddComponentParameter(285, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => { _newChatRecipientId = value; }));
                content.AddAttribute(286, "ChildContent", (RenderFragment)(select =>
                {
                    // The null placeholder item lets the user go back to having no colleague,
                    // which disables Create.
                    select.OpenComponent<MudSelectItem<Guid?>>(287);
                    select.AddComponentParameter(288, "Value", (Guid?)null);
                    select.AddAttribute(289, "ChildContent", (RenderFragment)(text => text.AddContent(290, ChooseColleagueText)));
                    select.CloseComponent();

                    // Each colleague is listed as "FullName (HierarchyTitle)", e.g. a name and
                    // "Senior Associate" render as "Name (Senior Associate)".
                    foreach (var staff in _staffList)
                    {
                        select.OpenComponent<MudSelectItem<Guid?>>(291);
                        select.AddComponentParameter(292, "Value", (Guid?)staff.UserId);
                        select.AddAttribute(293, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(294, staff.FullName);
                            text.AddContent(295, " (");
                            text.AddContent(296, staff.HierarchyTitle);
                            text.AddContent(297, ")");
                        }));
                        select.CloseComponent();
                    }
                }));
                content.CloseComponent();

                content.CloseElement();
            }));

            builder.AddAttribute(298, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(299);
                actions.AddComponentParameter(300, "Variant", Variant.Text);
                // Cancel hides the dialog without creating anything.
                actions.AddComponentParameter(301, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showNewChatModal = false; }));
                actions.AddAttribute(302, "ChildContent", (RenderFragment)(text => text.AddContent(303, "Cancel")));
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(305);
                actions.AddComponentParameter(306, "Color", Color.Primary);
                actions.AddComponentParameter(307, "Variant", Variant.Filled);
                // Create goes through CreateChatAsync, which checks the same conditions again
                // before calling the service.
                actions.AddComponentParameter(308, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateChatAsync));
                // Create is enabled only with a title that has visible text and a recipient that
                // is neither null nor Guid.Empty, the same test CreateChatAsync makes.
                actions.AddComponentParameter(309, "Disabled", string.IsNullOrWhiteSpace(_newChatTitle) || !_newChatRecipientId.HasValue || _newChatRecipientId.Value == Guid.Empty);
                actions.AddAttribute(310, "ChildContent", (RenderFragment)(text => text.AddContent(311, "Create Discussion")));
                actions.CloseComponent();
            }));

            builder.CloseComponent();
        }

        /// <summary>
        /// The two loads run in order, so the colleague list fills only after the conversations and
        /// the first selection have loaded. If the dialog is opened before then, no recipient is
        /// preselected.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Loading the conversations also selects one, so the first screen shows messages
            // without a click.
            await LoadConversationsAsync();
            await LoadStaffAsync();
        }

        /// <summary>
        /// This fetches the user's conversation list for the current organization and then reloads
        /// a conversation: the one already selected, or else the first.
        /// </summary>
        private async Task LoadConversationsAsync()
        {
            // Blazor renders at the handler's first await, so setting this flag before the fetch
            // shows the spinner during a refresh.
            _isLoadingList = true;
            try
            {
                // The user and organization ids come from the current context, with Guid.Empty
                // used for either when no context exists.
                var orgCtx = OrgContext.CurrentContext;
                var userId = orgCtx?.UserId ?? Guid.Empty;
                var orgId = orgCtx?.OrganizationId ?? Guid.Empty;

                // The false and null arguments are passed to the chat service as given.
                _conversations = await ChatService.GetConversationsAsync(userId, orgId, false, null);
                
                // A refresh keeps the existing selection. With nothing selected it picks the first
                // item, e.g. a list [A, B] loads A, and an empty list leaves the placeholder.
                if (_selectedConversationId.HasValue)
                {
                    await SelectConversationAsync(_selectedConversationId.Value);
                }
                else if (_conversations.Any())
                {
                    // "First" means first in the order the service returned, not the newest.
                    var first = _conversations.First();
                    await SelectConversationAsync(first.Id);
                }
            }
            catch (Exception ex)
            {
                // A failed fetch leaves _conversations as it was and reports the exception
                // message. Errors from the selection step are reported inside
                // SelectConversationAsync and do not reach here.
                Snackbar.Add($"Error loading conversations: {ex.Message}", Severity.Error);
            }
            finally
            {
                // The finally block clears the loading flag on success and on failure, so the
                // spinner never stays stuck after a failed load.
                _isLoadingList = false;
            }
        }

        /// <summary>
        /// This fills the dialog's colleague list from the organization's staff, leaving out the
        /// current user. On any exception the list keeps its previous contents, which is empty on
        /// first load, and nothing is shown to the user.
        /// </summary>
        private async Task LoadStaffAsync()
        {
            try
            {
                var orgCtx = OrgContext.CurrentContext;
                var orgId = orgCtx?.OrganizationId ?? Guid.Empty;
                var currentUserId = orgCtx?.UserId ?? Guid.Empty;

                // Only one page of up to 100 staff members is requested, so colleagues beyond that
                // page do not appear in the select.
                var pagedStaff = await StaffService.GetStaffMembersAsync(orgId, new StaffListFilterDto(PageSize: 100));
                // The current user is filtered out so they cannot start a discussion with only
                // themselves.
                _staffList = pagedStaff.Items
                    .Where(s => s.UserId != currentUserId)
                    .ToList();
            }
            catch { }
        }

        /// <summary>
        /// This loads one conversation's details and up to 50 messages, shows them if the
        /// conversation is still selected, and then marks it read for the current user. The read
        /// call runs even when a newer click has superseded this one, and the list's unread badges
        /// stay as they were until the next list load.
        /// </summary>
        private async Task SelectConversationAsync(Guid conversationId)
        {
            // The id is set before any await, so a later click overwrites it and the check below
            // drops this call's results.
            _selectedConversationId = conversationId;
            try
            {
                // The ids are read again on each selection, so they follow the organization
                // context at the time of the call.
                var orgCtx = OrgContext.CurrentContext;
                var userId = orgCtx?.UserId ?? Guid.Empty;
                var orgId = orgCtx?.OrganizationId ?? Guid.Empty;

                // Fetch conversation details
                var details = await ChatService.GetConversationDetailsAsync(conversationId, userId, orgId, false);

                // Fetch chronological message history for global channel
                var pagedMessages = await ChatService.GetMessagesPagedAsync(conversationId, userId, orgId, false, 1, 50);
                // Only the first page of 50 is requested, then sorted oldest first for display top
                // to bottom, whatever order the service returns.
                // Results are applied only if this conversation is still the selected one.
                if (_selectedConversationId == conversationId)
                {
                    // The previous conversation stays on screen until both fetches finish, and
                    // then the details and messages are swapped together.
                    _currentConversation = details;
                    // Sorting by CreatedAt, e.g. times 10:05, 09:50, 10:01 become 09:50, 10:01,
                    // 10:05, shows the oldest message first.
                    _messages = pagedMessages.Messages.OrderBy(m => m.CreatedAt).ToList();
                }

                // Mark the conversation as read
                await ChatService.MarkConversationAsReadAsync(conversationId, userId);
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Error loading discussion: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// This sends the typed text to the selected conversation and appends the message the
        /// service returns.
        /// </summary>
        private async Task SendMessageAsync()
        {
            // Blank text or no selection returns without a call. This is what stops Enter from
            // sending empty messages.
            if (string.IsNullOrWhiteSpace(_newMessageText) || !_selectedConversationId.HasValue)
                return;

            try
            {
                var orgCtx = OrgContext.CurrentContext;
                var userId = orgCtx?.UserId ?? Guid.Empty;
                var orgId = orgCtx?.OrganizationId ?? Guid.Empty;

                // The request carries the trimmed text, e.g. "  hello  " becomes "hello", and the
                // fixed string "INTERNAL_ONLY", passed as given.
                var request = new SendMessageRequest(
                    _selectedConversationId.Value,
                    _newMessageText.Trim(),
                    "INTERNAL_ONLY"
                );

                // The service's returned message is used rather than a locally built one, so the
                // bubble shows the sender id, name and time the service recorded.
                var sentMessage = await ChatService.SendMessageAsync(userId, orgId, false, request);
                
                // The message is appended without reloading the conversation, so the left panel's
                // snippet and ordering stay as they were until the next list load.
                _messages.Add(sentMessage);
                // The input is cleared only after a successful send. On failure the typed text
                // stays so it can be retried. Clear also empties the field while it has focus
                // (after Enter).
                await _messageField.Clear();
                // Resetting the bound value keeps the next render from putting the old text back
                // and disables the send button again.
                _newMessageText = "";
                // StateHasChanged asks for a render so the new bubble and the emptied input show
                // at once.
                StateHasChanged();
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Send failed: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// This prepares and opens the new-discussion dialog with a blank title and a preselected
        /// colleague.
        /// </summary>
        private void OpenNewChatModal()
        {
            _newChatTitle = "";
            // The first colleague with a non-empty id is preselected. When the staff list is empty
            // this is null, and Create stays disabled.
            _newChatRecipientId = _staffList.FirstOrDefault(s => s.UserId != Guid.Empty)?.UserId;
            // Setting the flag is enough, because the dialog is always in the tree and follows
            // Visible.
            _showNewChatModal = true;
        }

        /// <summary>
        /// This creates a conversation with the chosen colleague, closes the dialog, refreshes the
        /// list and opens the new conversation.
        /// </summary>
        private async Task CreateChatAsync()
        {
            // The guard repeats the Create button's conditions, so a call made while they fail
            // does nothing.
            if (string.IsNullOrWhiteSpace(_newChatTitle) || !_newChatRecipientId.HasValue || _newChatRecipientId.Value == Guid.Empty)
                return;

            try
            {
                var orgCtx = OrgContext.CurrentContext;
                var userId = orgCtx?.UserId ?? Guid.Empty;
                var orgId = orgCtx?.OrganizationId ?? Guid.Empty;

                // The request uses the untrimmed title, the fixed context string "INTERNAL_FIRM",
                // no client organization or job, and one member. The initial message embeds the
                // title, e.g. "Q3 queries" gives "Initial discussion topic created: Q3 queries".
                var createRequest = new CreateConversationRequest(
                    _newChatTitle,
                    "INTERNAL_FIRM",
                    ClientOrgId: null,
                    ComplianceJobId: null,
                    MemberUserIds: new List<Guid> { _newChatRecipientId.Value },
                    InitialMessage: $"Initial discussion topic created: {_newChatTitle}"
                );

                // Only the returned Id is used, to select the new conversation below.
                var created = await ChatService.CreateConversationAsync(userId, orgId, false, createRequest);
                
                // The dialog is hidden before the reload, so it closes even if the later steps
                // report an error.
                _showNewChatModal = false;
                Snackbar.Add("Discussion room created!", Severity.Success);
                
                // The reload first reselects the previous selection, or the first item, which
                // loads that conversation once more.
                await LoadConversationsAsync();
                // Selecting the created id last makes the new conversation the one shown and
                // highlighted.
                await SelectConversationAsync(created.Id);
            }
            catch (Exception ex)
            {
                // Only a failure of the create call leaves the dialog open with its fields intact
                // for another try. A failure in the reload or selection after it is reported there
                // and never reaches this handler.
                Snackbar.Add($"Creation failed: {ex.Message}", Severity.Error);
            }
        }
    }
}
