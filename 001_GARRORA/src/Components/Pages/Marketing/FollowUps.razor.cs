/*
 * Builds the prospect follow-up tracker page directly through RenderTreeBuilder calls rather than
 * Razor markup. On initialization, and again on Refresh or after a successful Mark Done, it
 * fetches one page of follow-ups into _followUps, and every render reads that list for the three
 * summary counts and the table rows. _isLoading is the only other shared state: it disables the
 * Refresh button and puts the table into its loading state while a fetch runs. The static Add
 * helpers each wrap one widget in its own region, so the sequence numbers inside them restart at
 * zero and only the caller's sequence must be unique.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GARRORA.DTOs;
using GARRORA.Services.Marketing;
using GARRORA.Services.Organizations;
using MudBlazor;

namespace GARRORA.Components.Pages.Marketing;

/// <summary>
/// Registers this component with the router at this path, which makes it a routable page even
/// though it only overrides BuildRenderTree.
/// </summary>
[Route("/marketing/follow-ups")]
public class FollowUpsPage : ComponentBase
{
    /// <summary>
    /// These constants hold inline SVG path markup, passed unchanged to the StartIcon and Icon
    /// parameters of MudBlazor buttons and icons.
    /// </summary>
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
    private const string BackIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";
    private const string CalendarIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 12h-5v5h5v-5zM16 1v2H8V1H6v2H5c-1.11 0-1.99.9-1.99 2L3 19c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2h-1V1h-2zm3 18H5V8h14v11z\"/>";
    private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.2L4.8 12l-1.4 1.4L9 19 21 7l-1.4-1.4L9 16.2z\"/>";
    private const string CheckCircleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
    private const string DoneAllIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18 7l-1.41-1.41-6.34 6.34 1.41 1.41L18 7zm4.24-1.41L11.66 16.17 7.48 12l-1.41 1.41L11.66 19l12-12-1.42-1.41zM.41 13.41L6 19l1.41-1.41L1.83 12 .41 13.41z\"/>";

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IMarketingChannelService MarketingService { get; set; } = default!;

    /// <summary>
    /// Replaced with a new list on each successful load and never edited in place. It starts empty,
    /// so the counts read zero until the first fetch completes.
    /// </summary>
    private List<LeadFollowUpDto> _followUps = new();
    /// <summary>
    /// True only while LoadFollowUpsAsync is running. The finally block resets it even when the
    /// fetch throws, so the Refresh button cannot stay disabled.
    /// </summary>
    private bool _isLoading;

    /// <summary>
    /// The sequence numbers are fixed literals so Blazor's diff can match frames between renders.
    /// Within one builder they must stay unique and in source order, and a newly added frame needs
    /// a fresh number rather than a reused one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Prospect Follow-Ups | GARRORA")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex flex-column gap-6");

        // Page header with title and actions
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex flex-column flex-sm-row justify-space-between align-start align-sm-center gap-4");
        builder.OpenElement(6, "div");
        AddText(builder, 7, Typo.h5, "font-weight-bold", "color: #0F172A;", "Prospect Follow-Up Tracker");
        AddText(builder, 8, Typo.body2, null, "color: #64748B;", "Active call agendas, meeting schedules, overdue touchpoints, and conversion triggers.");
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "d-flex gap-2");
        builder.OpenComponent<MudButton>(11);
        builder.AddComponentParameter(12, "Variant", Variant.Outlined);
        builder.AddComponentParameter(13, "Color", Color.Secondary);
        builder.AddComponentParameter(14, "StartIcon", RefreshIcon);
        // Because the callback's receiver is this, Blazor re-renders the page once the awaited
        // load finishes, which shows the new rows without calling StateHasChanged.
        builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadFollowUpsAsync));
        // Disabling the button during a fetch stops the Refresh button from starting a second
        // overlapping load.
        builder.AddComponentParameter(16, "Disabled", _isLoading);
        builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Refresh")));
        builder.CloseComponent();
        builder.OpenComponent<MudButton>(18);
        builder.AddComponentParameter(19, "Variant", Variant.Filled);
        builder.AddComponentParameter(20, "Color", Color.Primary);
        builder.AddComponentParameter(21, "StartIcon", BackIcon);
        builder.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/marketing/leads")));
        builder.AddComponentParameter(23, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Back to Leads")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // Summary cards
        builder.OpenComponent<MudGrid>(24);
        builder.AddComponentParameter(25, "Spacing", 3);
        // The counts are recomputed from the loaded list on every render, so they only cover the
        // rows fetched. For example, with 50 rows, 12 completed and 5 flagged overdue, the cards
        // show 50, 38 and 5. The overdue count does not exclude completed rows, although the row
        // chip shows COMPLETED first.
        builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(grid =>
        {
            AddStatCard(grid, 0, "Total Scheduled", "#64748B", _followUps.Count, "#0F172A");
            AddStatCard(grid, 1, "Pending Action", "#64748B", _followUps.Count(f => !f.IsCompleted), "#2563EB");
            AddStatCard(grid, 2, "Overdue Touchpoints", "#DC2626", _followUps.Count(f => f.IsOverdue), "#DC2626");
        }));
        builder.CloseComponent();

        // Follow-up table
        builder.OpenComponent<MudCard>(27);
        builder.AddComponentParameter(28, "Elevation", 1);
        builder.AddComponentParameter(29, "Class", "rounded-lg border border-solid");
        builder.AddComponentParameter(30, "Style", "border-color: #E2E8F0;");
        builder.AddComponentParameter(31, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudTable<LeadFollowUpDto>>(0);
            // When a reload assigns a new list, the next render passes the new reference, and the
            // table redraws its rows from it.
            card.AddComponentParameter(1, "Items", _followUps);
            card.AddComponentParameter(2, "Hover", true);
            card.AddComponentParameter(3, "Dense", true);
            card.AddComponentParameter(4, "Striped", true);
            card.AddComponentParameter(5, "Loading", _isLoading);
            // The method groups are converted to the fragment delegates MudTable expects.
            // BuildTableRow is called once per item and returns that row's fragment.
            card.AddComponentParameter(6, "HeaderContent", (RenderFragment)BuildTableHeader);
            card.AddComponentParameter(7, "RowTemplate", (RenderFragment<LeadFollowUpDto>)BuildTableRow);
            card.AddComponentParameter(8, "NoRecordsContent", (RenderFragment)BuildNoRecords);
            card.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The header order must match the cell order in BuildTableRow, because the cells are laid out
    /// by position under these headers.
    /// </summary>
    private static void BuildTableHeader(RenderTreeBuilder builder)
    {
        AddHeaderCell(builder, 0, "Sl No.", "width: 50px;");
        AddHeaderCell(builder, 1, "Scheduled Date & Time", null);
        AddHeaderCell(builder, 2, "Target Prospect / Company", null);
        AddHeaderCell(builder, 3, "Contact Person & Recorded By", null);
        AddHeaderCell(builder, 4, "Discussion Notes", null);
        AddHeaderCell(builder, 5, "Status", null);
        AddHeaderCell(builder, 6, "Action", "text-align: right;");
    }

    /// <summary>
    /// The returned fragment captures context, so each row's cells and its Mark Done click refer to
    /// that row's item.
    /// </summary>
    private RenderFragment BuildTableRow(LeadFollowUpDto context) => row =>
    {
        // The row number is the item's zero-based position in _followUps plus one, for example 2 +
        // 1 = 3 for the third row. It is found by a linear IndexOf search on each render.
        AddCell(row, 0, "Sl No.", null, cell =>
            AddText(cell, 0, Typo.body2, "font-weight-bold", "color: #64748B;", _followUps.IndexOf(context) + 1));

        AddCell(row, 1, "Date & Time", null, cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "d-flex align-center gap-1");
            cell.OpenComponent<MudIcon>(2);
            cell.AddComponentParameter(3, "Icon", CalendarIcon);
            cell.AddComponentParameter(4, "Size", Size.Small);
            cell.AddComponentParameter(5, "Style", "color: #64748B;");
            cell.CloseComponent();
            // A missing NextFollowUpDate is shown as "Immediate". Otherwise the format uses a
            // 12-hour clock with an AM/PM marker and the current culture's month abbreviation.
            AddText(cell, 6, Typo.body2, "font-weight-bold", null,
                context.NextFollowUpDate.HasValue ? context.NextFollowUpDate.Value.ToString("dd MMM yyyy, hh:mm tt") : "Immediate");
            cell.CloseElement();
        });

        AddCell(row, 2, "Company", null, cell =>
            AddText(cell, 0, Typo.body2, "font-weight-bold", "color: #0F172A;", context.OrganizationName));

        AddCell(row, 3, "Contact", null, cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "d-flex flex-column gap-1");
            AddText(cell, 2, Typo.body2, null, null, context.ContactName);
            AddText(cell, 3, Typo.caption, null, "color: #64748B;", "By: " + context.UserName);
            cell.CloseElement();
        });

        AddCell(row, 4, "Notes", null, cell =>
            AddText(cell, 0, Typo.body2, null, "max-width: 350px;",
                string.IsNullOrWhiteSpace(context.InteractionNotes) ? "Routine outreach" : context.InteractionNotes));

        AddCell(row, 5, "Status", null, cell =>
        {
            // Completed takes precedence over overdue, and overdue over upcoming. Each branch uses
            // its own sequence (0, 1 or 2), so a change of status gives the diff a distinct frame.
            if (context.IsCompleted)
            {
                AddStatusChip(cell, 0, Color.Success, Variant.Filled, "COMPLETED");
            }
            else if (context.IsOverdue)
            {
                AddStatusChip(cell, 1, Color.Error, Variant.Filled, "OVERDUE");
            }
            else
            {
                AddStatusChip(cell, 2, Color.Info, Variant.Outlined, "UPCOMING");
            }
        });

        AddCell(row, 6, "Action", "text-align: right;", cell =>
        {
            // Only incomplete rows get the button; completed rows show a static icon instead. The
            // icon uses sequence 7 so it never collides with the button's 0 to 6.
            if (!context.IsCompleted)
            {
                cell.OpenComponent<MudButton>(0);
                cell.AddComponentParameter(1, "Variant", Variant.Filled);
                cell.AddComponentParameter(2, "Color", Color.Success);
                cell.AddComponentParameter(3, "Size", Size.Small);
                cell.AddComponentParameter(4, "StartIcon", CheckIcon);
                // The lambda captures the row's Id, so the click completes that specific follow-up
                // even if the list has been reloaded since this row was rendered.
                cell.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MarkCompleteAsync(context.Id)));
                cell.AddComponentParameter(6, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Mark Done")));
                cell.CloseComponent();
            }
            else
            {
                cell.OpenComponent<MudIcon>(7);
                cell.AddComponentParameter(8, "Icon", CheckCircleIcon);
                cell.AddComponentParameter(9, "Color", Color.Success);
                cell.AddComponentParameter(10, "Size", Size.Small);
                cell.CloseComponent();
            }
        });
    };

    /// <summary>
    /// MudTable shows this fragment in place of rows when Items is empty, for example after a load
    /// that returned nothing.
    /// </summary>
    private static void BuildNoRecords(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pa-8 text-center");
        builder.OpenComponent<MudIcon>(2);
        builder.AddComponentParameter(3, "Icon", DoneAllIcon);
        builder.AddComponentParameter(4, "Size", Size.Large);
        builder.AddComponentParameter(5, "Style", "color: #CBD5E1;");
        builder.CloseComponent();
        AddText(builder, 6, Typo.body1, "mt-2", "color: #64748B;", "No pending follow-ups found.");
        builder.CloseElement();
    }

    /// <summary>
    /// OpenRegion gives the nested frames their own sequence space, so each call can number from
    /// zero; the caller only needs a distinct sequence for each card. With xs 12 and sm 4, each
    /// card is full width on extra-small screens and 12 / 4 = 3 cards share a row from sm up.
    /// </summary>
    private static void AddStatCard(RenderTreeBuilder builder, int sequence, string label, string labelColor, object value, string valueColor)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "sm", 4);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudCard>(0);
            item.AddComponentParameter(1, "Elevation", 1);
            item.AddComponentParameter(2, "Class", "rounded-lg pa-4 border border-solid");
            item.AddComponentParameter(3, "Style", "border-color: #E2E8F0;");
            item.AddComponentParameter(4, "ChildContent", (RenderFragment)(card =>
            {
                AddText(card, 0, Typo.caption, "font-weight-bold text-uppercase", $"color: {labelColor};", label);
                AddText(card, 1, Typo.h4, "font-weight-bold", $"color: {valueColor};", value);
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Style is only passed when given, so a null style leaves MudTh at its default rather than
    /// setting Style to null.
    /// </summary>
    private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string text, string? style)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        if (style != null)
        {
            builder.AddComponentParameter(1, "Style", style);
        }
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(header => header.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// DataLabel is the label MudTable shows beside the cell's content when it stacks rows on
    /// narrow screens. The content fragment is passed in by the caller, so each cell in
    /// BuildTableRow supplies its own markup.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string dataLabel, string? style, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", dataLabel);
        if (style != null)
        {
            builder.AddComponentParameter(2, "Style", style);
        }
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The chip is typed as MudChip&lt;string&gt; only to satisfy its generic parameter; its text
    /// comes from ChildContent.
    /// </summary>
    private static void AddStatusChip(RenderTreeBuilder builder, int sequence, Color color, Variant variant, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudChip<string>>(0);
        builder.AddComponentParameter(1, "Size", Size.Small);
        builder.AddComponentParameter(2, "Color", color);
        builder.AddComponentParameter(3, "Variant", variant);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// content is typed as object so counts, row numbers and strings can share one helper.
    /// AddContent renders a non-string value by converting it to text.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, Typo typo, string? cssClass, string? style, object? content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        if (cssClass != null)
        {
            builder.AddComponentParameter(2, "Class", cssClass);
        }
        if (style != null)
        {
            builder.AddComponentParameter(3, "Style", style);
        }
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(text => text.AddContent(0, content)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Blazor renders once when this first awaits an incomplete task, so the table's loading state
    /// is visible. It renders again when the load completes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadFollowUpsAsync();
    }

    /// <summary>
    /// The method does not call StateHasChanged itself. It relies on its callers, the lifecycle
    /// method or an EventCallback, to re-render after it completes.
    /// </summary>
    private async Task LoadFollowUpsAsync()
    {
        _isLoading = true;
        try
        {
            // Only page 1, with a page size of 50, is requested, sorted ascending by
            // NextFollowUpDate so the earliest follow-ups come first. The page requests no later
            // pages and has no paging controls.
            var filter = new FollowUpFilterDto(
                null,
                IsCompleted: null,
                IsOverdueOnly: null,
                SalesRepId: null,
                Page: 1,
                PageSize: 50,
                SortBy: "NextFollowUpDate",
                SortDescending: false
            );

            var result = await MarketingService.GetFollowUpsPagedAsync(filter);
            // ToList materializes the result into a fresh list that replaces the old one in a
            // single assignment.
            _followUps = result.Items.ToList();
        }
        catch (Exception ex)
        {
            // On failure the previous _followUps is kept, so the table still shows the last
            // successfully loaded rows beside the error message.
            Snackbar.Add($"Error loading follow-ups: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// This is only reachable from the Mark Done button, which is rendered only for incomplete
    /// rows. A false result shows no message and skips the reload.
    /// </summary>
    private async Task MarkCompleteAsync(Guid id)
    {
        try
        {
            var success = await MarketingService.ToggleFollowUpCompleteAsync(id);
            if (success)
            {
                Snackbar.Add("Follow-up marked as completed.", Severity.Success);
                // Reloading refreshes the status chips and the summary counts from the service.
                // Any error during the reload is handled inside LoadFollowUpsAsync, not by the
                // catch below.
                await LoadFollowUpsAsync();
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error updating follow-up: {ex.Message}", Severity.Error);
        }
    }
}
