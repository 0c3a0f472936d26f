/*
 * Renders a staff task board for compliance work, built by hand with RenderTreeBuilder instead of
 * Razor markup: KPI cards, filter controls, a task table and a reassignment dialog. LoadTasksAsync
 * reads tasks through a fresh database context. It limits them to the current organization unless
 * the user holds PLATFORM_ADMIN, and maps each one into a StaffTaskRowDto whose overdue state and
 * day count are worked out in memory. The full list in _allTasks feeds the KPI counts, while
 * ApplyFilters narrows it into _filteredTasks, which is all the table shows. Status changes and
 * reassignments go through IComplianceService, and on success they trigger a full reload so that
 * counts and rows match the database again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using GARRORA.Components.Common;
using GARRORA.Services;
using GARRORA.Services.Organizations;
using GARRORA.Data;
using Microsoft.EntityFrameworkCore;

namespace GARRORA.Components.Pages.Staff;

/// <summary>
/// Both routes render the same component, and neither takes a route parameter. All page state
/// therefore lives in the private fields below and is rebuilt by OnInitializedAsync on each visit.
/// </summary>
[Route("/tasks")]
[Route("/ca/tasks")]
[StaffTasksPage.InteractiveServerRenderMode]
public class StaffTasksPage : ComponentBase
{
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Supplies the organization id, user id and role check used to scope the query, to drive the
    /// "only my tasks" filter, and to fill the ids passed to the service calls. When CurrentContext
    /// is null, those ids fall back to null in LoadTasksAsync and to Guid.Empty elsewhere.
    /// </summary>
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private GARRORA.Services.IComplianceService ComplianceService { get; set; } = default!;
    /// <summary>
    /// A factory rather than one shared context. LoadTasksAsync creates its own short-lived context
    /// for each load and disposes it, so two loads started by quick clicks each work on a separate
    /// context.
    /// </summary>
    [Inject] private IDbContextFactory<GarroraDbContext> ContextFactory { get; set; } = default!;

    // ——— Icons ———
    private const string AssignmentIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3h-4.18C14.4 1.84 13.3 1 12 1c-1.3 0-2.4.84-2.82 2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-7 0c.55 0 1 .45 1 1s-.45 1-1 1-1-.45-1-1 .45-1 1-1zm2 14H7v-2h7v2zm3-4H7v-2h10v2zm0-4H7V7h10v2z\"/>";
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
    private const string BarChartIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zM9 17H7v-7h2v7zm4 0h-2V7h2v10zm4 0h-2v-4h2v4z\"/>";
    private const string ChecklistIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M11,7H2v2h9V7z M11,15H2v2h9V15z M16.34,11l-3.54-3.54l1.41-1.41l2.12,2.12l4.24-4.24L22,5.34L16.34,11z M16.34,19 l-3.54-3.54l1.41-1.41l2.12,2.12l4.24-4.24L22,13.34L16.34,19z\"/>";
    private const string PlayCircleIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M12,2C6.48,2,2,6.48,2,12s4.48,10,10,10s10-4.48,10-10S17.52,2,12,2z M9.5,16.5v-9l7,4.5L9.5,16.5z\"/></g>";
    private const string WarningIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>";
    private const string CheckCircleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
    private const string SearchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
    private const string CheckCircleOutlineIcon = "<path d=\"M0 0h24v24H0V0zm0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16.59 7.58L10 14.17l-3.59-3.58L5 12l5 5 8-8zM12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/>";
    private const string PersonIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm0 2c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>";
    private const string MoreVertIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 8c1.1 0 2-.9 2-2s-.9-2-2-2-2 .9-2 2 .9 2 2 2zm0 2c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2zm0 6c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2z\"/>";
    private const string PlayArrowIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>";
    private const string HourglassIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M6,2l0.01,6L10,12l-3.99,4.01L6,22h12v-6l-4-4l4-3.99V2H6z M16,16.5V20H8v-3.5l4-4L16,16.5z\"/></g>";
    private const string RateReviewIcon = "<path d=\"M0 0h24v24H0zm15.35 6.41l-1.77-1.77c-.2-.2-.51-.2-.71 0L6 11.53V14h2.47l6.88-6.88c.2-.19.2-.51 0-.71z\" fill=\"none\"/><path d=\"M20 2H4c-1.1 0-1.99.9-1.99 2L2 22l4-4h14c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zM6 14v-2.47l6.88-6.88c.2-.2.51-.2.71 0l1.77 1.77c.2.2.2.51 0 .71L8.47 14H6zm12 0h-7.5l2-2H18v2z\"/>";
    private const string PersonAddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm-9-2V7H4v3H1v2h3v3h2v-3h3v-2H6zm9 4c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>";
    private const string CloseIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";

    /// <summary>
    /// Shared by the empty first option of the assignee select and by its ToStringFunc. The closed
    /// select therefore shows the same placeholder whether its value is null, Guid.Empty or an id
    /// that is not in _staffList.
    /// </summary>
    private const string SelectProfessionalText = "-- Select Professional --";

    /// <summary>
    /// An empty Value means no status filter: ApplyFilters skips the status check when
    /// _selectedStatus is blank, so "All Statuses" shows every status. The other values must match
    /// the Status strings stored on tasks, and the comparison ignores case.
    /// </summary>
    private static readonly (string Value, string Text)[] StatusOptions =
    {
        ("", "All Statuses"),
        ("PENDING", "Pending"),
        ("ASSIGNED", "Assigned"),
        ("IN_PROGRESS", "In Progress"),
        ("WAITING_DOC", "Waiting for Docs"),
        ("UNDER_REVIEW", "Under Review"),
        ("COMPLETED", "Completed")
    };

    /// <summary>
    /// Order here must match the cell order in RenderTaskRow, because headers and cells are emitted
    /// separately and nothing pairs them by name. A null Style means no Style parameter is passed
    /// to that header cell.
    /// </summary>
    private static readonly (string Label, string? Style)[] TableHeaders =
    {
        ("Sl No.", "width: 50px;"),
        ("Task Title & Step", null),
        ("Compliance Job", null),
        ("Client Organization", null),
        ("Statutory Due Date", null),
        ("Assigned Staff", null),
        ("Evidence", null),
        ("Status", null),
        ("Action", "text-align: right;")
    };

    // ——— State ———
    private bool _isLoading = true;
    /// <summary>
    /// Every task the user can see after the last successful load. The KPI counts read this list,
    /// so they ignore the search, status and scope filters.
    /// </summary>
    private List<StaffTaskRowDto> _allTasks = new();
    /// <summary>
    /// Subset of _allTasks produced by ApplyFilters and bound directly as the table's Items. Each
    /// row's serial number is its position in this list.
    /// </summary>
    private List<StaffTaskRowDto> _filteredTasks = new();
    /// <summary>
    /// Assignable staff for the current organization. It is filled only when an organization id
    /// exists, and it feeds both the reassignment select and the default assignee chosen in
    /// OpenAssignModal.
    /// </summary>
    private List<UserDto> _staffList = new();

    /// <summary>
    /// Stored through the search field's ValueChanged. Immediate makes the field report text while
    /// typing rather than on blur, so HandleSearchKeyUp filters on current text.
    /// </summary>
    private string _searchQuery = string.Empty;
    /// <summary>
    /// Holds a StatusOptions value; an empty string means every status passes.
    /// </summary>
    private string _selectedStatus = string.Empty;
    /// <summary>
    /// Starts true, so the first table after loading shows only tasks assigned to the current user.
    /// ResetFiltersAsync sets it to false rather than back to true, so Reset widens the view to
    /// every loaded task.
    /// </summary>
    private bool _onlyMyTasks = true;

    /// <summary>
    /// Drives the dialog's Visible parameter. OpenAssignModal sets it; the close icon, Cancel,
    /// VisibleChanged and ConfirmAssignAsync clear it.
    /// </summary>
    private bool _showAssignModal;
    /// <summary>
    /// The row whose assignment is being edited. While it is null, the dialog body renders nothing
    /// and ConfirmAssignAsync returns without calling the service.
    /// </summary>
    private StaffTaskRowDto? _selectedTaskForAssign;
    /// <summary>
    /// A null or Guid.Empty value keeps the Confirm Reassignment button disabled and makes
    /// ConfirmAssignAsync return early.
    /// </summary>
    private Guid? _selectedAssigneeId;
    /// <summary>
    /// OpenAssignModal overwrites this with its own default text each time the dialog opens, so the
    /// initializer is never shown in the dialog.
    /// </summary>
    private string _assignReason = "Workload balancing";

    // ——— KPI ———
    private int _totalCount;
    /// <summary>
    /// Counts shown on the KPI cards. ComputeKpis recalculates them from _allTasks after each
    /// successful load, and they do not change when filters change.
    /// </summary>
    private int _inProgressCount;
    private int _overdueCount;
    private int _completedCount;

    // ——— Layout ———
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser tab title. The sequence numbers on every builder call are
        // literals fixed per source position, which Blazor's diff uses to match frames between
        // renders.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "My Staff Tasks | GARRORA")));
        builder.CloseComponent();

        // The five sections render in this order on every pass. The dialog stays in the tree at
        // all times and is shown or hidden through its Visible parameter, not added and removed.
        RenderHeader(builder);
        RenderKpis(builder);
        RenderFilters(builder);
        RenderTaskTable(builder);
        RenderAssignDialog(builder);
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Staff Tasks & Operational Workflow");
        builder.AddComponentParameter(6, "Subtitle", "Track assigned statutory compliance tasks, evidence attachments, deadlines, and workflow progress.");
        builder.AddComponentParameter(7, "Icon", AssignmentIcon);
        // Shows the current context's financial year code. When there is no context or the code is
        // null, a fixed fallback label is shown instead.
        builder.AddComponentParameter(8, "BadgeText", OrgContext.CurrentContext?.FinancialYearCode ?? "FY 2025-26");
        builder.AddComponentParameter(9, "ActionContent", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(10);
            actions.AddComponentParameter(11, "Variant", Variant.Outlined);
            actions.AddComponentParameter(12, "Color", Color.Secondary);
            actions.AddComponentParameter(13, "StartIcon", RefreshIcon);
            actions.AddComponentParameter(14, "Size", Size.Small);
            // Refresh reloads from the database rather than only re-filtering. Because the async
            // handler sets _isLoading before its first await, and the event callback re-renders
            // when the handler yields, the spinner shows while the query runs.
            actions.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadTasksAsync));
            actions.AddComponentParameter(16, "Class", "font-weight-medium");
            actions.AddComponentParameter(17, "ChildContent", (RenderFragment)(button => button.AddContent(18, "Refresh")));
            actions.CloseComponent();
            actions.AddMarkupContent(19, "\n");

            actions.OpenComponent<MudButton>(20);
            actions.AddComponentParameter(21, "Variant", Variant.Outlined);
            actions.AddComponentParameter(22, "Color", Color.Info);
            actions.AddComponentParameter(23, "StartIcon", BarChartIcon);
            actions.AddComponentParameter(24, "Size", Size.Small);
            // Href makes this button a plain navigation link. It runs no handler on this page.
            actions.AddComponentParameter(25, "Href", "/ca/reports/tasks");
            actions.AddComponentParameter(26, "Class", "font-weight-medium");
            actions.AddComponentParameter(27, "ChildContent", (RenderFragment)(button => button.AddContent(28, "Workload Report")));
            actions.CloseComponent();
            actions.AddMarkupContent(29, "\n");

            actions.OpenComponent<MudButton>(30);
            actions.AddComponentParameter(31, "Variant", Variant.Filled);
            actions.AddComponentParameter(32, "Color", Color.Primary);
            actions.AddComponentParameter(33, "StartIcon", ChecklistIcon);
            actions.AddComponentParameter(34, "Size", Size.Small);
            actions.AddComponentParameter(35, "Href", "/ca/compliance");
            actions.AddComponentParameter(36, "Class", "font-weight-bold");
            actions.AddComponentParameter(37, "ChildContent", (RenderFragment)(button => button.AddContent(38, "Compliance Registry")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderKpis(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(40);
        builder.AddComponentParameter(41, "Class", "mb-4");
        builder.AddComponentParameter(42, "ChildContent", (RenderFragment)(grid =>
        {
            // Four cards share one helper, each with its own count, colour, icon and caption. The
            // counts are read from the KPI fields at render time, so the cards show new values on
            // the render that follows ComputeKpis.
            RenderKpiCard(grid, "Total Tasks", _totalCount, Color.Primary, AssignmentIcon,
                "All operational action items", Color.Secondary, "mt-2 d-block");
            RenderKpiCard(grid, "In Progress", _inProgressCount, Color.Info, PlayCircleIcon,
                "Active / under verification", Color.Secondary, "mt-2 d-block");
            RenderKpiCard(grid, "Overdue Attention", _overdueCount, Color.Error, WarningIcon,
                "Urgent filing cutoff breached", Color.Error, "mt-2 d-block font-weight-medium");
            RenderKpiCard(grid, "Completed", _completedCount, Color.Success, CheckCircleIcon,
                "Workpapers completed & filed", Color.Secondary, "mt-2 d-block");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static because it uses only its arguments. The breakpoints give 12, 6 and 3 columns on
    /// extra-small, small and medium-up screens, so the four cards sit one, two or four per row.
    /// </summary>
    private static void RenderKpiCard(RenderTreeBuilder builder, string label, int value, Color color, string icon,
        string caption, Color captionColor, string captionClass)
    {
        builder.OpenComponent<MudItem>(43);
        builder.AddComponentParameter(44, "xs", 12);
        builder.AddComponentParameter(45, "sm", 6);
        builder.AddComponentParameter(46, "md", 3);
        builder.AddComponentParameter(47, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudCard>(48);
            item.AddComponentParameter(49, "Elevation", 1);
            item.AddComponentParameter(50, "Class", "rounded-lg border pa-4");
            item.AddComponentParameter(51, "Style", "border-color: #E2E8F0;");
            item.AddComponentParameter(52, "ChildContent", (RenderFragment)(card =>
            {
                // Outer flex row that puts the label and value block on the left and the avatar
                // icon on the right.
                card.OpenElement(53, "div");
                card.AddAttribute(54, "class", "d-flex justify-space-between align-center");

                card.OpenElement(55, "div");
                card.OpenComponent<MudText>(56);
                card.AddComponentParameter(57, "Typo", Typo.caption);
                card.AddComponentParameter(58, "Color", Color.Secondary);
                card.AddComponentParameter(59, "Class", "text-uppercase font-weight-bold");
                card.AddComponentParameter(60, "ChildContent", (RenderFragment)(text => text.AddContent(61, label)));
                card.CloseComponent();

                card.OpenComponent<MudText>(63);
                card.AddComponentParameter(64, "Typo", Typo.h4);
                card.AddComponentParameter(65, "Class", "font-weight-bold mt-1");
                card.AddComponentParameter(66, "Color", color);
                card.AddComponentParameter(67, "ChildContent", (RenderFragment)(text => text.AddContent(68, value)));
                card.CloseComponent();
                card.CloseElement();

                card.OpenComponent<MudAvatar>(70);
                card.AddComponentParameter(71, "Color", color);
                card.AddComponentParameter(72, "Variant", Variant.Filled);
                card.AddComponentParameter(73, "Size", Size.Medium);
                card.AddComponentParameter(74, "ChildContent", (RenderFragment)(avatar =>
                {
                    avatar.OpenComponent<MudIcon>(75);
                    avatar.AddComponentParameter(76, "Icon", icon);
                    avatar.AddComponentParameter(77, "Size", Size.Small);
                    avatar.CloseComponent();
                }));
                card.CloseComponent();
                // This CloseElement ends the outer flex row only after the avatar. The caption
                // added next therefore sits below the label, value and icon, not beside them.
                card.CloseElement();

                card.OpenComponent<MudText>(79);
                card.AddComponentParameter(80, "Typo", Typo.caption);
                card.AddComponentParameter(81, "Color", captionColor);
                card.AddComponentParameter(82, "Class", captionClass);
                card.AddComponentParameter(83, "ChildContent", (RenderFragment)(text => text.AddContent(84, caption)));
                card.CloseComponent();
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderFilters(RenderTreeBuilder builder)
    {
        // Filter bar. The search, status and scope controls refilter the loaded rows at once,
        // while the Filter button also reloads from the database.
        builder.OpenComponent<MudCard>(215);
        builder.AddComponentParameter(216, "Elevation", 1);
        builder.AddComponentParameter(217, "Class", "rounded-lg border mb-4 pa-4");
        builder.AddComponentParameter(218, "Style", "border-color: #E2E8F0;");
        builder.AddComponentParameter(219, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudGrid>(220);
            card.AddComponentParameter(221, "Spacing", 2);
            card.AddComponentParameter(222, "Class", "align-center");
            card.AddComponentParameter(223, "ChildContent", (RenderFragment)(grid =>
            {
                // Search
                grid.OpenComponent<MudItem>(224);
                grid.AddComponentParameter(225, "xs", 12);
                grid.AddComponentParameter(226, "sm", 4);
                grid.AddComponentParameter(227, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTextField<string>>(228);
                    item.AddComponentParameter(229, "Placeholder", "Search task title, client, or code...");
                    item.AddComponentParameter(230, "Variant", Variant.Outlined);
                    item.AddComponentParameter(231, "Margin", Margin.Dense);
                    item.AddComponentParameter(232, "Adornment", Adornment.Start);
                    item.AddComponentParameter(233, "AdornmentIcon", SearchIcon);
                    item.AddComponentParameter(234, "Immediate", true);
                    // Each key release reapplies the in-memory filters to _allTasks. No database
                    // query runs while the user types.
                    item.AddComponentParameter(235, "OnKeyUp", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleSearchKeyUp));
                    item.AddComponentParameter(236, "Value", _searchQuery);
                    // Hand-written two-way binding: the field reports its text through
                    // ValueChanged and the page stores it, and the next render passes it back as
                    // Value.
                    item.AddComponentParameter(237, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _searchQuery = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                // Status
                grid.OpenComponent<MudItem>(239);
                grid.AddComponentParameter(240, "xs", 12);
                grid.AddComponentParameter(241, "sm", 3);
                grid.AddComponentParameter(242, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudSelect<string>>(243);
                    item.AddComponentParameter(244, "Label", "Status");
                    item.AddComponentParameter(245, "Variant", Variant.Outlined);
                    item.AddComponentParameter(246, "Margin", Margin.Dense);
                    item.AddComponentParameter(247, "Clearable", true);
                    // SelectedValuesChanged runs OnFilterChanged, which ignores the values it
                    // receives and filters with whatever _selectedStatus holds. ValueChanged below
                    // is what stores the chosen value. Clearable lets the user blank the status,
                    // and ApplyFilters treats a null or empty value as no filter.
                    item.AddComponentParameter(248, "SelectedValuesChanged", EventCallback.Factory.Create<IEnumerable<string>>(this, OnFilterChanged));
                    item.AddComponentParameter(249, "Value", _selectedStatus);
                    item.AddComponentParameter(250, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _selectedStatus = value));
                    item.AddComponentParameter(251, "ChildContent", (RenderFragment)(select =>
                    {
                        // One option for each StatusOptions entry. The same sequence numbers are
                        // reused on each pass through the loop.
                        foreach (var (optionValue, optionText) in StatusOptions)
                        {
                            select.OpenComponent<MudSelectItem<string>>(252);
                            select.AddComponentParameter(253, "Value", optionValue);
                            select.AddComponentParameter(254, "ChildContent", (RenderFragment)(option => option.AddContent(255, optionText)));
                            select.CloseComponent();
                        }
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                // Scope
                grid.OpenComponent<MudItem>(287);
                grid.AddComponentParameter(288, "xs", 12);
                grid.AddComponentParameter(289, "sm", 3);
                grid.AddComponentParameter(290, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudCheckBox<bool>>(291);
                    item.AddComponentParameter(292, "Value", _onlyMyTasks);
                    item.AddComponentParameter(293, "Label", "Only Assigned to Me");
                    item.AddComponentParameter(294, "Color", Color.Primary);
                    item.AddComponentParameter(295, "Dense", true);
                    // OnScopeChanged both stores the new checkbox value and refilters, so no
                    // separate assignment lambda is needed here.
                    item.AddComponentParameter(296, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnScopeChanged));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                // Buttons
                grid.OpenComponent<MudItem>(298);
                grid.AddComponentParameter(299, "xs", 12);
                grid.AddComponentParameter(300, "sm", 2);
                grid.AddComponentParameter(301, "Class", "d-flex justify-end gap-2");
                grid.AddComponentParameter(302, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudButton>(303);
                    item.AddComponentParameter(304, "Variant", Variant.Filled);
                    item.AddComponentParameter(305, "Color", Color.Primary);
                    item.AddComponentParameter(306, "Size", Size.Small);
                    // Filter calls LoadTasksAsync, which queries the database again and then
                    // reruns ApplyFilters with the current search, status and scope. Reset, by
                    // contrast, only refilters the rows already loaded.
                    item.AddComponentParameter(307, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadTasksAsync));
                    item.AddComponentParameter(308, "ChildContent", (RenderFragment)(button => button.AddContent(309, "Filter")));
                    item.CloseComponent();
                    item.AddMarkupContent(310, "\n");

                    item.OpenComponent<MudButton>(311);
                    item.AddComponentParameter(312, "Variant", Variant.Text);
                    item.AddComponentParameter(313, "Color", Color.Secondary);
                    item.AddComponentParameter(314, "Size", Size.Small);
                    item.AddComponentParameter(315, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFiltersAsync));
                    item.AddComponentParameter(316, "ChildContent", (RenderFragment)(button => button.AddContent(317, "Reset")));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderTaskTable(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(319);
        builder.AddComponentParameter(320, "Elevation", 1);
        builder.AddComponentParameter(321, "Class", "rounded-lg border");
        builder.AddComponentParameter(322, "Style", "border-color: #E2E8F0;");
        builder.AddComponentParameter(323, "ChildContent", (RenderFragment)(card =>
        {
            // While loading, only the spinner renders, and the return skips the empty state and
            // the table. _isLoading starts true, so the first render, before OnInitializedAsync
            // finishes, takes this branch.
            if (_isLoading)
            {
                card.OpenElement(324, "div");
                card.AddAttribute(325, "class", "d-flex flex-column align-center justify-center pa-12");
                card.OpenComponent<MudProgressCircular>(326);
                card.AddComponentParameter(327, "Color", Color.Primary);
                card.AddComponentParameter(328, "Indeterminate", true);
                card.AddComponentParameter(329, "Size", Size.Medium);
                card.AddComponentParameter(330, "Class", "mb-3");
                card.CloseComponent();
                card.OpenComponent<MudText>(332);
                card.AddComponentParameter(333, "Typo", Typo.body2);
                card.AddComponentParameter(334, "Color", Color.Secondary);
                card.AddComponentParameter(335, "ChildContent", (RenderFragment)(text => text.AddContent(336, "Loading staff assignments...")));
                card.CloseComponent();
                card.CloseElement();
                return;
            }

            // Reached once loading is done and no row survives the filters. Examples are an
            // organization with no tasks, a user with no assigned tasks while "Only Assigned to
            // Me" is on, and a first load that failed and left both lists empty.
            if (_filteredTasks.Count == 0)
            {
                card.OpenElement(337, "div");
                card.AddAttribute(338, "class", "pa-12");
                card.OpenComponent<EmptyState>(339);
                card.AddComponentParameter(340, "Icon", CheckCircleOutlineIcon);
                card.AddComponentParameter(341, "Title", "No Tasks Found");
                card.AddComponentParameter(342, "Message", "There are no compliance tasks matching your active filter criteria.");
                card.CloseComponent();
                card.CloseElement();
                return;
            }

            card.OpenComponent<MudTable<StaffTaskRowDto>>(343);
            // Items is the filtered list itself, so the table shows the result of the latest
            // ApplyFilters call on the next render.
            card.AddComponentParameter(344, "Items", _filteredTasks);
            card.AddComponentParameter(345, "Hover", true);
            card.AddComponentParameter(346, "Dense", true);
            card.AddComponentParameter(347, "Striped", true);
            card.AddComponentParameter(348, "Elevation", 0);
            card.AddComponentParameter(349, "HeaderContent", (RenderFragment)(header =>
            {
                foreach (var (label, style) in TableHeaders)
                {
                    header.OpenComponent<MudTh>(350);
                    // Only headers with a Style get the parameter; the others keep the component's
                    // default styling.
                    if (style != null)
                    {
                        header.AddComponentParameter(351, "Style", style);
                    }
                    header.AddComponentParameter(352, "ChildContent", (RenderFragment)(th => th.AddContent(353, label)));
                    header.CloseComponent();
                }
            }));
            // MudTable calls RowTemplate once per item with that row. The inner lambda hands both
            // the builder and the row to RenderTaskRow.
            card.AddComponentParameter(387, "RowTemplate", (RenderFragment<StaffTaskRowDto>)(context => row => RenderTaskRow(row, context)));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits nine cells per row, in the same order as TableHeaders. DataLabel gives each cell its
    /// caption when MudTable stacks the cells on narrow screens.
    /// </summary>
    private void RenderTaskRow(RenderTreeBuilder row, StaffTaskRowDto context)
    {
        // Serial number
        row.OpenComponent<MudTd>(388);
        row.AddComponentParameter(389, "DataLabel", "Sl No.");
        row.AddComponentParameter(390, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(391);
            cell.AddComponentParameter(392, "Typo", Typo.body2);
            cell.AddComponentParameter(393, "Class", "font-weight-bold");
            cell.AddComponentParameter(394, "Style", "color: #64748B;");
            // The serial number is the row's position in _filteredTasks plus one, found by
            // IndexOf. IndexOf compares records by value and scans the list once per row. For
            // example, the third filtered row shows 3. Numbers follow the filtered order, so they
            // change whenever filters change.
            cell.AddComponentParameter(395, "ChildContent", (RenderFragment)(text => text.AddContent(396, _filteredTasks.IndexOf(context) + 1)));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        // Task
        row.OpenComponent<MudTd>(398);
        row.AddComponentParameter(399, "DataLabel", "Task");
        row.AddComponentParameter(400, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(401, "div");
            cell.AddAttribute(402, "class", "d-flex flex-column");
            cell.OpenComponent<MudText>(403);
            cell.AddComponentParameter(404, "Typo", Typo.body2);
            cell.AddComponentParameter(405, "Class", "font-weight-bold");
            cell.AddComponentParameter(406, "ChildContent", (RenderFragment)(text => text.AddContent(407, context.Title)));
            cell.CloseComponent();
            cell.OpenComponent<MudText>(409);
            cell.AddComponentParameter(410, "Typo", Typo.caption);
            cell.AddComponentParameter(411, "Color", Color.Secondary);
            cell.AddComponentParameter(412, "ChildContent", (RenderFragment)(text => text.AddContent(413, context.StepTitle)));
            cell.CloseComponent();
            cell.CloseElement();
        }));
        row.CloseComponent();

        // Compliance job
        row.OpenComponent<MudTd>(415);
        row.AddComponentParameter(416, "DataLabel", "Compliance Job");
        row.AddComponentParameter(417, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(418, "div");
            cell.AddAttribute(419, "class", "d-flex align-center gap-1");
            cell.OpenComponent<MudChip<string>>(420);
            cell.AddComponentParameter(421, "Size", Size.Small);
            cell.AddComponentParameter(422, "Color", Color.Primary);
            cell.AddComponentParameter(423, "Variant", Variant.Filled);
            cell.AddComponentParameter(424, "ChildContent", (RenderFragment)(chip => chip.AddContent(425, context.ComplianceCode)));
            cell.CloseComponent();
            cell.CloseElement();
            cell.OpenComponent<MudText>(427);
            cell.AddComponentParameter(428, "Typo", Typo.caption);
            cell.AddComponentParameter(429, "Color", Color.Secondary);
            cell.AddComponentParameter(430, "Class", "d-block text-truncate");
            cell.AddComponentParameter(431, "Style", "max-width: 180px;");
            cell.AddComponentParameter(432, "ChildContent", (RenderFragment)(text => text.AddContent(433, context.ComplianceTitle)));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        // Client
        row.OpenComponent<MudTd>(435);
        row.AddComponentParameter(436, "DataLabel", "Client");
        row.AddComponentParameter(437, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(438);
            cell.AddComponentParameter(439, "Typo", Typo.body2);
            cell.AddComponentParameter(440, "Class", "font-weight-medium");
            cell.AddComponentParameter(441, "ChildContent", (RenderFragment)(text => text.AddContent(442, context.ClientLegalName)));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        // Due date
        row.OpenComponent<MudTd>(444);
        row.AddComponentParameter(445, "DataLabel", "Due Date");
        row.AddComponentParameter(446, "ChildContent", (RenderFragment)(cell =>
        {
            // Rows without a due date skip this block and fall through to the dash placeholder
            // below.
            if (context.DueDate.HasValue)
            {
                cell.OpenElement(447, "div");
                cell.AddAttribute(448, "class", "d-flex flex-column");
                cell.OpenComponent<MudText>(449);
                cell.AddComponentParameter(450, "Typo", Typo.body2);
                // Overdue dates get danger styling; an empty class string leaves the date plain.
                cell.AddComponentParameter(451, "Class", context.IsOverdue ? "text-danger font-weight-bold" : "");
                // The format gives a two-digit day, an abbreviated month name and a four-digit
                // year. Month names follow the current culture because no culture is passed.
                cell.AddComponentParameter(452, "ChildContent", (RenderFragment)(text => text.AddContent(453, context.DueDate.Value.ToString("dd MMM yyyy"))));
                cell.CloseComponent();
                // Both branches print DaysRemainingOrOverdue, which LoadTasksAsync computed as
                // whole days rounded up. For example, a task due 1.5 days ago shows "Overdue by 2
                // days", and one due 0.2 days ahead shows "in 1 days".
                if (context.IsOverdue)
                {
                    cell.OpenComponent<MudText>(454);
                    cell.AddComponentParameter(455, "Typo", Typo.caption);
                    cell.AddComponentParameter(456, "Color", Color.Error);
                    cell.AddComponentParameter(457, "Class", "font-weight-bold");
                    cell.AddComponentParameter(458, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(459, "Overdue by ");
                        text.AddContent(460, context.DaysRemainingOrOverdue);
                        text.AddContent(461, " days");
                    }));
                    cell.CloseComponent();
                }
                else
                {
                    cell.OpenComponent<MudText>(462);
                    cell.AddComponentParameter(463, "Typo", Typo.caption);
                    cell.AddComponentParameter(464, "Color", Color.Info);
                    cell.AddComponentParameter(465, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(466, "in ");
                        text.AddContent(467, context.DaysRemainingOrOverdue);
                        text.AddContent(468, " days");
                    }));
                    cell.CloseComponent();
                }
                cell.CloseElement();
                return;
            }

            // Rows with no due date show a dash here; LoadTasksAsync also sets their day count to
            // 0 and marks them not overdue.
            cell.OpenComponent<MudText>(469);
            cell.AddComponentParameter(470, "Typo", Typo.caption);
            cell.AddComponentParameter(471, "Color", Color.Secondary);
            cell.AddComponentParameter(472, "ChildContent", (RenderFragment)(text => text.AddContent(473, "—")));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        // Assigned staff
        row.OpenComponent<MudTd>(475);
        row.AddComponentParameter(476, "DataLabel", "Assigned Staff");
        row.AddComponentParameter(477, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(478, "div");
            cell.AddAttribute(479, "class", "d-flex align-center gap-1");
            cell.OpenComponent<MudIcon>(480);
            cell.AddComponentParameter(481, "Icon", PersonIcon);
            cell.AddComponentParameter(482, "Size", Size.Small);
            cell.AddComponentParameter(483, "Color", Color.Secondary);
            cell.CloseComponent();
            cell.OpenComponent<MudText>(485);
            cell.AddComponentParameter(486, "Typo", Typo.caption);
            cell.AddComponentParameter(487, "Class", "font-weight-medium");
            // The projection yields a null AssignedStaffName when the task has no assigned user,
            // and that shows here as "Unassigned".
            cell.AddComponentParameter(488, "ChildContent", (RenderFragment)(text => text.AddContent(489, context.AssignedStaffName ?? "Unassigned")));
            cell.CloseComponent();
            cell.CloseElement();
        }));
        row.CloseComponent();

        // Evidence
        row.OpenComponent<MudTd>(491);
        row.AddComponentParameter(492, "DataLabel", "Evidence");
        row.AddComponentParameter(493, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudChip<string>>(494);
            cell.AddComponentParameter(495, "Size", Size.Small);
            cell.AddComponentParameter(496, "Variant", Variant.Outlined);
            // Any attached evidence turns the chip green. Zero evidence keeps the default colour
            // and reads "0 docs".
            cell.AddComponentParameter(497, "Color", context.EvidenceCount > 0 ? Color.Success : Color.Default);
            cell.AddComponentParameter(498, "ChildContent", (RenderFragment)(chip =>
            {
                chip.AddContent(499, context.EvidenceCount);
                chip.AddContent(500, " docs");
            }));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        // Status
        row.OpenComponent<MudTd>(502);
        row.AddComponentParameter(503, "DataLabel", "Status");
        row.AddComponentParameter(504, "ChildContent", (RenderFragment)(cell =>
        {
            // Arm order matters. COMPLETED is matched first. The guard then labels any other
            // overdue task "Overdue" whatever its status, so an overdue IN_PROGRESS task shows a
            // red "Overdue" chip. CANCELLED tasks are never overdue, so they reach the last arm,
            // as do PENDING and ASSIGNED tasks that are not overdue; that arm shows the raw status
            // string.
            var (chipColor, chipVariant, chipText) = context.Status switch
            {
                "COMPLETED" => (Color.Success, Variant.Filled, "Completed"),
                _ when context.IsOverdue => (Color.Error, Variant.Filled, "Overdue"),
                "IN_PROGRESS" => (Color.Info, Variant.Filled, "In Progress"),
                "WAITING_DOC" => (Color.Warning, Variant.Filled, "Waiting Doc"),
                "UNDER_REVIEW" => (Color.Secondary, Variant.Outlined, "Under Review"),
                _ => (Color.Default, Variant.Outlined, context.Status)
            };

            cell.OpenComponent<MudChip<string>>(505);
            cell.AddComponentParameter(506, "Size", Size.Small);
            cell.AddComponentParameter(507, "Color", chipColor);
            cell.AddComponentParameter(508, "Variant", chipVariant);
            cell.AddComponentParameter(509, "ChildContent", (RenderFragment)(chip => chip.AddContent(510, chipText)));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        // Actions
        row.OpenComponent<MudTd>(542);
        row.AddComponentParameter(543, "DataLabel", "Action");
        row.AddComponentParameter(544, "Style", "text-align: right;");
        row.AddComponentParameter(545, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(546, "div");
            cell.AddAttribute(547, "class", "d-flex align-center justify-end gap-1");
            cell.OpenComponent<MudButton>(548);
            cell.AddComponentParameter(549, "Variant", Variant.Outlined);
            cell.AddComponentParameter(550, "Color", Color.Primary);
            cell.AddComponentParameter(551, "Size", Size.Small);
            // Links to the task's job, using the JobId taken from the task's step.
            cell.AddComponentParameter(552, "Href", $"/ca/compliance/{context.JobId}");
            cell.AddComponentParameter(553, "ChildContent", (RenderFragment)(button => button.AddContent(554, "View Job")));
            cell.CloseComponent();
            cell.AddMarkupContent(555, "\n");

            cell.OpenComponent<MudMenu>(556);
            cell.AddComponentParameter(557, "Icon", MoreVertIcon);
            cell.AddComponentParameter(558, "Size", Size.Small);
            cell.AddComponentParameter(559, "Dense", true);
            cell.AddComponentParameter(560, "ChildContent", (RenderFragment)(menu =>
            {
                // All four status actions are offered on every row, whatever its current status.
                // Each closure captures this row's TaskId and the target status, so a click
                // updates only this task.
                RenderStatusMenuItem(menu, PlayArrowIcon, context.TaskId, "IN_PROGRESS", "Mark In Progress");
                RenderStatusMenuItem(menu, HourglassIcon, context.TaskId, "WAITING_DOC", "Waiting for Documents");
                RenderStatusMenuItem(menu, RateReviewIcon, context.TaskId, "UNDER_REVIEW", "Mark Under Review");
                RenderStatusMenuItem(menu, CheckCircleIcon, context.TaskId, "COMPLETED", "Mark Completed");

                menu.OpenComponent<MudDivider>(585);
                menu.CloseComponent();

                menu.OpenComponent<MudMenuItem>(587);
                menu.AddComponentParameter(588, "Icon", PersonAddIcon);
                // Opens the reassignment dialog prefilled from this row; the lambda captures the
                // row record itself.
                menu.AddComponentParameter(589, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAssignModal(context)));
                menu.AddComponentParameter(590, "ChildContent", (RenderFragment)(item => item.AddContent(591, "Reassign Staff")));
                menu.CloseComponent();
            }));
            cell.CloseComponent();
            cell.CloseElement();
        }));
        row.CloseComponent();
    }

    /// <summary>
    /// Builds one status menu item. Its click handler awaits UpdateTaskStatusAsync with the task id
    /// and status code captured for that row.
    /// </summary>
    private void RenderStatusMenuItem(RenderTreeBuilder menu, string icon, Guid taskId, string status, string text)
    {
        menu.OpenComponent<MudMenuItem>(561);
        menu.AddComponentParameter(562, "Icon", icon);
        menu.AddComponentParameter(563, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UpdateTaskStatusAsync(taskId, status)));
        menu.AddComponentParameter(564, "ChildContent", (RenderFragment)(item => item.AddContent(565, text)));
        menu.CloseComponent();
    }

    private void RenderAssignDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(593);
        // The close button is turned off through Options. The custom X in the title closes
        // the dialog instead.
        builder.AddComponentParameter(595, "Options", new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true, CloseButton = false });
        builder.AddComponentParameter(596, "Visible", _showAssignModal);
        // Keeps _showAssignModal in step whenever the dialog reports a visibility change of its
        // own.
        builder.AddComponentParameter(597, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _showAssignModal = value));
        builder.AddComponentParameter(598, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(599, "div");
            title.AddAttribute(600, "class", "d-flex align-center justify-space-between w-100");
            title.OpenElement(601, "div");
            title.AddAttribute(602, "class", "d-flex align-center gap-2");
            title.OpenComponent<MudIcon>(603);
            title.AddComponentParameter(604, "Icon", PersonAddIcon);
            title.AddComponentParameter(605, "Color", Color.Primary);
            title.CloseComponent();
            title.OpenComponent<MudText>(607);
            title.AddComponentParameter(608, "Typo", Typo.h6);
            title.AddComponentParameter(609, "ChildContent", (RenderFragment)(text => text.AddContent(610, "Reassign Task")));
            title.CloseComponent();
            title.CloseElement();
            title.OpenComponent<MudIconButton>(612);
            title.AddComponentParameter(613, "Icon", CloseIcon);
            title.AddComponentParameter(614, "Size", Size.Small);
            // Only hides the dialog. The selected task, assignee and reason stay set until
            // OpenAssignModal overwrites them.
            title.AddComponentParameter(615, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAssignModal = false));
            title.AddComponentParameter(616, "aria-label", "Close");
            title.CloseComponent();
            title.CloseElement();
        }));
        builder.AddComponentParameter(617, "DialogContent", (RenderFragment)(content =>
        {
            // Guards the first renders, before any row has been chosen, so nothing in the body
            // reads a null task.
            if (_selectedTaskForAssign == null)
                return;

            // Copied to a non-null local so the nested text fragment below captures a checked
            // reference, not the field.
            var selectedTask = _selectedTaskForAssign;

            content.OpenComponent<MudText>(618);
            content.AddComponentParameter(619, "Typo", Typo.body2);
            content.AddComponentParameter(620, "Class", "mb-3");
            content.AddComponentParameter(621, "ChildContent", (RenderFragment)(text =>
            {
                text.AddMarkupContent(622, "<strong>Task:</strong> ");
                text.AddContent(623, selectedTask.Title);
                text.AddMarkupContent(624, "<br><strong>Client:</strong> ");
                text.AddContent(626, selectedTask.ClientLegalName);
            }));
            content.CloseComponent();

            content.OpenComponent<MudSelect<Guid?>>(627);
            content.AddComponentParameter(628, "Label", "Select Professional");
            content.AddComponentParameter(629, "Variant", Variant.Outlined);
            content.AddComponentParameter(630, "Margin", Margin.Dense);
            content.AddComponentParameter(631, "Class", "mb-3");
            // Text shown for the selected value: the matching staff member's FullName. The
            // placeholder is shown instead for null, for Guid.Empty, or for an id not in
            // _staffList, such as a current assignee who is missing from the assignable list.
            content.AddComponentParameter(632, "ToStringFunc", new Func<Guid?, string>(id =>
                id.HasValue && id.Value != Guid.Empty
                    ? _staffList.FirstOrDefault(s => s.Id == id.Value)?.FullName ?? SelectProfessionalText
                    : SelectProfessionalText));
            content.AddComponentParameter(633, "Value", _selectedAssigneeId);
            content.AddComponentParameter(634, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => _selectedAssigneeId = value));
            content.AddComponentParameter(635, "ChildContent", (RenderFragment)(select =>
            {
                select.OpenComponent<MudSelectItem<Guid?>>(636);
                // A null-valued first option lets the user clear the choice, which disables
                // Confirm.
                select.AddComponentParameter(637, "Value", default(Guid?));
                select.AddComponentParameter(638, "ChildContent", (RenderFragment)(option => option.AddContent(639, SelectProfessionalText)));
                select.CloseComponent();

                // Each staff member appears in the open list as "FullName (Email)", while the
                // closed select shows only FullName through ToStringFunc.
                foreach (var staff in _staffList)
                {
                    select.OpenComponent<MudSelectItem<Guid?>>(640);
                    select.AddComponentParameter(641, "Value", (Guid?)staff.Id);
                    select.AddComponentParameter(642, "ChildContent", (RenderFragment)(option =>
                    {
                        option.AddContent(643, staff.FullName);
                        option.AddContent(644, " (");
                        option.AddContent(645, staff.Email);
                        option.AddContent(646, ")");
                    }));
                    select.CloseComponent();
                }
            }));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(647);
            content.AddComponentParameter(648, "Label", "Assignment Rationale / Instructions");
            content.AddComponentParameter(649, "Variant", Variant.Outlined);
            content.AddComponentParameter(650, "Lines", 2);
            content.AddComponentParameter(651, "Margin", Margin.Dense);
            content.AddComponentParameter(652, "Value", _assignReason);
            content.AddComponentParameter(653, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _assignReason = value));
            content.CloseComponent();
        }));
        builder.AddComponentParameter(654, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(655);
            actions.AddComponentParameter(656, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAssignModal = false));
            actions.AddComponentParameter(657, "ChildContent", (RenderFragment)(button => button.AddContent(658, "Cancel")));
            actions.CloseComponent();
            actions.AddMarkupContent(659, "\n");

            actions.OpenComponent<MudButton>(660);
            actions.AddComponentParameter(661, "Color", Color.Primary);
            actions.AddComponentParameter(662, "Variant", Variant.Filled);
            actions.AddComponentParameter(663, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAssignAsync));
            // Disabled until a non-empty assignee is chosen. ConfirmAssignAsync repeats the same
            // check.
            actions.AddComponentParameter(664, "Disabled", !_selectedAssigneeId.HasValue || _selectedAssigneeId.Value == Guid.Empty);
            actions.AddComponentParameter(665, "ChildContent", (RenderFragment)(button => button.AddContent(666, "Confirm Reassignment")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    // ——— Lifecycle ———
    protected override async Task OnInitializedAsync()
    {
        // First load. The page shows the spinner until this completes, because _isLoading starts
        // true.
        await LoadTasksAsync();
    }

    private async Task LoadTasksAsync()
    {
        // Set before the first await so the render that happens when the handler yields already
        // shows the spinner.
        _isLoading = true;
        try
        {
            // The context is disposed when the try block exits, including after an exception.
            await using var ctx = await ContextFactory.CreateDbContextAsync();

            Guid? orgId = OrgContext.CurrentContext?.OrganizationId;
            Guid currentUserId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            // Platform admins skip the organization filter below and see tasks of every
            // organization.
            bool isPlatformAdmin = OrgContext.HasRole("PLATFORM_ADMIN");

            // AsNoTracking because the rows are only read and mapped. The Include chains name the
            // navigation path from step to job to owning organization and compliance definition,
            // which the projection below reads.
            var query = ctx.ComplianceTasks
                .AsNoTracking()
                .Include(t => t.Step)
                    .ThenInclude(s => s.Job)
                        .ThenInclude(j => j.OwningOrganization)
                .Include(t => t.Step)
                    .ThenInclude(s => s.Job)
                        .ThenInclude(j => j.ComplianceDefinition)
                .Include(t => t.AssignedUser)
                .Include(t => t.EvidenceItems)
                .AsQueryable();

            // Filter by current org if user is not platform admin
            if (!isPlatformAdmin)
            {
                if (orgId.HasValue)
                {
                    // Copied into a local Guid, so the expression tree captures a plain variable
                    // that EF Core sends as a query parameter.
                    var controllingOrgId = orgId.Value;
                    query = query.Where(t => t.Step.Job.ControllingOrganizationId == controllingOrgId);
                }
                else
                {
                    // A non-admin user without an organization gets an always-false predicate, so
                    // the query returns no rows instead of every organization's tasks.
                    query = query.Where(t => false);
                }
            }

            // One timestamp for all rows, so every task is judged against the same instant. A task
            // is overdue when its due date is before now and its status is neither COMPLETED nor
            // CANCELLED; the day count is then ceiling(now − due), and otherwise ceiling(due −
            // now). For example, due 2.1 days ago gives 3 and due 4.5 days ahead gives 5. A
            // completed task due 3.2 days ago takes the second form, ceiling(−3.2) = −3. No due
            // date gives 0.
            var now = DateTime.UtcNow;

            // Ordering runs in the database, and null due dates sort last because they are
            // replaced by DateTime.MaxValue. The anonymous projection fetches only the needed
            // columns plus an evidence count. The ToListAsync boundary moves the overdue
            // arithmetic into memory, and the in-memory Select that follows keeps the database
            // order.
            _allTasks = (await query
                .OrderBy(t => t.DueDate ?? DateTime.MaxValue)
                .Select(t => new
                {
                    t.Id,
                    t.Title,
                    t.Description,
                    t.Step.JobId,
                    ComplianceCode = t.Step.Job.ComplianceDefinition.Code,
                    ComplianceTitle = t.Step.Job.ComplianceDefinition.Title,
                    StepTitle = t.Step.Title,
                    ClientLegalName = t.Step.Job.OwningOrganization.LegalName,
                    t.DueDate,
                    t.Status,
                    t.AssignedUserId,
                    AssignedStaffName = t.AssignedUser != null ? t.AssignedUser.FullName : null,
                    EvidenceCount = t.EvidenceItems.Count
                })
                .ToListAsync())
                .Select(t => new StaffTaskRowDto(
                    t.Id,
                    t.Title,
                    t.Description,
                    t.JobId,
                    t.ComplianceCode,
                    t.ComplianceTitle,
                    t.StepTitle,
                    t.ClientLegalName,
                    t.DueDate,
                    t.Status,
                    t.AssignedUserId,
                    t.AssignedStaffName,
                    t.EvidenceCount,
                    t.DueDate.HasValue && t.DueDate.Value < now && t.Status != "COMPLETED" && t.Status != "CANCELLED",
                    t.DueDate.HasValue
                        ? (t.DueDate.Value < now && t.Status != "COMPLETED" && t.Status != "CANCELLED"
                            ? (int)Math.Ceiling((now - t.DueDate.Value).TotalDays)
                            : (int)Math.Ceiling((t.DueDate.Value - now).TotalDays))
                        : 0
                )).ToList();

            // Loaded only when an organization id exists. Otherwise _staffList keeps what it held
            // before, which on the first load is the empty list.
            if (orgId.HasValue)
            {
                _staffList = await ComplianceService.GetAssignableStaffAsync(orgId.Value);
            }

            // Both read the new _allTasks, so they must run after it is assigned. An exception
            // anywhere above jumps to the catch and skips them.
            ComputeKpis();
            ApplyFilters();
        }
        catch (Exception ex)
        {
            // The error becomes a snackbar instead of propagating. The page stays usable with
            // whatever lists it held before this load.
            Snackbar.Add($"Error loading staff tasks: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Cleared in finally so the spinner goes away after an error as well as after success.
            _isLoading = false;
        }
    }

    /// <summary>
    /// Counts come from all loaded tasks, not the filtered ones. In Progress counts both
    /// IN_PROGRESS and UNDER_REVIEW, and Overdue uses IsOverdue whatever the status, so one task
    /// can add to both. For example, tasks [IN_PROGRESS overdue, UNDER_REVIEW, COMPLETED] give
    /// total 3, in progress 2, overdue 1 and completed 1.
    /// </summary>
    private void ComputeKpis()
    {
        _totalCount = _allTasks.Count;
        _inProgressCount = _allTasks.Count(t => t.Status == "IN_PROGRESS" || t.Status == "UNDER_REVIEW");
        _overdueCount = _allTasks.Count(t => t.IsOverdue);
        _completedCount = _allTasks.Count(t => t.Status == "COMPLETED");
    }

    private void ApplyFilters()
    {
        // With no user id the scope filter is skipped rather than matching nothing, so all loaded
        // tasks remain visible.
        var currentUserId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
        var query = _allTasks.AsEnumerable();

        // 1. Only My Tasks Filter
        if (_onlyMyTasks && currentUserId != Guid.Empty)
        {
            // Tasks with a null AssignedUserId never pass this filter, so unassigned work is
            // hidden while it is on.
            query = query.Where(t => t.AssignedUserId == currentUserId);
        }

        // 2. Status Filter
        if (!string.IsNullOrWhiteSpace(_selectedStatus))
        {
            // The comparison ignores case, so a lowercase value would match the uppercase codes
            // too.
            query = query.Where(t => t.Status.Equals(_selectedStatus, StringComparison.OrdinalIgnoreCase));
        }

        // 3. Search Filter
        if (!string.IsNullOrWhiteSpace(_searchQuery))
        {
            // The term is trimmed and lowercased once. Each of the five fields is lowercased and
            // checked for a substring, and a row passes if any field matches; Description is not
            // searched. For example, "  abc " becomes "abc" and matches a client named "Abc
            // Traders".
            var term = _searchQuery.Trim().ToLowerInvariant();
            query = query.Where(t =>
                t.Title.ToLowerInvariant().Contains(term) ||
                t.ClientLegalName.ToLowerInvariant().Contains(term) ||
                t.ComplianceCode.ToLowerInvariant().Contains(term) ||
                t.ComplianceTitle.ToLowerInvariant().Contains(term) ||
                t.StepTitle.ToLowerInvariant().Contains(term)
            );
        }

        // Materialized so the table and IndexOf work on a fixed list rather than re-running the
        // filter chain.
        _filteredTasks = query.ToList();
    }

    /// <summary>
    /// The key event data is unused; filtering reads _searchQuery as stored by the field's
    /// ValueChanged.
    /// </summary>
    private void HandleSearchKeyUp(KeyboardEventArgs e) => ApplyFilters();
    /// <summary>
    /// Parameterless, so the EventCallback factory drops the selected values; ApplyFilters reads
    /// _selectedStatus instead.
    /// </summary>
    private void OnFilterChanged() => ApplyFilters();
    /// <summary>
    /// Stores the checkbox value first so that ApplyFilters sees the new scope.
    /// </summary>
    private void OnScopeChanged(bool val)
    {
        _onlyMyTasks = val;
        ApplyFilters();
    }

    /// <summary>
    /// Clears search and status and turns the scope filter off, then refilters the rows already in
    /// memory without querying the database. The awaited completed task only satisfies the async
    /// signature.
    /// </summary>
    private async Task ResetFiltersAsync()
    {
        _searchQuery = string.Empty;
        _selectedStatus = string.Empty;
        _onlyMyTasks = false;
        ApplyFilters();
        await Task.CompletedTask;
    }

    // ——— Actions ———
    private async Task UpdateTaskStatusAsync(Guid taskId, string newStatus)
    {
        try
        {
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

            bool success = await ComplianceService.UpdateTaskStatusAsync(taskId, newStatus, userId, orgId);
            if (success)
            {
                // The message shows the raw status code, such as UNDER_REVIEW, rather than the
                // display text.
                Snackbar.Add($"Task status updated to {newStatus}.", Severity.Success);
                await LoadTasksAsync();
            }
            else
            {
                Snackbar.Add("Could not update task status.", Severity.Warning);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error updating status: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Preselects the task's current assignee. If there is none, it picks the first staff member
    /// with a non-empty id, or null when no such member exists, which leaves Confirm disabled. The
    /// reason text is reset on every open, so text typed for an earlier task is discarded.
    /// </summary>
    private void OpenAssignModal(StaffTaskRowDto task)
    {
        _selectedTaskForAssign = task;
        _selectedAssigneeId = task.AssignedUserId.HasValue && task.AssignedUserId.Value != Guid.Empty
            ? task.AssignedUserId.Value
            : _staffList.FirstOrDefault(s => s.Id != Guid.Empty)?.Id;
        _assignReason = "Workload reallocation";
        _showAssignModal = true;
    }

    private async Task ConfirmAssignAsync()
    {
        // Repeats the button's Disabled rule, so a call that arrives without a task or assignee
        // does nothing.
        if (_selectedTaskForAssign == null || _selectedAssigneeId == null || _selectedAssigneeId == Guid.Empty)
            return;

        try
        {
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;

            bool success = await ComplianceService.AssignTaskAsync(
                _selectedTaskForAssign.TaskId,
                _selectedAssigneeId.Value,
                userId,
                orgId,
                _assignReason);

            // Closed after the service returns, whether or not it succeeded. If the call throws,
            // this line is skipped and the dialog stays open behind the error snackbar.
            _showAssignModal = false;

            if (success)
            {
                Snackbar.Add("Task assigned successfully!", Severity.Success);
                // The reload refreshes the assigned staff names, the KPIs and the "only my tasks"
                // filter for the new assignee.
                await LoadTasksAsync();
            }
            else
            {
                Snackbar.Add("Failed to reassign task.", Severity.Warning);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error assigning task: {ex.Message}", Severity.Error);
        }
    }

    // ——— DTO ———
    public record StaffTaskRowDto(
        Guid TaskId,
        string Title,
        string? Description,
        Guid JobId,
        string ComplianceCode,
        string ComplianceTitle,
        string StepTitle,
        string ClientLegalName,
        DateTime? DueDate,
        string Status,
        Guid? AssignedUserId,
        string? AssignedStaffName,
        int EvidenceCount,
        bool IsOverdue,
        int DaysRemainingOrOverdue
    );

    // ——— Render mode ———
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Makes the page run with interactive server rendering, which the event callbacks on this
        /// page depend on to respond to clicks and typing.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
