/*
 * Renders a client-facing compliance dashboard in code rather than markup: a role gate, a header
 * with refresh and export buttons, four KPI cards fed by a status summary, and a paged, sortable
 * deadlines table. The organisation context supplies the tenant id and financial year for every
 * report call, and each call passes isClientView: true. On initialisation the summary is fetched
 * into _summary. The table pulls its own rows through ServerReload, which also stores the total
 * count shown in the toolbar. The Refresh button reloads the summary and then, once the table
 * reference has been captured, asks the table to fetch again. Export pulls CSV bytes from the
 * report service and hands them to the browser as a download.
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

namespace GARRORA.Components.Pages.Client;

[Route("/client/reports")]
public class ClientReportsPage : ComponentBase
{
    /// <summary>
    /// Used only by the CSV export, which runs a script in the browser to start the file download.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// Provides the role checks for the access gate and the current organisation and financial year
    /// ids that scope every report query.
    /// </summary>
    [Inject] private IOrganizationContextService OrgContext { get; set; } = null!;
    [Inject] private IReportService ReportService { get; set; } = null!;

    /// <summary>
    /// Set by the component reference capture in RenderDeadlinesTable, so it stays null until the
    /// table has rendered once; ReloadAllDataAsync and CalculateSerialNo both check for that.
    /// </summary>
    private MudTable<ComplianceDueOverdueItemDto> _table = null!;
    /// <summary>
    /// Drives both the Refresh button's Disabled state and the table's Loading flag, so one reload
    /// shows progress in both places.
    /// </summary>
    private bool _isLoading = false;
    /// <summary>
    /// Stays null until the first successful summary load, and keeps its previous value if a later
    /// load throws; the KPI cards show "0" while it is null.
    /// </summary>
    private ComplianceStatusSummaryDto? _summary = null;
    /// <summary>
    /// Written as a side effect of ServerReload rather than by the summary load, so the toolbar
    /// count follows the table's last page request.
    /// </summary>
    private int _totalCount = 0;

    /// <summary>
    /// Sequence numbers are hard-coded and kept unique across this method and the helper fragments
    /// it calls, so Blazor's diffing can match elements between renders; new elements need numbers
    /// that do not collide.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, "Compliance Status & Deadlines | GARRORA Client Portal")));
        builder.CloseComponent();

        // A user passes with any one of the three roles. Otherwise only the page title and an
        // error alert are rendered and the method returns before the header, cards or table are
        // built.
        if (!OrgContext.HasRole("CLIENT_ADMIN") && !OrgContext.HasRole("CLIENT_USER") && !OrgContext.HasRole("PLATFORM_ADMIN"))
        {
            builder.OpenComponent<MudAlert>(3);
            builder.AddComponentParameter(4, "Severity", Severity.Error);
            builder.AddComponentParameter(5, "Class", "my-8");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(alert =>
                alert.AddContent(7, "Access Denied. You do not have permissions to access Client Compliance Reports.")));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageHeader>(8);
        builder.AddComponentParameter(9, "Title", "My Compliance Scorecard & Filing Deadlines");
        builder.AddComponentParameter(10, "Subtitle", "Corporate statutory return status, upcoming filing cutoffs, and uploaded evidence summary.");
        builder.AddComponentParameter(11, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M20,3H4C2.9,3,2,3.9,2,5v14c0,1.1,0.9,2,2,2h16c1.1,0,2-0.9,2-2V5 C22,3.9,21.1,3,20,3z M10,17H5v-2h5V17z M10,13H5v-2h5V13z M10,9H5V7h5V9z M14.82,15L12,12.16l1.41-1.41l1.41,1.42L17.99,9 l1.42,1.42L14.82,15z\" fill-rule=\"evenodd\"/></g></g>");
        // The badge shows the current financial year code and falls back to a fixed label when
        // there is no context or the code is null.
        builder.AddComponentParameter(12, "BadgeText", OrgContext.CurrentContext?.FinancialYearCode ?? "FY 2025-26");
        builder.AddAttribute(13, "ActionContent", (RenderFragment)RenderHeaderActions);
        builder.CloseComponent();

        // Each card item spans 12 columns on extra-small screens, 6 on small and 3 from medium up,
        // so the four cards stack, then pair up, then sit in one row.
        builder.OpenComponent<MudGrid>(32);
        builder.AddComponentParameter(33, "Spacing", 3);
        builder.AddComponentParameter(34, "Class", "mb-6");
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(36);
            grid.AddComponentParameter(37, "xs", 12);
            grid.AddComponentParameter(38, "sm", 6);
            grid.AddComponentParameter(39, "md", 3);
            grid.AddAttribute(40, "ChildContent", (RenderFragment)RenderTotalReturnsCard);
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(48);
            grid.AddComponentParameter(49, "xs", 12);
            grid.AddComponentParameter(50, "sm", 6);
            grid.AddComponentParameter(51, "md", 3);
            grid.AddAttribute(52, "ChildContent", (RenderFragment)RenderFiledCard);
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(60);
            grid.AddComponentParameter(61, "xs", 12);
            grid.AddComponentParameter(62, "sm", 6);
            grid.AddComponentParameter(63, "md", 3);
            grid.AddAttribute(64, "ChildContent", (RenderFragment)RenderInPreparationCard);
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(72);
            grid.AddComponentParameter(73, "xs", 12);
            grid.AddComponentParameter(74, "sm", 6);
            grid.AddComponentParameter(75, "md", 3);
            grid.AddAttribute(76, "ChildContent", (RenderFragment)RenderOverdueCard);
            grid.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudCard>(83);
        builder.AddComponentParameter(84, "Elevation", 1);
        builder.AddComponentParameter(85, "Class", "rounded-lg border border-solid mb-6");
        builder.AddComponentParameter(86, "Style", "border-color: #E2E8F0;");
        builder.AddAttribute(87, "ChildContent", (RenderFragment)RenderDeadlinesTable);
        builder.CloseComponent();
    }

    private void RenderHeaderActions(RenderTreeBuilder actions)
    {
        actions.OpenComponent<MudButton>(14);
        actions.AddComponentParameter(15, "Variant", Variant.Outlined);
        actions.AddComponentParameter(16, "Color", Color.Secondary);
        actions.AddComponentParameter(17, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.730-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>".Replace("7.730-6", "7.73-6"));
        // EventCallback.Factory with this as receiver makes the component re-render after the
        // async reload completes, so the button and table pick up the cleared loading flag.
        actions.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAllDataAsync));
        // Disabled while a reload is in progress, which keeps a second click from starting an
        // overlapping summary fetch.
        actions.AddComponentParameter(19, "Disabled", _isLoading);
        actions.AddComponentParameter(20, "Size", Size.Small);
        actions.AddAttribute(21, "ChildContent", (RenderFragment)(text => text.AddContent(22, "Refresh")));
        actions.CloseComponent();

        actions.OpenComponent<MudButton>(24);
        actions.AddComponentParameter(25, "Variant", Variant.Filled);
        actions.AddComponentParameter(26, "Color", Color.Success);
        actions.AddComponentParameter(27, "StartIcon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>");
        actions.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportMyDeadlinesCsvAsync));
        actions.AddComponentParameter(29, "Size", Size.Small);
        actions.AddAttribute(30, "ChildContent", (RenderFragment)(text => text.AddContent(31, "Export My Deadlines (CSV)")));
        actions.CloseComponent();
    }

    private void RenderTotalReturnsCard(RenderTreeBuilder card)
    {
        card.OpenComponent<KpiCard>(41);
        card.AddComponentParameter(42, "Title", "Total Returns");
        // The null-conditional chain yields null when no summary is loaded yet, and the ?? turns
        // that into the text "0".
        card.AddComponentParameter(43, "Value", _summary?.TotalJobs.ToString() ?? "0");
        card.AddComponentParameter(44, "Subtext", "Mandatory Statutory Filings");
        card.AddComponentParameter(45, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 2H4c-1 0-2 .9-2 2v3.01c0 .72.43 1.34 1 1.69V20c0 1.1 1.1 2 2 2h14c.9 0 2-.9 2-2V8.7c.57-.35 1-.97 1-1.69V4c0-1.1-1-2-2-2zm-5 12H9v-2h6v2zm5-7H4V4l16-.02V7z\"/>");
        card.AddComponentParameter(46, "IconColor", Color.Primary);
        card.CloseComponent();
    }

    private void RenderFiledCard(RenderTreeBuilder card)
    {
        card.OpenComponent<KpiCard>(53);
        card.AddComponentParameter(54, "Title", "Filed & Complied");
        card.AddComponentParameter(55, "Value", _summary?.CompletedJobs.ToString() ?? "0");
        // With no summary the rate defaults to 0m, so the subtext reads "0% Successfully Filed";
        // otherwise the decimal is printed with its default formatting.
        card.AddComponentParameter(56, "Subtext", $"{_summary?.CompletionRatePercentage ?? 0m}% Successfully Filed");
        card.AddComponentParameter(57, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>");
        card.AddComponentParameter(58, "IconColor", Color.Success);
        card.CloseComponent();
    }

    private void RenderInPreparationCard(RenderTreeBuilder card)
    {
        card.OpenComponent<KpiCard>(65);
        card.AddComponentParameter(66, "Title", "In Preparation");
        card.AddComponentParameter(67, "Value", _summary?.InProgressJobs.ToString() ?? "0");
        card.AddComponentParameter(68, "Subtext", "Under Drafting & Audit");
        card.AddComponentParameter(69, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M6,2l0.01,6L10,12l-3.99,4.01L6,22h12v-6l-4-4l4-3.99V2H6z M16,16.5V20H8v-3.5l4-4L16,16.5z\"/></g>");
        card.AddComponentParameter(70, "IconColor", Color.Warning);
        card.CloseComponent();
    }

    private void RenderOverdueCard(RenderTreeBuilder card)
    {
        card.OpenComponent<KpiCard>(77);
        card.AddComponentParameter(78, "Title", "Overdue Attention");
        card.AddComponentParameter(79, "Value", _summary?.OverdueJobs.ToString() ?? "0");
        card.AddComponentParameter(80, "Subtext", "Urgent Filing Required");
        card.AddComponentParameter(81, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 16v-5c0-3.07-1.64-5.64-4.5-6.32V4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5v.68C7.63 5.36 6 7.92 6 11v5l-2 2v1h16v-1l-2-2zm-5 0h-2v-2h2v2zm0-4h-2V8h2v4zm-1 10c1.1 0 2-.9 2-2h-4c0 1.1.89 2 2 2z\"/>");
        // The comparison is on a lifted nullable int, so a missing summary compares as false and
        // gives the success colour. The icon turns to the error colour only when at least one
        // overdue job is reported, for example 3 > 0.
        card.AddComponentParameter(82, "IconColor", _summary?.OverdueJobs > 0 ? Color.Error : Color.Success);
        card.CloseComponent();
    }

    private void RenderDeadlinesTable(RenderTreeBuilder table)
    {
        table.OpenComponent<MudTable<ComplianceDueOverdueItemDto>>(88);
        // The table calls ServerReload itself whenever it needs data, such as on first load, page
        // change, page-size change or sort change. Paging and sorting are done by the report
        // service, not in memory.
        table.AddComponentParameter(89, "ServerData", new Func<TableState, CancellationToken, Task<TableData<ComplianceDueOverdueItemDto>>>(ServerReload));
        table.AddComponentParameter(90, "Dense", true);
        table.AddComponentParameter(91, "Hover", true);
        table.AddComponentParameter(92, "Striped", true);
        table.AddComponentParameter(93, "Loading", _isLoading);
        table.AddAttribute(94, "ToolBarContent", (RenderFragment)RenderTableToolBar);
        table.AddAttribute(105, "HeaderContent", (RenderFragment)RenderTableHeader);
        // The RenderFragment<T> takes each row item and returns a fragment that delegates to
        // RenderTableRow, so every row gets its own closure over its DTO.
        table.AddAttribute(145, "RowTemplate", (RenderFragment<ComplianceDueOverdueItemDto>)(item => row => RenderTableRow(row, item)));
        table.AddAttribute(249, "PagerContent", (RenderFragment)(pager =>
        {
            pager.OpenComponent<MudTablePager>(250);
            // Page sizes offered are 10, 25 and 50. The chosen size reaches the service as
            // PageSize through TableState.
            pager.AddComponentParameter(251, "PageSizeOptions", new int[] { 10, 25, 50 });
            pager.CloseComponent();
        }));
        // The reference is assigned after the table is built into the render tree, which is why
        // _table is still null during the first call to ReloadAllDataAsync from
        // OnInitializedAsync.
        table.AddComponentReferenceCapture(252, reference => _table = (MudTable<ComplianceDueOverdueItemDto>)reference);
        table.CloseComponent();
    }

    private void RenderTableToolBar(RenderTreeBuilder toolbar)
    {
        toolbar.OpenComponent<MudText>(95);
        toolbar.AddComponentParameter(96, "Typo", Typo.subtitle1);
        toolbar.AddComponentParameter(97, "Class", "font-weight-bold");
        toolbar.AddAttribute(98, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(99, "Statutory Filing Calendar & Deadlines: ");
            text.OpenElement(100, "span");
            text.AddAttribute(101, "style", "color: #2563EB;");
            // Shows the TotalCount from the most recent ServerReload, which is the count across
            // all pages and not the number of rows on screen.
            text.AddContent(102, _totalCount);
            text.CloseElement();
        }));
        toolbar.CloseComponent();

        toolbar.OpenComponent<MudSpacer>(104);
        toolbar.CloseComponent();
    }

    private void RenderTableHeader(RenderTreeBuilder header)
    {
        header.OpenComponent<MudTh>(106);
        header.AddComponentParameter(107, "Style", "width: 50px;");
        header.AddAttribute(108, "ChildContent", (RenderFragment)(th => th.AddContent(109, "Sl No.")));
        header.CloseComponent();

        header.OpenComponent<MudTh>(111);
        header.AddAttribute(112, "ChildContent", (RenderFragment)(th =>
        {
            th.OpenComponent<MudTableSortLabel<ComplianceDueOverdueItemDto>>(113);
            // The sort label strings "Code" and "DueDate" are passed unchanged to the service as
            // SortBy, so they must match what the report service recognises.
            th.AddComponentParameter(114, "SortLabel", "Code");
            th.AddAttribute(115, "ChildContent", (RenderFragment)(label => label.AddContent(116, "Compliance Code")));
            th.CloseComponent();
        }));
        header.CloseComponent();

        header.OpenComponent<MudTh>(118);
        header.AddAttribute(119, "ChildContent", (RenderFragment)(th => th.AddContent(120, "Statutory Title")));
        header.CloseComponent();

        header.OpenComponent<MudTh>(122);
        header.AddAttribute(123, "ChildContent", (RenderFragment)(th => th.AddContent(124, "Period")));
        header.CloseComponent();

        header.OpenComponent<MudTh>(126);
        header.AddAttribute(127, "ChildContent", (RenderFragment)(th =>
        {
            th.OpenComponent<MudTableSortLabel<ComplianceDueOverdueItemDto>>(128);
            th.AddComponentParameter(129, "SortLabel", "DueDate");
            th.AddAttribute(130, "ChildContent", (RenderFragment)(label => label.AddContent(131, "Statutory Due Date")));
            th.CloseComponent();
        }));
        header.CloseComponent();

        header.OpenComponent<MudTh>(133);
        header.AddAttribute(134, "ChildContent", (RenderFragment)(th => th.AddContent(135, "Filing Status")));
        header.CloseComponent();

        header.OpenComponent<MudTh>(137);
        header.AddAttribute(138, "ChildContent", (RenderFragment)(th => th.AddContent(139, "Filing Horizon")));
        header.CloseComponent();

        header.OpenComponent<MudTh>(141);
        header.AddComponentParameter(142, "Style", "text-align: right;");
        header.AddAttribute(143, "ChildContent", (RenderFragment)(th => th.AddContent(144, "Drill-down")));
        header.CloseComponent();
    }

    private void RenderTableRow(RenderTreeBuilder row, ComplianceDueOverdueItemDto item)
    {
        row.OpenComponent<MudTd>(146);
        row.AddComponentParameter(147, "DataLabel", "Sl No.");
        row.AddAttribute(148, "ChildContent", (RenderFragment)(td =>
        {
            td.OpenComponent<MudText>(149);
            td.AddComponentParameter(150, "Typo", Typo.body2);
            td.AddComponentParameter(151, "Class", "font-weight-bold");
            td.AddComponentParameter(152, "Style", "color: #64748B;");
            // The serial number is computed while rendering, from the table's current page and the
            // item's position, so it continues across pages instead of restarting at 1.
            td.AddAttribute(153, "ChildContent", (RenderFragment)(text => text.AddContent(154, CalculateSerialNo(item))));
            td.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(156);
        row.AddComponentParameter(157, "DataLabel", "Code");
        row.AddAttribute(158, "ChildContent", (RenderFragment)(td =>
        {
            td.OpenComponent<MudChip<string>>(159);
            td.AddComponentParameter(160, "Size", Size.Small);
            td.AddComponentParameter(161, "Color", Color.Primary);
            td.AddComponentParameter(162, "Variant", Variant.Filled);
            td.AddAttribute(163, "ChildContent", (RenderFragment)(chip => chip.AddContent(164, item.ComplianceCode)));
            td.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(166);
        row.AddComponentParameter(167, "DataLabel", "Title");
        row.AddAttribute(168, "ChildContent", (RenderFragment)(td =>
        {
            td.OpenComponent<MudText>(169);
            td.AddComponentParameter(170, "Typo", Typo.body2);
            td.AddComponentParameter(171, "Class", "font-weight-bold");
            td.AddAttribute(172, "ChildContent", (RenderFragment)(text => text.AddContent(173, item.ComplianceTitle)));
            td.CloseComponent();

            td.OpenComponent<MudText>(175);
            td.AddComponentParameter(176, "Typo", Typo.caption);
            td.AddComponentParameter(177, "Color", Color.Secondary);
            td.AddAttribute(178, "ChildContent", (RenderFragment)(text => text.AddContent(179, item.CategoryName)));
            td.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(181);
        row.AddComponentParameter(182, "DataLabel", "Period");
        row.AddAttribute(183, "ChildContent", (RenderFragment)(td =>
        {
            td.OpenComponent<MudText>(184);
            td.AddComponentParameter(185, "Typo", Typo.caption);
            td.AddComponentParameter(186, "Class", "font-weight-bold");
            td.AddAttribute(187, "ChildContent", (RenderFragment)(text => text.AddContent(188, item.PeriodCode)));
            td.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(190);
        row.AddComponentParameter(191, "DataLabel", "Due Date");
        row.AddAttribute(192, "ChildContent", (RenderFragment)(td =>
        {
            td.OpenComponent<MudText>(193);
            td.AddComponentParameter(194, "Typo", Typo.body2);
            // Formats the due date as day, abbreviated month name and four-digit year, using the
            // current culture for the month name.
            td.AddAttribute(195, "ChildContent", (RenderFragment)(text => text.AddContent(196, item.DueDate.ToString("dd MMM yyyy"))));
            td.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(198);
        row.AddComponentParameter(199, "DataLabel", "Status");
        // Status and horizon cells are built by separate helpers because each one picks between
        // several chip or text variants based on the item.
        row.AddAttribute(200, "ChildContent", (RenderFragment)(td => RenderStatusChip(td, item)));
        row.CloseComponent();

        row.OpenComponent<MudTd>(220);
        row.AddComponentParameter(221, "DataLabel", "Horizon");
        row.AddAttribute(222, "ChildContent", (RenderFragment)(td => RenderFilingHorizon(td, item)));
        row.CloseComponent();

        row.OpenComponent<MudTd>(238);
        row.AddComponentParameter(239, "DataLabel", "Drill-down");
        row.AddComponentParameter(240, "Style", "text-align: right;");
        row.AddAttribute(241, "ChildContent", (RenderFragment)(td =>
        {
            td.OpenComponent<MudButton>(242);
            td.AddComponentParameter(243, "Variant", Variant.Outlined);
            td.AddComponentParameter(244, "Color", Color.Primary);
            td.AddComponentParameter(245, "Size", Size.Small);
            // Each row links to a detail page addressed by the item's JobId.
            td.AddComponentParameter(246, "Href", $"/ca/compliance/{item.JobId}");
            td.AddAttribute(247, "ChildContent", (RenderFragment)(text => text.AddContent(248, "View Details")));
            td.CloseComponent();
        }));
        row.CloseComponent();
    }

    private void RenderStatusChip(RenderTreeBuilder td, ComplianceDueOverdueItemDto item)
    {
        // The match is exact and case-sensitive. Both COMPLETED and FILED show a green "FILED"
        // chip, and this test comes first, so a filed item is never labelled overdue even if
        // IsOverdue is set.
        if (item.Status == "COMPLETED" || item.Status == "FILED")
        {
            td.OpenComponent<MudChip<string>>(201);
            td.AddComponentParameter(202, "Size", Size.Small);
            td.AddComponentParameter(203, "Color", Color.Success);
            td.AddComponentParameter(204, "Variant", Variant.Filled);
            td.AddAttribute(205, "ChildContent", (RenderFragment)(chip => chip.AddContent(206, "FILED")));
            td.CloseComponent();
            return;
        }

        // Reached only for items that are not filed or completed. Overdue items get a filled red
        // chip.
        if (item.IsOverdue)
        {
            td.OpenComponent<MudChip<string>>(207);
            td.AddComponentParameter(208, "Size", Size.Small);
            td.AddComponentParameter(209, "Color", Color.Error);
            td.AddComponentParameter(210, "Variant", Variant.Filled);
            td.AddAttribute(211, "ChildContent", (RenderFragment)(chip => chip.AddContent(212, "OVERDUE")));
            td.CloseComponent();
            return;
        }

        // Any other status, such as one still in progress, is shown as its raw Status text in an
        // outlined warning chip.
        td.OpenComponent<MudChip<string>>(213);
        td.AddComponentParameter(214, "Size", Size.Small);
        td.AddComponentParameter(215, "Color", Color.Warning);
        td.AddComponentParameter(216, "Variant", Variant.Outlined);
        td.AddAttribute(217, "ChildContent", (RenderFragment)(chip => chip.AddContent(218, item.Status)));
        td.CloseComponent();
    }

    private void RenderFilingHorizon(RenderTreeBuilder td, ComplianceDueOverdueItemDto item)
    {
        // Only IsOverdue picks the wording, without checking status. The same
        // DaysRemainingOrOverdue number is printed in both branches, for example 4 gives "4 days
        // overdue" when overdue and "in 4 days" otherwise.
        if (item.IsOverdue)
        {
            td.OpenComponent<MudText>(223);
            td.AddComponentParameter(224, "Typo", Typo.caption);
            td.AddComponentParameter(225, "Color", Color.Error);
            td.AddComponentParameter(226, "Class", "font-weight-bold");
            td.AddAttribute(227, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(228, item.DaysRemainingOrOverdue);
                text.AddContent(229, " days overdue");
            }));
            td.CloseComponent();
            return;
        }

        td.OpenComponent<MudText>(230);
        td.AddComponentParameter(231, "Typo", Typo.caption);
        td.AddComponentParameter(232, "Color", Color.Info);
        td.AddAttribute(233, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(234, "in ");
            text.AddContent(235, item.DaysRemainingOrOverdue);
            text.AddContent(236, " days");
        }));
        td.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // At this point _table is still null, so only the summary is fetched here. The table loads
        // its first page on its own through ServerData once it renders.
        await ReloadAllDataAsync();
    }

    /// <summary>
    /// Shared by initialisation and the Refresh button. It sets the loading flag, fetches the
    /// summary, then asks the table to refetch if the reference exists. The finally block clears
    /// the flag whether the calls succeed or throw.
    /// </summary>
    private async Task ReloadAllDataAsync()
    {
        _isLoading = true;
        
        try
        {
            // May be null when no organisation context is set; it is passed on as is and not
            // checked here.
            var tenantId = OrgContext.CurrentContext?.OrganizationId;
            
            // The summary filter carries only the financial year, with no paging or sort fields,
            // because the summary is a set of totals rather than a list.
            var filter = new ReportFilterDto(
                FinancialYearId: OrgContext.CurrentContext?.FinancialYearId);

            // isClientView is true on every service call in this page: summary, table and
            // export.
            _summary = await ReportService.GetComplianceStatusSummaryAsync(tenantId, filter, isClientView: true);

            // Reloading the table goes back through ServerReload, so the toolbar count and rows
            // refresh together with the cards.
            if (_table != null)
            {
                await _table.ReloadServerData();
            }
        }
        catch (Exception ex)
        {
            // Any failure from either the summary or the table refetch shows up as one snackbar
            // message. Cards keep showing the last loaded summary.
            Snackbar.Add($"Error loading client reports: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Maps the table's paging and sort state into a ReportFilterDto, calls the due/overdue report,
    /// records the total count, and returns the items in the shape MudTable expects.
    /// </summary>
    private async Task<TableData<ComplianceDueOverdueItemDto>> ServerReload(TableState state, CancellationToken token)
    {
        try
        {
            var tenantId = OrgContext.CurrentContext?.OrganizationId;
            // The table's page index starts at zero, so it is shifted by one for the service. For
            // example, the third page with 25 rows per page is sent as Page 3, PageSize 25.
            var filter = new ReportFilterDto(
                FinancialYearId: OrgContext.CurrentContext?.FinancialYearId,
                Page: state.Page + 1,
                PageSize: state.PageSize,
                SortBy: state.SortLabel,
                SortDescending: state.SortDirection == SortDirection.Descending);

            var result = await ReportService.GetDueOverdueReportAsync(tenantId, filter, isClientView: true);
            // Stored before returning so the next render of the toolbar shows the new total.
            _totalCount = result.TotalCount;

            return new TableData<ComplianceDueOverdueItemDto>
            {
                Items = result.Items,
                TotalItems = result.TotalCount
            };
        }
        catch (Exception ex)
        {
            // On failure the table gets an empty page with zero total, so the pager resets instead
            // of the error reaching the table. _totalCount keeps its last value.
            Snackbar.Add($"Error loading deadlines table: {ex.Message}", Severity.Error);
            return new TableData<ComplianceDueOverdueItemDto>
            {
                Items = new List<ComplianceDueOverdueItemDto>(),
                TotalItems = 0
            };
        }
    }

    /// <summary>
    /// Converts an item's place on the current page into a running number. For example, with
    /// CurrentPage 1 (zero-based), RowsPerPage 10 and the item at index 3, it gives 1 × 10 + 3 + 1
    /// = 14.
    /// </summary>
    private int CalculateSerialNo(ComplianceDueOverdueItemDto item)
    {
        // Before the table reference is captured there is no page state to use, so 0 is shown.
        if (_table == null) return 0;
        // Looks up the item's position in the table's current items. A null collection counts as
        // index 0, and IndexOf returns -1 when the item is not found, which makes the result the
        // page offset itself.
        var index = _table.FilteredItems?.ToList().IndexOf(item) ?? 0;
        return (_table.CurrentPage * _table.RowsPerPage) + index + 1;
    }

    /// <summary>
    /// Requests the report as CSV bytes, base64-encodes them into a data URI, and clicks a
    /// temporary link in the browser so it downloads the file. Success and failure are both
    /// reported through the snackbar.
    /// </summary>
    private async Task ExportMyDeadlinesCsvAsync()
    {
        try
        {
            // Unlike the summary and table calls, the tenant id here is made non-nullable, and a
            // missing context turns into Guid.Empty.
            var tenantId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            // The request uses the fixed report code "COMP_OVERDUE", the "CSV" format, and the
            // current financial year id, which may be null.
            var request = new RequestReportExportDto(
                "COMP_OVERDUE",
                "CSV",
                OrgContext.CurrentContext?.FinancialYearId);

            var bytes = await ReportService.GenerateReportCsvExportAsync(tenantId, request, isClientView: true);
            // The whole file is held in memory and inlined into the script as base64, so the
            // script text grows with the size of the export.
            var base64 = Convert.ToBase64String(bytes);

            // The file name gets today's UTC date as yyyyMMdd, so repeated exports on the same day
            // share a name.
            await JS.InvokeVoidAsync("eval", $"let a = document.createElement('a'); a.href = 'data:text/csv;base64,{base64}'; a.download = 'my_compliance_deadlines_{DateTime.UtcNow:yyyyMMdd}.csv'; a.click();");
            
            Snackbar.Add("Deadlines report exported successfully.", Severity.Success);
        }
        catch (Exception ex)
        {
            // Errors from the service or from the browser script both end up here, and the message
            // text is shown to the user.
            Snackbar.Add($"Export failed: {ex.Message}", Severity.Error);
        }
    }
}
