/*
 * Renders a compliance reporting page with KPI cards and three tabbed tables, and shows only an
 * access-denied alert to users who hold none of the three accepted roles. OnInitializedAsync and
 * the Refresh button both run ReloadAllDataAsync, which fills the summary, client and category
 * fields that the KPI cards and two client-side tables read. The due and overdue table is
 * server-paged: MudTable calls ServerReload with its paging and sort state, and ServerReload adds
 * the search text and status held in fields. ServerReload also stores the total count shown in the
 * toolbar. A CSV export sends the current status filter to the report service and hands the
 * returned bytes to the browser through JavaScript interop.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using GARRORA.Components.Common;
using GARRORA.DTOs;
using GARRORA.Services.Organizations;
using GARRORA.Services.Reporting;

namespace GARRORA.Components.Pages.CA;

/// <summary>
/// Both routes render the same component, so the base reports address and the compliance
/// sub-address show identical content.
/// </summary>
[Route("/ca/reports")]
[Route("/ca/reports/compliance")]
public class CaComplianceReportsPage : ComponentBase
{
    /// <summary>
    /// Each icon constant holds inner SVG markup, not an icon name. It is passed to Icon, StartIcon
    /// or EndIcon parameters, which MudBlazor renders inside its own svg element.
    /// </summary>
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
    private const string DownloadIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>";
    private const string HeaderIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zM9 17H7v-7h2v7zm4 0h-2V7h2v10zm4 0h-2v-4h2v4z\"/>";
    private const string TotalFilingsIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 6h-4V4c0-1.11-.89-2-2-2h-4c-1.11 0-2 .89-2 2v2H4c-1.11 0-1.99.89-1.99 2L2 19c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V8c0-1.11-.89-2-2-2zm-6 0h-4V4h4v2z\"/>";
    private const string CompletedIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
    private const string OverdueIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>";
    private const string OnTimeIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20.38 8.57l-1.23 1.85a8 8 0 0 1-.22 7.58H5.07A8 8 0 0 1 15.58 6.85l1.85-1.23A10 10 0 0 0 3.35 19a2 2 0 0 0 1.72 1h13.85a2 2 0 0 0 1.74-1 10 10 0 0 0-.27-10.44zm-9.79 6.84a2 2 0 0 0 2.83 0l5.66-8.49-8.49 5.66a2 2 0 0 0 0 2.83z\"/>";
    private const string ScheduleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/><path d=\"M12.5 7H11v6l5.25 3.15.75-1.23-4.5-2.67z\"/>";
    private const string ClientsIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 7V3H2v18h20V7H12zM6 19H4v-2h2v2zm0-4H4v-2h2v2zm0-4H4V9h2v2zm0-4H4V5h2v2zm4 12H8v-2h2v2zm0-4H8v-2h2v2zm0-4H8V9h2v2zm0-4H8V5h2v2zm10 12h-8v-2h2v-2h-2v-2h2v-2h-2V9h8v10zm-2-8h-2v2h2v-2zm0 4h-2v2h2v-2z\"/>";
    private const string CategoryIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2l-5.5 9h11z\"/><circle cx=\"17.5\" cy=\"17.5\" r=\"4.5\"/><path d=\"M3 13.5h8v8H3z\"/>";
    private const string ArrowForwardIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4l-1.41 1.41L16.17 11H4v2h12.17l-5.58 5.59L12 20l8-8z\"/>";

    /// <summary>
    /// The services are supplied by dependency injection before OnInitializedAsync runs. The
    /// default! initialisers only silence nullable warnings.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IReportService ReportService { get; set; } = default!;

    /// <summary>
    /// Set by the reference capture at the end of BuildDueOverdueTab, so it is still null during
    /// OnInitializedAsync and until the tab has rendered. Every use checks for null first.
    /// </summary>
    private MudTable<ComplianceDueOverdueItemDto> _table = default!;

    /// <summary>
    /// Both lists are replaced as a whole by ReloadAllDataAsync and bound directly as Items. Their
    /// list position also supplies each row's serial number.
    /// </summary>
    private List<ClientComplianceSummaryDto> _clientSummaries = new();
    private List<CategoryComplianceSummaryDto> _categorySummaries = new();

    /// <summary>
    /// Empty or whitespace means no filter: ServerReload and the export turn such values into null
    /// before building their requests.
    /// </summary>
    private string _searchQuery = string.Empty;
    private string _selectedStatus = string.Empty;
    /// <summary>
    /// Set only while ReloadAllDataAsync runs. It drives the Loading state of all three tables and
    /// disables the Refresh button, which keeps overlapping reloads from being started there.
    /// </summary>
    private bool _isLoading;
    private ComplianceStatusSummaryDto? _summary;
    /// <summary>
    /// Written by ServerReload from each response and shown in the due table's toolbar, so it
    /// follows the current filter rather than the KPI totals.
    /// </summary>
    private int _totalCount = 0;

    /// <summary>
    /// Builds the markup in code. The numbers passed to Open, Add and Close calls are sequence
    /// numbers that Blazor uses to diff renders. They must stay fixed per call site and rise in
    /// source order, and each nested RenderFragment restarts its own numbering at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", TextFragment("Statutory Compliance Reports & Analytics | GARRORA CA"));
        builder.CloseComponent();

        // Access needs at least one of three roles. Without any of them, the page title and the
        // alert are the whole output, because the early return skips the header, KPIs and tabs.
        if (!OrgContext.HasRole("CA_PARTNER") && !OrgContext.HasRole("CA_STAFF") && !OrgContext.HasRole("PLATFORM_ADMIN"))
        {
            builder.OpenComponent<MudAlert>(3);
            builder.AddComponentParameter(4, "Severity", Severity.Error);
            builder.AddComponentParameter(5, "Class", "my-8");
            builder.AddAttribute(6, "ChildContent", TextFragment("Access Denied. You do not have permissions to access Practice Compliance Reports."));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageHeader>(8);
        builder.AddComponentParameter(9, "Title", "Practice Compliance Analytics & Reports");
        builder.AddComponentParameter(10, "Subtitle", "Real-time statutory filing metrics, upcoming & overdue deadlines, client performance and category distribution.");
        builder.AddComponentParameter(11, "Icon", HeaderIcon);
        // If there is no current context or no year code, the badge falls back to the literal
        // text.
        builder.AddComponentParameter(12, "BadgeText", OrgContext.CurrentContext?.FinancialYearCode ?? "FY 2025-26");
        // ActionContent is a separate fragment, so its buttons number from 0 independently of the
        // outer builder.
        builder.AddAttribute(13, "ActionContent", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(0);
            actions.AddComponentParameter(1, "Variant", Variant.Outlined);
            actions.AddComponentParameter(2, "Color", Color.Secondary);
            actions.AddComponentParameter(3, "StartIcon", RefreshIcon);
            // Refresh reruns the full load, and that load also tells the due table to fetch again.
            actions.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAllDataAsync));
            actions.AddComponentParameter(5, "Disabled", _isLoading);
            actions.AddComponentParameter(6, "Size", Size.Small);
            actions.AddAttribute(7, "ChildContent", TextFragment("Refresh"));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(8);
            actions.AddComponentParameter(9, "Variant", Variant.Filled);
            actions.AddComponentParameter(10, "Color", Color.Success);
            actions.AddComponentParameter(11, "StartIcon", DownloadIcon);
            actions.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportDueOverdueCsvAsync));
            actions.AddComponentParameter(13, "Size", Size.Small);
            actions.AddAttribute(14, "ChildContent", TextFragment("Export Overdue CSV"));
            actions.CloseComponent();
        }));
        builder.CloseComponent();

        // KPI cards start at 0, 10, 20 and 30 because AddKpiCard uses sequence through sequence+4
        // on this builder.
        builder.OpenComponent<MudGrid>(32);
        builder.AddComponentParameter(33, "Spacing", 3);
        builder.AddComponentParameter(34, "Class", "mb-6");
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(grid =>
        {
            AddKpiCard(grid, 0, "Total Filings", _summary?.TotalJobs.ToString() ?? "0", "Active Retainer Jobs", TotalFilingsIcon, Color.Primary);
            // With no summary loaded, each KPI shows "0", and the completion line reads "0% Total
            // Completed" because decimal.Zero prints as 0.
            AddKpiCard(grid, 10, "Completed & Filed", _summary?.CompletedJobs.ToString() ?? "0", $"{_summary?.CompletionRatePercentage ?? decimal.Zero}% Total Completed", CompletedIcon, Color.Success);
            AddKpiCard(grid, 20, "Overdue Escalations", _summary?.OverdueJobs.ToString() ?? "0", "Immediate Cutoff Breach", OverdueIcon, Color.Error);
            AddKpiCard(grid, 30, "On-Time Rate", $"{_summary?.OnTimeFilingRatePercentage ?? decimal.Zero}%", "Filed On or Before Due Date", OnTimeIcon, Color.Info);
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTabs>(83);
        builder.AddComponentParameter(84, "Elevation", 1);
        builder.AddComponentParameter(85, "Rounded", true);
        builder.AddComponentParameter(86, "ApplyEffectsToContainer", true);
        builder.AddComponentParameter(87, "PanelClass", "pa-4 bg-white border border-solid rounded-b-lg");
        builder.AddComponentParameter(88, "Style", "border-color: #E2E8F0;");
        builder.AddAttribute(89, "ChildContent", (RenderFragment)(tabs =>
        {
            tabs.OpenComponent<MudTabPanel>(0);
            tabs.AddComponentParameter(1, "Text", "Due & Overdue Registry");
            tabs.AddComponentParameter(2, "Icon", ScheduleIcon);
            // The tab bodies are method groups cast to RenderFragment, so each tab is built by its
            // own method whenever the tabs render.
            tabs.AddAttribute(3, "ChildContent", (RenderFragment)BuildDueOverdueTab);
            tabs.CloseComponent();

            tabs.OpenComponent<MudTabPanel>(4);
            tabs.AddComponentParameter(5, "Text", "Client Performance");
            tabs.AddComponentParameter(6, "Icon", ClientsIcon);
            tabs.AddAttribute(7, "ChildContent", (RenderFragment)BuildClientPerformanceTab);
            tabs.CloseComponent();

            tabs.OpenComponent<MudTabPanel>(8);
            tabs.AddComponentParameter(9, "Text", "Category Breakdown");
            tabs.AddComponentParameter(10, "Icon", CategoryIcon);
            tabs.AddAttribute(11, "ChildContent", (RenderFragment)BuildCategoryBreakdownTab);
            tabs.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the filter bar and the server-paged deadline table. The filter bar and the table
    /// share the two filter fields that ServerReload reads.
    /// </summary>
    private void BuildDueOverdueTab(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FilterBar>(0);
        builder.AddComponentParameter(1, "SearchPlaceholder", "Search client, compliance code, or title...");
        builder.AddComponentParameter(2, "ShowReset", true);
        // Reset clears both filter fields and reloads the table through ResetFilters.
        builder.AddComponentParameter(3, "OnReset", EventCallback.Factory.Create(this, ResetFilters));
        builder.AddComponentParameter(4, "SearchTerm", _searchQuery);
        // Typing only updates the field. The new search text reaches the server the next time
        // ServerReload runs, for example after a status change, a page or sort change, or Refresh.
        builder.AddComponentParameter(5, "SearchTermChanged", EventCallback.Factory.Create<string>(this, (string value) => { _searchQuery = value; }));
        builder.AddAttribute(6, "FilterContent", (RenderFragment)(filters =>
        {
            filters.OpenComponent<MudSelect<string>>(0);
            filters.AddComponentParameter(1, "Label", "Status");
            filters.AddComponentParameter(2, "Variant", Variant.Outlined);
            filters.AddComponentParameter(3, "Margin", Margin.Dense);
            filters.AddComponentParameter(4, "Dense", true);
            filters.AddComponentParameter(5, "Class", "ml-2");
            // Picking a status asks the table to reload, and the reload then reads
            // _selectedStatus, which ValueChanged keeps in sync.
            filters.AddComponentParameter(6, "SelectedValuesChanged", EventCallback.Factory.Create<IEnumerable<string>>(this, _ => ReloadTableAsync()));
            filters.AddComponentParameter(7, "Value", _selectedStatus);
            filters.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { _selectedStatus = value; }));
            filters.AddAttribute(9, "ChildContent", (RenderFragment)(options =>
            {
                // Options are spaced by 3 because AddStatusOption uses sequence through
                // sequence+2. The empty value stands for no status filter.
                AddStatusOption(options, 0, "", "All Statuses");
                AddStatusOption(options, 3, "PENDING", "Pending");
                AddStatusOption(options, 6, "IN_PROGRESS", "In Progress");
                AddStatusOption(options, 9, "UNDER_REVIEW", "Under Review");
                AddStatusOption(options, 12, "COMPLETED", "Completed");
            }));
            filters.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTable<ComplianceDueOverdueItemDto>>(10);
        // MudTable calls ServerReload on first render and again on every page, page-size or sort
        // change, and whenever ReloadServerData is invoked.
        builder.AddComponentParameter(11, "ServerData", new Func<TableState, CancellationToken, Task<TableData<ComplianceDueOverdueItemDto>>>(ServerReload));
        builder.AddComponentParameter(12, "Hover", true);
        builder.AddComponentParameter(13, "Dense", true);
        builder.AddComponentParameter(14, "Striped", true);
        builder.AddComponentParameter(15, "Loading", _isLoading);
        builder.AddAttribute(16, "ToolBarContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<MudText>(0);
            toolbar.AddComponentParameter(1, "Typo", Typo.subtitle1);
            toolbar.AddComponentParameter(2, "Class", "font-weight-bold");
            toolbar.AddAttribute(3, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(0, "Filing Deadlines: ");
                text.OpenElement(1, "span");
                text.AddAttribute(2, "style", "color: #2563EB;");
                // Shows the count stored by the last ServerReload, not the number of rows on the
                // current page.
                text.AddContent(3, _totalCount);
                text.CloseElement();
            }));
            toolbar.CloseComponent();
            toolbar.OpenComponent<MudSpacer>(4);
            toolbar.CloseComponent();
        }));
        builder.AddAttribute(17, "HeaderContent", (RenderFragment)(header =>
        {
            // Cells are spaced by 3 to fit AddHeaderCell's three slots. The sort labels Client,
            // Code, DueDate and Status are sent to the server unchanged as SortBy.
            AddHeaderCell(header, 0, "Sl No.", "width: 50px;");
            AddSortableHeaderCell(header, 3, "Client", "Client Entity");
            AddSortableHeaderCell(header, 6, "Code", "Compliance Code");
            AddHeaderCell(header, 9, "Period");
            AddSortableHeaderCell(header, 12, "DueDate", "Statutory Due Date");
            AddSortableHeaderCell(header, 15, "Status", "Status");
            AddHeaderCell(header, 18, "Responsible Staff");
            AddHeaderCell(header, 21, "Deadline Horizon");
            AddHeaderCell(header, 24, "Drill-down", "text-align: right;");
        }));
        // The row template is a function of the item that returns a fragment, so each row builds
        // its own cells. AddCell slots are spaced by 4 because AddCell uses sequence through
        // sequence+3.
        builder.AddAttribute(18, "RowTemplate", (RenderFragment<ComplianceDueOverdueItemDto>)(item => row =>
        {
            // The serial number is derived from the table's current page, so it continues across
            // pages instead of restarting at 1.
            AddCell(row, 0, "Sl No.", cell => AddText(cell, 0, Typo.body2, CalculateSerialNo(item), "font-weight-bold", style: "color: #64748B;"));
            AddCell(row, 4, "Client", cell => AddText(cell, 0, Typo.body2, item.ClientLegalName, "font-weight-bold"));
            AddCell(row, 8, "Code", cell =>
            {
                // The chip takes slots 0 to 4 and the caption starts at 5, so the two helper calls
                // never share a sequence number.
                AddChip(cell, 0, Color.Primary, Variant.Filled, item.ComplianceCode);
                AddText(cell, 5, Typo.caption, item.ComplianceTitle, "d-block", Color.Secondary);
            });
            AddCell(row, 12, "Period", cell => AddText(cell, 0, Typo.caption, item.PeriodCode, "font-weight-bold"));
            // Prints the due date as a two-digit day, an abbreviated month name and a four-digit
            // year, using the current culture's month names.
            AddCell(row, 16, "Due Date", cell => AddText(cell, 0, Typo.body2, item.DueDate.ToString("dd MMM yyyy")));
            AddCell(row, 20, "Status", cell =>
            {
                // The status checks run in a fixed order. COMPLETED or FILED always shows green,
                // even if IsOverdue is set. Otherwise overdue items show the word OVERDUE in red,
                // and every other status shows its raw value in an outlined warning chip.
                if (item.Status == "COMPLETED" || item.Status == "FILED")
                {
                    AddChip(cell, 0, Color.Success, Variant.Filled, item.Status);
                }
                else if (item.IsOverdue)
                {
                    AddChip(cell, 5, Color.Error, Variant.Filled, "OVERDUE");
                }
                else
                {
                    AddChip(cell, 10, Color.Warning, Variant.Outlined, item.Status);
                }
            });
            AddCell(row, 24, "Responsible Staff", cell => AddText(cell, 0, Typo.caption, item.AssignedStaffName));
            // DaysRemainingOrOverdue is printed as it stands in both branches. Only IsOverdue
            // decides whether it reads as days overdue or days remaining.
            AddCell(row, 28, "Horizon", cell =>
            {
                if (item.IsOverdue)
                {
                    AddText(cell, 0, Typo.caption, $"{item.DaysRemainingOrOverdue} days overdue", "font-weight-bold", Color.Error);
                }
                else
                {
                    AddText(cell, 6, Typo.caption, $"in {item.DaysRemainingOrOverdue} days", color: Color.Info);
                }
            });
            AddCell(row, 32, "Drill-down", cell =>
            {
                cell.OpenComponent<MudButton>(0);
                cell.AddComponentParameter(1, "Variant", Variant.Outlined);
                cell.AddComponentParameter(2, "Color", Color.Primary);
                cell.AddComponentParameter(3, "Size", Size.Small);
                // Each row links to a detail route built from the job's identifier.
                cell.AddComponentParameter(4, "Href", $"/ca/compliance/{item.JobId}");
                cell.AddComponentParameter(5, "EndIcon", ArrowForwardIcon);
                cell.AddAttribute(6, "ChildContent", TextFragment("Inspect Job"));
                cell.CloseComponent();
            }, "text-align: right;");
        }));
        builder.AddAttribute(19, "PagerContent", (RenderFragment)(pager =>
        {
            pager.OpenComponent<MudTablePager>(0);
            // These are the page sizes offered to the user. The chosen one reaches ServerReload as
            // state.PageSize.
            pager.AddComponentParameter(1, "PageSizeOptions", new int[] { 10, 25, 50 });
            pager.CloseComponent();
        }));
        // Captures the rendered table instance into _table. This is what lets ReloadTableAsync,
        // ReloadAllDataAsync and CalculateSerialNo reach it.
        builder.AddComponentReferenceCapture(20, reference => _table = (MudTable<ComplianceDueOverdueItemDto>)reference);
        builder.CloseComponent();
    }

    /// <summary>
    /// Client table bound to the in-memory _clientSummaries list, so MudTable pages it locally and
    /// sends no requests.
    /// </summary>
    private void BuildClientPerformanceTab(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTable<ClientComplianceSummaryDto>>(0);
        builder.AddComponentParameter(1, "Items", _clientSummaries);
        builder.AddComponentParameter(2, "Hover", true);
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "Striped", true);
        builder.AddComponentParameter(5, "Loading", _isLoading);
        builder.AddAttribute(6, "HeaderContent", (RenderFragment)(header =>
        {
            AddHeaderCell(header, 0, "Sl No.", "width: 50px;");
            AddHeaderCell(header, 3, "Corporate Client");
            AddHeaderCell(header, 6, "PAN & GSTIN");
            AddHeaderCell(header, 9, "Total Jobs");
            AddHeaderCell(header, 12, "Completed");
            AddHeaderCell(header, 15, "In Progress");
            AddHeaderCell(header, 18, "Overdue");
            AddHeaderCell(header, 21, "Completion %");
            AddHeaderCell(header, 24, "Action", "text-align: right;");
        }));
        builder.AddAttribute(7, "RowTemplate", (RenderFragment<ClientComplianceSummaryDto>)(item => row =>
        {
            // The serial number is the item's list position plus one, found with IndexOf. This
            // search is linear per row and returns the first matching entry.
            AddCell(row, 0, "Sl No.", cell => cell.AddContent(0, _clientSummaries.IndexOf(item) + 1));
            AddCell(row, 4, "Client", cell => AddText(cell, 0, Typo.body2, item.ClientLegalName, "font-weight-bold"));
            AddCell(row, 8, "PAN", cell =>
            {
                AddText(cell, 0, Typo.caption, $"PAN: {item.ClientPan}");
                // The GST line appears only when the client has a non-blank GSTIN, while the PAN
                // line is always shown.
                if (!string.IsNullOrWhiteSpace(item.ClientGstin))
                {
                    AddText(cell, 6, Typo.caption, $"GST: {item.ClientGstin}", "d-block", Color.Secondary);
                }
            });
            AddCell(row, 12, "Total", cell => cell.AddContent(0, item.TotalJobs));
            AddCell(row, 16, "Completed", cell => AddChip(cell, 0, Color.Success, Variant.Text, item.CompletedJobs));
            AddCell(row, 20, "In Progress", cell => AddChip(cell, 0, Color.Warning, Variant.Text, item.InProgressJobs));
            AddCell(row, 24, "Overdue", cell => AddOverdueCount(cell, item.OverdueJobs));
            AddCell(row, 28, "Performance", cell =>
            {
                cell.OpenElement(0, "div");
                cell.AddAttribute(1, "class", "d-flex align-center gap-2");
                cell.OpenComponent<MudProgressLinear>(2);
                // Bar colour comes from PerformancePercentage: 80 or more is green, 50 up to below
                // 80 is amber, and anything lower is red. For example, 65 gives amber and 49.9
                // gives red.
                cell.AddComponentParameter(3, "Color", item.PerformancePercentage >= 80 ? Color.Success : item.PerformancePercentage >= 50 ? Color.Warning : Color.Error);
                cell.AddComponentParameter(4, "Value", (double)item.PerformancePercentage);
                cell.AddComponentParameter(5, "Class", "my-2");
                cell.AddComponentParameter(6, "Style", "width: 100px;");
                cell.CloseComponent();
                AddText(cell, 7, Typo.caption, $"{item.PerformancePercentage}%", "font-weight-bold");
                cell.CloseElement();
            });
            AddCell(row, 32, "Action", cell =>
            {
                cell.OpenComponent<MudButton>(0);
                cell.AddComponentParameter(1, "Variant", Variant.Text);
                cell.AddComponentParameter(2, "Color", Color.Primary);
                cell.AddComponentParameter(3, "Size", Size.Small);
                // Every row links to the same clients list; the link carries no client identifier.
                cell.AddComponentParameter(4, "Href", "/clients");
                cell.AddAttribute(5, "ChildContent", TextFragment("View Client"));
                cell.CloseComponent();
            }, "text-align: right;");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Category table with the same local binding and serial scheme as the client table. It uses
    /// the overdue chip or zero display, but has no action column.
    /// </summary>
    private void BuildCategoryBreakdownTab(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTable<CategoryComplianceSummaryDto>>(0);
        builder.AddComponentParameter(1, "Items", _categorySummaries);
        builder.AddComponentParameter(2, "Hover", true);
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "Striped", true);
        builder.AddComponentParameter(5, "Loading", _isLoading);
        builder.AddAttribute(6, "HeaderContent", (RenderFragment)(header =>
        {
            AddHeaderCell(header, 0, "Sl No.", "width: 50px;");
            AddHeaderCell(header, 3, "Statutory Category");
            AddHeaderCell(header, 6, "Category Code");
            AddHeaderCell(header, 9, "Total Jobs");
            AddHeaderCell(header, 12, "Completed");
            AddHeaderCell(header, 15, "In Progress");
            AddHeaderCell(header, 18, "Overdue");
            AddHeaderCell(header, 21, "Completion Rate");
        }));
        builder.AddAttribute(7, "RowTemplate", (RenderFragment<CategoryComplianceSummaryDto>)(item => row =>
        {
            AddCell(row, 0, "Sl No.", cell => cell.AddContent(0, _categorySummaries.IndexOf(item) + 1));
            AddCell(row, 4, "Name", cell => AddText(cell, 0, Typo.body2, item.CategoryName, "font-weight-bold"));
            AddCell(row, 8, "Code", cell => AddChip(cell, 0, Color.Info, Variant.Outlined, item.CategoryCode));
            AddCell(row, 12, "Total", cell => cell.AddContent(0, item.TotalJobs));
            AddCell(row, 16, "Completed", cell => cell.AddContent(0, item.CompletedJobs));
            AddCell(row, 20, "In Progress", cell => cell.AddContent(0, item.InProgressJobs));
            AddCell(row, 24, "Overdue", cell => AddOverdueCount(cell, item.OverdueJobs));
            AddCell(row, 28, "Completion", cell => AddText(cell, 0, Typo.body2, $"{item.CompletionPercentage}%", "font-weight-bold"));
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps any value as a fragment that writes it as text content, escaped by the renderer. A
    /// null value writes nothing.
    /// </summary>
    private static RenderFragment TextFragment(object? text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// Adds one responsive grid item containing a KpiCard and uses sequence through sequence+4. On
    /// MudBlazor's 12-column grid, xs 12, sm 6 and md 3 place one, two or four cards per row.
    /// </summary>
    private static void AddKpiCard(RenderTreeBuilder builder, int sequence, string title, string value, string subtext, string icon, Color iconColor)
    {
        builder.OpenComponent<MudItem>(sequence);
        builder.AddComponentParameter(sequence + 1, "xs", 12);
        builder.AddComponentParameter(sequence + 2, "sm", 6);
        builder.AddComponentParameter(sequence + 3, "md", 3);
        builder.AddAttribute(sequence + 4, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<KpiCard>(0);
            item.AddComponentParameter(1, "Title", title);
            item.AddComponentParameter(2, "Value", value);
            item.AddComponentParameter(3, "Subtext", subtext);
            item.AddComponentParameter(4, "Icon", icon);
            item.AddComponentParameter(5, "IconColor", iconColor);
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds one select option and uses sequence through sequence+2, so callers space options by 3.
    /// </summary>
    private static void AddStatusOption(RenderTreeBuilder builder, int sequence, string value, string text)
    {
        builder.OpenComponent<MudSelectItem<string>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        builder.AddAttribute(sequence + 2, "ChildContent", TextFragment(text));
        builder.CloseComponent();
    }

    /// <summary>
    /// Slot sequence+2 is used even when no style is given. Skipping sequence+1 is allowed, because
    /// sequence numbers only need to rise, not be contiguous.
    /// </summary>
    private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string text, string? style = null)
    {
        builder.OpenComponent<MudTh>(sequence);
        if (style != null)
        {
            builder.AddComponentParameter(sequence + 1, "Style", style);
        }
        builder.AddAttribute(sequence + 2, "ChildContent", TextFragment(text));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps the header text in a sort label for the deadline table's item type. Clicking it
    /// changes the sort state that ServerReload reads as SortLabel and SortDirection.
    /// </summary>
    private static void AddSortableHeaderCell(RenderTreeBuilder builder, int sequence, string sortLabel, string text)
    {
        builder.OpenComponent<MudTh>(sequence);
        builder.AddAttribute(sequence + 1, "ChildContent", (RenderFragment)(th =>
        {
            th.OpenComponent<MudTableSortLabel<ComplianceDueOverdueItemDto>>(0);
            th.AddComponentParameter(1, "SortLabel", sortLabel);
            th.AddAttribute(2, "ChildContent", TextFragment(text));
            th.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence through sequence+3 whether or not a style is supplied, so callers must leave
    /// four slots per cell.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string dataLabel, RenderFragment content, string? style = null)
    {
        builder.OpenComponent<MudTd>(sequence);
        builder.AddComponentParameter(sequence + 1, "DataLabel", dataLabel);
        if (style != null)
        {
            builder.AddComponentParameter(sequence + 2, "Style", style);
        }
        builder.AddAttribute(sequence + 3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Reserves six slots, sequence through sequence+5. Optional colour, class and style are added
    /// only when given, while the numbering stays fixed so renders diff consistently.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, Typo typo, object? text, string? cssClass = null, Color? color = null, string? style = null)
    {
        builder.OpenComponent<MudText>(sequence);
        builder.AddComponentParameter(sequence + 1, "Typo", typo);
        if (color.HasValue)
        {
            builder.AddComponentParameter(sequence + 2, "Color", color.Value);
        }
        if (cssClass != null)
        {
            builder.AddComponentParameter(sequence + 3, "Class", cssClass);
        }
        if (style != null)
        {
            builder.AddComponentParameter(sequence + 4, "Style", style);
        }
        builder.AddAttribute(sequence + 5, "ChildContent", TextFragment(text));
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds a small chip and reserves five slots, sequence through sequence+4. The text is any
    /// object, so numeric counts can be passed directly.
    /// </summary>
    private static void AddChip(RenderTreeBuilder builder, int sequence, Color color, Variant variant, object? text)
    {
        builder.OpenComponent<MudChip<string>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Size", (Size?)Size.Small);
        builder.AddComponentParameter(sequence + 2, "Color", (Color?)color);
        builder.AddComponentParameter(sequence + 3, "Variant", (Variant?)variant);
        builder.AddAttribute(sequence + 4, "ChildContent", TextFragment(text));
        builder.CloseComponent();
    }

    /// <summary>
    /// A positive count shows as a red chip in slots 0 to 4. Zero or less shows a green "0" caption
    /// starting at slot 5, so both branches can sit in the same cell fragment.
    /// </summary>
    private static void AddOverdueCount(RenderTreeBuilder builder, int overdueJobs)
    {
        if (overdueJobs > 0)
        {
            AddChip(builder, 0, Color.Error, Variant.Filled, overdueJobs);
        }
        else
        {
            AddText(builder, 5, Typo.caption, "0", color: Color.Success);
        }
    }

    /// <summary>
    /// Runs before the first render, so _table is still null and the due table is not reloaded
    /// here. It loads itself through ServerData once it renders.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await ReloadAllDataAsync();
    }

    /// <summary>
    /// Loads the KPI summary, client summaries and category summaries one after another, then
    /// refreshes the due table if it exists. Any exception stops the remaining steps and is shown
    /// as a snackbar, and the loading flag is cleared in every case.
    /// </summary>
    private async Task ReloadAllDataAsync()
    {
        _isLoading = true;
        try
        {
            var organizationId = OrgContext.CurrentContext?.OrganizationId;
            var financialYearId = OrgContext.CurrentContext?.FinancialYearId;

            // The summaries always request page 1 with a page size of 10 and filter only by
            // financial year. The status and search fields do not apply to them.
            var filter = new ReportFilterDto(FinancialYearId: financialYearId, Page: 1, PageSize: 10);

            _summary = await ReportService.GetComplianceStatusSummaryAsync(organizationId, filter);

            // Client summaries need a concrete organisation id. With no current organisation, the
            // list keeps its previous contents, which start out empty.
            if (organizationId.HasValue)
            {
                _clientSummaries = await ReportService.GetClientComplianceSummaryAsync(organizationId.Value, filter);
            }

            _categorySummaries = await ReportService.GetCategoryComplianceSummaryAsync(organizationId, filter);

            // Reloading the table here keeps the deadline rows and the toolbar count in step with
            // the freshly loaded KPIs after a Refresh.
            if (_table != null)
            {
                await _table.ReloadServerData();
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading reports: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Clearing the flag in finally keeps the Refresh button from staying disabled after an
            // error.
            _isLoading = false;
        }
    }

    /// <summary>
    /// Turns MudTable's paging and sort state plus the filter fields into one report request.
    /// MudTable pages count from zero and the request pages from one, so state.Page 2 with PageSize
    /// 25 asks for Page 3, meaning rows 51 to 75.
    /// </summary>
    private async Task<TableData<ComplianceDueOverdueItemDto>> ServerReload(TableState state, CancellationToken token)
    {
        try
        {
            var organizationId = OrgContext.CurrentContext?.OrganizationId;
            var financialYearId = OrgContext.CurrentContext?.FinancialYearId;

            var filter = new ReportFilterDto(
                FinancialYearId: financialYearId,
                Status: string.IsNullOrWhiteSpace(_selectedStatus) ? null : _selectedStatus,
                Search: string.IsNullOrWhiteSpace(_searchQuery) ? null : _searchQuery,
                Page: state.Page + 1,
                PageSize: state.PageSize,
                SortBy: state.SortLabel,
                SortDescending: state.SortDirection == SortDirection.Descending
            );

            var response = await ReportService.GetDueOverdueReportAsync(organizationId, filter);
            // The total is stored before returning so the toolbar shows it on the next render.
            _totalCount = response.TotalCount;

            return new TableData<ComplianceDueOverdueItemDto>
            {
                Items = response.Items,
                TotalItems = response.TotalCount
            };
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading table records: {ex.Message}", Severity.Error);
            return new TableData<ComplianceDueOverdueItemDto>
            {
                Items = new List<ComplianceDueOverdueItemDto>(),
                TotalItems = 0
            };
        }
    }

    /// <summary>
    /// Asks the captured table to call ServerReload again. Before the table has rendered, this does
    /// nothing.
    /// </summary>
    private async Task ReloadTableAsync()
    {
        if (_table != null)
        {
            await _table.ReloadServerData();
        }
    }

    /// <summary>
    /// Both filters are cleared before the reload, so the request built by ServerReload carries no
    /// status and no search.
    /// </summary>
    private async Task ResetFilters()
    {
        _searchQuery = string.Empty;
        _selectedStatus = string.Empty;
        await ReloadTableAsync();
    }

    /// <summary>
    /// Computes current page times rows per page plus the item's position plus one. For example,
    /// page index 1 with 25 rows and the item at position 4 gives 25 + 4 + 1 = 30. A null item list
    /// counts as position 0, and an item not found gives -1, so the result is the page offset
    /// itself.
    /// </summary>
    private int CalculateSerialNo(ComplianceDueOverdueItemDto item)
    {
        if (_table == null) return 0;

        var itemsList = _table.FilteredItems?.ToList();
        int index = itemsList?.IndexOf(item) ?? 0;

        return (_table.CurrentPage * _table.RowsPerPage) + index + 1;
    }

    /// <summary>
    /// Exports the due and overdue report as CSV. The request carries the report code, format,
    /// financial year and current status filter, and the returned bytes are downloaded in the
    /// browser.
    /// </summary>
    private async Task ExportDueOverdueCsvAsync()
    {
        try
        {
            // With no current organisation, Guid.Empty is passed in place of an id.
            var organizationId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            var financialYearId = OrgContext.CurrentContext?.FinancialYearId;

            var request = new RequestReportExportDto(
                ReportCode: "COMP_OVERDUE",
                ExportFormat: "CSV",
                FinancialYearId: financialYearId,
                Status: string.IsNullOrWhiteSpace(_selectedStatus) ? null : _selectedStatus
            );

            var bytes = await ReportService.GenerateReportCsvExportAsync(organizationId, request);
            // The bytes are Base64-encoded so they can be embedded in a data URI of type text/csv.
            var base64 = Convert.ToBase64String(bytes);
            // The script creates a temporary anchor with that data URI and a file name ending in
            // today's UTC date as yyyyMMdd, then clicks it to start the download.
            await JS.InvokeVoidAsync("eval", $"let a = document.createElement('a'); a.href = 'data:text/csv;base64,{base64}'; a.download = 'compliance_deadlines_{DateTime.UtcNow:yyyyMMdd}.csv'; a.click();");
            // Success is reported once the script call returns, which confirms only that it ran,
            // not that the file was saved.
            Snackbar.Add("Compliance deadline report exported successfully.", Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Export failed: {ex.Message}", Severity.Error);
        }
    }
}
