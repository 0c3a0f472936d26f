/*
 * Shows and edits the schedule policies attached to one compliance definition, building its whole
 * UI by hand in BuildRenderTree rather than from markup. Definitions are loaded once at start-up
 * into a selector; picking one, or arriving with a defId query value, loads that definition's
 * detail and schedule list through the catalog service. The same set of dialog fields serves both
 * creating and editing a schedule, filled by OpenCreateScheduleDialog or OpenEditScheduleDialog
 * and read back by SaveScheduleAsync. After a successful save or delete the page calls
 * OnDefinitionChangedAsync again, so the table always shows the list as the service returns it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using GARRORA.Components.Common;
using GARRORA.DTOs;
using GARRORA.Services.ComplianceCatalog;
using GARRORA.Services.Organizations;

namespace GARRORA.Components.Pages.Admin;

/// <summary>
/// Routable page with no markup of its own; every element comes from BuildRenderTree and its Render
/// helpers.
/// </summary>
[Route("/admin/compliance/schedules")]
public class ComplianceSchedulesPage : ComponentBase
{
    /// <summary>
    /// SVG markup fragments handed to the Icon and StartIcon parameters of MudBlazor components;
    /// they are used as they stand and never parsed here.
    /// </summary>
    private const string ScheduleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/><path d=\"M12.5 7H11v6l5.25 3.15.75-1.23-4.5-2.67z\"/>";
    private const string BackIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";
    private const string AddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";
    private const string CalendarIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M19,4h-1V2h-2v2H8V2H6v2H5C3.89,4,3.01,4.9,3.01,6L3,20c0,1.1,0.89,2,2,2h14c1.1,0,2-0.9,2-2V6C21,4.9,20.1,4,19,4z M19,20 H5V10h14V20z M9,14H7v-2h2V14z M13,14h-2v-2h2V14z M17,14h-2v-2h2V14z M9,18H7v-2h2V18z M13,18h-2v-2h2V18z M17,18h-2v-2h2V18z\"/></g>";
    private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";
    private const string EditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
    private const string DeleteIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";
    private const string AddCircleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm5 11h-4v4h-2v-4H7v-2h4V7h2v4h4v2z\"/>";
    /// <summary>
    /// Inline style shared by the selector card, the empty-state card and the table card so their
    /// borders match.
    /// </summary>
    private const string CardBorderStyle = "border-color: #E2E8F0;";

    /// <summary>
    /// Snackbar is where every success, warning and error message on this page goes; no exception
    /// is rethrown past it.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// OrgContext is consulted only for the role check at the top of BuildRenderTree.
    /// </summary>
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    /// <summary>
    /// CatalogService supplies the definitions, the definition detail and the schedules, and
    /// performs the save and delete calls.
    /// </summary>
    [Inject] private IComplianceCatalogService CatalogService { get; set; } = default!;

    /// <summary>
    /// Set only while OnDefinitionChangedAsync is fetching; while true, the main area shows the
    /// spinner instead of the alert, empty state or table.
    /// </summary>
    private bool _isLoading = false;
    /// <summary>
    /// Options for the definition selector, filled once by LoadAllDefinitionsAsync; if that load
    /// fails it stays empty and the selector has nothing to offer.
    /// </summary>
    private List<ComplianceDefinitionListItemDto> _allDefinitions = new();
    /// <summary>
    /// The id bound to the selector; it drives the header's New button, the "please select" alert
    /// and every service call made for schedules.
    /// </summary>
    private Guid? _selectedDefinitionId;
    /// <summary>
    /// Detail for the selected id, shown as chips beside the selector and used to pick
    /// create-dialog defaults; it is null until the fetch completes.
    /// </summary>
    private ComplianceDefinitionDetailDto? _selectedDefinition;
    /// <summary>
    /// Rows of the table; OnDefinitionChangedAsync replaces this list when it loads and clears it
    /// in place when the selection becomes null.
    /// </summary>
    private List<ComplianceScheduleSummaryDto> _schedules = new();
    
    // Dialog states
    private bool _isScheduleDialogOpen = false;
    /// <summary>
    /// Null means the dialog is creating a new schedule, a value means it is editing that schedule;
    /// the dialog icon, the title and the id sent on save all follow from it.
    /// </summary>
    private Guid? _editingScheduleId;
    private string _scheduleName = string.Empty;
    /// <summary>
    /// These starting values match the create defaults, but both dialog openers overwrite every
    /// field, so they only matter before the first open.
    /// </summary>
    private int _dueDayOffset = 20;
    private bool _adjustForHolidays = true;
    private int _reminderDaysBeforeDue = 5;
    private int _escalationDaysOverdue = 2;
    private bool _scheduleIsActive = true;

    /// <summary>
    /// Passed unchanged on every render; CloseButton adds a close control to the dialog, whose
    /// closing is reported through VisibleChanged.
    /// </summary>
    private readonly DialogOptions _dialogOptions = new()
    {
        MaxWidth = MaxWidth.Small,
        FullWidth = true,
        CloseButton = true
    };

    /// <summary>
    /// Filled from the defId query string value; it is read only in OnInitializedAsync, which
    /// selects that definition on first load.
    /// </summary>
    [SupplyParameterFromQuery(Name = "defId")]
    public Guid? DefIdQuery { get; set; }

    /// <summary>
    /// Draws the title, then either an access-denied alert or the page, then picks one main area:
    /// spinner while loading, info alert with no selection, empty state with no schedules,
    /// otherwise the table. Sequence numbers rise through the helper calls (header 8–29, selector
    /// 30–83, main area 84 on), and each helper keeps its own range so the diff algorithm can match
    /// frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title is emitted before the role check, so users without access still get the
        // same browser tab title.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, "Schedules & Due-Date Offsets | GARRORA Admin")));
        builder.CloseComponent();

        // A user passes with either role; with neither, only the alert is drawn and the early
        // return skips the header, selector, table and dialog.
        if (!OrgContext.HasRole("PLATFORM_ADMIN") && !OrgContext.HasRole("CA_PARTNER"))
        {
            builder.OpenComponent<MudAlert>(3);
            builder.AddAttribute(4, "Severity", Severity.Error);
            builder.AddAttribute(5, "Class", "my-8");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(alert =>
                alert.AddContent(7, "Access Denied. You do not have permissions to manage Compliance Schedules.")));
            builder.CloseComponent();
            return;
        }

        // Header and selector are drawn in every state, so the user can change definition even
        // while schedules are loading or missing.
        RenderPageHeader(builder);
        RenderDefinitionSelector(builder);

        // Loading is checked first, so a reload started by a save or delete shows the spinner
        // instead of a stale table.
        if (_isLoading)
        {
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "d-flex justify-center my-12");
            builder.OpenComponent<MudProgressCircular>(86);
            builder.AddAttribute(87, "Color", Color.Primary);
            builder.AddAttribute(88, "Indeterminate", true);
            builder.AddAttribute(89, "Size", Size.Large);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_selectedDefinitionId == null)
        {
            // Reached when nothing is selected, either on first visit without a usable defId or
            // after the selection is cleared.
            builder.OpenComponent<MudAlert>(90);
            builder.AddAttribute(91, "Severity", Severity.Info);
            builder.AddAttribute(92, "Class", "my-6");
            builder.AddAttribute(93, "ChildContent", (RenderFragment)(alert =>
                alert.AddContent(94, "Please select a compliance definition above to view its statutory schedule policies.")));
            builder.CloseComponent();
        }
        else if (!_schedules.Any())
        {
            // A definition is selected but has no schedules, or the schedule fetch failed and left
            // the list empty.
            RenderEmptyState(builder);
        }
        else
        {
            RenderSchedulesTable(builder);
        }

        // The dialog is always part of the tree; _isScheduleDialogOpen alone decides whether it is
        // shown.
        RenderScheduleDialog(builder);
    }

    /// <summary>
    /// Builds the page header with a back link to the catalog and, when a definition is selected, a
    /// button that opens the dialog in create mode.
    /// </summary>
    private void RenderPageHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageHeader>(8);
        builder.AddAttribute(9, "Title", "Statutory Compliance Schedules & Policies");
        builder.AddAttribute(10, "Subtitle", "Configurable filing cutoff offsets, holiday adjustments, reminder horizons and escalation policies.");
        builder.AddAttribute(11, "Icon", ScheduleIcon);
        builder.AddAttribute(12, "BadgeText", "DEADLINE POLICIES");
        builder.AddAttribute(13, "ActionContent", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(14);
            actions.AddAttribute(15, "Variant", Variant.Outlined);
            actions.AddAttribute(16, "Color", Color.Secondary);
            actions.AddAttribute(17, "StartIcon", BackIcon);
            actions.AddAttribute(18, "Href", "/admin/compliance");
            actions.AddAttribute(19, "Size", Size.Small);
            actions.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, "Back to Catalog")));
            actions.CloseComponent();

            // Tests the id, not the loaded detail, so the button appears as soon as a selection
            // exists; before the detail arrives the create defaults fall back as described in
            // OpenCreateScheduleDialog.
            if (_selectedDefinitionId.HasValue)
            {
                actions.OpenComponent<MudButton>(22);
                actions.AddAttribute(23, "Variant", Variant.Filled);
                actions.AddAttribute(24, "Color", Color.Primary);
                actions.AddAttribute(25, "StartIcon", AddIcon);
                actions.AddAttribute(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateScheduleDialog));
                actions.AddAttribute(27, "Size", Size.Small);
                actions.AddAttribute(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, "New Schedule Policy")));
                actions.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a two-column card: the definition dropdown on the left and, once the detail has
    /// loaded, its code, frequency and title on the right.
    /// </summary>
    private void RenderDefinitionSelector(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(30);
        builder.AddAttribute(31, "Elevation", 1);
        builder.AddAttribute(32, "Class", "mb-4 pa-4 rounded-lg border border-solid");
        builder.AddAttribute(33, "Style", CardBorderStyle);
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudGrid>(35);
            card.AddAttribute(36, "Spacing", 2);
            card.AddAttribute(37, "Class", "align-center");
            card.AddAttribute(38, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(39);
                grid.AddAttribute(40, "xs", 12);
                grid.AddAttribute(41, "md", 6);
                grid.AddAttribute(42, "ChildContent", (RenderFragment)(item =>
                {
                    // Nullable Guid items let the selector hold "no selection" as null, which
                    // OnDefinitionChangedAsync treats as a request to clear the page.
                    item.OpenComponent<MudSelect<Guid?>>(43);
                    item.AddAttribute(44, "Label", "Select Compliance Definition");
                    item.AddAttribute(45, "Variant", Variant.Outlined);
                    item.AddAttribute(46, "Margin", Margin.Dense);
                    // This handler ignores its argument and reads _selectedDefinitionId, so the
                    // reload depends on the ValueChanged callback below having already stored the
                    // new id.
                    item.AddAttribute(47, "SelectedValuesChanged", EventCallback.Factory.Create<IEnumerable<Guid?>>(this, (IEnumerable<Guid?> _) => OnDefinitionChangedAsync()));
                    item.AddAttribute(48, "Value", _selectedDefinitionId);
                    // Only stores the id; the fetch happens in the SelectedValuesChanged handler
                    // above.
                    item.AddAttribute(49, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, (Guid? value) => { _selectedDefinitionId = value; }));
                    item.AddAttribute(50, "ChildContent", (RenderFragment)(options =>
                    {
                        foreach (var def in _allDefinitions)
                        {
                            // Each option shows code, title and frequency; for example a
                            // definition with code ABC, title Returns and frequency MONTHLY reads
                            // "ABC - Returns (MONTHLY)".
                            options.OpenComponent<MudSelectItem<Guid?>>(51);
                            options.AddAttribute(52, "Value", (Guid?)def.Id);
                            options.AddAttribute(53, "ChildContent", (RenderFragment)(text =>
                                text.AddContent(54, $"{def.Code} - {def.Title} ({def.Frequency})")));
                            options.CloseComponent();
                        }
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(61);
                grid.AddAttribute(62, "xs", 12);
                grid.AddAttribute(63, "md", 6);
                grid.AddAttribute(64, "ChildContent", (RenderFragment)(item =>
                {
                    // Nothing is drawn here until GetDefinitionDetailAsync returns, and nothing
                    // after a selection is cleared, since _selectedDefinition is reset to null
                    // then.
                    if (_selectedDefinition != null)
                    {
                        item.OpenElement(65, "div");
                        item.AddAttribute(66, "class", "d-flex align-center gap-2");

                        item.OpenComponent<MudChip<string>>(67);
                        item.AddAttribute(68, "Color", Color.Primary);
                        item.AddAttribute(69, "Size", Size.Small);
                        item.AddAttribute(70, "ChildContent", (RenderFragment)(text => text.AddContent(71, _selectedDefinition.Code)));
                        item.CloseComponent();

                        item.OpenComponent<MudChip<string>>(73);
                        item.AddAttribute(74, "Color", Color.Info);
                        item.AddAttribute(75, "Size", Size.Small);
                        item.AddAttribute(76, "ChildContent", (RenderFragment)(text => text.AddContent(77, _selectedDefinition.Frequency)));
                        item.CloseComponent();

                        item.OpenComponent<MudText>(79);
                        item.AddAttribute(80, "Typo", Typo.body2);
                        item.AddAttribute(81, "Class", "font-weight-medium");
                        item.AddAttribute(82, "ChildContent", (RenderFragment)(text => text.AddContent(83, _selectedDefinition.Title)));
                        item.CloseComponent();

                        item.CloseElement();
                    }
                }));
                grid.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Card shown when the selected definition has no schedules; its button opens the same create
    /// dialog as the header button.
    /// </summary>
    private void RenderEmptyState(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(95);
        builder.AddAttribute(96, "Elevation", 1);
        builder.AddAttribute(97, "Class", "pa-8 text-center rounded-lg border border-solid");
        builder.AddAttribute(98, "Style", CardBorderStyle);
        builder.AddAttribute(99, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudIcon>(100);
            card.AddAttribute(101, "Icon", CalendarIcon);
            card.AddAttribute(102, "Size", Size.Large);
            card.AddAttribute(103, "Color", Color.Secondary);
            card.AddAttribute(104, "Class", "mb-2");
            card.CloseComponent();

            card.OpenComponent<MudText>(106);
            card.AddAttribute(107, "Typo", Typo.h6);
            card.AddAttribute(108, "Class", "font-weight-bold");
            card.AddAttribute(109, "ChildContent", (RenderFragment)(text => text.AddContent(110, "No Schedule Policy Defined")));
            card.CloseComponent();

            card.OpenComponent<MudText>(112);
            card.AddAttribute(113, "Typo", Typo.body2);
            card.AddAttribute(114, "Color", Color.Secondary);
            card.AddAttribute(115, "Class", "mb-4");
            card.AddAttribute(116, "ChildContent", (RenderFragment)(text =>
                text.AddContent(117, "This compliance definition does not currently have a deadline offset or reminder schedule configured.")));
            card.CloseComponent();

            card.OpenComponent<MudButton>(119);
            card.AddAttribute(120, "Variant", Variant.Filled);
            card.AddAttribute(121, "Color", Color.Primary);
            card.AddAttribute(122, "StartIcon", AddIcon);
            card.AddAttribute(123, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateScheduleDialog));
            card.AddAttribute(124, "ChildContent", (RenderFragment)(text => text.AddContent(125, "Configure Standard Schedule")));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps the schedule list in a MudTable whose header cells come from AddHeaderCell and whose
    /// rows come from RenderScheduleRow.
    /// </summary>
    private void RenderSchedulesTable(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(126);
        builder.AddAttribute(127, "Elevation", 1);
        builder.AddAttribute(128, "Class", "rounded-lg border border-solid");
        builder.AddAttribute(129, "Style", CardBorderStyle);
        builder.AddAttribute(130, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudTable<ComplianceScheduleSummaryDto>>(131);
            // The current list reference is passed on every render, so both replacing _schedules
            // and clearing it in place reach the table.
            card.AddAttribute(132, "Items", _schedules);
            card.AddAttribute(133, "Hover", true);
            card.AddAttribute(134, "Striped", true);
            card.AddAttribute(135, "Dense", true);
            card.AddAttribute(136, "HeaderContent", (RenderFragment)(header =>
            {
                // Each AddHeaderCell call uses four sequence numbers starting at the one given, so
                // the starts here are at least four apart: 146 uses 146–149 and the next starts at
                // 150.
                AddHeaderCell(header, 137, "Sl No.", "width: 50px;");
                AddHeaderCell(header, 142, "Schedule Name", null);
                AddHeaderCell(header, 146, "Due Date Offset", null);
                AddHeaderCell(header, 150, "Holiday Adjustment", null);
                AddHeaderCell(header, 154, "Reminder Horizon", null);
                AddHeaderCell(header, 158, "Escalation Window", null);
                AddHeaderCell(header, 162, "Status", null);
                AddHeaderCell(header, 166, "Actions", "text-align: right;");
            }));
            // The row template gets each schedule from the table and passes it to
            // RenderScheduleRow, so the edit and delete callbacks capture that row's schedule.
            card.AddAttribute(170, "RowTemplate", (RenderFragment<ComplianceScheduleSummaryDto>)(schedule => row => RenderScheduleRow(row, schedule)));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws one header cell using sequence, sequence+2 and sequence+3, plus sequence+1 when a
    /// style is given, so callers must leave four numbers per cell.
    /// </summary>
    private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string text, string? style)
    {
        builder.OpenComponent<MudTh>(sequence);
        if (style != null)
        {
            // A null style adds no Style attribute at all rather than an empty one.
            builder.AddAttribute(sequence + 1, "Style", style);
        }
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(cell => cell.AddContent(sequence + 3, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws one table row: index, name, offset chip, holiday chip, reminder and escalation text,
    /// status chip, and edit and delete buttons. Sequence numbers 171–265 are fixed per column so
    /// every row has the same frame layout.
    /// </summary>
    private void RenderScheduleRow(RenderTreeBuilder row, ComplianceScheduleSummaryDto schedule)
    {
        row.OpenComponent<MudTd>(171);
        row.AddAttribute(172, "DataLabel", "Sl No.");
        // The number is found by searching _schedules for this item each render, so it follows
        // list order; the third item shows 3.
        row.AddAttribute(173, "ChildContent", (RenderFragment)(cell => cell.AddContent(174, _schedules.IndexOf(schedule) + 1)));
        row.CloseComponent();

        row.OpenComponent<MudTd>(176);
        row.AddAttribute(177, "DataLabel", "Schedule Name");
        row.AddAttribute(178, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(179);
            cell.AddAttribute(180, "Typo", Typo.body2);
            cell.AddAttribute(181, "Class", "font-weight-bold");
            cell.AddAttribute(182, "ChildContent", (RenderFragment)(text => text.AddContent(183, schedule.ScheduleName)));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(185);
        row.AddAttribute(186, "DataLabel", "Due Date Offset");
        row.AddAttribute(187, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudChip<string>>(188);
            cell.AddAttribute(189, "Size", Size.Small);
            cell.AddAttribute(190, "Color", Color.Primary);
            cell.AddAttribute(191, "Variant", Variant.Outlined);
            // The offset is shown with a leading plus; an offset of 20 reads "+20 days post period
            // end".
            cell.AddAttribute(192, "ChildContent", (RenderFragment)(text =>
                text.AddContent(193, $"+{schedule.DueDayOffset} days post period end")));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(197);
        row.AddAttribute(198, "DataLabel", "Holiday Adjustment");
        row.AddAttribute(199, "ChildContent", (RenderFragment)(cell =>
        {
            // The flag picks between two chips, and only the true case carries an icon.
            if (schedule.AdjustForHolidays)
            {
                cell.OpenComponent<MudChip<string>>(200);
                cell.AddAttribute(201, "Size", Size.Small);
                cell.AddAttribute(202, "Color", Color.Success);
                cell.AddAttribute(203, "Variant", Variant.Text);
                cell.AddAttribute(204, "Icon", CheckIcon);
                cell.AddAttribute(205, "ChildContent", (RenderFragment)(text => text.AddContent(206, "Next Business Day")));
                cell.CloseComponent();
            }
            else
            {
                cell.OpenComponent<MudChip<string>>(207);
                cell.AddAttribute(208, "Size", Size.Small);
                cell.AddAttribute(209, "Color", Color.Default);
                cell.AddAttribute(210, "Variant", Variant.Text);
                cell.AddAttribute(211, "ChildContent", (RenderFragment)(text => text.AddContent(212, "Strict Calendar Day")));
                cell.CloseComponent();
            }
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(214);
        row.AddAttribute(215, "DataLabel", "Reminder Horizon");
        row.AddAttribute(216, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(217);
            cell.AddAttribute(218, "Typo", Typo.caption);
            cell.AddAttribute(219, "Class", "font-weight-medium");
            cell.AddAttribute(220, "ChildContent", (RenderFragment)(text =>
                text.AddContent(221, $"{schedule.ReminderDaysBeforeDue} days before cutoff")));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(224);
        row.AddAttribute(225, "DataLabel", "Escalation Window");
        row.AddAttribute(226, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(227);
            cell.AddAttribute(228, "Typo", Typo.caption);
            cell.AddAttribute(229, "Color", Color.Error);
            cell.AddAttribute(230, "Class", "font-weight-bold");
            cell.AddAttribute(231, "ChildContent", (RenderFragment)(text =>
                text.AddContent(232, $"{schedule.EscalationDaysOverdue} days past due")));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(235);
        row.AddAttribute(236, "DataLabel", "Status");
        row.AddAttribute(237, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudChip<string>>(238);
            cell.AddAttribute(239, "Size", Size.Small);
            // The chip colour and its text both come from IsActive, so an inactive policy shows a
            // default-coloured "Inactive" chip.
            cell.AddAttribute(240, "Color", schedule.IsActive ? Color.Success : Color.Default);
            cell.AddAttribute(241, "Variant", Variant.Filled);
            cell.AddAttribute(242, "ChildContent", (RenderFragment)(text => text.AddContent(243, schedule.IsActive ? "Active" : "Inactive")));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(251);
        row.AddAttribute(252, "DataLabel", "Actions");
        row.AddAttribute(253, "Style", "text-align: right;");
        row.AddAttribute(254, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudIconButton>(255);
            cell.AddAttribute(256, "Icon", EditIcon);
            cell.AddAttribute(257, "Size", Size.Small);
            cell.AddAttribute(258, "Color", Color.Primary);
            // Opens the dialog filled with this row's values and puts it into edit mode with this
            // row's id.
            cell.AddAttribute(259, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditScheduleDialog(schedule)));
            cell.CloseComponent();

            cell.OpenComponent<MudIconButton>(261);
            cell.AddAttribute(262, "Icon", DeleteIcon);
            cell.AddAttribute(263, "Size", Size.Small);
            cell.AddAttribute(264, "Color", Color.Error);
            // Deletes straight away from the row button; there is no confirmation step on this
            // page.
            cell.AddAttribute(265, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteScheduleAsync(schedule.Id)));
            cell.CloseComponent();
        }));
        row.CloseComponent();
    }

    /// <summary>
    /// Builds the shared create/edit dialog; its inputs are bound both ways to the page's dialog
    /// fields, which SaveScheduleAsync later reads.
    /// </summary>
    private void RenderScheduleDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(266);
        builder.AddAttribute(267, "Options", _dialogOptions);
        // Visibility comes from the field, so opening and closing is done by setting
        // _isScheduleDialogOpen and letting the next render apply it.
        builder.AddAttribute(268, "Visible", _isScheduleDialogOpen);
        // Keeps the field in step when the dialog closes itself, for example through its close
        // button, so the next render does not show it again.
        builder.AddAttribute(269, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool value) => { _isScheduleDialogOpen = value; }));
        builder.AddAttribute(270, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(271, "div");
            title.AddAttribute(272, "class", "d-flex align-center");

            title.OpenComponent<MudIcon>(273);
            // Both the icon and the title switch on _editingScheduleId, the same value that makes
            // the save an update or a create.
            title.AddAttribute(274, "Icon", _editingScheduleId.HasValue ? EditIcon : AddCircleIcon);
            title.AddAttribute(275, "Color", Color.Primary);
            title.AddAttribute(276, "Class", "mr-2");
            title.CloseComponent();

            title.OpenComponent<MudText>(278);
            title.AddAttribute(279, "Typo", Typo.h6);
            title.AddAttribute(280, "ChildContent", (RenderFragment)(text =>
                text.AddContent(281, _editingScheduleId.HasValue ? "Edit Schedule Policy" : "Create Schedule Policy")));
            title.CloseComponent();

            title.CloseElement();
        }));
        builder.AddAttribute(282, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudGrid>(283);
            content.AddAttribute(284, "Spacing", 2);
            content.AddAttribute(285, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(286);
                grid.AddAttribute(287, "xs", 12);
                grid.AddAttribute(288, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTextField<string>>(289);
                    item.AddAttribute(290, "Label", "Schedule Policy Name");
                    item.AddAttribute(291, "Required", true);
                    item.AddAttribute(292, "Variant", Variant.Outlined);
                    item.AddAttribute(293, "Margin", Margin.Dense);
                    item.AddAttribute(294, "Placeholder", "e.g. Standard 20th Day Monthly Cutoff");
                    // The name field reports Required to the user, but the check that blocks
                    // saving is the whitespace test in SaveScheduleAsync.
                    item.AddAttribute(295, "Value", _scheduleName);
                    item.AddAttribute(296, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { _scheduleName = value; }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(298);
                grid.AddAttribute(299, "xs", 12);
                grid.AddAttribute(300, "sm", 6);
                grid.AddAttribute(301, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudNumericField<int>>(302);
                    item.AddAttribute(303, "Label", "Due Day Offset (Days post period end)");
                    // The offset field accepts 1 to 365 days; SaveScheduleAsync checks only the
                    // name and definition, so these bounds come from the numeric field itself.
                    item.AddAttribute(304, "Min", 1);
                    item.AddAttribute(305, "Max", 365);
                    item.AddAttribute(306, "Variant", Variant.Outlined);
                    item.AddAttribute(307, "Margin", Margin.Dense);
                    item.AddAttribute(308, "HelperText", "e.g. 20 for 20th of the following month");
                    item.AddAttribute(309, "Value", _dueDayOffset);
                    item.AddAttribute(310, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => { _dueDayOffset = value; }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(312);
                grid.AddAttribute(313, "xs", 12);
                grid.AddAttribute(314, "sm", 6);
                grid.AddAttribute(315, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudSwitch<bool>>(316);
                    item.AddAttribute(317, "Label", "Adjust for Bank/Gazetted Holidays");
                    item.AddAttribute(318, "Color", Color.Primary);
                    item.AddAttribute(319, "Value", _adjustForHolidays);
                    item.AddAttribute(320, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => { _adjustForHolidays = value; }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(322);
                grid.AddAttribute(323, "xs", 12);
                grid.AddAttribute(324, "sm", 6);
                grid.AddAttribute(325, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudNumericField<int>>(326);
                    item.AddAttribute(327, "Label", "Reminder Horizon (Days before due)");
                    // Reminder and escalation fields both accept 1 to 30 days.
                    item.AddAttribute(328, "Min", 1);
                    item.AddAttribute(329, "Max", 30);
                    item.AddAttribute(330, "Variant", Variant.Outlined);
                    item.AddAttribute(331, "Margin", Margin.Dense);
                    item.AddAttribute(332, "Value", _reminderDaysBeforeDue);
                    item.AddAttribute(333, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => { _reminderDaysBeforeDue = value; }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(335);
                grid.AddAttribute(336, "xs", 12);
                grid.AddAttribute(337, "sm", 6);
                grid.AddAttribute(338, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudNumericField<int>>(339);
                    item.AddAttribute(340, "Label", "Escalation Threshold (Days overdue)");
                    item.AddAttribute(341, "Min", 1);
                    item.AddAttribute(342, "Max", 30);
                    item.AddAttribute(343, "Variant", Variant.Outlined);
                    item.AddAttribute(344, "Margin", Margin.Dense);
                    item.AddAttribute(345, "Value", _escalationDaysOverdue);
                    item.AddAttribute(346, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => { _escalationDaysOverdue = value; }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(348);
                grid.AddAttribute(349, "xs", 12);
                grid.AddAttribute(350, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudSwitch<bool>>(351);
                    item.AddAttribute(352, "Label", "Active Schedule Policy");
                    item.AddAttribute(353, "Color", Color.Success);
                    item.AddAttribute(354, "Value", _scheduleIsActive);
                    item.AddAttribute(355, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => { _scheduleIsActive = value; }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(356, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(357);
            // Cancel only hides the dialog; the field values stay until the next open overwrites
            // them.
            actions.AddAttribute(358, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isScheduleDialogOpen = false; }));
            actions.AddAttribute(359, "Variant", Variant.Text);
            actions.AddAttribute(360, "ChildContent", (RenderFragment)(text => text.AddContent(361, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(363);
            actions.AddAttribute(364, "Color", Color.Primary);
            actions.AddAttribute(365, "Variant", Variant.Filled);
            // Saving does not close the dialog by itself; SaveScheduleAsync closes it only after
            // the service call succeeds.
            actions.AddAttribute(366, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveScheduleAsync));
            actions.AddAttribute(367, "ChildContent", (RenderFragment)(text => text.AddContent(368, "Save Policy")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Loads the selector options first, then applies a defId from the query string, so the
    /// preselected id already has its option when the selector renders.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAllDefinitionsAsync();

        // An empty Guid is treated the same as no query value, leaving the page on the "please
        // select" alert.
        if (DefIdQuery.HasValue && DefIdQuery.Value != Guid.Empty)
        {
            _selectedDefinitionId = DefIdQuery.Value;
            await OnDefinitionChangedAsync();
        }
    }

    /// <summary>
    /// Fetches the definitions for the selector; on failure it reports the error and keeps the
    /// previous list.
    /// </summary>
    private async Task LoadAllDefinitionsAsync()
    {
        try
        {
            // Passes six null criteria followed by 1 and 100, and keeps only Item1 of the returned
            // tuple; the other tuple values are ignored.
            var result = await CatalogService.GetDefinitionsAsync(new ComplianceCatalogFilterDto(null, null, null, null, null, null, 1, 100));
            _allDefinitions = result.Item1;
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading definitions: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Reloads the detail and schedules for _selectedDefinitionId. It is the single refresh path,
    /// used by the selector, the query preselection, and after save and delete.
    /// </summary>
    private async Task OnDefinitionChangedAsync()
    {
        // With no selection, detail and rows are cleared without a service call and _isLoading is
        // left unchanged.
        if (_selectedDefinitionId == null)
        {
            _selectedDefinition = null;
            _schedules.Clear();
            return;
        }

        // Because the method awaits the service, Blazor renders as soon as it yields, so the
        // spinner appears during the fetch.
        _isLoading = true;

        try
        {
            // The detail is fetched before the schedules; if the second call throws, the new
            // detail is kept with the earlier schedule list.
            _selectedDefinition = await CatalogService.GetDefinitionDetailAsync(_selectedDefinitionId.Value);
            _schedules = await CatalogService.GetSchedulesForDefinitionAsync(_selectedDefinitionId.Value);
        }
        catch (Exception ex)
        {
            // Errors are only reported; the page keeps whatever state it had reached before the
            // failing call.
            Snackbar.Add($"Error loading schedules: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Cleared in finally so a failed fetch does not leave the spinner up.
            _isLoading = false;
        }
    }

    /// <summary>
    /// Resets every dialog field to create defaults and opens the dialog; clearing
    /// _editingScheduleId makes the save a new schedule.
    /// </summary>
    private void OpenCreateScheduleDialog()
    {
        _editingScheduleId = null;
        // The suggested name starts with the definition's code; if the detail has not loaded, the
        // null code interpolates as nothing.
        _scheduleName = $"{_selectedDefinition?.Code} Standard Filing Schedule";
        // The default offset follows the frequency string: MONTHLY gives 20, QUARTERLY gives 30,
        // and anything else, including a missing detail, gives 90.
        _dueDayOffset = _selectedDefinition?.Frequency == "MONTHLY" ? 20 : (_selectedDefinition?.Frequency == "QUARTERLY" ? 30 : 90);
        _adjustForHolidays = true;
        _reminderDaysBeforeDue = 5;
        _escalationDaysOverdue = 2;
        _scheduleIsActive = true;
        _isScheduleDialogOpen = true;
    }

    /// <summary>
    /// Copies every value of the chosen row into the dialog fields and keeps its id, so the save
    /// sends an update for that schedule.
    /// </summary>
    private void OpenEditScheduleDialog(ComplianceScheduleSummaryDto schedule)
    {
        _editingScheduleId = schedule.Id;
        _scheduleName = schedule.ScheduleName;
        _dueDayOffset = schedule.DueDayOffset;
        _adjustForHolidays = schedule.AdjustForHolidays;
        _reminderDaysBeforeDue = schedule.ReminderDaysBeforeDue;
        _escalationDaysOverdue = schedule.EscalationDaysOverdue;
        _scheduleIsActive = schedule.IsActive;
        _isScheduleDialogOpen = true;
    }

    /// <summary>
    /// Builds the save DTO from the dialog fields, sends it, and on success closes the dialog and
    /// reloads the list.
    /// </summary>
    private async Task SaveScheduleAsync()
    {
        // One check covers both a missing definition and a blank or whitespace name, and both show
        // the same name-required warning.
        if (_selectedDefinitionId == null || string.IsNullOrWhiteSpace(_scheduleName))
        {
            Snackbar.Add("Schedule name is required.", MudBlazor.Severity.Warning);
            return;
        }

        try
        {
            // Arguments are positional: the editing id (null when creating), the selected
            // definition id, a literal null, then the name, offset, holiday flag, reminder days,
            // escalation days and active flag in that order.
            var dto = new SaveComplianceScheduleDto(
                _editingScheduleId,
                _selectedDefinitionId.Value,
                null,
                _scheduleName,
                _dueDayOffset,
                _adjustForHolidays,
                _reminderDaysBeforeDue,
                _escalationDaysOverdue,
                _scheduleIsActive
            );

            // A thrown exception skips the success message, the close and the reload, leaving the
            // dialog open with the user's input for another try.
            await CatalogService.SaveScheduleAsync(dto);
            Snackbar.Add("Schedule policy saved successfully.", MudBlazor.Severity.Success);
            _isScheduleDialogOpen = false;
            // The reload after a save makes the table show the saved values as the service now
            // returns them.
            await OnDefinitionChangedAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to save schedule: {ex.Message}", MudBlazor.Severity.Error);
        }
    }

    /// <summary>
    /// Asks the service to delete one schedule and reloads the list only if it reports success.
    /// </summary>
    private async Task DeleteScheduleAsync(Guid scheduleId)
    {
        try
        {
            var success = await CatalogService.DeleteScheduleAsync(scheduleId);
            // A false result shows nothing and leaves the table as it was; only exceptions produce
            // an error message.
            if (success)
            {
                Snackbar.Add("Schedule policy removed.", MudBlazor.Severity.Success);
                await OnDefinitionChangedAsync();
            }
        }
        catch (Exception ex)
        {
            // The message includes the exception text, and the list is not reloaded after a
            // failure.
            Snackbar.Add($"Failed to delete schedule: {ex.Message}", MudBlazor.Severity.Error);
        }
    }
}
