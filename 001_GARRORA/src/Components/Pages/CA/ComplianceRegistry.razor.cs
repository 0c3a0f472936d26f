/*
 * Shows a paged, filterable table of statutory compliance jobs for the current organization,
 * building its markup by hand with RenderTreeBuilder. On start it checks authentication and calls
 * LoadRegistryAsync. That method packs the search text, three dropdown values and the page fields
 * into a filter DTO and stores the service's answer in _result. BuildRenderTree then reads
 * _isLoading and _result to show a spinner, an empty state or the table with its pager. Every
 * search, dropdown change, reset, refresh and paging click changes these shared fields and calls
 * LoadRegistryAsync again. Users holding CLIENT_ADMIN get no assignee column and no scheduling
 * button; other users can open a dialog that creates a job and then navigate to it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using GARRORA.DTOs;
using GARRORA.Services.Organizations;
using GARRORA.Services;
using GARRORA.Components.Common;

namespace GARRORA.Components.Pages.CA;

[Route("/ca/compliance")]
[Route("/compliance")]
[ComplianceRegistry.InteractiveServerModeAttribute]
public class ComplianceRegistry : ComponentBase
{
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// Supplies the role check, the authentication flag and the current organization id used by
    /// loading, rendering and the scheduling dialog.
    /// </summary>
    [Inject] private IOrganizationContextService OrgContext { get; set; } = null!;
    [Inject] private IComplianceService ComplianceService { get; set; } = null!;

    /// <summary>
    /// Value is sent unchanged as the filter's Status, including the "ALL" entry, and Text is only
    /// the label shown in the dropdown. The list order is the display order.
    /// </summary>
    private static readonly (string Value, string Text)[] StatusOptions =
    {
        ("ALL", "All Statuses"),
        ("PENDING", "Pending"),
        ("IN_PROGRESS", "In Progress"),
        ("UNDER_REVIEW", "Under Review"),
        ("APPROVED", "Approved"),
        ("FILED", "Filed")
    };

    /// <summary>
    /// Values are sent as the filter's CategoryCode, with "ALL" passed through like the status
    /// list.
    /// </summary>
    private static readonly (string Value, string Text)[] CategoryOptions =
    {
        ("ALL", "All Categories"),
        ("GST", "GST"),
        ("INCOME_TAX", "Income Tax / TDS"),
        ("ROC_MCA", "ROC / MCA"),
        ("LABOUR_LAW", "Labour Law")
    };

    /// <summary>
    /// A fixed list, so only these years can be chosen in the dropdown. The page header badge reads
    /// the organization context instead.
    /// </summary>
    private static readonly (string Value, string Text)[] FinancialYearOptions =
    {
        ("ALL", "All Years"),
        ("FY 2025-26", "FY 2025-26"),
        ("FY 2026-27", "FY 2026-27")
    };

    /// <summary>
    /// Starts true so the first render, before OnInitializedAsync's load completes, shows the
    /// spinner rather than the empty state.
    /// </summary>
    private bool _isLoading = true;
    /// <summary>
    /// Stays null until the first load succeeds. A failed load leaves the previous value in place.
    /// </summary>
    private ComplianceRegistryListResultDto? _result;
    private string? _search = "";
    private string _selectedStatus = "ALL";
    private string _selectedCategory = "ALL";
    private string _selectedFy = "ALL";
    /// <summary>
    /// One-based page number. Together with _pageSize it drives both the request and every range,
    /// serial number and pager figure shown in the table.
    /// </summary>
    private int _page = 1;
    private int _pageSize = 10;
    /// <summary>
    /// Evaluated on every access, so each render and each load asks the organization context again.
    /// </summary>
    private bool IsClientUser => OrgContext.HasRole("CLIENT_ADMIN");

    /// <summary>
    /// Sequence numbers are literal and fixed so Blazor's diffing can match output between renders.
    /// Each child fragment is a delegate invoked at render time, so it reads the current field
    /// values.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Statutory Compliance Registry | GARRORA")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Statutory Compliance Registry");
        builder.AddComponentParameter(5, "Subtitle", "Comprehensive tracking of statutory filing jobs, upcoming milestones, and review workflows.");
        builder.AddComponentParameter(6, "Icon", Icons.Material.Filled.ChecklistRtl);
        // Falls back to a literal year when there is no current context or it has no financial
        // year code.
        builder.AddComponentParameter(7, "BadgeText", OrgContext.CurrentContext?.FinancialYearCode ?? "FY 2025-26");
        builder.AddAttribute(8, "ActionContent", (RenderFragment)BuildHeaderActions);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(9);
        builder.AddComponentParameter(10, "Elevation", 1);
        builder.AddComponentParameter(11, "Class", "pa-4 pa-sm-5 rounded-lg border mb-6");
        builder.AddComponentParameter(12, "Style", "border-color: var(--mud-palette-lines-default);");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)BuildFilters);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(14);
        builder.AddComponentParameter(15, "Elevation", 1);
        builder.AddComponentParameter(16, "Class", "rounded-lg border overflow-hidden");
        builder.AddComponentParameter(17, "Style", "border-color: var(--mud-palette-lines-default);");
        builder.AddAttribute(18, "ChildContent", (RenderFragment)BuildResults);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the header buttons. Refresh reloads with the current filters and page left as they
    /// are.
    /// </summary>
    private void BuildHeaderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "Color", Color.Secondary);
        builder.AddComponentParameter(3, "StartIcon", Icons.Material.Filled.Refresh);
        builder.AddComponentParameter(4, "Size", Size.Small);
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadRegistryAsync));
        builder.AddComponentParameter(6, "Class", "font-weight-medium");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(8, "Refresh")));
        builder.CloseComponent();

        // The scheduling button is skipped for client users. Its sequence numbers simply go unused
        // then, which is fine because they are literals.
        if (!IsClientUser)
        {
            builder.OpenComponent<MudButton>(9);
            builder.AddComponentParameter(10, "Variant", Variant.Filled);
            builder.AddComponentParameter(11, "Color", Color.Primary);
            builder.AddComponentParameter(12, "StartIcon", Icons.Material.Filled.Add);
            builder.AddComponentParameter(13, "Size", Size.Small);
            builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenScheduleWizard));
            builder.AddComponentParameter(15, "Class", "font-weight-bold");
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(text => text.AddContent(17, "Schedule Filing Job")));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Lays out the search field, three dropdowns and the reset button in one grid. Every control
    /// that changes a filter sets the page back to 1 before reloading.
    /// </summary>
    private void BuildFilters(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "Spacing", 2);
        builder.AddComponentParameter(2, "Class", "align-center");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(4);
            grid.AddComponentParameter(5, "xs", 12);
            grid.AddComponentParameter(6, "md", 4);
            grid.AddAttribute(7, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(8);
                item.AddComponentParameter(9, "Placeholder", "Search Client, PAN, or Compliance...");
                item.AddComponentParameter(10, "Adornment", Adornment.Start);
                item.AddComponentParameter(11, "AdornmentIcon", Icons.Material.Filled.Search);
                item.AddComponentParameter(12, "Variant", Variant.Outlined);
                item.AddComponentParameter(13, "Margin", Margin.Dense);
                // Immediate makes ValueChanged fire on each keystroke so _search stays current.
                // The debounce callback reloads only once typing pauses for 300 ms.
                item.AddComponentParameter(14, "Immediate", true);
                item.AddComponentParameter(15, "Clearable", true);
                item.AddComponentParameter(16, "DebounceInterval", 300d);
                // The argument is ignored because ValueChanged has already stored it in _search.
                // The page goes back to 1 so a narrower result does not leave the pager past its
                // end.
                item.AddComponentParameter(17, "OnDebounceIntervalElapsed", EventCallback.Factory.Create<string>(this, async (string _) =>
                {
                    _page = 1;
                    await LoadRegistryAsync();
                }));
                item.AddComponentParameter(18, "Value", _search);
                // Only stores the text. Reloading is left to the debounce callback so each
                // keystroke does not query the service.
                item.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _search = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            // Each dropdown gets its own outer sequence number, and RenderFilterSelect wraps its
            // output in a region, so the inner numbers it reuses on every call do not clash.
            RenderFilterSelect(grid, 20, "Status", _selectedStatus, async val =>
            {
                _selectedStatus = val;
                _page = 1;
                await LoadRegistryAsync();
            }, StatusOptions);

            RenderFilterSelect(grid, 21, "Category", _selectedCategory, async val =>
            {
                _selectedCategory = val;
                _page = 1;
                await LoadRegistryAsync();
            }, CategoryOptions);

            RenderFilterSelect(grid, 22, "Financial Year", _selectedFy, async val =>
            {
                _selectedFy = val;
                _page = 1;
                await LoadRegistryAsync();
            }, FinancialYearOptions);

            grid.OpenComponent<MudItem>(23);
            grid.AddComponentParameter(24, "xs", 6);
            grid.AddComponentParameter(25, "sm", 3);
            grid.AddComponentParameter(26, "md", 2);
            grid.AddComponentParameter(27, "Class", "d-flex justify-end");
            grid.AddAttribute(28, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudButton>(29);
                item.AddComponentParameter(30, "Variant", Variant.Text);
                item.AddComponentParameter(31, "Color", Color.Secondary);
                item.AddComponentParameter(32, "Size", Size.Small);
                item.AddComponentParameter(33, "StartIcon", Icons.Material.Filled.ClearAll);
                item.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFiltersAsync));
                item.AddAttribute(35, "ChildContent", (RenderFragment)(text => text.AddContent(36, "Reset")));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders one labelled dropdown inside a grid item. OpenRegion scopes the inner sequence
    /// numbers 0 to 16 so several calls can share them. value is the current selection, and
    /// onChanged receives the new selection; each caller stores it, resets the page and reloads.
    /// </summary>
    private void RenderFilterSelect(RenderTreeBuilder builder, int sequence, string label, string value, Func<string, Task> onChanged, (string Value, string Text)[] options)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 6);
        builder.AddComponentParameter(2, "sm", 3);
        builder.AddComponentParameter(3, "md", 2);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudSelect<string>>(5);
            item.AddComponentParameter(6, "Value", value);
            item.AddComponentParameter(7, "Label", label);
            item.AddComponentParameter(8, "Variant", Variant.Outlined);
            item.AddComponentParameter(9, "Margin", Margin.Dense);
            item.AddComponentParameter(10, "Dense", true);
            item.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, onChanged));
            item.AddAttribute(12, "ChildContent", (RenderFragment)(select =>
            {
                // Every option reuses the same sequence numbers, which Blazor accepts inside a
                // loop. Items are matched by position, in the order of the options array.
                foreach (var option in options)
                {
                    select.OpenComponent<MudSelectItem<string>>(13);
                    select.AddComponentParameter(14, "Value", option.Value);
                    select.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(16, option.Text)));
                    select.CloseComponent();
                }
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Picks one of three outputs. While loading it shows a spinner. With no result or no rows it
    /// shows the empty state. Otherwise it shows the table plus a footer with the range text and
    /// pager.
    /// </summary>
    private void BuildResults(RenderTreeBuilder builder)
    {
        if (_isLoading)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-column align-center justify-center pa-12");
            builder.OpenComponent<MudProgressCircular>(2);
            builder.AddComponentParameter(3, "Color", Color.Primary);
            builder.AddComponentParameter(4, "Indeterminate", true);
            builder.AddComponentParameter(5, "Size", Size.Large);
            builder.AddComponentParameter(6, "Class", "mb-3");
            builder.CloseComponent();
            builder.OpenComponent<MudText>(7);
            builder.AddComponentParameter(8, "Typo", Typo.body2);
            builder.AddComponentParameter(9, "Color", Color.Secondary);
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(11, "Querying compliance jobs...")));
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        // Also reached when the first load failed, since _result is then still null.
        if (_result == null || _result.Items.Count == 0)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "pa-8");
            builder.OpenComponent<EmptyState>(14);
            builder.AddComponentParameter(15, "Icon", Icons.Material.Filled.AssignmentTurnedIn);
            builder.AddComponentParameter(16, "Title", "No Compliance Jobs Found");
            builder.AddComponentParameter(17, "Message", "Try adjusting your search criteria or create a new filing job schedule.");
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        // Copies the field into a local so the row template and footer lambdas all close over the
        // same result instance.
        var result = _result;

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "table-responsive");
        builder.OpenComponent<MudTable<ComplianceJobDto>>(20);
        builder.AddComponentParameter(21, "Items", result.Items);
        builder.AddComponentParameter(22, "Hover", true);
        builder.AddComponentParameter(23, "Dense", true);
        builder.AddComponentParameter(24, "Elevation", 0);
        builder.AddAttribute(25, "HeaderContent", (RenderFragment)BuildTableHeader);
        builder.AddAttribute(26, "RowTemplate", (RenderFragment<ComplianceJobDto>)(job => row => BuildTableRow(row, result, job)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "pa-4 d-flex justify-space-between align-center border-t flex-wrap gap-2");
        builder.AddAttribute(29, "style", "border-color: var(--mud-palette-lines-default);");

        builder.OpenComponent<MudText>(30);
        builder.AddComponentParameter(31, "Typo", Typo.caption);
        builder.AddComponentParameter(32, "Color", Color.Secondary);
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(34, "Showing ");
            // Range text: page 3 with page size 10 and a total of 25 gives (3-1)*10+1 = 21 and
            // Math.Min(30, 25) = 25, so "Showing 21 to 25 of 25 filings".
            text.AddContent(35, (_page - 1) * _pageSize + 1);
            text.AddContent(36, " to ");
            text.AddContent(37, Math.Min(_page * _pageSize, result.TotalCount));
            text.AddContent(38, " of ");
            text.AddContent(39, result.TotalCount);
            text.AddContent(40, " filings");
        }));
        builder.CloseComponent();

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "d-flex align-center gap-2");

        builder.OpenComponent<MudButton>(43);
        builder.AddComponentParameter(44, "Variant", Variant.Outlined);
        builder.AddComponentParameter(45, "Size", Size.Small);
        // Disabled on the first page; PreviousPageAsync repeats the same check.
        builder.AddComponentParameter(46, "Disabled", _page <= 1);
        builder.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousPageAsync));
        builder.AddAttribute(48, "ChildContent", (RenderFragment)(text => text.AddContent(49, "Previous")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(50);
        builder.AddComponentParameter(51, "Typo", Typo.body2);
        builder.AddComponentParameter(52, "Class", "px-2 font-weight-bold");
        builder.AddAttribute(53, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(54, "Page ");
            text.AddContent(55, _page);
            text.AddContent(56, " of ");
            // Page count rounds up, so a total of 25 at 10 per page gives ceiling(2.5) = 3.
            // Math.Max keeps it at least 1 when the total is 0.
            text.AddContent(57, Math.Max(1, (int)Math.Ceiling((double)result.TotalCount / _pageSize)));
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(58);
        builder.AddComponentParameter(59, "Variant", Variant.Outlined);
        builder.AddComponentParameter(60, "Size", Size.Small);
        // Next is disabled once this page reaches the total. For example, page 3 at size 10 gives
        // 30 >= 25, and page 3 with a total of exactly 30 is disabled too. NextPageAsync applies
        // the same test.
        builder.AddComponentParameter(61, "Disabled", _page * _pageSize >= result.TotalCount);
        builder.AddComponentParameter(62, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPageAsync));
        builder.AddAttribute(63, "ChildContent", (RenderFragment)(text => text.AddContent(64, "Next")));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The header cells must line up with the cells BuildTableRow emits. Assignee is gated by the
    /// same IsClientUser check in both, and its sequence 6 is skipped for client users.
    /// </summary>
    private void BuildTableHeader(RenderTreeBuilder builder)
    {
        AddHeaderCell(builder, 0, "Sl No.", "width: 50px;");
        AddHeaderCell(builder, 1, "Client / Entity");
        AddHeaderCell(builder, 2, "Compliance");
        AddHeaderCell(builder, 3, "Period");
        AddHeaderCell(builder, 4, "Due Date");
        AddHeaderCell(builder, 5, "Progress");
        if (!IsClientUser)
        {
            AddHeaderCell(builder, 6, "Assignee");
        }
        AddHeaderCell(builder, 7, "Status");
        AddHeaderCell(builder, 8, "Action", "text-align: right;");
    }

    /// <summary>
    /// Static helper that emits one header cell inside its own region, so the inner sequence
    /// numbers 0 to 3 can repeat for each call.
    /// </summary>
    private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string text, string? style = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        // Style is only set when a value is given, leaving MudTh's default otherwise.
        if (style != null)
        {
            builder.AddComponentParameter(1, "Style", style);
        }
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell => cell.AddContent(3, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one row's cells. result is passed in so the serial number can find the job's
    /// position on the current page.
    /// </summary>
    private void BuildTableRow(RenderTreeBuilder builder, ComplianceRegistryListResultDto result, ComplianceJobDto job)
    {
        // A job is overdue when its due date is earlier than the current UTC time and its status
        // is anything other than "FILED". Approved or under-review jobs past their date therefore
        // count as overdue.
        var isOverdue = job.DueDate < DateTime.UtcNow && job.Status != "FILED";

        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", "Sl No.");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(3, "span");
            cell.AddAttribute(4, "class", "font-weight-bold");
            cell.AddAttribute(5, "style", "color: #64748B;");
            // Serial number is the page offset plus the job's index in this page's items plus one.
            // For example, page 2 at size 10 with the job at index 2 gives 10 + 2 + 1 = 13.
            cell.AddContent(6, (_page - 1) * _pageSize + result.Items.IndexOf(job) + 1);
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(7);
        builder.AddComponentParameter(8, "DataLabel", "Client");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(10, "div");
            cell.AddAttribute(11, "class", "d-flex flex-column");
            cell.OpenComponent<MudText>(12);
            cell.AddComponentParameter(13, "Typo", Typo.body2);
            cell.AddComponentParameter(14, "Class", "font-weight-bold");
            cell.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(16, job.ClientName)));
            cell.CloseComponent();
            cell.OpenComponent<MudText>(17);
            cell.AddComponentParameter(18, "Typo", Typo.caption);
            cell.AddComponentParameter(19, "Color", Color.Secondary);
            cell.AddAttribute(20, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(21, "PAN: ");
                text.AddContent(22, job.ClientPan);
            }));
            cell.CloseComponent();
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(23);
        builder.AddComponentParameter(24, "DataLabel", "Compliance");
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(26, "div");
            cell.AddAttribute(27, "class", "d-flex flex-column");
            cell.OpenElement(28, "div");
            cell.AddAttribute(29, "class", "d-flex align-center gap-1");
            cell.OpenComponent<MudText>(30);
            cell.AddComponentParameter(31, "Typo", Typo.body2);
            cell.AddComponentParameter(32, "Class", "font-weight-medium");
            cell.AddAttribute(33, "ChildContent", (RenderFragment)(text => text.AddContent(34, job.ComplianceCode)));
            cell.CloseComponent();
            cell.OpenComponent<MudChip<string>>(35);
            cell.AddComponentParameter(36, "Size", (Size?)Size.Small);
            cell.AddComponentParameter(37, "Variant", (Variant?)Variant.Outlined);
            cell.AddComponentParameter(38, "Class", "font-weight-bold");
            cell.AddComponentParameter(39, "Style", "font-size: 10px; height: 18px;");
            cell.AddAttribute(40, "ChildContent", (RenderFragment)(text => text.AddContent(41, job.FinancialYearCode)));
            cell.CloseComponent();
            cell.CloseElement();
            cell.OpenComponent<MudText>(42);
            cell.AddComponentParameter(43, "Typo", Typo.caption);
            cell.AddComponentParameter(44, "Color", Color.Secondary);
            cell.AddAttribute(45, "ChildContent", (RenderFragment)(text => text.AddContent(46, job.ComplianceTitle)));
            cell.CloseComponent();
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(47);
        builder.AddComponentParameter(48, "DataLabel", "Period");
        builder.AddAttribute(49, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudChip<string>>(50);
            cell.AddComponentParameter(51, "Size", (Size?)Size.Small);
            cell.AddComponentParameter(52, "Variant", (Variant?)Variant.Filled);
            cell.AddComponentParameter(53, "Color", (Color?)Color.Default);
            cell.AddAttribute(54, "ChildContent", (RenderFragment)(text => text.AddContent(55, job.PeriodCode)));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(56);
        builder.AddComponentParameter(57, "DataLabel", "Due Date");
        builder.AddAttribute(58, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(59, "div");
            cell.AddAttribute(60, "class", "d-flex align-center gap-1");
            cell.OpenComponent<MudIcon>(61);
            cell.AddComponentParameter(62, "Icon", Icons.Material.Filled.Event);
            cell.AddComponentParameter(63, "Size", Size.Small);
            // Icon and text both turn to error styling for overdue jobs, using the isOverdue value
            // computed once for the row.
            cell.AddComponentParameter(64, "Color", isOverdue ? Color.Error : Color.Default);
            cell.CloseComponent();
            cell.OpenComponent<MudText>(65);
            cell.AddComponentParameter(66, "Typo", Typo.body2);
            cell.AddComponentParameter(67, "Class", isOverdue ? "font-weight-bold text-danger" : "");
            // Formats with the current culture's month abbreviations, for example a day, a short
            // month name and a four-digit year.
            cell.AddAttribute(68, "ChildContent", (RenderFragment)(text => text.AddContent(69, job.DueDate.ToString("dd MMM yyyy"))));
            cell.CloseComponent();
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(70);
        builder.AddComponentParameter(71, "DataLabel", "Progress");
        builder.AddAttribute(72, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(73, "div");
            cell.AddAttribute(74, "class", "d-flex align-center gap-2");
            cell.AddAttribute(75, "style", "min-width: 120px;");
            cell.OpenComponent<MudProgressLinear>(76);
            cell.AddComponentParameter(77, "Color", Color.Primary);
            // Percentage uses integer division before the cast, so 3 of 8 tasks gives 300 / 8 =
            // 37, not 37.5. A total of zero shows 0 and avoids dividing by zero.
            cell.AddComponentParameter(78, "Value", (double)(job.TotalTasks > 0 ? job.CompletedTasks * 100 / job.TotalTasks : 0));
            cell.AddComponentParameter(79, "Class", "rounded");
            cell.CloseComponent();
            cell.OpenComponent<MudText>(80);
            cell.AddComponentParameter(81, "Typo", Typo.caption);
            cell.AddComponentParameter(82, "Class", "font-weight-bold");
            cell.AddAttribute(83, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(84, job.CompletedTasks);
                text.AddContent(85, "/");
                text.AddContent(86, job.TotalTasks);
            }));
            cell.CloseComponent();
            cell.CloseElement();
        }));
        builder.CloseComponent();

        // Must match the Assignee header condition, or the cells would shift under the wrong
        // headings.
        if (!IsClientUser)
        {
            builder.OpenComponent<MudTd>(87);
            builder.AddComponentParameter(88, "DataLabel", "Assignee");
            builder.AddAttribute(89, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudText>(90);
                cell.AddComponentParameter(91, "Typo", Typo.caption);
                cell.AddComponentParameter(92, "Color", Color.Secondary);
                // A null lead user is shown as "Unassigned".
                cell.AddAttribute(93, "ChildContent", (RenderFragment)(text => text.AddContent(94, job.AssignedLeadUser ?? "Unassigned")));
                cell.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudTd>(95);
        builder.AddComponentParameter(96, "DataLabel", "Status");
        builder.AddAttribute(97, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<StatusBadge>(98);
            cell.AddComponentParameter(99, "Status", job.Status);
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(100);
        builder.AddComponentParameter(101, "DataLabel", "Action");
        builder.AddComponentParameter(102, "Style", "text-align: right;");
        builder.AddAttribute(103, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudButton>(104);
            cell.AddComponentParameter(105, "Variant", Variant.Outlined);
            cell.AddComponentParameter(106, "Color", Color.Primary);
            cell.AddComponentParameter(107, "Size", Size.Small);
            cell.AddComponentParameter(108, "EndIcon", Icons.Material.Filled.ArrowForward);
            // Each row's lambda captures its own job, so the button opens that job's details page.
            cell.AddComponentParameter(109, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToDetails(job.Id)));
            cell.AddAttribute(110, "ChildContent", (RenderFragment)(text => text.AddContent(111, "Details")));
            cell.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Unauthenticated users are sent to the login page with client-side navigation, and the method
    /// returns before loading. _isLoading therefore stays true, and the spinner shows until
    /// navigation happens.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!OrgContext.IsAuthenticated)
        {
            Nav.NavigateTo("/login", forceLoad: false);
            return;
        }
        await LoadRegistryAsync();
    }

    /// <summary>
    /// Sets the loading flag, builds the filter and awaits the service. Event callbacks render once
    /// at the first await, showing the spinner, and again when the task completes. Whitespace-only
    /// search text is sent as null. Organization id is Guid.Empty when there is no current context.
    /// Any exception becomes an error snackbar and leaves _result unchanged. The finally block
    /// clears the flag whether the call succeeded or failed.
    /// </summary>
    private async Task LoadRegistryAsync()
    {
        _isLoading = true;
        try
        {
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            var filters = new ComplianceRegistryFilterDto(
                Search: string.IsNullOrWhiteSpace(_search) ? null : _search,
                Status: _selectedStatus,
                CategoryCode: _selectedCategory,
                FinancialYearCode: _selectedFy,
                Page: _page,
                PageSize: _pageSize
            );

            _result = await ComplianceService.GetComplianceRegistryAsync(orgId, IsClientUser, filters);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading compliance registry: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Clearing _search to an empty string also clears the text field, because its Value is bound
    /// to this field on the next render.
    /// </summary>
    private async Task ResetFiltersAsync()
    {
        _search = "";
        _selectedStatus = "ALL";
        _selectedCategory = "ALL";
        _selectedFy = "ALL";
        _page = 1;
        await LoadRegistryAsync();
    }

    /// <summary>
    /// Guard that matches the Previous button's disabled state, so the page never drops below 1.
    /// </summary>
    private async Task PreviousPageAsync()
    {
        if (_page > 1)
        {
            _page--;
            await LoadRegistryAsync();
        }
    }

    /// <summary>
    /// Uses the same test as the Next button's disabled state. It does nothing before the first
    /// result has loaded.
    /// </summary>
    private async Task NextPageAsync()
    {
        if (_result != null && (_page * _pageSize) < _result.TotalCount)
        {
            _page++;
            await LoadRegistryAsync();
        }
    }

    /// <summary>
    /// Always navigates under /ca/compliance, even when the page was reached through the
    /// /compliance route.
    /// </summary>
    private void NavigateToDetails(Guid jobId)
    {
        Nav.NavigateTo($"/ca/compliance/{jobId}");
    }

    /// <summary>
    /// Opens the job-creation dialog, passing the organization id (Guid.Empty without a context) as
    /// ControllingOrgId, and waits for it to close. Only a dialog that was not cancelled and
    /// returned a Guid triggers a reload and navigation to the new job's page. Any other result
    /// leaves the page as it is.
    /// </summary>
    private async Task OpenScheduleWizard()
    {
        var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
        var parameters = new DialogParameters { ["ControllingOrgId"] = orgId };
        var options = new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true, CloseButton = true };
        var dialogRef = await DialogService.ShowAsync<CreateFilingJobDialog>("Schedule Statutory Filing Job", parameters, options);
        var result = await dialogRef.Result;
        if (result != null && !result.Canceled && result.Data is Guid newJobId)
        {
            await LoadRegistryAsync();
            Nav.NavigateTo($"/ca/compliance/{newJobId}");
        }
    }

    /// <summary>
    /// Render-mode attribute used by the class declaration above. It subclasses RenderModeAttribute
    /// and returns the interactive server mode.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
