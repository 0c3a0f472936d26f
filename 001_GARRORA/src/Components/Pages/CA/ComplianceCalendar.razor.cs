using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using GARRORA.Components.Common;
using GARRORA.DTOs;
using GARRORA.Services.Calendar;
using GARRORA.Services.Organizations;


namespace GARRORA.Components.Pages.CA;

/// <summary>
/// Both routes lead to this same component. The render-mode attribute that follows is the private
/// nested class declared at the end of this type, and it gives the page interactive server
/// rendering so that its click and change handlers run.
/// </summary>
[Route("/ca/calendar")]
[Route("/calendar")]
[ComplianceCalendar.InteractiveServerRenderMode]
public class ComplianceCalendar : ComponentBase
{
    // Inject Services
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    /// <summary>
    /// Used for the login redirect when the user is not signed in and for opening a deadline's full
    /// workflow page from the quick view dialog.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// Provides the authentication state, the role check behind IsClientUser, the organisation id
    /// passed to every service call, and the financial year code shown in the header badge.
    /// </summary>
    [Inject] private IOrganizationContextService OrgContext { get; set; } = null!;
    /// <summary>
    /// The only data source for the page. Every load, save and reminder scan goes through this
    /// service, always with the organisation id taken from the context.
    /// </summary>
    [Inject] private IComplianceCalendarService CalendarService { get; set; } = null!;

    // View Mode: 0 = Month Grid, 1 = Agenda List, 2 = Reminder Policies
    private int _currentTabIndex = 0;

    // Month View States
    private int _selectedYear = DateTime.UtcNow.Year;
    /// <summary>
    /// The selected year and month start at the current UTC year and month. They change only
    /// through the previous, next and today handlers, and each of those rebuilds the grid and then
    /// reloads the summary for the new pair.
    /// </summary>
    private int _selectedMonth = DateTime.UtcNow.Month;
    /// <summary>
    /// Stays null until the first successful month load. The render code treats null as no items
    /// and zero counts, so the toolbar chips read 0 and the mobile stream shows its empty state.
    /// </summary>
    private CalendarMonthSummaryDto? _monthSummary;
    /// <summary>
    /// Starts as true so that the first render, which happens while OnInitializedAsync is still
    /// awaiting the service, shows the spinner rather than an empty grid.
    /// </summary>
    private bool _isMonthLoading = true;
    /// <summary>
    /// Always holds the 42 dates of the visible grid after BuildMonthGrid has run. The list is
    /// cleared and refilled in place and is never replaced.
    /// </summary>
    private List<DateTime> _monthDays = new List<DateTime>();

    // Agenda States
    private bool _isAgendaLoading;
    /// <summary>
    /// Typed search text, kept up to date on every keystroke by the search field. LoadAgendaAsync
    /// sends null in its place when the text is empty or only whitespace.
    /// </summary>
    private string? _agendaSearch = string.Empty;
    /// <summary>
    /// The value "ALL" is the default, and ResetAgendaFiltersAsync restores it. LoadAgendaAsync
    /// passes this string unchanged as the filter's Status.
    /// </summary>
    private string? _agendaStatusFilter = "ALL";
    /// <summary>
    /// Null means no overdue restriction. The select offers only null and true, so false is never
    /// chosen from the UI.
    /// </summary>
    private bool? _agendaOverdueFilter = null;
    /// <summary>
    /// One-based page number. It is reset to 1 by every filter change, by a page-size change and by
    /// reset, while the Previous and Next buttons move it by one.
    /// </summary>
    private int _agendaPage = 1;
    /// <summary>
    /// Starts at 10. The page-size select offers 10, 25 and 50, and changing it also returns the
    /// agenda to page 1.
    /// </summary>
    private int _agendaPageSize = 10;
    /// <summary>
    /// The last page returned by the service. A failed load leaves the previous result in place,
    /// and the pager, counts and serial numbers all read from this object.
    /// </summary>
    private PagedResult<CalendarItemDto>? _agendaResult;

    // Modals
    private bool _showQuickViewModal;
    /// <summary>
    /// Set by OpenQuickViewModal from a month pill, a mobile agenda row or the table's Quick View
    /// button. It is never cleared, so each later open simply replaces the item shown.
    /// </summary>
    private CalendarItemDto? _quickViewItem;

    // Reminders
    private List<ReminderScheduleDto> _schedules = new List<ReminderScheduleDto>();
    private bool _isReminderLoading;
    private bool _showScheduleModal;
    /// <summary>
    /// The schedule whose edit dialog was last opened. Its Id, ComplianceDefinitionId and
    /// DueDayOffset are sent back unchanged on save, because the form does not edit them.
    /// </summary>
    private ReminderScheduleDto? _editingSchedule;
    /// <summary>
    /// The form binds to these buffers and not to the DTO, so Cancel leaves the row in the
    /// schedules table untouched.
    /// </summary>
    private string _editScheduleName = string.Empty;
    /// <summary>
    /// The starting values here only matter before any dialog opens. OpenEditScheduleModal always
    /// overwrites every buffer from the chosen schedule before it shows the form.
    /// </summary>
    private int _editReminderDays = 5;
    private int _editEscalationDays = 2;
    private bool _editAdjustHolidays = true;
    private bool _editIsActive = true;

    /// <summary>
    /// Uses day 1 because any valid day of the month yields the same name. The "MMMM" custom format
    /// gives the full month name in the current culture; for example, month 3 renders as "March"
    /// under an English culture.
    /// </summary>
    private string _displayMonthName => new DateTime(_selectedYear, _selectedMonth, 1).ToString("MMMM");

    /// <summary>
    /// True when the context reports the CLIENT_ADMIN role. It is passed to the month and agenda
    /// service calls, and it hides the scan button, the reminders tab and the assignee column.
    /// </summary>
    private bool IsClientUser => OrgContext.HasRole("CLIENT_ADMIN");

    /// <summary>
    /// Runs once when the component starts. Blazor renders once at the first await, which shows the
    /// spinner because _isMonthLoading starts as true, and renders again when the month load
    /// finishes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Unauthenticated users are redirected and nothing is loaded. The grid is never built and
        // the month spinner stays on until the navigation takes effect.
        if (!OrgContext.IsAuthenticated)
        {
            // With forceLoad false, the navigation goes through the client-side router instead of
            // a full page reload.
            Nav.NavigateTo("/login", forceLoad: false);
            return;
        }

        // The grid dates depend only on the selected year and month, so they are built
        // synchronously before the awaited load. When the summary arrives, its items are placed
        // into these cells by date.
        BuildMonthGrid();
        await LoadMonthViewAsync();
    }

    /// <summary>
    /// Fills _monthDays with six full weeks that start on a Sunday. The month tab's desktop grid
    /// draws one cell per date, and the weekday header row assumes a Sunday-first order.
    /// </summary>
    private void BuildMonthGrid()
    {
        _monthDays.Clear();

        DateTime firstOfMonth = new DateTime(_selectedYear, _selectedMonth, 1);
        // The numeric value of DayOfWeek is exactly the number of days to step back to reach the
        // Sunday on or before the 1st.
        int dayOfWeek = (int)firstOfMonth.DayOfWeek; // 0 = Sunday, 1 = Monday, ..., 6 = Saturday

        // Calculate start date to make calendar start on Sunday
        DateTime startDate = firstOfMonth.AddDays(-dayOfWeek);

        // Always build 42 days (6 weeks) for a uniform calendar grid
        for (int i = 0; i < 42; i++)
        {
            // If the 1st falls on a Wednesday, dayOfWeek is 3, so cells 0 to 2 hold the last three
            // days of the previous month and cell 3 holds the 1st. A 31-day month that starts on a
            // Saturday needs 6 + 31 = 37 cells, which still fits in 42, so six rows cover every
            // case and the leftover cells show days of the next month.
            _monthDays.Add(startDate.AddDays(i));
        }
    }

    /// <summary>
    /// Called by MudTabs when the user picks a tab. The index is stored before the load so that
    /// LoadCurrentViewAsync picks the loader for the new tab. Every switch reloads, so returning to
    /// a tab always fetches fresh data.
    /// </summary>
    private async Task OnTabChanged(int index)
    {
        _currentTabIndex = index;
        await LoadCurrentViewAsync();
    }

    /// <summary>
    /// Shared by tab switches and the header's Refresh button. It reloads only the visible tab, and
    /// an index outside 0 to 2 does nothing.
    /// </summary>
    private async Task LoadCurrentViewAsync()
    {
        switch (_currentTabIndex)
        {
            case 0:
                await LoadMonthViewAsync();
                break;
            case 1:
                await LoadAgendaAsync();
                break;
            case 2:
                await LoadReminderSchedulesAsync();
                break;
        }
    }

    #region PAGE LAYOUT

    /// <summary>
    /// Builds the whole page by hand. Each call site uses a fixed sequence number, and loops reuse
    /// the same numbers on every pass. Blazor's diff matches frames by these numbers, so a call
    /// site must keep its number, and any new call site needs a number not used elsewhere in the
    /// same tree.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Compliance Calendar & Reminders | GARRORA")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Compliance Calendar & Deadlines");
        builder.AddComponentParameter(6, "Subtitle", "Month-at-a-glance statutory filing calendar, daily agenda view, and automated due-date reminders.");
        builder.AddComponentParameter(7, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M19,4h-1V2h-2v2H8V2H6v2H5C3.89,4,3.01,4.9,3.01,6L3,20c0,1.1,0.89,2,2,2h14c1.1,0,2-0.9,2-2V6C21,4.9,20.1,4,19,4z M19,20 H5V10h14V20z M9,14H7v-2h2V14z M13,14h-2v-2h2V14z M17,14h-2v-2h2V14z M9,18H7v-2h2V18z M13,18h-2v-2h2V18z M17,18h-2v-2h2V18z\"/></g>");
        // The badge shows the context's financial year code, or a fixed fallback text when there
        // is no context or no code.
        builder.AddComponentParameter(8, "BadgeText", OrgContext.CurrentContext?.FinancialYearCode ?? "FY 2025-26");
        // The header's action area is a RenderFragment built from a method group, so its buttons
        // are re-evaluated on each render, including the role check that hides the scan button.
        builder.AddAttribute(9, "ActionContent", (RenderFragment)RenderHeaderActions);
        builder.CloseComponent();

        builder.OpenComponent<MudTabs>(29);
        builder.AddComponentParameter(30, "Elevation", 1);
        builder.AddComponentParameter(31, "Rounded", true);
        builder.AddComponentParameter(32, "ApplyEffectsToContainer", true);
        builder.AddComponentParameter(33, "PanelClass", "pa-4 pa-sm-6");
        builder.AddComponentParameter(34, "Color", Color.Surface);
        // Binding the active panel to _currentTabIndex lets code move the tabs by setting the
        // field, as SwitchToAgendaForDay does. The change shows on the next render.
        builder.AddComponentParameter(28, "ActivePanelIndex", _currentTabIndex);
        // Creating the callback with this as receiver makes Blazor re-render this component when
        // the user changes tab. It renders at the handler's first await, which shows the loading
        // state, and again when the task completes.
        builder.AddComponentParameter(35, "ActivePanelIndexChanged", EventCallback.Factory.Create<int>(this, OnTabChanged));
        builder.AddComponentParameter(36, "Style", "background-color: #FFFFFF; border: 1px solid #E2E8F0; border-radius: 8px;");
        builder.AddAttribute(37, "ChildContent", (RenderFragment)RenderTabPanels);
        builder.CloseComponent();

        // A dialog is emitted once its item is set and stays in the tree; its flag is passed as
        // Visible, so clearing the flag closes it (a dialog removed while visible stays open).
        if (_quickViewItem != null)
        {
            RenderQuickViewDialog(builder);
        }

        if (_editingSchedule != null)
        {
            RenderScheduleDialog(builder);
        }
    }

    /// <summary>
    /// Renders the header buttons: Refresh for everyone, and the reminder scan only for users who
    /// are not client admins.
    /// </summary>
    private void RenderHeaderActions(RenderTreeBuilder actions)
    {
        actions.OpenComponent<MudButton>(10);
        actions.AddComponentParameter(11, "Variant", Variant.Outlined);
        actions.AddComponentParameter(12, "Color", Color.Secondary);
        actions.AddComponentParameter(13, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>");
        actions.AddComponentParameter(14, "Size", Size.Small);
        // Refresh reruns the loader of the current tab only. The other tabs keep their last data
        // until they are shown again.
        actions.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadCurrentViewAsync));
        actions.AddComponentParameter(16, "Class", "font-weight-medium");
        actions.AddAttribute(17, "ChildContent", (RenderFragment)(text => text.AddContent(18, "Refresh")));
        actions.CloseComponent();

        // The scan button is hidden from client users, matching the hidden reminders tab.
        // RunRemindersScanAsync itself performs no role check.
        if (!IsClientUser)
        {
            actions.OpenComponent<MudButton>(19);
            actions.AddComponentParameter(20, "Variant", Variant.Filled);
            actions.AddComponentParameter(21, "Color", Color.Primary);
            actions.AddComponentParameter(22, "StartIcon", "<rect fill=\"none\" height=\"24\" width=\"24\" x=\"0\" y=\"0\"/><g><path d=\"M10,20h4c0,1.1-0.9,2-2,2S10,21.1,10,20z M14,9c0,2.61,1.67,4.83,4,5.66L18,17h2v2H4v-2h2v-7c0-2.79,1.91-5.14,4.5-5.8V3.5 C10.5,2.67,11.17,2,12,2s1.5,0.67,1.5,1.5v0.7c0.71,0.18,1.36,0.49,1.95,0.9C14.54,6.14,14,7.51,14,9z M24,8h-3V5h-2v3h-3v2h3v3h2 v-3h3V8z\"/></g>");
            actions.AddComponentParameter(23, "Size", Size.Small);
            actions.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunRemindersScanAsync));
            actions.AddComponentParameter(25, "Class", "font-weight-bold");
            actions.AddAttribute(26, "ChildContent", (RenderFragment)(text => text.AddContent(27, "Run Reminders Check")));
            actions.CloseComponent();
        }
    }

    /// <summary>
    /// The order of the panels sets the tab indices: the month view is 0, the agenda is 1 and
    /// reminder policies is 2. LoadCurrentViewAsync and SwitchToAgendaForDay rely on this order, so
    /// reordering panels means changing those indices too.
    /// </summary>
    private void RenderTabPanels(RenderTreeBuilder tabs)
    {
        tabs.OpenComponent<MudTabPanel>(38);
        tabs.AddComponentParameter(39, "Text", "Month Calendar");
        tabs.AddComponentParameter(40, "Icon", "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><path d=\"M20,4H4C2.9,4,2,4.9,2,6v12c0,1.1,0.9,2,2,2h16c1.1,0,2-0.9,2-2V6C22,4.9,21.1,4,20,4z M8,11H4V6h4V11z M14,11h-4V6h4V11z M20,11h-4V6h4V11z M8,18H4v-5h4V18z M14,18h-4v-5h4V18z M20,18h-4v-5h4V18z\"/></g>");
        tabs.AddAttribute(41, "ChildContent", (RenderFragment)RenderMonthCalendarTab);
        tabs.CloseComponent();

        tabs.OpenComponent<MudTabPanel>(219);
        tabs.AddComponentParameter(220, "Text", "Agenda & Task List");
        tabs.AddComponentParameter(221, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\" x=\"0\" y=\"0\"/></g><g><g><path d=\"M19,13H5c-1.1,0-2,0.9-2,2v4c0,1.1,0.9,2,2,2h14c1.1,0,2-0.9,2-2v-4C21,13.9,20.1,13,19,13z\"/><path d=\"M19,3H5C3.9,3,3,3.9,3,5v4c0,1.1,0.9,2,2,2h14c1.1,0,2-0.9,2-2V5C21,3.9,20.1,3,19,3z\"/></g></g>");
        tabs.AddAttribute(222, "ChildContent", (RenderFragment)RenderAgendaTab);
        tabs.CloseComponent();

        // Client users get only two panels, so the reminders loader is never reached through tab
        // selection for them.
        if (!IsClientUser)
        {
            tabs.OpenComponent<MudTabPanel>(555);
            tabs.AddComponentParameter(556, "Text", "Reminder Policies");
            tabs.AddComponentParameter(557, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7.58 4.08L6.15 2.65C3.75 4.48 2.17 7.3 2.03 10.5h2c.15-2.65 1.51-4.97 3.55-6.42zm12.39 6.42h2c-.15-3.2-1.73-6.02-4.12-7.850l-1.42 1.43c2.02 1.45 3.39 3.77 3.54 6.42zM18 11c0-3.07-1.64-5.64-4.5-6.32V4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5v.68C7.630 5.36 6 7.92 6 11v5l-2 2v1h16v-1l-2-2v-5zm-6 11c.14 0 .27-.01.4-.04.65-.14 1.18-.58 1.44-1.18.1-.24.15-.5.15-.78h-4c.01 1.1.9 2 2.01 2z\"/>".Replace("7.850l", "7.85l").Replace("C7.630", "C7.63"));
            tabs.AddAttribute(558, "ChildContent", (RenderFragment)RenderReminderPoliciesTab);
            tabs.CloseComponent();
        }
    }

    #endregion

    #region MONTH CALENDAR LOGIC

    /// <summary>
    /// Loads the summary for the selected year and month. The flag is raised before the await so
    /// that the render at the first await shows the spinner, and the finally block lowers it on
    /// both success and failure.
    /// </summary>
    private async Task LoadMonthViewAsync()
    {
        _isMonthLoading = true;
        try
        {
            // Falls back to Guid.Empty when there is no organisation context. The same fallback is
            // used by every service call in this component.
            Guid orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            _monthSummary = await CalendarService.GetCalendarMonthViewAsync(orgId, IsClientUser, _selectedYear, _selectedMonth);
        }
        catch (Exception ex)
        {
            // A failure is reported but not rethrown. _monthSummary keeps whatever summary was
            // loaded before, and the grid is still drawn once the flag drops.
            Snackbar.Add("Error loading month calendar: " + ex.Message, Severity.Error);
        }
        finally
        {
            _isMonthLoading = false;
        }
    }

    /// <summary>
    /// Steps back one month and wraps at the year boundary: month 1 of year Y becomes month 12 of
    /// year Y - 1. The grid is rebuilt before the load so that both use the new pair.
    /// </summary>
    private async Task PreviousMonthAsync()
    {
        if (_selectedMonth == 1)
        {
            _selectedMonth = 12;
            _selectedYear--;
        }
        else
        {
            _selectedMonth--;
        }
        BuildMonthGrid();
        await LoadMonthViewAsync();
    }

    /// <summary>
    /// Steps forward one month and wraps in the same way: month 12 of year Y becomes month 1 of
    /// year Y + 1, and then the grid is rebuilt and the summary reloaded.
    /// </summary>
    private async Task NextMonthAsync()
    {
        if (_selectedMonth == 12)
        {
            _selectedMonth = 1;
            _selectedYear++;
        }
        else
        {
            _selectedMonth++;
        }
        BuildMonthGrid();
        await LoadMonthViewAsync();
    }

    /// <summary>
    /// Returns to the current UTC month, so near midnight this can differ from the user's local
    /// month. The grid is rebuilt and the summary reloaded as with the other navigation handlers.
    /// </summary>
    private async Task JumpToTodayAsync()
    {
        _selectedYear = DateTime.UtcNow.Year;
        _selectedMonth = DateTime.UtcNow.Month;
        BuildMonthGrid();
        await LoadMonthViewAsync();
    }

    /// <summary>
    /// Picks a pill colour with a fixed precedence: overdue first, then FILED or COMPLETED, then
    /// IN_PROGRESS, else a neutral grey. For example, an overdue IN_PROGRESS item is red, not blue.
    /// The status comparisons are exact and case-sensitive.
    /// </summary>
    private string GetCalendarPillStyle(CalendarItemDto item)
    {
        if (item.IsOverdue)
        {
            return "background-color: #FEE2E2; color: #DC2626; border-left: 3px solid #DC2626;";
        }
        if (item.Status == "FILED" || item.Status == "COMPLETED")
        {
            return "background-color: #DCFCE7; color: #16A34A; border-left: 3px solid #16A34A;";
        }
        if (item.Status == "IN_PROGRESS")
        {
            return "background-color: #DBEAFE; color: #2563EB; border-left: 3px solid #2563EB;";
        }
        return "background-color: #F1F5F9; color: #475569; border-left: 3px solid #94A3B8;";
    }

    /// <summary>
    /// Moves to the agenda tab and starts the load without awaiting it. The click's own re-render
    /// happens right away and shows the spinner, because LoadAgendaAsync sets its flag before its
    /// first await. Since nothing awaits the load, the continuation marshals StateHasChanged
    /// through InvokeAsync to draw the results. The current agenda filters and page are kept as
    /// they are.
    /// </summary>
    private void SwitchToAgendaForDay(DateTime day)
    {
        _currentTabIndex = 1;
        _ = LoadAgendaAsync().ContinueWith(t => InvokeAsync(StateHasChanged));
    }

    /// <summary>
    /// Draws the toolbar, then either a spinner (returning early) or two layouts: a desktop grid
    /// hidden below the medium breakpoint and a mobile stream hidden from it upward. Both layouts
    /// are always emitted, and CSS classes choose which one is seen.
    /// </summary>
    private void RenderMonthCalendarTab(RenderTreeBuilder tab)
    {
        tab.OpenComponent<MudPaper>(42);
        tab.AddComponentParameter(43, "Elevation", 0);
        tab.AddComponentParameter(44, "Class", "pa-4 rounded-lg border mb-4 d-flex justify-space-between align-center flex-wrap gap-3");
        tab.AddComponentParameter(45, "Style", "border-color: #E2E8F0; background-color: #F8FAFC;");
        tab.AddAttribute(46, "ChildContent", (RenderFragment)RenderMonthToolbar);
        tab.CloseComponent();

        if (_isMonthLoading)
        {
            tab.OpenElement(102, "div");
            tab.AddAttribute(103, "class", "d-flex flex-column align-center justify-center pa-12");
            tab.OpenComponent<MudProgressCircular>(104);
            tab.AddComponentParameter(105, "Color", Color.Primary);
            tab.AddComponentParameter(106, "Indeterminate", true);
            tab.AddComponentParameter(107, "Size", Size.Large);
            tab.AddComponentParameter(108, "Class", "mb-3");
            tab.CloseComponent();
            tab.OpenComponent<MudText>(110);
            tab.AddComponentParameter(111, "Typo", Typo.body2);
            tab.AddComponentParameter(112, "Color", Color.Secondary);
            tab.AddAttribute(113, "ChildContent", (RenderFragment)(text => text.AddContent(114, "Loading compliance calendar matrix...")));
            tab.CloseComponent();
            tab.CloseElement();
            return;
        }

        // Desktop month grid
        tab.OpenElement(115, "div");
        tab.AddAttribute(116, "class", "d-none d-md-block");

        tab.OpenElement(117, "div");
        tab.AddAttribute(118, "class", "d-grid");
        tab.AddAttribute(119, "style", "display: grid; grid-template-columns: repeat(7, 1fr); gap: 4px; text-align: center; margin-bottom: 6px;");
        // The header order must match BuildMonthGrid's Sunday start. Changing one without the
        // other shifts every date under the wrong weekday.
        foreach (string weekDay in new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" })
        {
            tab.OpenElement(120, "div");
            tab.AddAttribute(121, "class", "pa-2 font-weight-bold text-uppercase");
            tab.AddAttribute(122, "style", "font-size: 11px; color: #64748B; background-color: #F1F5F9; border-radius: 4px;");
            tab.AddContent(123, weekDay);
            tab.CloseElement();
        }
        tab.CloseElement();

        tab.OpenElement(125, "div");
        tab.AddAttribute(126, "style", "display: grid; grid-template-columns: repeat(7, 1fr); gap: 4px;");
        foreach (DateTime dayCell in _monthDays)
        {
            // Selects this cell's items by comparing date parts, so the time of day on DueDate
            // does not matter. Cells of neighbouring months show items only if the summary happens
            // to contain those dates, and a null summary gives an empty list.
            List<CalendarItemDto> dayItems = _monthSummary?.Items.Where(i => i.DueDate.Date == dayCell.Date).ToList() ?? new List<CalendarItemDto>();
            // Cells that fall in the previous or next month are drawn faded with a grey
            // background.
            bool isCurrentMonth = dayCell.Month == _selectedMonth;
            // Today is judged by the UTC date, consistent with the initial month and the today
            // button.
            bool isToday = dayCell.Date == DateTime.UtcNow.Date;

            tab.OpenElement(127, "div");
            tab.AddAttribute(128, "class", "pa-2 rounded-lg border d-flex flex-column justify-space-between");
            tab.AddAttribute(129, "style", "min-height: 110px; "
                + (isCurrentMonth ? "background-color: #FFFFFF;" : "background-color: #F8FAFC; opacity: 0.65;")
                + " "
                + (isToday ? "border: 2px solid #2563EB !important;" : "border-color: #E2E8F0;"));

            tab.OpenElement(130, "div");
            tab.AddAttribute(131, "class", "d-flex justify-space-between align-center mb-1");
            tab.OpenElement(132, "span");
            tab.AddAttribute(133, "class", isToday ? "badge-today" : "font-weight-medium");
            tab.AddAttribute(134, "style", "font-size: 12px; "
                + (isToday ? "background-color: #2563EB; color: #FFF; padding: 1px 6px; border-radius: 10px;" : "color: #334155;"));
            tab.AddContent(135, dayCell.Day);
            tab.CloseElement();
            // A warning icon marks the day when at least one of its items is overdue, even if that
            // item is hidden behind "+N more".
            if (dayItems.Any(i => i.IsOverdue))
            {
                tab.OpenComponent<MudIcon>(136);
                tab.AddComponentParameter(137, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>");
                tab.AddComponentParameter(138, "Size", Size.Small);
                tab.AddComponentParameter(139, "Color", Color.Error);
                tab.AddComponentParameter(140, "Title", "Overdue statutory deadlines");
                tab.CloseComponent();
            }
            tab.CloseElement();

            tab.OpenElement(142, "div");
            tab.AddAttribute(143, "class", "d-flex flex-column gap-1 overflow-hidden");
            // At most two pills fit in a cell. A day with 5 items shows two pills and a "+3 more"
            // link that leads to the agenda tab.
            foreach (CalendarItemDto item in dayItems.Take(2))
            {
                tab.OpenElement(144, "div");
                tab.AddAttribute(145, "class", "pa-1 rounded cursor-pointer");
                tab.AddAttribute(146, "style", "font-size: 10px; line-height: 1.2; text-overflow: ellipsis; white-space: nowrap; overflow: hidden; " + GetCalendarPillStyle(item));
                // The foreach variable is new on each pass, so each pill's lambda opens its own
                // item in the quick view.
                tab.AddAttribute(147, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenQuickViewModal(item)));
                tab.OpenElement(148, "strong");
                tab.AddContent(149, item.ComplianceCode);
                tab.CloseElement();
                tab.AddContent(150, ": ");
                tab.AddContent(151, item.ClientName);
                tab.CloseElement();
            }
            if (dayItems.Count > 2)
            {
                tab.OpenElement(152, "div");
                tab.AddAttribute(153, "class", "cursor-pointer font-weight-bold");
                tab.AddAttribute(154, "style", "font-size: 10px; color: #2563EB;");
                // The overflow link switches to the agenda tab through SwitchToAgendaForDay
                // instead of listing the hidden items inside the cell.
                tab.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchToAgendaForDay(dayCell)));
                tab.AddContent(156, "+");
                tab.AddContent(157, dayItems.Count - 2);
                tab.AddContent(158, " more");
                tab.CloseElement();
            }
            tab.CloseElement();

            tab.CloseElement();
        }
        tab.CloseElement();
        tab.CloseElement();

        // Mobile agenda stream
        tab.OpenElement(159, "div");
        tab.AddAttribute(160, "class", "d-block d-md-none");
        tab.OpenComponent<MudAlert>(161);
        tab.AddComponentParameter(162, "Severity", Severity.Info);
        tab.AddComponentParameter(163, "Dense", true);
        tab.AddComponentParameter(164, "Class", "mb-3");
        tab.AddAttribute(165, "ChildContent", (RenderFragment)(text => text.AddContent(166, "Viewing this month's deadlines in agenda stream.")));
        tab.CloseComponent();

        tab.OpenElement(168, "div");
        tab.AddAttribute(169, "class", "d-flex flex-column gap-2");
        // The mobile stream shows the empty state both when no summary has loaded and when the
        // month has no items.
        if (_monthSummary == null || _monthSummary.Items.Count == 0)
        {
            tab.OpenComponent<EmptyState>(170);
            tab.AddComponentParameter(171, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16.53 11.06L15.47 10l-4.88 4.88-2.12-2.12-1.06 1.06L10.59 17l5.94-5.94zM19 3h-1V1h-2v2H8V1H6v2H5c-1.11 0-1.99.9-1.99 2L3 19c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 16H5V8h14v11z\"/>");
            tab.AddComponentParameter(172, "Title", "No Filings This Month");
            tab.AddComponentParameter(173, "Message", "All clients are clear for this period.");
            tab.CloseComponent();
        }
        else
        {
            // Groups the items by due date and orders the groups by ascending date. Each group
            // becomes one card with a dated heading and one clickable row per item.
            foreach (IGrouping<DateTime, CalendarItemDto> group in _monthSummary.Items.GroupBy(i => i.DueDate.Date).OrderBy(g => g.Key))
            {
                tab.OpenComponent<MudPaper>(174);
                tab.AddComponentParameter(175, "Elevation", 0);
                tab.AddComponentParameter(176, "Class", "pa-3 rounded-lg border");
                tab.AddComponentParameter(177, "Style", "border-color: #E2E8F0;");
                // The lambda captures this pass's group, so each card renders its own date and
                // items.
                tab.AddAttribute(178, "ChildContent", (RenderFragment)(card => RenderAgendaDayGroup(card, group)));
                tab.CloseComponent();
            }
        }
        tab.CloseElement();
        tab.CloseElement();
    }

    /// <summary>
    /// Left side: the previous and next buttons, the month and year title, and the Today button.
    /// Right side: three count chips read from the summary, each showing 0 while the summary is
    /// null.
    /// </summary>
    private void RenderMonthToolbar(RenderTreeBuilder toolbar)
    {
        toolbar.OpenElement(47, "div");
        toolbar.AddAttribute(48, "class", "d-flex align-center gap-2");
        toolbar.OpenComponent<MudIconButton>(49);
        toolbar.AddComponentParameter(50, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.41 7.41L14 6l-6 6 6 6 1.41-1.41L10.83 12z\"/>");
        toolbar.AddComponentParameter(51, "Size", Size.Small);
        toolbar.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousMonthAsync));
        toolbar.CloseComponent();
        toolbar.OpenComponent<MudText>(54);
        toolbar.AddComponentParameter(55, "Typo", Typo.h6);
        toolbar.AddComponentParameter(56, "Class", "font-weight-bold");
        toolbar.AddComponentParameter(57, "Style", "min-width: 170px; text-align: center;");
        toolbar.AddAttribute(58, "ChildContent", (RenderFragment)(title =>
        {
            // The title reads, for example, "March 2026", from _displayMonthName plus the selected
            // year, and updates as soon as the navigation handlers change the fields.
            title.AddContent(59, _displayMonthName);
            title.AddContent(60, " ");
            title.AddContent(61, _selectedYear);
        }));
        toolbar.CloseComponent();
        toolbar.OpenComponent<MudIconButton>(63);
        toolbar.AddComponentParameter(64, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 6L8.59 7.41 13.17 12l-4.58 4.59L10 18l6-6z\"/>");
        toolbar.AddComponentParameter(65, "Size", Size.Small);
        toolbar.AddComponentParameter(66, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NextMonthAsync));
        toolbar.CloseComponent();
        toolbar.OpenComponent<MudButton>(68);
        toolbar.AddComponentParameter(69, "Variant", Variant.Text);
        toolbar.AddComponentParameter(70, "Color", Color.Primary);
        toolbar.AddComponentParameter(71, "Size", Size.Small);
        toolbar.AddComponentParameter(72, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, JumpToTodayAsync));
        toolbar.AddComponentParameter(73, "Class", "ml-2");
        toolbar.AddAttribute(74, "ChildContent", (RenderFragment)(text => text.AddContent(75, "Today")));
        toolbar.CloseComponent();
        toolbar.CloseElement();

        toolbar.OpenElement(77, "div");
        toolbar.AddAttribute(78, "class", "d-flex align-center gap-3");
        toolbar.OpenComponent<MudChip<string>>(79);
        toolbar.AddComponentParameter(80, "Color", Color.Primary);
        toolbar.AddComponentParameter(81, "Variant", Variant.Filled);
        toolbar.AddComponentParameter(82, "Size", Size.Small);
        toolbar.AddAttribute(83, "ChildContent", (RenderFragment)(chip =>
        {
            chip.AddContent(84, "Scheduled: ");
            // The scheduled, completed and overdue counts come from the service's summary and are
            // not recomputed from the items, so they can differ from what the grid shows.
            chip.AddContent(85, _monthSummary?.TotalScheduled ?? 0);
        }));
        toolbar.CloseComponent();
        toolbar.OpenComponent<MudChip<string>>(87);
        toolbar.AddComponentParameter(88, "Color", Color.Success);
        toolbar.AddComponentParameter(89, "Variant", Variant.Filled);
        toolbar.AddComponentParameter(90, "Size", Size.Small);
        toolbar.AddAttribute(91, "ChildContent", (RenderFragment)(chip =>
        {
            chip.AddContent(92, "Completed: ");
            chip.AddContent(93, _monthSummary?.CompletedCount ?? 0);
        }));
        toolbar.CloseComponent();
        toolbar.OpenComponent<MudChip<string>>(95);
        toolbar.AddComponentParameter(96, "Color", Color.Error);
        toolbar.AddComponentParameter(97, "Variant", Variant.Filled);
        toolbar.AddComponentParameter(98, "Size", Size.Small);
        toolbar.AddAttribute(99, "ChildContent", (RenderFragment)(chip =>
        {
            chip.AddContent(100, "Overdue: ");
            chip.AddContent(101, _monthSummary?.OverdueCount ?? 0);
        }));
        toolbar.CloseComponent();
        toolbar.CloseElement();
    }

    /// <summary>
    /// Renders one mobile day card. The heading is red when the date is before today's UTC date, a
    /// chip shows the number of filings, and every item row opens the quick view on click.
    /// </summary>
    private void RenderAgendaDayGroup(RenderTreeBuilder card, IGrouping<DateTime, CalendarItemDto> group)
    {
        card.OpenElement(179, "div");
        card.AddAttribute(180, "class", "d-flex align-center justify-space-between mb-2");
        card.OpenComponent<MudText>(181);
        card.AddComponentParameter(182, "Typo", Typo.subtitle2);
        card.AddComponentParameter(183, "Class", "font-weight-bold");
        card.AddComponentParameter(184, "Color", group.Key < DateTime.UtcNow.Date ? Color.Error : Color.Primary);
        // The "dd MMM yyyy (ddd)" format produces a day, short month, year and short weekday,
        // using the current culture's names.
        card.AddAttribute(185, "ChildContent", (RenderFragment)(text => text.AddContent(186, group.Key.ToString("dd MMM yyyy (ddd)"))));
        card.CloseComponent();
        card.OpenComponent<MudChip<string>>(188);
        card.AddComponentParameter(189, "Size", Size.Small);
        card.AddComponentParameter(190, "Variant", Variant.Outlined);
        card.AddAttribute(191, "ChildContent", (RenderFragment)(chip =>
        {
            // Count() enumerates the group. For a typical day with a few items this is negligible.
            chip.AddContent(192, group.Count());
            chip.AddContent(193, " Filings");
        }));
        card.CloseComponent();
        card.CloseElement();

        card.OpenElement(195, "div");
        card.AddAttribute(196, "class", "d-flex flex-column gap-2");
        foreach (CalendarItemDto item in group)
        {
            card.OpenElement(197, "div");
            card.AddAttribute(198, "class", "pa-2 rounded d-flex justify-space-between align-center border");
            card.AddAttribute(199, "style", "background-color: #F8FAFC; border-color: #E2E8F0;");
            card.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenQuickViewModal(item)));
            card.OpenElement(201, "div");
            card.OpenElement(202, "div");
            card.AddAttribute(203, "class", "font-weight-bold");
            card.AddAttribute(204, "style", "font-size: 12px;");
            card.AddContent(205, item.ComplianceCode);
            card.AddContent(206, " — ");
            card.AddContent(207, item.ClientName);
            card.CloseElement();
            card.OpenElement(209, "div");
            card.AddAttribute(210, "class", "text-muted");
            card.AddAttribute(211, "style", "font-size: 11px;");
            card.AddContent(212, item.PeriodCode);
            card.AddContent(213, " • Status: ");
            card.AddContent(214, item.Status);
            card.CloseElement();
            card.CloseElement();
            card.OpenComponent<StatusBadge>(216);
            card.AddComponentParameter(217, "Status", item.Status);
            card.CloseComponent();
            card.CloseElement();
        }
        card.CloseElement();
    }

    #endregion

    #region AGENDA LOGIC

    /// <summary>
    /// Builds the filter from the agenda fields and replaces _agendaResult with the service's page.
    /// The start date, end date, client and assignee filters are always null here, and sorting is
    /// fixed to ascending due date.
    /// </summary>
    private async Task LoadAgendaAsync()
    {
        _isAgendaLoading = true;
        try
        {
            Guid orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            CalendarFilterDto filter = new CalendarFilterDto(
                Page: _agendaPage,
                PageSize: _agendaPageSize,
                Search: string.IsNullOrWhiteSpace(_agendaSearch) ? null : _agendaSearch,
                SortBy: "DueDate",
                SortDescending: false,
                StartDate: null,
                EndDate: null,
                ClientOrgId: null,
                Status: _agendaStatusFilter,
                AssigneeUserId: null,
                OnlyOverdue: _agendaOverdueFilter
            );

            // The client flag goes to the service together with the filter. Any role scoping of
            // the rows happens there and not in this component.
            _agendaResult = await CalendarService.GetCalendarAgendaListAsync(orgId, IsClientUser, filter);
        }
        catch (Exception ex)
        {
            // As with the month view, a failure keeps the previous page of results, and the
            // finally block clears the spinner.
            Snackbar.Add("Error loading agenda list: " + ex.Message, Severity.Error);
        }
        finally
        {
            _isAgendaLoading = false;
        }
    }

    /// <summary>
    /// Restores every agenda filter to the value set by its field initializer and goes back to page
    /// 1 before loading. The page size is left as it is.
    /// </summary>
    private async Task ResetAgendaFiltersAsync()
    {
        _agendaSearch = string.Empty;
        _agendaStatusFilter = "ALL";
        _agendaOverdueFilter = null;
        _agendaPage = 1;
        await LoadAgendaAsync();
    }

    /// <summary>
    /// Always draws the filter panel, then exactly one of: a spinner, an empty state, or the table
    /// followed by the pager. The spinner and empty branches return early, so no pager is drawn in
    /// those cases.
    /// </summary>
    private void RenderAgendaTab(RenderTreeBuilder tab)
    {
        tab.OpenComponent<MudPaper>(223);
        tab.AddComponentParameter(224, "Elevation", 0);
        tab.AddComponentParameter(225, "Class", "pa-4 rounded-lg border mb-4");
        tab.AddComponentParameter(226, "Style", "border-color: #E2E8F0; background-color: #F8FAFC;");
        tab.AddAttribute(227, "ChildContent", (RenderFragment)RenderAgendaFilters);
        tab.CloseComponent();

        if (_isAgendaLoading)
        {
            tab.OpenElement(326, "div");
            tab.AddAttribute(327, "class", "d-flex flex-column align-center justify-center pa-12");
            tab.OpenComponent<MudProgressCircular>(328);
            tab.AddComponentParameter(329, "Color", Color.Primary);
            tab.AddComponentParameter(330, "Indeterminate", true);
            tab.AddComponentParameter(331, "Size", Size.Large);
            tab.AddComponentParameter(332, "Class", "mb-3");
            tab.CloseComponent();
            tab.OpenComponent<MudText>(334);
            tab.AddComponentParameter(335, "Typo", Typo.body2);
            tab.AddComponentParameter(336, "Color", Color.Secondary);
            tab.AddAttribute(337, "ChildContent", (RenderFragment)(text => text.AddContent(338, "Querying calendar agenda records...")));
            tab.CloseComponent();
            tab.CloseElement();
            return;
        }

        // Covers both cases: no result yet (for example, after a failed first load) and a page
        // with no rows.
        if (_agendaResult == null || _agendaResult.Items.Count == 0)
        {
            tab.OpenComponent<EmptyState>(339);
            tab.AddComponentParameter(340, "Icon", "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M22,7h-9v2h9V7z M22,15h-9v2h9V15z M5.54,11L2,7.46l1.41-1.41l2.12,2.12l4.24-4.24l1.41,1.41L5.54,11z M5.54,19L2,15.46 l1.41-1.41l2.12,2.12l4.24-4.24l1.41,1.41L5.54,19z\"/>");
            tab.AddComponentParameter(341, "Title", "No Agenda Items");
            tab.AddComponentParameter(342, "Message", "No filing deadlines match your query.");
            tab.CloseComponent();
            return;
        }

        // Copied into a non-nullable local so that the row template and pager lambdas can use it
        // without repeating the null check.
        PagedResult<CalendarItemDto> result = _agendaResult;

        tab.OpenElement(343, "div");
        tab.AddAttribute(344, "class", "table-responsive");
        tab.OpenComponent<MudTable<CalendarItemDto>>(345);
        tab.AddComponentParameter(346, "Items", result.Items);
        tab.AddComponentParameter(347, "Hover", true);
        tab.AddComponentParameter(348, "Dense", true);
        tab.AddComponentParameter(349, "Elevation", 0);
        tab.AddAttribute(350, "HeaderContent", (RenderFragment)RenderAgendaTableHeader);
        // The row template is a RenderFragment<T> built as a lambda that returns a fragment for
        // each row. The page result is passed along so that each row can compute its serial
        // number.
        tab.AddAttribute(386, "RowTemplate", (RenderFragment<CalendarItemDto>)(context => row => RenderAgendaTableRow(row, result, context)));
        tab.CloseComponent();
        tab.CloseElement();

        tab.OpenElement(490, "div");
        tab.AddAttribute(491, "class", "pa-4 d-flex justify-space-between align-center border-t flex-wrap gap-2");
        tab.AddAttribute(492, "style", "border-color: #E2E8F0;");
        tab.OpenComponent<MudText>(493);
        tab.AddComponentParameter(494, "Typo", Typo.caption);
        tab.AddComponentParameter(495, "Color", Color.Secondary);
        tab.AddAttribute(496, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(497, "Showing ");
            // The "Showing X to Y of Z" text uses the page bounds and the total as reported by the
            // service, without recomputing them here.
            text.AddContent(498, result.StartItemIndex);
            text.AddContent(499, " to ");
            text.AddContent(500, result.EndItemIndex);
            text.AddContent(501, " of ");
            text.AddContent(502, result.TotalCount);
            text.AddContent(503, " deadlines");
        }));
        tab.CloseComponent();

        tab.OpenElement(505, "div");
        tab.AddAttribute(506, "class", "d-flex align-center gap-2");
        tab.OpenComponent<MudSelect<int>>(507);
        tab.AddComponentParameter(508, "Value", _agendaPageSize);
        tab.AddComponentParameter(509, "Label", "Page Size");
        tab.AddComponentParameter(510, "Variant", Variant.Outlined);
        tab.AddComponentParameter(511, "Margin", Margin.Dense);
        tab.AddComponentParameter(512, "Dense", true);
        // A new page size sends the agenda back to page 1 before loading, so the old page number
        // is never applied to the new size.
        tab.AddComponentParameter(513, "ValueChanged", EventCallback.Factory.Create<int>(this, async (int val) =>
        {
            _agendaPageSize = val;
            _agendaPage = 1;
            await LoadAgendaAsync();
        }));
        tab.AddComponentParameter(514, "Style", "width: 100px;");
        tab.AddAttribute(515, "ChildContent", (RenderFragment)(items =>
        {
            RenderSelectItem(items, 516, 10, "10");
            RenderSelectItem(items, 521, 25, "25");
            RenderSelectItem(items, 526, 50, "50");
        }));
        tab.CloseComponent();

        tab.OpenComponent<MudButton>(531);
        tab.AddComponentParameter(532, "Variant", Variant.Outlined);
        tab.AddComponentParameter(533, "Size", Size.Small);
        // The button is disabled when the result reports no previous page, which keeps the page
        // number from dropping below the first page through the UI.
        tab.AddComponentParameter(534, "Disabled", !result.HasPreviousPage);
        tab.AddComponentParameter(535, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
        {
            // The page number is decremented before the load, so the request asks for the new
            // page. The render at the load's first await shows the spinner.
            _agendaPage--;
            await LoadAgendaAsync();
        }));
        tab.AddAttribute(536, "ChildContent", (RenderFragment)(text => text.AddContent(537, "Previous")));
        tab.CloseComponent();

        tab.OpenComponent<MudText>(539);
        tab.AddComponentParameter(540, "Typo", Typo.body2);
        tab.AddComponentParameter(541, "Class", "px-2 font-weight-bold");
        tab.AddAttribute(542, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(543, "Page ");
            text.AddContent(544, result.Page);
            text.AddContent(545, " of ");
            text.AddContent(546, result.TotalPages);
        }));
        tab.CloseComponent();

        tab.OpenComponent<MudButton>(548);
        tab.AddComponentParameter(549, "Variant", Variant.Outlined);
        tab.AddComponentParameter(550, "Size", Size.Small);
        // Likewise, Next is disabled when the result reports no further page.
        tab.AddComponentParameter(551, "Disabled", !result.HasNextPage);
        tab.AddComponentParameter(552, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
        {
            _agendaPage++;
            await LoadAgendaAsync();
        }));
        tab.AddAttribute(553, "ChildContent", (RenderFragment)(text => text.AddContent(554, "Next")));
        tab.CloseComponent();
        tab.CloseElement();
        tab.CloseElement();
    }

    /// <summary>
    /// Builds four filter cells. On small screens and up their widths are 4 + 3 + 3 + 2 = 12
    /// columns, so they share one row; on extra-small screens the search field and reset button
    /// take full rows and the two selects share one.
    /// </summary>
    private void RenderAgendaFilters(RenderTreeBuilder filters)
    {
        filters.OpenComponent<MudGrid>(228);
        filters.AddComponentParameter(229, "Spacing", 2);
        filters.AddComponentParameter(230, "Class", "align-center");
        filters.AddAttribute(231, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(232);
            grid.AddComponentParameter(233, "xs", 12);
            grid.AddComponentParameter(234, "sm", 4);
            grid.AddAttribute(235, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudTextField<string>>(236);
                cell.AddComponentParameter(237, "Placeholder", "Search Client, PAN, or Filing...");
                cell.AddComponentParameter(238, "Adornment", Adornment.Start);
                cell.AddComponentParameter(239, "AdornmentIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>");
                cell.AddComponentParameter(240, "Variant", Variant.Outlined);
                cell.AddComponentParameter(241, "Margin", Margin.Dense);
                cell.AddComponentParameter(242, "Immediate", true);
                cell.AddComponentParameter(243, "Clearable", true);
                // With Immediate set, every keystroke updates the search field. The load runs only
                // after a 300 ms pause. The page number is reset to 1 before the load.
                cell.AddComponentParameter(244, "DebounceInterval", 300d);
                // The debounced text passed to the callback is ignored. The load reads
                // _agendaSearch, which ValueChanged has already updated on each keystroke.
                cell.AddComponentParameter(245, "OnDebounceIntervalElapsed", EventCallback.Factory.Create<string>(this, async (string text) =>
                {
                    _agendaPage = 1;
                    await LoadAgendaAsync();
                }));
                cell.AddComponentParameter(246, "Value", _agendaSearch);
                // Updates the field only, so typing alone never triggers a load; the debounced
                // callback does that.
                cell.AddComponentParameter(247, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _agendaSearch = value));
                cell.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(249);
            grid.AddComponentParameter(250, "xs", 6);
            grid.AddComponentParameter(251, "sm", 3);
            grid.AddAttribute(252, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudSelect<string>>(253);
                cell.AddComponentParameter(254, "Value", _agendaStatusFilter);
                cell.AddComponentParameter(255, "Label", "Status");
                cell.AddComponentParameter(256, "Variant", Variant.Outlined);
                cell.AddComponentParameter(257, "Margin", Margin.Dense);
                cell.AddComponentParameter(258, "Dense", true);
                // Changing the status stores the new value, returns to page 1 and reloads.
                cell.AddComponentParameter(259, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string val) =>
                {
                    _agendaStatusFilter = val;
                    _agendaPage = 1;
                    await LoadAgendaAsync();
                }));
                cell.AddAttribute(260, "ChildContent", (RenderFragment)(items =>
                {
                    // The option values are the strings sent as Status, and the labels are for
                    // display only. "ALL" is one of those values and is passed to the service like
                    // any other status.
                    RenderSelectItem(items, 261, "ALL", "All Statuses");
                    RenderSelectItem(items, 266, "PENDING", "Pending");
                    RenderSelectItem(items, 271, "IN_PROGRESS", "In Progress");
                    RenderSelectItem(items, 276, "UNDER_REVIEW", "Under Review");
                    RenderSelectItem(items, 281, "APPROVED", "Approved");
                    RenderSelectItem(items, 286, "FILED", "Filed");
                }));
                cell.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(291);
            grid.AddComponentParameter(292, "xs", 6);
            grid.AddComponentParameter(293, "sm", 3);
            grid.AddAttribute(294, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudSelect<bool?>>(295);
                cell.AddComponentParameter(296, "Value", _agendaOverdueFilter);
                cell.AddComponentParameter(297, "Label", "Overdue Only");
                cell.AddComponentParameter(298, "Variant", Variant.Outlined);
                cell.AddComponentParameter(299, "Margin", Margin.Dense);
                cell.AddComponentParameter(300, "Dense", true);
                // Choosing either option stores it, returns to page 1 and reloads, matching the
                // other filters.
                cell.AddComponentParameter(301, "ValueChanged", EventCallback.Factory.Create<bool?>(this, async (bool? val) =>
                {
                    _agendaOverdueFilter = val;
                    _agendaPage = 1;
                    await LoadAgendaAsync();
                }));
                cell.AddAttribute(302, "ChildContent", (RenderFragment)(items =>
                {
                    // The type argument is given explicitly because a null value cannot be used to
                    // infer T.
                    RenderSelectItem<bool?>(items, 303, null, "All Filings");
                    RenderSelectItem<bool?>(items, 308, true, "Overdue Deadlines Only");
                }));
                cell.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(313);
            grid.AddComponentParameter(314, "xs", 12);
            grid.AddComponentParameter(315, "sm", 2);
            grid.AddComponentParameter(316, "Class", "d-flex justify-end");
            grid.AddAttribute(317, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudButton>(318);
                cell.AddComponentParameter(319, "Variant", Variant.Text);
                cell.AddComponentParameter(320, "Color", Color.Secondary);
                cell.AddComponentParameter(321, "Size", Size.Small);
                cell.AddComponentParameter(322, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M5 13h14v-2H5v2zm-2 4h14v-2H3v2zM7 7v2h14V7H7z\"/>");
                cell.AddComponentParameter(323, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAgendaFiltersAsync));
                cell.AddAttribute(324, "ChildContent", (RenderFragment)(text => text.AddContent(325, "Reset")));
                cell.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        filters.CloseComponent();
    }

    /// <summary>
    /// Emits one select option using four consecutive sequence numbers, from sequence to sequence +
    /// 3. Callers space their items five apart, so for example 516 uses 516 to 519 and the next
    /// item starts at 521 with no overlap.
    /// </summary>
    private static void RenderSelectItem<T>(RenderTreeBuilder items, int sequence, T value, string text)
    {
        items.OpenComponent<MudSelectItem<T>>(sequence);
        items.AddComponentParameter(sequence + 1, "Value", value);
        // The lambda captures sequence and text, so each option's label keeps its own values when
        // the fragment runs later.
        items.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(label => label.AddContent(sequence + 3, text)));
        items.CloseComponent();
    }

    /// <summary>
    /// The header order must match the cell order in RenderAgendaTableRow. The assignee column
    /// depends on the same IsClientUser check in both places, so the headers and cells stay aligned
    /// for both roles.
    /// </summary>
    private void RenderAgendaTableHeader(RenderTreeBuilder header)
    {
        RenderHeaderCell(header, 351, "Sl No.", "width: 50px;");
        RenderHeaderCell(header, 356, "Client / Company");
        RenderHeaderCell(header, 360, "Compliance");
        RenderHeaderCell(header, 364, "Period");
        RenderHeaderCell(header, 368, "Due Date");
        RenderHeaderCell(header, 372, "Progress");
        if (!IsClientUser)
        {
            RenderHeaderCell(header, 375, "Assignee");
        }
        RenderHeaderCell(header, 378, "Status");
        RenderHeaderCell(header, 382, "Action", "text-align: right;");
    }

    /// <summary>
    /// Emits one table header using sequence to sequence + 3, where sequence + 1 is used only when
    /// a style is given. For example, 351 reserves 351 to 354, and the next caller starts at 356.
    /// </summary>
    private static void RenderHeaderCell(RenderTreeBuilder header, int sequence, string title, string? style = null)
    {
        header.OpenComponent<MudTh>(sequence);
        if (style != null)
        {
            header.AddComponentParameter(sequence + 1, "Style", style);
        }
        header.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(text => text.AddContent(sequence + 3, title)));
        header.CloseComponent();
    }

    /// <summary>
    /// Renders one agenda row as a series of MudTd cells. Each cell's DataLabel is the caption
    /// MudTable shows when it stacks cells on narrow screens.
    /// </summary>
    private void RenderAgendaTableRow(RenderTreeBuilder row, PagedResult<CalendarItemDto> result, CalendarItemDto context)
    {
        row.OpenComponent<MudTd>(387);
        row.AddComponentParameter(388, "DataLabel", "Sl No.");
        row.AddAttribute(389, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(390, "span");
            cell.AddAttribute(391, "class", "font-weight-bold");
            cell.AddAttribute(392, "style", "color: #64748B;");
            // The serial number is the page's first item number plus this item's position in the
            // page. With a StartItemIndex of 11, the third item (position 2) shows 13. IndexOf
            // finds the first equal item in the list.
            cell.AddContent(393, result.StartItemIndex + result.Items.IndexOf(context));
            cell.CloseElement();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(395);
        row.AddComponentParameter(396, "DataLabel", "Client");
        row.AddAttribute(397, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(398, "div");
            cell.AddAttribute(399, "class", "d-flex flex-column");
            cell.OpenElement(400, "span");
            cell.AddAttribute(401, "class", "font-weight-bold");
            cell.AddContent(402, context.ClientName);
            cell.CloseElement();
            cell.OpenElement(404, "span");
            cell.AddAttribute(405, "class", "text-muted");
            cell.AddAttribute(406, "style", "font-size: 11px;");
            cell.AddContent(407, "PAN: ");
            cell.AddContent(408, context.ClientPan);
            cell.CloseElement();
            cell.CloseElement();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(410);
        row.AddComponentParameter(411, "DataLabel", "Compliance");
        row.AddAttribute(412, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(413, "div");
            cell.AddAttribute(414, "class", "d-flex flex-column");
            cell.OpenElement(415, "span");
            cell.AddAttribute(416, "class", "font-weight-medium");
            cell.AddContent(417, context.ComplianceCode);
            cell.CloseElement();
            cell.OpenElement(419, "span");
            cell.AddAttribute(420, "class", "text-muted");
            cell.AddAttribute(421, "style", "font-size: 11px;");
            cell.AddContent(422, context.ComplianceTitle);
            cell.CloseElement();
            cell.CloseElement();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(424);
        row.AddComponentParameter(425, "DataLabel", "Period");
        row.AddAttribute(426, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudChip<string>>(427);
            cell.AddComponentParameter(428, "Size", Size.Small);
            cell.AddComponentParameter(429, "Variant", Variant.Outlined);
            cell.AddAttribute(430, "ChildContent", (RenderFragment)(chip => chip.AddContent(431, context.PeriodCode)));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(433);
        row.AddComponentParameter(434, "DataLabel", "Due Date");
        row.AddAttribute(435, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(436, "div");
            cell.AddAttribute(437, "class", "d-flex align-center gap-1");
            cell.OpenComponent<MudIcon>(438);
            cell.AddComponentParameter(439, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 12h-5v5h5v-5zM16 1v2H8V1H6v2H5c-1.11 0-1.99.9-1.99 2L3 19c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2h-1V1h-2zm3 18H5V8h14v11z\"/>");
            cell.AddComponentParameter(440, "Size", Size.Small);
            // Overdue items get a red calendar icon and bold red date text. Other items use the
            // default colour.
            cell.AddComponentParameter(441, "Color", context.IsOverdue ? Color.Error : Color.Default);
            cell.CloseComponent();
            cell.OpenElement(443, "span");
            cell.AddAttribute(444, "class", context.IsOverdue ? "font-weight-bold text-danger" : "");
            cell.AddContent(445, context.DueDate.ToString("dd MMM yyyy"));
            cell.CloseElement();
            cell.CloseElement();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(447);
        row.AddComponentParameter(448, "DataLabel", "Progress");
        row.AddAttribute(449, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(450, "div");
            cell.AddAttribute(451, "class", "d-flex align-center gap-2");
            cell.AddAttribute(452, "style", "min-width: 100px;");
            cell.OpenComponent<MudProgressLinear>(453);
            cell.AddComponentParameter(454, "Color", Color.Primary);
            // ProgressPercentage is cast to double because MudProgressLinear's Value parameter is
            // a double. The text beside the bar shows completed tasks over total tasks, for
            // example "3/5".
            cell.AddComponentParameter(455, "Value", (double)context.ProgressPercentage);
            cell.AddComponentParameter(456, "Class", "rounded");
            cell.CloseComponent();
            cell.OpenElement(458, "span");
            cell.AddAttribute(459, "class", "font-weight-bold");
            cell.AddAttribute(460, "style", "font-size: 11px;");
            cell.AddContent(461, context.CompletedTasks);
            cell.AddContent(462, "/");
            cell.AddContent(463, context.TotalTasks);
            cell.CloseElement();
            cell.CloseElement();
        }));
        row.CloseComponent();

        // Emitted under the same condition as its header, so client users see neither the column
        // nor its header.
        if (!IsClientUser)
        {
            row.OpenComponent<MudTd>(464);
            row.AddComponentParameter(465, "DataLabel", "Assignee");
            row.AddAttribute(466, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudText>(467);
                cell.AddComponentParameter(468, "Typo", Typo.caption);
                cell.AddComponentParameter(469, "Color", Color.Secondary);
                // A null assignee name is shown as "Unassigned".
                cell.AddAttribute(470, "ChildContent", (RenderFragment)(text => text.AddContent(471, context.AssigneeName ?? "Unassigned")));
                cell.CloseComponent();
            }));
            row.CloseComponent();
        }

        row.OpenComponent<MudTd>(472);
        row.AddComponentParameter(473, "DataLabel", "Status");
        row.AddAttribute(474, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<StatusBadge>(475);
            cell.AddComponentParameter(476, "Status", context.Status);
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(478);
        row.AddComponentParameter(479, "DataLabel", "Action");
        row.AddComponentParameter(480, "Style", "text-align: right;");
        row.AddAttribute(481, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudButton>(482);
            cell.AddComponentParameter(483, "Variant", Variant.Text);
            cell.AddComponentParameter(484, "Color", Color.Primary);
            cell.AddComponentParameter(485, "Size", Size.Small);
            cell.AddComponentParameter(486, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4.5C7 4.5 2.73 7.61 1 12c1.73 4.39 6 7.5 11 7.5s9.27-3.11 11-7.5c-1.73-4.39-6-7.5-11-7.5zM12 17c-2.76 0-5-2.24-5-5s2.24-5 5-5 5 2.24 5 5-2.24 5-5 5zm0-8c-1.66 0-3 1.34-3 3s1.34 3 3 3 3-1.34 3-3-1.34-3-3-3z\"/>");
            // Opens the same quick view used by the month pills and mobile rows, with this row's
            // item.
            cell.AddComponentParameter(487, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenQuickViewModal(context)));
            cell.AddAttribute(488, "ChildContent", (RenderFragment)(text => text.AddContent(489, "Quick View")));
            cell.CloseComponent();
        }));
        row.CloseComponent();
    }

    #endregion

    #region QUICK VIEW MODAL

    /// <summary>
    /// The item is set before the flag. The re-render that follows the event callback then finds a
    /// non-null item, emits the dialog and shows it.
    /// </summary>
    private void OpenQuickViewModal(CalendarItemDto item)
    {
        _quickViewItem = item;
        _showQuickViewModal = true;
    }

    /// <summary>
    /// Hides the dialog before navigating, so it is not shown open if the component renders again.
    /// The job route is built from the item's Id.
    /// </summary>
    private void NavigateToJobDetails(Guid jobId)
    {
        _showQuickViewModal = false;
        Nav.NavigateTo($"/ca/compliance/{jobId}");
    }

    /// <summary>
    /// The null-forgiving operator holds because BuildRenderTree calls this only when
    /// _quickViewItem is set. The item is copied into a local so that every fragment and click
    /// handler below uses the item from this render.
    /// </summary>
    private void RenderQuickViewDialog(RenderTreeBuilder builder)
    {
        CalendarItemDto item = _quickViewItem!;

        builder.OpenComponent<MudDialog>(695);
        builder.AddComponentParameter(696, "Visible", _showQuickViewModal);
        // When the dialog reports a visibility change, the flag follows it, so the next render
        // passes the same value back and the dialog stays in that state.
        builder.AddComponentParameter(697, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool value) => _showQuickViewModal = value));
        builder.AddAttribute(698, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(699, "div");
            title.AddAttribute(700, "class", "d-flex align-center gap-2");
            title.OpenComponent<MudIcon>(701);
            title.AddComponentParameter(702, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 10H7v2h10v-2zm2-7h-1V1h-2v2H8V1H6v2H5c-1.11 0-1.99.9-1.99 2L3 19c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 16H5V8h14v11zm-5-5H7v2h7v-2z\"/>");
            title.AddComponentParameter(703, "Color", Color.Primary);
            title.CloseComponent();
            title.OpenComponent<MudText>(705);
            title.AddComponentParameter(706, "Typo", Typo.h6);
            title.AddAttribute(707, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(708, item.ComplianceCode);
                text.AddContent(709, " Quick Summary");
            }));
            title.CloseComponent();
            title.CloseElement();
        }));
        builder.AddAttribute(710, "DialogContent", (RenderFragment)(content => RenderQuickViewContent(content, item)));
        builder.AddAttribute(824, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(825);
            // Close only clears the flag. The item and the dialog stay in the tree, so reopening
            // just sets both again.
            actions.AddComponentParameter(826, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showQuickViewModal = false));
            actions.AddAttribute(827, "ChildContent", (RenderFragment)(text => text.AddContent(828, "Close")));
            actions.CloseComponent();
            actions.OpenComponent<MudButton>(830);
            actions.AddComponentParameter(831, "Color", Color.Primary);
            actions.AddComponentParameter(832, "Variant", Variant.Filled);
            actions.AddComponentParameter(833, "EndIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4l-1.41 1.41L16.17 11H4v2h12.17l-5.58 5.59L12 20l8-8z\"/>");
            // The Id of the calendar item is used as the job id in the workflow route.
            actions.AddComponentParameter(834, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToJobDetails(item.Id)));
            actions.AddAttribute(835, "ChildContent", (RenderFragment)(text => text.AddContent(836, "Open Full Workflow")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out a client summary box followed by a grid of labelled fields. The title, period, due
    /// date and status take half-width cells, and the task progress takes the full width.
    /// </summary>
    private void RenderQuickViewContent(RenderTreeBuilder content, CalendarItemDto item)
    {
        content.OpenElement(711, "div");
        content.AddAttribute(712, "class", "d-flex flex-column gap-3");

        content.OpenElement(713, "div");
        content.AddAttribute(714, "class", "pa-3 rounded-lg");
        content.AddAttribute(715, "style", "background-color: #F8FAFC; border: 1px solid #E2E8F0;");
        content.OpenComponent<MudText>(716);
        content.AddComponentParameter(717, "Typo", Typo.subtitle1);
        content.AddComponentParameter(718, "Class", "font-weight-bold");
        content.AddAttribute(719, "ChildContent", (RenderFragment)(text => text.AddContent(720, item.ClientName)));
        content.CloseComponent();
        content.OpenComponent<MudText>(722);
        content.AddComponentParameter(723, "Typo", Typo.caption);
        content.AddComponentParameter(724, "Color", Color.Secondary);
        content.AddAttribute(725, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(726, "PAN: ");
            text.AddContent(727, item.ClientPan);
            text.AddContent(728, " • ");
            text.AddContent(729, item.FinancialYearCode);
        }));
        content.CloseComponent();
        content.CloseElement();

        content.OpenComponent<MudGrid>(731);
        content.AddComponentParameter(732, "Spacing", 1);
        content.AddAttribute(733, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(734);
            grid.AddComponentParameter(735, "xs", 6);
            grid.AddAttribute(736, "ChildContent", (RenderFragment)(cell =>
            {
                // The label helper takes 737 to 741, so the value that follows continues at 743
                // without overlapping it.
                RenderQuickViewLabel(cell, 737, "Filing Title");
                cell.OpenComponent<MudText>(743);
                cell.AddComponentParameter(744, "Typo", Typo.body2);
                cell.AddComponentParameter(745, "Class", "font-weight-medium");
                cell.AddAttribute(746, "ChildContent", (RenderFragment)(text => text.AddContent(747, item.ComplianceTitle)));
                cell.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(749);
            grid.AddComponentParameter(750, "xs", 6);
            grid.AddAttribute(751, "ChildContent", (RenderFragment)(cell =>
            {
                RenderQuickViewLabel(cell, 752, "Period");
                cell.OpenComponent<MudText>(758);
                cell.AddComponentParameter(759, "Typo", Typo.body2);
                cell.AddComponentParameter(760, "Class", "font-weight-medium");
                cell.AddAttribute(761, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(762, item.PeriodName);
                    text.AddContent(763, " (");
                    text.AddContent(764, item.PeriodCode);
                    text.AddContent(765, ")");
                }));
                cell.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(767);
            grid.AddComponentParameter(768, "xs", 6);
            grid.AddAttribute(769, "ChildContent", (RenderFragment)(cell =>
            {
                RenderQuickViewLabel(cell, 770, "Statutory Due Date");
                cell.OpenElement(776, "div");
                cell.AddAttribute(777, "class", "d-flex align-center gap-1");
                cell.OpenElement(778, "span");
                cell.AddAttribute(779, "class", item.IsOverdue ? "font-weight-bold text-danger" : "font-weight-medium");
                cell.AddContent(780, item.DueDate.ToString("dd MMM yyyy"));
                cell.CloseElement();
                // The "Overdue" chip is added only for overdue items, next to the bold red date.
                if (item.IsOverdue)
                {
                    cell.OpenComponent<MudChip<string>>(781);
                    cell.AddComponentParameter(782, "Color", Color.Error);
                    cell.AddComponentParameter(783, "Size", Size.Small);
                    cell.AddComponentParameter(784, "Variant", Variant.Filled);
                    cell.AddComponentParameter(785, "Style", "font-size: 10px; height: 18px;");
                    cell.AddAttribute(786, "ChildContent", (RenderFragment)(chip => chip.AddContent(787, "Overdue")));
                    cell.CloseComponent();
                }
                cell.CloseElement();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(789);
            grid.AddComponentParameter(790, "xs", 6);
            grid.AddAttribute(791, "ChildContent", (RenderFragment)(cell =>
            {
                RenderQuickViewLabel(cell, 792, "Status");
                cell.OpenElement(798, "div");
                cell.OpenComponent<StatusBadge>(799);
                cell.AddComponentParameter(800, "Status", item.Status);
                cell.CloseComponent();
                cell.CloseElement();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(802);
            grid.AddComponentParameter(803, "xs", 12);
            grid.AddAttribute(804, "ChildContent", (RenderFragment)(cell =>
            {
                RenderQuickViewLabel(cell, 805, "Task Progress");
                cell.OpenElement(811, "div");
                cell.AddAttribute(812, "class", "d-flex align-center gap-2 mt-1");
                cell.OpenComponent<MudProgressLinear>(813);
                cell.AddComponentParameter(814, "Color", Color.Primary);
                cell.AddComponentParameter(815, "Value", (double)item.ProgressPercentage);
                cell.AddComponentParameter(816, "Class", "rounded");
                cell.CloseComponent();
                cell.OpenElement(818, "span");
                cell.AddAttribute(819, "class", "font-weight-bold");
                cell.AddAttribute(820, "style", "font-size: 12px;");
                cell.AddContent(821, item.CompletedTasks);
                cell.AddContent(822, "/");
                cell.AddContent(823, item.TotalTasks);
                cell.CloseElement();
                cell.CloseElement();
            }));
            grid.CloseComponent();
        }));
        content.CloseComponent();

        content.CloseElement();
    }

    /// <summary>
    /// Emits a caption-styled label using five sequence numbers, from sequence to sequence + 4.
    /// Callers leave six numbers before their next frame, for example 805 followed by 811.
    /// </summary>
    private static void RenderQuickViewLabel(RenderTreeBuilder cell, int sequence, string label)
    {
        cell.OpenComponent<MudText>(sequence);
        cell.AddComponentParameter(sequence + 1, "Typo", Typo.caption);
        cell.AddComponentParameter(sequence + 2, "Color", Color.Secondary);
        cell.AddAttribute(sequence + 3, "ChildContent", (RenderFragment)(text => text.AddContent(sequence + 4, label)));
        cell.CloseComponent();
    }

    #endregion

    #region REMINDERS LOGIC

    /// <summary>
    /// Loads the schedules for the organisation without the client flag, unlike the month and
    /// agenda calls. A failure keeps the previous list, which starts out empty.
    /// </summary>
    private async Task LoadReminderSchedulesAsync()
    {
        _isReminderLoading = true;
        try
        {
            Guid orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            _schedules = await CalendarService.GetReminderSchedulesAsync(orgId);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Error loading reminder policies: " + ex.Message, Severity.Error);
        }
        finally
        {
            _isReminderLoading = false;
        }
    }

    /// <summary>
    /// Copies the schedule into the edit buffers and then shows the dialog. Setting
    /// _editingSchedule is what makes BuildRenderTree emit the schedule dialog from now on.
    /// </summary>
    private void OpenEditScheduleModal(ReminderScheduleDto schedule)
    {
        _editingSchedule = schedule;
        _editScheduleName = schedule.ScheduleName;
        _editReminderDays = schedule.ReminderDaysBeforeDue;
        _editEscalationDays = schedule.EscalationDaysOverdue;
        _editAdjustHolidays = schedule.AdjustForHolidays;
        _editIsActive = schedule.IsActive;
        _showScheduleModal = true;
    }

    /// <summary>
    /// Sends the edited buffers back as a save request. The dialog is hidden on every path after
    /// the call, and only a successful save reloads the table.
    /// </summary>
    private async Task SaveSchedulePolicyAsync()
    {
        // Only reached when no schedule was ever opened, which the UI does not allow, since the
        // Save button lives inside the dialog.
        if (_editingSchedule == null) return;
        Guid orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

        // The fields the form does not edit are taken from the schedule that was opened, so the
        // save keeps its identity, its compliance definition and its due-day offset.
        SaveReminderScheduleRequest request = new SaveReminderScheduleRequest(
            Id: _editingSchedule.Id,
            ComplianceDefinitionId: _editingSchedule.ComplianceDefinitionId,
            ScheduleName: _editScheduleName,
            DueDayOffset: _editingSchedule.DueDayOffset,
            ReminderDaysBeforeDue: _editReminderDays,
            EscalationDaysOverdue: _editEscalationDays,
            AdjustForHolidays: _editAdjustHolidays,
            IsActive: _editIsActive
        );

        try
        {
            bool success = await CalendarService.SaveReminderScheduleAsync(orgId, request);
            // The dialog closes before the result is checked, so it closes on both success and
            // failure. The buffers and _editingSchedule keep their values until the next open.
            _showScheduleModal = false;
            if (success)
            {
                Snackbar.Add("Reminder policy updated successfully!", Severity.Success);
                // A reload is needed because the table binds to _schedules and not to the edit
                // buffers, so the row would otherwise show the old values.
                await LoadReminderSchedulesAsync();
            }
            else
            {
                Snackbar.Add("Reminder policy could not be saved.", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            // A thrown error also closes the dialog, and the message includes the exception text.
            _showScheduleModal = false;
            Snackbar.Add("Error saving reminder policy: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Asks the service to run the pending-reminder check for the organisation and shows how many
    /// reminders it reports as sent. It sets no loading flag, so the page does not change while the
    /// call runs.
    /// </summary>
    private async Task RunRemindersScanAsync()
    {
        try
        {
            Guid orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            int count = await CalendarService.RunPendingRemindersCheckAsync(orgId);
            Snackbar.Add($"Scan complete: {count} automated reminders dispatched.", Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Reminders scan failed: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Always draws the section heading, then either a spinner, an empty state or the schedule
    /// table. The spinner and empty branches return early.
    /// </summary>
    private void RenderReminderPoliciesTab(RenderTreeBuilder tab)
    {
        tab.OpenElement(559, "div");
        tab.AddAttribute(560, "class", "d-flex justify-space-between align-center mb-4");
        tab.OpenElement(561, "div");
        tab.OpenComponent<MudText>(562);
        tab.AddComponentParameter(563, "Typo", Typo.h6);
        tab.AddComponentParameter(564, "Class", "font-weight-bold");
        tab.AddAttribute(565, "ChildContent", (RenderFragment)(text => text.AddContent(566, "Automated Reminder Schedules")));
        tab.CloseComponent();
        tab.OpenComponent<MudText>(568);
        tab.AddComponentParameter(569, "Typo", Typo.caption);
        tab.AddComponentParameter(570, "Color", Color.Secondary);
        tab.AddAttribute(571, "ChildContent", (RenderFragment)(text => text.AddContent(572, "Configure advance statutory deadline reminders and post-deadline escalation triggers.")));
        tab.CloseComponent();
        tab.CloseElement();
        tab.CloseElement();

        if (_isReminderLoading)
        {
            tab.OpenElement(573, "div");
            tab.AddAttribute(574, "class", "d-flex flex-column align-center justify-center pa-12");
            tab.OpenComponent<MudProgressCircular>(575);
            tab.AddComponentParameter(576, "Color", Color.Primary);
            tab.AddComponentParameter(577, "Indeterminate", true);
            tab.AddComponentParameter(578, "Size", Size.Large);
            tab.AddComponentParameter(579, "Class", "mb-3");
            tab.CloseComponent();
            tab.OpenComponent<MudText>(581);
            tab.AddComponentParameter(582, "Typo", Typo.body2);
            tab.AddComponentParameter(583, "Color", Color.Secondary);
            tab.AddAttribute(584, "ChildContent", (RenderFragment)(text => text.AddContent(585, "Querying reminder schedules...")));
            tab.CloseComponent();
            tab.CloseElement();
            return;
        }

        // An empty list shows the empty state. This covers both an organisation with no schedules
        // and a first load that failed.
        if (_schedules.Count == 0)
        {
            tab.OpenComponent<EmptyState>(586);
            tab.AddComponentParameter(587, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 18.69L7.84 6.14 5.27 3.49 4 4.76l2.8 2.8v.01c-.52.99-.8 2.16-.8 3.42v5l-2 2v1h13.73l2 2L21 19.72l-1-1.03zM12 22c1.11 0 2-.89 2-2h-4c0 1.11.89 2 2 2zm6-7.32V11c0-3.08-1.64-5.64-4.5-6.32V4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5v.68c-.15.03-.29.08-.42.12-.1.03-.2.07-.3.11h-.01c-.01 0-.01 0-.02.01-.23.09-.46.2-.68.31 0 0-.01 0-.01.01L18 14.68z\"/>");
            tab.AddComponentParameter(588, "Title", "No Reminder Policies");
            tab.AddComponentParameter(589, "Message", "No reminder policies configured.");
            tab.CloseComponent();
            return;
        }

        tab.OpenElement(590, "div");
        tab.AddAttribute(591, "class", "table-responsive");
        tab.OpenComponent<MudTable<ReminderScheduleDto>>(592);
        // The table binds to the _schedules list itself. Each reload replaces the field with a new
        // list, which the next render passes in.
        tab.AddComponentParameter(593, "Items", _schedules);
        tab.AddComponentParameter(594, "Hover", true);
        tab.AddComponentParameter(595, "Dense", true);
        tab.AddComponentParameter(596, "Elevation", 0);
        tab.AddAttribute(597, "HeaderContent", (RenderFragment)(header =>
        {
            RenderHeaderCell(header, 598, "Filing Code");
            RenderHeaderCell(header, 602, "Schedule Name");
            RenderHeaderCell(header, 606, "Advance Reminder (Days)");
            RenderHeaderCell(header, 610, "Escalation After Due (Days)");
            RenderHeaderCell(header, 614, "Holiday Adjustment");
            RenderHeaderCell(header, 618, "Status");
            RenderHeaderCell(header, 622, "Action", "text-align: right;");
        }));
        // Like the agenda table, the row template is a lambda that returns a per-row fragment,
        // here delegating to RenderScheduleTableRow.
        tab.AddAttribute(626, "RowTemplate", (RenderFragment<ReminderScheduleDto>)(context => row => RenderScheduleTableRow(row, context)));
        tab.CloseComponent();
        tab.CloseElement();
    }

    /// <summary>
    /// Renders seven cells in the same order as the headers. The last cell's Configure button opens
    /// the edit dialog for this row's schedule.
    /// </summary>
    private void RenderScheduleTableRow(RenderTreeBuilder row, ReminderScheduleDto context)
    {
        row.OpenComponent<MudTd>(627);
        row.AddComponentParameter(628, "DataLabel", "Code");
        row.AddAttribute(629, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudChip<string>>(630);
            cell.AddComponentParameter(631, "Size", Size.Small);
            cell.AddComponentParameter(632, "Color", Color.Primary);
            cell.AddComponentParameter(633, "Variant", Variant.Outlined);
            cell.AddAttribute(634, "ChildContent", (RenderFragment)(chip => chip.AddContent(635, context.ComplianceCode)));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(637);
        row.AddComponentParameter(638, "DataLabel", "Schedule");
        row.AddAttribute(639, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(640, "span");
            cell.AddAttribute(641, "class", "font-weight-bold");
            cell.AddContent(642, context.ScheduleName);
            cell.CloseElement();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(644);
        row.AddComponentParameter(645, "DataLabel", "Advance");
        row.AddAttribute(646, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudChip<string>>(647);
            cell.AddComponentParameter(648, "Size", Size.Small);
            cell.AddComponentParameter(649, "Variant", Variant.Filled);
            cell.AddComponentParameter(650, "Color", Color.Default);
            cell.AddAttribute(651, "ChildContent", (RenderFragment)(chip =>
            {
                chip.AddContent(652, context.ReminderDaysBeforeDue);
                chip.AddContent(653, " Days Prior");
            }));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(655);
        row.AddComponentParameter(656, "DataLabel", "Escalation");
        row.AddAttribute(657, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudChip<string>>(658);
            cell.AddComponentParameter(659, "Size", Size.Small);
            cell.AddComponentParameter(660, "Variant", Variant.Filled);
            cell.AddComponentParameter(661, "Color", Color.Warning);
            cell.AddAttribute(662, "ChildContent", (RenderFragment)(chip =>
            {
                chip.AddContent(663, "+");
                // The escalation chip reads, for example, "+2 Days Overdue" for an
                // EscalationDaysOverdue of 2.
                chip.AddContent(664, context.EscalationDaysOverdue);
                chip.AddContent(665, " Days Overdue");
            }));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(667);
        row.AddComponentParameter(668, "DataLabel", "Holidays");
        row.AddAttribute(669, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudChip<string>>(670);
            cell.AddComponentParameter(671, "Size", Size.Small);
            cell.AddComponentParameter(672, "Variant", Variant.Outlined);
            // The holiday flag is shown as a green "Adjusted" chip or a default-coloured "Exact
            // Date" chip.
            cell.AddComponentParameter(673, "Color", context.AdjustForHolidays ? Color.Success : Color.Default);
            cell.AddAttribute(674, "ChildContent", (RenderFragment)(chip => chip.AddContent(675, context.AdjustForHolidays ? "Adjusted" : "Exact Date")));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(677);
        row.AddComponentParameter(678, "DataLabel", "Status");
        row.AddAttribute(679, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<StatusBadge>(680);
            // Maps the boolean to the ACTIVE or INACTIVE strings that StatusBadge receives as its
            // status.
            cell.AddComponentParameter(681, "Status", context.IsActive ? "ACTIVE" : "INACTIVE");
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(683);
        row.AddComponentParameter(684, "DataLabel", "Action");
        row.AddComponentParameter(685, "Style", "text-align: right;");
        row.AddAttribute(686, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudButton>(687);
            cell.AddComponentParameter(688, "Variant", Variant.Text);
            cell.AddComponentParameter(689, "Color", Color.Primary);
            cell.AddComponentParameter(690, "Size", Size.Small);
            cell.AddComponentParameter(691, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>");
            // Each row's lambda captures its own schedule, so Configure always opens the row it
            // belongs to.
            cell.AddComponentParameter(692, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditScheduleModal(context)));
            cell.AddAttribute(693, "ChildContent", (RenderFragment)(text => text.AddContent(694, "Configure")));
            cell.CloseComponent();
        }));
        row.CloseComponent();
    }

    /// <summary>
    /// The form binds only to the edit buffers: every ValueChanged writes back into its field, and
    /// the next render passes the value back in.
    /// </summary>
    private void RenderScheduleDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(837);
        builder.AddComponentParameter(838, "Visible", _showScheduleModal);
        builder.AddComponentParameter(839, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool value) => _showScheduleModal = value));
        builder.AddAttribute(840, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(841);
            title.AddComponentParameter(842, "Typo", Typo.h6);
            title.AddAttribute(843, "ChildContent", (RenderFragment)(text => text.AddContent(844, "Configure Reminder Policy")));
            title.CloseComponent();
        }));
        builder.AddAttribute(845, "DialogContent", (RenderFragment)(form =>
        {
            form.OpenElement(846, "div");
            form.AddAttribute(847, "class", "d-flex flex-column gap-3");

            form.OpenComponent<MudTextField<string>>(848);
            form.AddComponentParameter(849, "Label", "Schedule Name");
            form.AddComponentParameter(850, "Variant", Variant.Outlined);
            form.AddComponentParameter(851, "Margin", Margin.Dense);
            form.AddComponentParameter(852, "Required", true);
            form.AddComponentParameter(853, "Value", _editScheduleName);
            form.AddComponentParameter(854, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _editScheduleName = value));
            form.CloseComponent();

            form.OpenComponent<MudNumericField<int>>(856);
            form.AddComponentParameter(857, "Label", "Advance Reminder (Days Before Due Date)");
            form.AddComponentParameter(858, "Variant", Variant.Outlined);
            form.AddComponentParameter(859, "Margin", Margin.Dense);
            // The advance reminder field limits input to 1 through 30 days.
            form.AddComponentParameter(860, "Min", 1);
            form.AddComponentParameter(861, "Max", 30);
            form.AddComponentParameter(862, "Value", _editReminderDays);
            form.AddComponentParameter(863, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => _editReminderDays = value));
            form.CloseComponent();

            form.OpenComponent<MudNumericField<int>>(865);
            form.AddComponentParameter(866, "Label", "Partner Escalation (Days After Due Date)");
            form.AddComponentParameter(867, "Variant", Variant.Outlined);
            form.AddComponentParameter(868, "Margin", Margin.Dense);
            form.AddComponentParameter(869, "Min", 1);
            // The escalation field limits input to 1 through 15 days after the due date.
            form.AddComponentParameter(870, "Max", 15);
            form.AddComponentParameter(871, "Value", _editEscalationDays);
            form.AddComponentParameter(872, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => _editEscalationDays = value));
            form.CloseComponent();

            form.OpenComponent<MudCheckBox<bool>>(874);
            form.AddComponentParameter(875, "Label", "Adjust for Statutory Banking / Public Holidays");
            form.AddComponentParameter(876, "Color", Color.Primary);
            form.AddComponentParameter(877, "Dense", true);
            form.AddComponentParameter(878, "Value", _editAdjustHolidays);
            form.AddComponentParameter(879, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => _editAdjustHolidays = value));
            form.CloseComponent();

            form.OpenComponent<MudCheckBox<bool>>(881);
            form.AddComponentParameter(882, "Label", "Policy Active");
            form.AddComponentParameter(883, "Color", Color.Primary);
            form.AddComponentParameter(884, "Dense", true);
            form.AddComponentParameter(885, "Value", _editIsActive);
            form.AddComponentParameter(886, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => _editIsActive = value));
            form.CloseComponent();

            form.CloseElement();
        }));
        builder.AddAttribute(887, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(888);
            // Cancel only hides the dialog. The edits left in the buffers are discarded the next
            // time OpenEditScheduleModal copies a schedule in.
            actions.AddComponentParameter(889, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showScheduleModal = false));
            actions.AddAttribute(890, "ChildContent", (RenderFragment)(text => text.AddContent(891, "Cancel")));
            actions.CloseComponent();
            actions.OpenComponent<MudButton>(893);
            actions.AddComponentParameter(894, "Color", Color.Primary);
            actions.AddComponentParameter(895, "Variant", Variant.Filled);
            // Save runs SaveSchedulePolicyAsync, which reads the buffers as they stand when the
            // button is clicked.
            actions.AddComponentParameter(896, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSchedulePolicyAsync));
            actions.AddAttribute(897, "ChildContent", (RenderFragment)(text => text.AddContent(898, "Save Policy")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    #endregion

    /// <summary>
    /// A private render-mode attribute applied to this component. Subclassing RenderModeAttribute
    /// and returning interactive server as the Mode sets the page's render mode from a type
    /// declared inside the component itself.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
