/*
 * Renders an admin page that lists security events in a server-paged, sortable table, with a
 * free-text search box, an event-type dropdown and a refresh button. BuildRenderTree draws the
 * whole page and returns early with an error alert when the user lacks the platform-admin role, so
 * the table and its data loading never appear for other users. The MudTable calls ServerReload
 * whenever it needs a page; ServerReload turns the current search, event type, page and sort into
 * a filter for the admin service and stores the total count that the toolbar shows. The filter
 * controls write their values into fields, and ReloadDataAsync, through the captured table
 * reference, is what makes a changed filter take effect.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using GARRORA.Components.Common;
using GARRORA.DTOs;
using GARRORA.Services.Admin;

namespace GARRORA.Components.Pages.Admin;

/// <summary>
/// Routable page at /admin/security, built in C# with RenderTreeBuilder instead of Razor markup.
/// </summary>
[Route("/admin/security")]
public class AdminSecurityPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Supplies the role check that decides whether anything beyond the title and an alert is
    /// rendered.
    /// </summary>
    [Inject] private GARRORA.Services.Organizations.IOrganizationContextService OrgContext { get; set; } = default!;
    /// <summary>
    /// Source of the paged security events; called only from ServerReload.
    /// </summary>
    [Inject] private IPlatformAdminService AdminService { get; set; } = default!;

    /// <summary>
    /// Set by the reference capture once the table has rendered, so it is null during the first
    /// render and whenever access is denied; ReloadDataAsync and CalculateSerialNo both check for
    /// that.
    /// </summary>
    private MudTable<SecurityEventListItemDto> _table = default!;
    /// <summary>
    /// Current search text; changed by the filter bar without reloading, so it is used on the next
    /// table reload.
    /// </summary>
    private string _searchQuery = "";
    /// <summary>
    /// Selected event type; the empty string stands for "All Events" and is sent to the service as
    /// null.
    /// </summary>
    private string _selectedEventType = "";
    /// <summary>
    /// Total from the last successful load, shown in the toolbar; a failed load leaves the previous
    /// value.
    /// </summary>
    private int _totalCount = 0;
    /// <summary>
    /// Passed to the table's Loading parameter; ServerReload sets it while a request runs and
    /// clears it in finally.
    /// </summary>
    private bool _isLoading = false;

    /// <summary>
    /// Sequence numbers are fixed literals per builder, and each nested RenderFragment starts its
    /// own numbering, which is why inner fragments reuse low numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Security Events & Access Logs | GARRORA Admin")));
        builder.CloseComponent();

        // Without the role only the page title and this alert are emitted; the early return means
        // no table exists, so ServerReload is never invoked for such users.
        if (!OrgContext.HasRole("PLATFORM_ADMIN"))
        {
            builder.OpenComponent<MudAlert>(3);
            builder.AddComponentParameter(4, "Severity", Severity.Error);
            builder.AddComponentParameter(5, "Class", "my-8");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(alert => alert.AddContent(7, "Access Denied. Platform Administrator privileges are strictly required.")));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageHeader>(8);
        builder.AddComponentParameter(9, "Title", "Security Events & Authentication Logs");
        builder.AddComponentParameter(10, "Subtitle", "Real-time security telemetry including authentication attempts, account lockouts, MFA challenges, and access anomalies.");
        builder.AddComponentParameter(11, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4z\"/>");
        builder.AddComponentParameter(12, "BadgeText", "SECURITY TELEMETRY");
        // The header's action slot holds a single Refresh button that re-queries the server with
        // the current filters.
        builder.AddAttribute(13, "ActionContent", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(14);
            actions.AddComponentParameter(15, "Variant", Variant.Outlined);
            actions.AddComponentParameter(16, "Color", MudBlazor.Color.Secondary);
            actions.AddComponentParameter(17, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.730-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.690-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>".Replace("7.730-6", "7.73-6").Replace("2.690-6", "2.69-6"));
            // Refresh goes through ReloadDataAsync, which is the only path that applies a typed
            // search term.
            actions.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadDataAsync));
            actions.AddComponentParameter(19, "Size", Size.Small);
            actions.AddAttribute(20, "ChildContent", (RenderFragment)(button => button.AddContent(21, "Refresh")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();

        // The filter bar binds the search text two-way and offers a reset that clears both filters
        // and reloads.
        builder.OpenComponent<FilterBar>(22);
        builder.AddComponentParameter(23, "SearchPlaceholder", "Search event type, IP, user or error details...");
        builder.AddComponentParameter(24, "ShowReset", true);
        // ResetFilters clears the search and event type and then reloads, so the table returns to
        // all events.
        builder.AddComponentParameter(25, "OnReset", EventCallback.Factory.Create(this, ResetFilters));
        builder.AddComponentParameter(26, "SearchTerm", _searchQuery);
        // Only stores the text; searching starts on the next reload, for example from Refresh, a
        // sort or a page change.
        builder.AddComponentParameter(27, "SearchTermChanged", EventCallback.Factory.Create<string>(this, value => _searchQuery = value));
        builder.AddAttribute(28, "FilterContent", (RenderFragment)(filters =>
        {
            filters.OpenComponent<MudSelect<string>>(29);
            filters.AddComponentParameter(30, "Label", "Event Type");
            filters.AddComponentParameter(31, "Variant", Variant.Outlined);
            filters.AddComponentParameter(32, "Margin", Margin.Dense);
            filters.AddComponentParameter(33, "Dense", true);
            filters.AddComponentParameter(34, "Class", "ml-2");
            // Any selection change triggers a server reload, so the event-type filter applies at
            // once, unlike the search box.
            filters.AddComponentParameter(35, "SelectedValuesChanged", EventCallback.Factory.Create<IEnumerable<string>>(this, _ => ReloadDataAsync()));
            filters.AddComponentParameter(36, "Value", _selectedEventType);
            // Keeps _selectedEventType in step with the dropdown so ServerReload reads the chosen
            // value.
            filters.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _selectedEventType = value));
            filters.AddAttribute(38, "ChildContent", (RenderFragment)(options =>
            {
                // Each option uses three sequence numbers (the start value, +1 and +2), so the
                // calls are spaced five apart; the last one, at 64, uses 64 to 66, before the card
                // opens at 68.
                AddEventTypeOption(options, 39, "", "All Events");
                AddEventTypeOption(options, 44, "LOGIN_SUCCESS", "Login Success");
                AddEventTypeOption(options, 49, "LOGIN_FAILED_UNKNOWN_USER", "Login Failed (Unknown User)");
                AddEventTypeOption(options, 54, "LOGIN_BLOCKED_INACTIVE", "Login Blocked (Inactive)");
                AddEventTypeOption(options, 59, "ACCOUNT_LOCKED", "Account Locked (Failed attempts)");
                AddEventTypeOption(options, 64, "TOKEN_REVOKED", "Token Revoked");
            }));
            filters.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudCard>(68);
        builder.AddComponentParameter(69, "Elevation", 1);
        builder.AddComponentParameter(70, "Class", "rounded-lg border border-solid");
        builder.AddComponentParameter(71, "Style", "border-color: #E2E8F0;");
        builder.AddAttribute(72, "ChildContent", (RenderFragment)(card =>
        {
            // The table is in server mode: paging, sorting and filtering are done by the service,
            // not on the client.
            card.OpenComponent<MudTable<SecurityEventListItemDto>>(73);
            // MudTable calls this delegate with its paging and sort state and a cancellation token
            // whenever it needs data.
            card.AddComponentParameter(74, "ServerData", new Func<TableState, CancellationToken, Task<TableData<SecurityEventListItemDto>>>(ServerReload));
            card.AddComponentParameter(75, "Hover", true);
            card.AddComponentParameter(76, "Dense", true);
            card.AddComponentParameter(77, "Striped", true);
            card.AddComponentParameter(78, "Loading", _isLoading);
            // The toolbar shows the title and the total count taken from _totalCount.
            card.AddAttribute(79, "ToolBarContent", (RenderFragment)RenderToolBar);
            card.AddAttribute(90, "HeaderContent", (RenderFragment)RenderHeader);
            // RenderRow is called once for each item on the current page to build its cells.
            card.AddAttribute(121, "RowTemplate", (RenderFragment<SecurityEventListItemDto>)RenderRow);
            card.AddAttribute(202, "NoRecordsContent", (RenderFragment)(empty =>
            {
                empty.OpenComponent<EmptyState>(203);
                empty.AddComponentParameter(204, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm0 10.99h7c-.53 4.12-3.28 7.79-7 8.94V12H5V6.3l7-3.11v8.8z\"/>");
                empty.AddComponentParameter(205, "Title", "No security events found");
                empty.AddComponentParameter(206, "Message", "No events match your current filter parameters.");
                empty.CloseComponent();
            }));
            card.AddAttribute(207, "PagerContent", (RenderFragment)(pager =>
            {
                pager.OpenComponent<MudTablePager>(208);
                // Rows-per-page choices; the selected value reaches ServerReload as
                // state.PageSize.
                pager.AddComponentParameter(209, "PageSizeOptions", new int[] { 10, 25, 50, 100 });
                pager.AddComponentParameter(210, "InfoFormat", "{first_item}-{last_item} of {all_items}");
                pager.CloseComponent();
            }));
            // Captures the table instance after render so reloads and serial-number maths can
            // query it.
            card.AddComponentReferenceCapture(211, table => _table = (MudTable<SecurityEventListItemDto>)table);
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds one dropdown option and uses sequence, sequence + 1 and sequence + 2; callers must
    /// leave that gap between calls.
    /// </summary>
    private static void AddEventTypeOption(RenderTreeBuilder builder, int sequence, string value, string label)
    {
        builder.OpenComponent<MudSelectItem<string>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        // The label sits in its own fragment, so its numbering starts again at 0.
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(item => item.AddContent(0, label)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Reads _totalCount at render time, so the count shown is the one from the last completed
    /// load.
    /// </summary>
    private void RenderToolBar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(2, "Class", "font-weight-bold");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(4, "Security Incidents & Access Logs: ");
            text.OpenElement(5, "span");
            text.AddAttribute(6, "style", "color: #2563EB;");
            text.AddContent(7, _totalCount);
            text.CloseElement();
        }));
        builder.CloseComponent();
        builder.OpenComponent<MudSpacer>(8);
        builder.CloseComponent();
    }

    /// <summary>
    /// Only the timestamp and event-type columns are sortable; their sort labels are the strings
    /// sent as SortBy.
    /// </summary>
    private static void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTh>(0);
        builder.AddComponentParameter(1, "Style", "width: 50px;");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(th => th.AddContent(3, "Sl No.")));
        builder.CloseComponent();

        // "CreatedAt" here matches the default SortBy used in ServerReload when no sort is active.
        AddSortableHeader(builder, 4, "CreatedAt", "Timestamp (UTC)");
        AddSortableHeader(builder, 8, "EventType", "Event Type");

        builder.OpenComponent<MudTh>(12);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(th => th.AddContent(14, "User Identity")));
        builder.CloseComponent();

        builder.OpenComponent<MudTh>(15);
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(th => th.AddContent(17, "IP Address & Client")));
        builder.CloseComponent();

        builder.OpenComponent<MudTh>(18);
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(th => th.AddContent(20, "Details & Payload")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps a header cell around a MudTableSortLabel; clicking it changes the table's sort state
    /// and causes a reload through ServerReload.
    /// </summary>
    private static void AddSortableHeader(RenderTreeBuilder builder, int sequence, string sortLabel, string text)
    {
        builder.OpenComponent<MudTh>(sequence);
        builder.AddAttribute(sequence + 1, "ChildContent", (RenderFragment)(th =>
        {
            th.OpenComponent<MudTableSortLabel<SecurityEventListItemDto>>(0);
            th.AddComponentParameter(1, "SortLabel", sortLabel);
            th.AddAttribute(2, "ChildContent", (RenderFragment)(label => label.AddContent(3, text)));
            th.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the six cells for one event; the DataLabel values are the captions each cell gets in
    /// MudBlazor's stacked small-screen layout.
    /// </summary>
    private RenderFragment RenderRow(SecurityEventListItemDto context) => builder =>
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", "Sl No.");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(3);
            cell.AddComponentParameter(4, "Typo", Typo.body2);
            cell.AddComponentParameter(5, "Class", "font-weight-bold");
            cell.AddComponentParameter(6, "Style", "color: #64748B;");
            // The serial number is computed from the live table state at render time and is not a
            // field of the event.
            cell.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(8, CalculateSerialNo(context))));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(9);
        builder.AddComponentParameter(10, "DataLabel", "Timestamp");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(12, "div");
            cell.AddAttribute(13, "class", "d-flex flex-column");
            cell.OpenComponent<MudText>(14);
            cell.AddComponentParameter(15, "Typo", Typo.body2);
            cell.AddComponentParameter(16, "Class", "font-weight-bold");
            // Date and time are formatted separately; the month name in "dd MMM yyyy" follows the
            // current culture.
            cell.AddAttribute(17, "ChildContent", (RenderFragment)(text => text.AddContent(18, context.CreatedAt.ToString("dd MMM yyyy"))));
            cell.CloseComponent();
            cell.OpenComponent<MudText>(19);
            cell.AddComponentParameter(20, "Typo", Typo.caption);
            cell.AddComponentParameter(21, "Style", "color: #64748B;");
            cell.AddAttribute(22, "ChildContent", (RenderFragment)(text =>
            {
                // The " UTC" suffix is appended text only; no time-zone conversion happens here.
                text.AddContent(23, context.CreatedAt.ToString("HH:mm:ss"));
                text.AddContent(24, " UTC");
            }));
            cell.CloseComponent();
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(25);
        builder.AddComponentParameter(26, "DataLabel", "Event");
        builder.AddAttribute(27, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudChip<string>>(28);
            cell.AddComponentParameter(29, "Size", (Size?)Size.Small);
            // Colour comes from GetEventColor, so an event type not listed there is shown in the
            // Info colour.
            cell.AddComponentParameter(30, "Color", (MudBlazor.Color?)GetEventColor(context.EventType));
            cell.AddComponentParameter(31, "Variant", (Variant?)Variant.Filled);
            // Underscores become spaces for display, for example "ACCOUNT_LOCKED" shows as
            // "ACCOUNT LOCKED".
            cell.AddAttribute(32, "ChildContent", (RenderFragment)(chip => chip.AddContent(33, context.EventType.Replace("_", " "))));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(34);
        builder.AddComponentParameter(35, "DataLabel", "User");
        builder.AddAttribute(36, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(37, "div");
            cell.AddAttribute(38, "class", "d-flex flex-column");
            cell.OpenComponent<MudText>(39);
            cell.AddComponentParameter(40, "Typo", Typo.body2);
            cell.AddComponentParameter(41, "Class", "font-weight-bold");
            // Events with no linked user name show a fixed anonymous label, and a missing email
            // shows a dash.
            cell.AddAttribute(42, "ChildContent", (RenderFragment)(text => text.AddContent(43, context.UserFullName ?? "Anonymous / Unauthenticated")));
            cell.CloseComponent();
            cell.OpenComponent<MudText>(44);
            cell.AddComponentParameter(45, "Typo", Typo.caption);
            cell.AddComponentParameter(46, "Style", "color: #64748B;");
            cell.AddAttribute(47, "ChildContent", (RenderFragment)(text => text.AddContent(48, context.UserEmail ?? "—")));
            cell.CloseComponent();
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(49);
        builder.AddComponentParameter(50, "DataLabel", "Network");
        builder.AddAttribute(51, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(52, "div");
            cell.AddAttribute(53, "class", "d-flex flex-column");
            cell.OpenComponent<MudText>(54);
            cell.AddComponentParameter(55, "Typo", Typo.caption);
            cell.AddComponentParameter(56, "Style", "font-family: monospace;");
            // A null IP address is shown with this fixed loopback text and a null user agent as
            // "Browser Client"; these are display fallbacks, not stored values.
            cell.AddAttribute(57, "ChildContent", (RenderFragment)(text => text.AddContent(58, context.IpAddress ?? "127.0.0.1 (Loopback)")));
            cell.CloseComponent();
            cell.OpenComponent<MudText>(59);
            cell.AddComponentParameter(60, "Typo", Typo.caption);
            cell.AddComponentParameter(61, "Style", "color: #64748B;");
            cell.AddAttribute(62, "ChildContent", (RenderFragment)(text => text.AddContent(63, context.UserAgent ?? "Browser Client")));
            cell.CloseComponent();
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(64);
        builder.AddComponentParameter(65, "DataLabel", "Details");
        builder.AddAttribute(66, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(67);
            cell.AddComponentParameter(68, "Typo", Typo.body2);
            cell.AddComponentParameter(69, "Style", "color: #0F172A; max-width: 400px;");
            cell.AddAttribute(70, "ChildContent", (RenderFragment)(text => text.AddContent(71, context.Details ?? "Standard security event")));
            cell.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Turns MudBlazor's table state into a service filter, loads one page and hands the items and
    /// total back to the table; on any exception it reports the error and returns an empty page.
    /// </summary>
    private async Task<TableData<SecurityEventListItemDto>> ServerReload(TableState state, CancellationToken token)
    {
        _isLoading = true;
        try
        {
            // Blank search and event type become null so the service applies no filter for them.
            // state.Page is zero-based and is sent one-based, so the second page (state.Page 1) is
            // requested as Page 2. With no active sort, SortBy falls back to "CreatedAt", and both
            // Ascending and None map to SortDescending false.
            var filter = new SecurityEventFilterDto(
                Search: string.IsNullOrWhiteSpace(_searchQuery) ? null : _searchQuery,
                EventType: string.IsNullOrWhiteSpace(_selectedEventType) ? null : _selectedEventType,
                UserId: null,
                FromDate: null,
                ToDate: null,
                Page: state.Page + 1,
                PageSize: state.PageSize,
                SortBy: state.SortLabel ?? "CreatedAt",
                SortDescending: state.SortDirection == SortDirection.Descending
            );

            // The cancellation token from the table is not passed on, so an outdated request still
            // runs until it completes.
            var result = await AdminService.GetSecurityEventsPagedAsync(filter);
            // Stored for the toolbar text; TotalItems also tells the pager how many pages exist.
            _totalCount = result.TotalCount;

            return new TableData<SecurityEventListItemDto>() { Items = result.Items, TotalItems = result.TotalCount };
        }
        catch (Exception ex)
        {
            // The exception message is shown in a snackbar; the table gets an empty list and a
            // total of 0, which brings up the NoRecordsContent empty state.
            Snackbar.Add($"Error loading security events: {ex.Message}", Severity.Error);
            return new TableData<SecurityEventListItemDto>() { Items = new List<SecurityEventListItemDto>(), TotalItems = 0 };
        }
        finally
        {
            // Runs on success and failure alike, so the loading flag never stays set after a
            // request ends.
            _isLoading = false;
        }
    }

    /// <summary>
    /// Gives the 1-based position of an item across all pages: page index times rows per page, plus
    /// the item's index on the current page, plus one. For example, page index 2 with 25 rows and
    /// the fourth row (index 3) gives 2*25+3+1 = 54.
    /// </summary>
    private int CalculateSerialNo(SecurityEventListItemDto item)
    {
        // Before the table reference is captured there is no paging state, so 0 is shown.
        if (_table == null) return 0;
        // If FilteredItems is null the index falls back to 0; if the item is not in the list,
        // IndexOf returns -1 and the result is CurrentPage*RowsPerPage.
        var index = _table.FilteredItems?.ToList().IndexOf(item) ?? 0;
        return _table.CurrentPage * _table.RowsPerPage + index + 1;
    }

    /// <summary>
    /// Asks the table to call ServerReload again with its current paging and sort state; does
    /// nothing while the table does not exist.
    /// </summary>
    private async Task ReloadDataAsync()
    {
        if (_table != null)
        {
            await _table.ReloadServerData();
        }
    }

    /// <summary>
    /// Both fields are cleared before the reload so ServerReload builds a filter with null search
    /// and null event type.
    /// </summary>
    private async Task ResetFilters()
    {
        _searchQuery = "";
        _selectedEventType = "";
        await ReloadDataAsync();
    }

    /// <summary>
    /// The case-insensitive match lets lower-case or mixed-case event types get the same colour.
    /// UNAUTHORIZED_ACCESS is coloured here although the dropdown does not offer it, while
    /// TOKEN_REVOKED and any other value fall through to Info.
    /// </summary>
    private MudBlazor.Color GetEventColor(string evt) => evt.ToUpperInvariant() switch
    {
        "LOGIN_SUCCESS" => MudBlazor.Color.Success,
        "LOGIN_FAILED_UNKNOWN_USER" or "LOGIN_BLOCKED_INACTIVE" => MudBlazor.Color.Warning,
        "ACCOUNT_LOCKED" or "UNAUTHORIZED_ACCESS" => MudBlazor.Color.Error,
        _ => MudBlazor.Color.Info
    };
}
