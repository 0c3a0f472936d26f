/*
 * Renders a page that lists the organization's client companies in a table, with a text search, a
 * state filter, a CSV export and dialogs to add a client or view one client's profile.
 * LoadClientsAsync is the only code that fills _clients. It runs on initialization and again after
 * a debounced search, a state choice, a filter reset or a dialog closed without cancelling.
 * BuildRenderTree reads _isLoading and _clients to choose between a spinner, an empty state and
 * the table, and helper methods emit each region as a RenderFragment. The filter values live in
 * _searchTerm and _selectedState: the input callbacks update them and every reload reads them.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using GARRORA.Components.Common;
using GARRORA.DTOs;
using GARRORA.Services;
using GARRORA.Services.Organizations;
using GARRORA.Services.Reporting;

namespace GARRORA.Components.Pages;

/// <summary>
/// Serves the page at /clients and opts into interactive server rendering through the nested
/// attribute at the end of the class, so clicks and input callbacks run on the server.
/// </summary>
[Route("/clients")]
[Clients.InteractiveServerRenderModeAttribute]
public class Clients : ComponentBase
{
    /// <summary>
    /// The framework assigns the injected services before OnInitializedAsync runs; default! only
    /// silences nullable warnings until then.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IClientService ClientService { get; set; } = default!;
    [Inject] private IReportService ReportService { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Starts true so that the first render, which can happen while OnInitializedAsync is still
    /// awaiting the service, shows the spinner and not the empty-state message for a list not yet
    /// fetched.
    /// </summary>
    private bool _isLoading = true;
    /// <summary>
    /// Bound to the search field and passed unchanged to the client service; ResetFilters sets it
    /// back to an empty string.
    /// </summary>
    private string _searchTerm = "";
    /// <summary>
    /// "ALL" equals the first StateOptions value, so the select opens on "All States"; it is sent
    /// to the service like any other state value.
    /// </summary>
    private string _selectedState = "ALL";
    /// <summary>
    /// A successful load replaces the whole list; a failed load leaves the previous list in place.
    /// </summary>
    private List<ClientSummaryDto> _clients = new();

    /// <summary>
    /// Fallback organization id used by LoadClientsAsync and OpenOnboardingDialog when the context
    /// gives no usable id.
    /// </summary>
    private readonly Guid _sampleFirmId = Guid.Parse("00000000-0000-0000-0000-000000000001");

    /// <summary>
    /// Shared by both MudPaper containers so that their borders use the theme's line colour.
    /// </summary>
    private const string BorderStyle = "border-color: var(--mud-palette-lines-default);";

    /// <summary>
    /// The icon constants hold inner SVG markup, which the MudBlazor Icon and StartIcon parameters
    /// accept in place of an icon name.
    /// </summary>
    private const string BusinessIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 7V3H2v18h20V7H12zM6 19H4v-2h2v2zm0-4H4v-2h2v2zm0-4H4V9h2v2zm0-4H4V5h2v2zm4 12H8v-2h2v2zm0-4H8v-2h2v2zm0-4H8V9h2v2zm0-4H8V5h2v2zm10 12h-8v-2h2v-2h-2v-2h2v-2h-2V9h8v10zm-2-8h-2v2h2v-2zm0 4h-2v2h2v-2z\"/>";
    private const string DownloadIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zM5 18v2h14v-2H5z\"/>";
    private const string PersonAddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm-9-2V7H4v3H1v2h3v3h2v-3h3v-2H6zm9 4c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>";
    private const string SearchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
    private const string FilterOffIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M19.79,5.61C20.3,4.95,19.83,4,19,4H6.83l7.97,7.97L19.79,5.61z\"/><path d=\"M2.81,2.81L1.39,4.22L10,13v6c0,0.55,0.45,1,1,1h2c0.55,0,1-0.45,1-1v-2.17l5.78,5.78l1.41-1.41L2.81,2.81z\"/></g></g>";
    private const string BusinessOffIcon = "<path d=\"M0 0h24v24H0V0zm0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M8 5h2v2h-.9L12 9.9V9h8v8.9l2 2V7H12V3H5.1L8 5.9zm8 6h2v2h-2zM1.3 1.8L.1 3.1 2 5v16h16l3 3 1.3-1.3-21-20.9zM6 19H4v-2h2v2zm0-4H4v-2h2v2zm0-4H4V9h2v2zm4 8H8v-2h2v2zm0-4H8v-2h2v2zm2 4v-2h2l2 2h-4z\"/>";
    private const string AddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";
    private const string VisibilityIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4.5C7 4.5 2.73 7.61 1 12c1.73 4.39 6 7.5 11 7.5s9.27-3.11 11-7.5c-1.73-4.39-6-7.5-11-7.5zM12 17c-2.76 0-5-2.24-5-5s2.24-5 5-5 5 2.24 5 5-2.24 5-5 5zm0-8c-1.66 0-3 1.34-3 3s1.34 3 3 3 3-1.34 3-3-1.34-3-3-3z\"/>";
    private const string CalendarIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M19,4h-1V2h-2v2H8V2H6v2H5C3.89,4,3.01,4.9,3.01,6L3,20c0,1.1,0.89,2,2,2h14c1.1,0,2-0.9,2-2V6C21,4.9,20.1,4,19,4z M19,20 H5V10h14V20z M9,14H7v-2h2V14z M13,14h-2v-2h2V14z M17,14h-2v-2h2V14z M9,18H7v-2h2V18z M13,18h-2v-2h2V18z M17,18h-2v-2h2V18z\"/></g>";

    /// <summary>
    /// Value is what gets stored in _selectedState and sent to the service, and Label is only
    /// displayed; picking "Delhi NCR", for example, stores "Delhi".
    /// </summary>
    private static readonly (string Value, string Label)[] StateOptions =
    {
        ("ALL", "All States"),
        ("Maharashtra", "Maharashtra"),
        ("Delhi", "Delhi NCR"),
        ("Karnataka", "Karnataka"),
        ("Gujarat", "Gujarat"),
        ("Tamil Nadu", "Tamil Nadu"),
    };

    protected override async Task OnInitializedAsync()
    {
        await LoadClientsAsync();
    }

    /// <summary>
    /// Fetches the list for the current filters and updates _isLoading around the call. Every
    /// reload in the page goes through this method.
    /// </summary>
    private async Task LoadClientsAsync()
    {
        // When this runs inside an event handler, Blazor renders at the first await below, so
        // setting the flag first shows the spinner during a reload.
        _isLoading = true;
        try
        {
            // Chooses the id in three steps: a PLATFORM_ADMIN role gives Guid.Empty; otherwise a
            // context id that is present and non-empty is used; otherwise the fallback id. A
            // non-admin whose context id is Guid.Empty therefore gets _sampleFirmId.
            Guid resolvedFirmId = OrgContext.HasRole("PLATFORM_ADMIN") ? Guid.Empty : (OrgContext.CurrentContext?.OrganizationId != null && OrgContext.CurrentContext.OrganizationId != Guid.Empty ? OrgContext.CurrentContext.OrganizationId : _sampleFirmId);
            // Passes the current search text and state value, so callers change filters first and
            // then call this method.
            _clients = await ClientService.GetClientsAsync(resolvedFirmId, _searchTerm, _selectedState);
        }
        catch (Exception ex)
        {
            // Any failure, the id lookup included, shows the message in a snackbar and does not
            // rethrow, so the page stays usable.
            Snackbar.Add($"Error loading clients: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs on success and on failure, so the spinner never stays stuck; the re-render
            // after the handler finishes picks up the change.
            _isLoading = false;
        }
    }

    /// <summary>
    /// Clears both filters before reloading, because LoadClientsAsync reads the fields and takes no
    /// arguments.
    /// </summary>
    private async Task ResetFilters()
    {
        _searchTerm = "";
        _selectedState = "ALL";
        await LoadClientsAsync();
    }

    /// <summary>
    /// Opens the onboarding dialog and refreshes the list only when the user confirms.
    /// </summary>
    private async Task OpenOnboardingDialog()
    {
        var parameters = new DialogParameters<CreateClientDialog>();
        // Unlike LoadClientsAsync, this falls back only when the context or its id is null, so a
        // Guid.Empty context id is passed as it is.
        parameters.Add(x => x.ControllingOrgId, OrgContext.CurrentContext?.OrganizationId ?? _sampleFirmId);

        var options = new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Medium, FullWidth = true };
        var dialog = await DialogService.ShowAsync<CreateClientDialog>("Onboard Client", parameters, options);
        // Waits until the dialog is closed, whether confirmed or cancelled.
        var result = await dialog.Result;

        // A null or cancelled result skips the reload and keeps the current list.
        if (result != null && !result.Canceled)
        {
            await LoadClientsAsync();
        }
    }

    /// <summary>
    /// Opens the profile dialog for one row's id and reloads the list if the dialog closes without
    /// cancelling.
    /// </summary>
    private async Task ViewClientProfile(Guid clientId)
    {
        var parameters = new DialogParameters<ClientProfileDialog>();
        parameters.Add(x => x.ClientId, clientId);

        var options = new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Large, FullWidth = true };
        var dialog = await DialogService.ShowAsync<ClientProfileDialog>("Corporate Client 360° Profile", parameters, options);
        var result = await dialog.Result;

        if (result != null && !result.Canceled)
        {
            await LoadClientsAsync();
        }
    }

    /// <summary>
    /// Asks the report service for a CSV and makes the browser download it without going through a
    /// server URL.
    /// </summary>
    private async Task ExportClients()
    {
        try
        {
            // A missing organization context sends Guid.Empty; the report kind and format are
            // fixed strings.
            var bytes = await ReportService.GenerateReportCsvExportAsync(OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty, new RequestReportExportDto("CLIENT_COMP", "CSV"));
            // Writes the bytes into a base64 data URI on a temporary anchor and clicks it. The
            // file name carries today's UTC date as eight digits, year then month then day.
            await JS.InvokeVoidAsync("eval",
                $"let a = document.createElement('a'); a.href = 'data:text/csv;base64,{Convert.ToBase64String(bytes)}'; a.download = 'clients_register_{DateTime.UtcNow:yyyyMMdd}.csv'; a.click();");
            // Shown only after the download script has been invoked; a failure in generation or
            // interop goes to the catch block instead.
            Snackbar.Add("Exporting corporate clients register (CSV)...", Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Export failed: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Builds the page markup by hand. The sequence numbers are fixed per call site so Blazor's
    /// diff can match frames between renders; a new call needs a new number, not a renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Corporate Clients Directory | GARRORA")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Corporate Clients Directory");
        builder.AddComponentParameter(5, "Subtitle", "Retainer companies, statutory registrations, and compliance scopes managed by your firm.");
        builder.AddComponentParameter(6, "Icon", BusinessIcon);
        // The badge counts every row currently in _clients.
        builder.AddComponentParameter(7, "BadgeText", $"{_clients.Count} ACTIVE");
        // Cast to RenderFragment so that the method group is passed as the header's action slot.
        builder.AddAttribute(8, "ActionContent", (RenderFragment)RenderHeaderActions);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(9);
        builder.AddComponentParameter(10, "Elevation", 1);
        builder.AddComponentParameter(11, "Class", "pa-4 pa-sm-5 rounded-lg border mb-6");
        builder.AddComponentParameter(12, "Style", BorderStyle);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)RenderFilters);
        builder.CloseComponent();

        // While loading, only the title, header and filters render above the spinner, and the
        // early return skips the list regions.
        if (_isLoading)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "d-flex flex-column align-center justify-center pa-12");
            builder.OpenComponent<MudProgressCircular>(16);
            builder.AddComponentParameter(17, "Color", Color.Primary);
            builder.AddComponentParameter(18, "Indeterminate", true);
            builder.AddComponentParameter(19, "Size", Size.Large);
            builder.AddComponentParameter(20, "Class", "mb-4");
            builder.CloseComponent();
            builder.OpenComponent<MudText>(21);
            builder.AddComponentParameter(22, "Typo", Typo.body2);
            builder.AddComponentParameter(23, "Color", Color.Secondary);
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(text => text.AddContent(25, "Loading managed corporate entities...")));
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        // An empty result, from a search that matched nothing or a first load with no data, shows
        // the empty state with an onboarding button and no table.
        if (_clients.Count == 0)
        {
            builder.OpenComponent<EmptyState>(26);
            builder.AddComponentParameter(27, "Icon", BusinessOffIcon);
            builder.AddComponentParameter(28, "Title", "No corporate clients found");
            builder.AddComponentParameter(29, "Message", "No client accounts match your current filters. Onboard a new client or adjust search parameters.");
            builder.AddAttribute(30, "ActionContent", (RenderFragment)RenderEmptyStateAction);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudPaper>(31);
        builder.AddComponentParameter(32, "Elevation", 1);
        builder.AddComponentParameter(33, "Class", "rounded-lg border overflow-hidden");
        builder.AddComponentParameter(34, "Style", BorderStyle);
        builder.AddAttribute(35, "ChildContent", (RenderFragment)RenderTable);
        builder.CloseComponent();
    }

    /// <summary>
    /// The two header buttons: export, then onboarding.
    /// </summary>
    private void RenderHeaderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "Color", Color.Secondary);
        builder.AddComponentParameter(3, "StartIcon", DownloadIcon);
        builder.AddComponentParameter(4, "Size", Size.Small);
        // Creating the callback with this as receiver makes Blazor re-render this component when
        // the async handler completes.
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportClients));
        builder.AddComponentParameter(6, "Class", "font-weight-medium");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content => content.AddContent(8, "Export (CSV)")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(9);
        builder.AddComponentParameter(10, "Variant", Variant.Filled);
        builder.AddComponentParameter(11, "Color", Color.Primary);
        builder.AddComponentParameter(12, "StartIcon", PersonAddIcon);
        builder.AddComponentParameter(13, "Size", Size.Small);
        builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenOnboardingDialog));
        builder.AddComponentParameter(15, "Class", "font-weight-bold");
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(content => content.AddContent(17, "Onboard Client")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out the search field, state select and reset button in a responsive grid.
    /// </summary>
    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "Spacing", 2);
        builder.AddComponentParameter(2, "Class", "align-center");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(4);
            // The breakpoints add up to 12 per row: on sm the search (8) and state (4) share one
            // row and Reset goes to the next; on md 6 + 4 + 2 put all three on one row.
            grid.AddComponentParameter(5, "xs", 12);
            grid.AddComponentParameter(6, "sm", 8);
            grid.AddComponentParameter(7, "md", 6);
            grid.AddAttribute(8, "ChildContent", (RenderFragment)RenderSearchField);
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(9);
            grid.AddComponentParameter(10, "xs", 12);
            grid.AddComponentParameter(11, "sm", 4);
            grid.AddComponentParameter(12, "md", 4);
            grid.AddAttribute(13, "ChildContent", (RenderFragment)RenderStateFilter);
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(14);
            grid.AddComponentParameter(15, "xs", 12);
            grid.AddComponentParameter(16, "md", 2);
            grid.AddComponentParameter(17, "Class", "d-flex justify-end");
            grid.AddAttribute(18, "ChildContent", (RenderFragment)RenderResetButton);
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Search box whose reload is delayed until typing pauses.
    /// </summary>
    private void RenderSearchField(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Placeholder", "Search by Client Name, Trade Name, PAN, or Contact...");
        builder.AddComponentParameter(2, "Adornment", Adornment.Start);
        builder.AddComponentParameter(3, "AdornmentIcon", SearchIcon);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Margin", Margin.Dense);
        // Immediate makes ValueChanged fire while the user types, so _searchTerm is current before
        // the debounced reload reads it.
        builder.AddComponentParameter(6, "Immediate", true);
        // After 300 ms without input the debounce callback calls LoadClientsAsync, which reads
        // _searchTerm itself and does not use the string it is handed.
        builder.AddComponentParameter(7, "DebounceInterval", 300d);
        builder.AddComponentParameter(8, "OnDebounceIntervalElapsed", EventCallback.Factory.Create<string>(this, LoadClientsAsync));
        builder.AddComponentParameter(9, "Value", _searchTerm);
        // Only stores the text; loading is left to the debounce callback so that each keystroke
        // does not query the service.
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { _searchTerm = value; }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Single-choice state select that reloads the list when the selection changes.
    /// </summary>
    private void RenderStateFilter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelect<string>>(0);
        builder.AddComponentParameter(1, "Label", "Filter by State");
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Margin", Margin.Dense);
        builder.AddComponentParameter(4, "Dense", true);
        // The reload ignores the values passed in and reads _selectedState, which ValueChanged
        // sets.
        builder.AddComponentParameter(5, "SelectedValuesChanged", EventCallback.Factory.Create<IEnumerable<string>>(this, LoadClientsAsync));
        builder.AddComponentParameter(6, "Value", _selectedState);
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { _selectedState = value; }));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(items =>
        {
            // One item per StateOptions entry. Repeating sequence number 9 inside the loop is the
            // usual pattern, and Blazor diffs the items in order.
            foreach (var option in StateOptions)
            {
                items.OpenComponent<MudSelectItem<string>>(9);
                items.AddComponentParameter(10, "Value", option.Value);
                items.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(12, option.Label)));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Reset clears both filters and reloads through ResetFilters.
    /// </summary>
    private void RenderResetButton(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Text);
        builder.AddComponentParameter(2, "Color", Color.Secondary);
        builder.AddComponentParameter(3, "StartIcon", FilterOffIcon);
        builder.AddComponentParameter(4, "Size", Size.Small);
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFilters));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content => content.AddContent(7, "Reset")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Gives the empty state the same onboarding dialog as the header button.
    /// </summary>
    private void RenderEmptyStateAction(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Filled);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "StartIcon", AddIcon);
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenOnboardingDialog));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content => content.AddContent(6, "Onboard First Client")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Binds the table to _clients and leaves paging to MudTable through the pager content, so all
    /// loaded rows are held in memory.
    /// </summary>
    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTable<ClientSummaryDto>>(0);
        builder.AddComponentParameter(1, "Items", _clients);
        builder.AddComponentParameter(2, "Hover", true);
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "Elevation", 0);
        builder.AddAttribute(5, "HeaderContent", (RenderFragment)RenderTableHeader);
        builder.AddAttribute(6, "RowTemplate", (RenderFragment<ClientSummaryDto>)RenderClientRow);
        builder.AddAttribute(7, "PagerContent", (RenderFragment)RenderTablePager);
        builder.CloseComponent();
    }

    /// <summary>
    /// Header captions in the same order as the cells that RenderClientRow emits; adding a column
    /// means changing both.
    /// </summary>
    private static void RenderTableHeader(RenderTreeBuilder builder)
    {
        AddHeaderCell(builder, "Sl No.", "width: 50px;");
        AddHeaderCell(builder, "Legal Entity Name");
        AddHeaderCell(builder, "Tax Identifiers (PAN / GSTIN)");
        AddHeaderCell(builder, "Primary Contact");
        AddHeaderCell(builder, "Location");
        AddHeaderCell(builder, "Active Obligations");
        AddHeaderCell(builder, "Retainer Status");
        AddHeaderCell(builder, "Action", "text-align: right;");
    }

    /// <summary>
    /// Adds Style only when a value is given, leaving the table's default styling otherwise.
    /// </summary>
    private static void AddHeaderCell(RenderTreeBuilder builder, string text, string? style = null)
    {
        builder.OpenComponent<MudTh>(0);
        if (style != null)
        {
            builder.AddComponentParameter(1, "Style", style);
        }
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell => cell.AddContent(3, text)));
        builder.CloseComponent();
    }

    private static void AddDataCell(RenderTreeBuilder builder, string dataLabel, RenderFragment content, string? style = null)
    {
        builder.OpenComponent<MudTd>(0);
        // DataLabel is the caption MudTable shows next to the value when rows stack on narrow
        // screens, so it can differ from the header text.
        builder.AddComponentParameter(1, "DataLabel", dataLabel);
        if (style != null)
        {
            builder.AddComponentParameter(2, "Style", style);
        }
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds one row for the given client. The lambdas capture that client, so each row's cells
    /// and buttons refer to their own record.
    /// </summary>
    private RenderFragment RenderClientRow(ClientSummaryDto client) => builder =>
    {
        AddDataCell(builder, "Sl No.", cell =>
        {
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "font-weight-bold");
            cell.AddAttribute(2, "style", "color: #64748B;");
            // Numbers rows by position in the whole list, not on the current page: with 10 rows
            // per page, the first row of page two shows 11.
            cell.AddContent(3, _clients.IndexOf(client) + 1);
            cell.CloseElement();
        });

        AddDataCell(builder, "Company", cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "d-flex flex-column");
            cell.OpenComponent<MudText>(2);
            cell.AddComponentParameter(3, "Typo", Typo.body2);
            cell.AddComponentParameter(4, "Class", "font-weight-bold");
            cell.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, client.LegalName)));
            cell.CloseComponent();
            // A null or empty trade name leaves out the whole "T/A" line.
            if (!string.IsNullOrEmpty(client.TradeName))
            {
                cell.OpenComponent<MudText>(7);
                cell.AddComponentParameter(8, "Typo", Typo.caption);
                cell.AddComponentParameter(9, "Color", Color.Secondary);
                cell.AddAttribute(10, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(11, "T/A: ");
                    text.AddContent(12, client.TradeName);
                }));
                cell.CloseComponent();
            }
            cell.CloseElement();
        });

        AddDataCell(builder, "Tax IDs", cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "d-flex flex-column");
            cell.OpenComponent<MudText>(2);
            cell.AddComponentParameter(3, "Typo", Typo.body2);
            cell.AddComponentParameter(4, "Class", "font-family-monospace font-weight-medium");
            cell.AddAttribute(5, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(6, "PAN: ");
                // A missing PAN shows "N/A" and a missing GSTIN shows "Unregistered", so the cell
                // never renders blank.
                text.AddContent(7, client.PanNumber ?? "N/A");
            }));
            cell.CloseComponent();
            cell.OpenComponent<MudText>(8);
            cell.AddComponentParameter(9, "Typo", Typo.caption);
            cell.AddComponentParameter(10, "Color", Color.Secondary);
            cell.AddAttribute(11, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(12, "GSTIN: ");
                text.AddContent(13, client.Gstin ?? "Unregistered");
            }));
            cell.CloseComponent();
            cell.CloseElement();
        });

        AddDataCell(builder, "Contact", cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "d-flex flex-column");
            cell.OpenComponent<MudText>(2);
            cell.AddComponentParameter(3, "Typo", Typo.body2);
            cell.AddComponentParameter(4, "Class", "font-weight-medium");
            cell.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, client.PrimaryContactName)));
            cell.CloseComponent();
            cell.OpenComponent<MudText>(7);
            cell.AddComponentParameter(8, "Typo", Typo.caption);
            cell.AddComponentParameter(9, "Color", Color.Secondary);
            cell.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(11, client.PrimaryEmail)));
            cell.CloseComponent();
            cell.CloseElement();
        });

        AddDataCell(builder, "Location", cell =>
        {
            cell.OpenComponent<MudText>(0);
            cell.AddComponentParameter(1, "Typo", Typo.body2);
            cell.AddAttribute(2, "ChildContent", (RenderFragment)(text =>
            {
                // City and state are written with a comma between them and no check for missing
                // parts.
                text.AddContent(3, client.City);
                text.AddContent(4, ", ");
                text.AddContent(5, client.State);
            }));
            cell.CloseComponent();
        });

        AddDataCell(builder, "Obligations", cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "d-flex align-center gap-1");
            cell.OpenComponent<MudChip<string>>(2);
            cell.AddComponentParameter(3, "Color", (Color?)Color.Primary);
            cell.AddComponentParameter(4, "Size", (Size?)Size.Small);
            cell.AddComponentParameter(5, "Variant", (Variant?)Variant.Outlined);
            cell.AddAttribute(6, "ChildContent", (RenderFragment)(chip =>
            {
                chip.AddContent(7, client.ActiveComplianceCount);
                chip.AddContent(8, " Jobs");
            }));
            cell.CloseComponent();
            // The warning chip appears only for a positive pending count, while the jobs chip
            // always appears, even for zero.
            if (client.PendingTasksCount > 0)
            {
                cell.OpenComponent<MudChip<string>>(9);
                cell.AddComponentParameter(10, "Color", (Color?)Color.Warning);
                cell.AddComponentParameter(11, "Size", (Size?)Size.Small);
                cell.AddComponentParameter(12, "Variant", (Variant?)Variant.Filled);
                cell.AddAttribute(13, "ChildContent", (RenderFragment)(chip =>
                {
                    chip.AddContent(14, client.PendingTasksCount);
                    chip.AddContent(15, " Tasks");
                }));
                cell.CloseComponent();
            }
            cell.CloseElement();
        });

        AddDataCell(builder, "Status", cell =>
        {
            cell.OpenComponent<StatusBadge>(0);
            // Maps the boolean to one of two badge strings: true gives ACTIVE, false gives
            // SUSPENDED.
            cell.AddComponentParameter(1, "Status", client.IsActive ? "ACTIVE" : "SUSPENDED");
            cell.CloseComponent();
        });

        AddDataCell(builder, "Action", cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "d-flex justify-end gap-1");

            cell.OpenComponent<MudTooltip>(2);
            cell.AddComponentParameter(3, "Text", "Client 360 Profile");
            cell.AddAttribute(4, "ChildContent", (RenderFragment)(tooltip =>
            {
                tooltip.OpenComponent<MudIconButton>(5);
                tooltip.AddComponentParameter(6, "Icon", VisibilityIcon);
                tooltip.AddComponentParameter(7, "Size", Size.Small);
                tooltip.AddComponentParameter(8, "Color", Color.Primary);
                // The lambda passes this row's client.Id, so the profile opens for the clicked
                // row.
                tooltip.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewClientProfile(client.Id)));
                tooltip.CloseComponent();
            }));
            cell.CloseComponent();

            cell.OpenComponent<MudTooltip>(10);
            cell.AddComponentParameter(11, "Text", "Compliance Calendar");
            cell.AddAttribute(12, "ChildContent", (RenderFragment)(tooltip =>
            {
                tooltip.OpenComponent<MudIconButton>(13);
                tooltip.AddComponentParameter(14, "Icon", CalendarIcon);
                tooltip.AddComponentParameter(15, "Size", Size.Small);
                tooltip.AddComponentParameter(16, "Color", Color.Secondary);
                // Links to the compliance page without passing the client, so every row goes to
                // the same address.
                tooltip.AddComponentParameter(17, "Href", "/compliance");
                tooltip.CloseComponent();
            }));
            cell.CloseComponent();

            cell.CloseElement();
        }, "text-align: right;");
    };

    /// <summary>
    /// Pager shown under the table, with its own rows-per-page caption.
    /// </summary>
    private static void RenderTablePager(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTablePager>(0);
        builder.AddComponentParameter(1, "RowsPerPageString", "Clients per page:");
        builder.CloseComponent();
    }

    /// <summary>
    /// Supplies the render mode for the [Clients.InteractiveServerRenderModeAttribute] attribute on
    /// the class by overriding the Mode property of RenderModeAttribute.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
