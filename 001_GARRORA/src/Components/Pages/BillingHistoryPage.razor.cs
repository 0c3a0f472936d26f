/*
 * Renders a billing history page that lists subscription invoices in a paged, filterable, sortable
 * table and opens a detail dialog for one invoice. The UI is built by hand with RenderTreeBuilder
 * and not with markup. The filter, sort and paging fields hold the query state. Each handler
 * updates them, usually moves back to page 1, and calls LoadInvoicesAsync, which turns the fields
 * into an InvoiceFilterDto and replaces _pagedResult. ViewInvoiceAsync fetches one invoice into
 * _viewInvoice for the dialog. Both share a one-slot semaphore, so only one service call runs at a
 * time.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using GARRORA.Components.Common;
using GARRORA.DTOs;
using GARRORA.Services.Billing;
using GARRORA.Services.Organizations;
using System.Linq;

namespace GARRORA.Components.Pages;

[Route("/billing")]
[Route("/billing-history")]
[InteractiveServerRenderMode]
public class BillingHistoryPage : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = null!;
    [Inject] private ISubscriptionBillingService BillingService { get; set; } = null!;

    /// <summary>
    /// Starts true so the table shows its progress bar during the first load. On the login redirect
    /// path it is never cleared.
    /// </summary>
    private bool _isLoading = true;
    /// <summary>
    /// One-slot gate shared by LoadInvoicesAsync and ViewInvoiceAsync. Each acquires it before
    /// calling the billing service and releases it in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    /// <summary>
    /// Starts as an empty result with total 0, page 1 and size 10. Rendering before the first load
    /// finishes then has a non-null Items list, and the pager reads "Showing 0 to 0 of 0 entries".
    /// </summary>
    private PagedResultDto<InvoiceListItemDto> _pagedResult = new(new List<InvoiceListItemDto>(), 0, 1, 10);
    
    // Filter & Pagination State
    private string? _searchTerm = "";
    /// <summary>
    /// These defaults match the first options in the status and sort selects and the first
    /// page-size option. The controls therefore show a selected value on first render.
    /// </summary>
    private string _statusFilter = "ALL";
    private string _sortBy = "InvoiceDate";
    private bool _sortDescending = true;
    private int _currentPage = 1;
    private int _pageSize = 10;
    
    // Modal State
    private bool _showInvoiceModal = false;
    /// <summary>
    /// Holds the last opened invoice. The dialog renders while this is non-null and
    /// _showInvoiceModal is its Visible state.
    /// </summary>
    private InvoiceDetailDto? _viewInvoice = null;

    // Icons
    private const string ReceiptLongIcon = "<path d=\"M0,0h24v24H0V0z\" fill=\"none\"/><g><path d=\"M19.5,3.5L18,2l-1.5,1.5L15,2l-1.5,1.5L12,2l-1.5,1.5L9,2L7.5,3.5L6,2v14H3v3c0,1.66,1.34,3,3,3h12c1.66,0,3-1.34,3-3V2 L19.5,3.5z M19,19c0,0.55-0.45,1-1,1s-1-0.45-1-1v-3H8V5h11V19z\"/><rect height=\"2\" width=\"6\" x=\"9\" y=\"7\"/><rect height=\"2\" width=\"2\" x=\"16\" y=\"7\"/><rect height=\"2\" width=\"6\" x=\"9\" y=\"10\"/><rect height=\"2\" width=\"2\" x=\"16\" y=\"10\"/></g>";
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.990 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.690-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
    private const string SubscriptionIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M21.41 11.58l-9-9C12.05 2.22 11.55 2 11 2H4c-1.1 0-2 .9-2 2v7c0 .55.22 1.05.59 1.42l9 9c.36.36.86.58 1.41.58.55 0 1.05-.22 1.41-.59l7-7c.37-.36.59-.86.59-1.41 0-.55-.23-1.06-.59-1.42zM5.5 7C4.67 7 4 6.33 4 5.5S4.67 4 5.5 4 7 4.67 7 5.5 6.33 7 5.5 7zm11.77 8.27L13 19.54l-4.27-4.27C8.28 14.81 8 14.19 8 13.5c0-1.38 1.12-2.5 2.5-2.5.69 0 1.32.28 1.77.74l.73.72.73-.73c.45-.45 1.08-.73 1.77-.73 1.38 0 2.5 1.12 2.5 2.5 0 .69-.28 1.32-.73 1.77z\"/>";
    private const string SearchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
    private const string ArrowDownIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 12l-1.41-1.41L13 16.17V4h-2v12.17l-5.58-5.59L4 12l8 8 8-8z\"/>";
    private const string ArrowUpIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M4 12l1.41 1.41L11 7.83V20h2V7.83l5.58 5.59L20 12l-8-8-8 8z\"/>";
    private const string ViewIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4.5C7 4.5 2.73 7.61 1 12c1.73 4.39 6 7.5 11 7.5s9.27-3.11 11-7.5c-1.73-4.39-6-7.5-11-7.5zM12 17c-2.76 0-5-2.24-5-5s2.24-5 5-5 5 2.24 5 5-2.24 5-5 5zm0-8c-1.66 0-3 1.34-3 3s1.34 3 3 3 3-1.34 3-3-1.34-3-3-3z\"/>";
    private const string ReceiptIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18 17H6v-2h12v2zm0-4H6v-2h12v2zm0-4H6V7h12v2zM3 22l1.5-1.5L6 22l1.5-1.5L9 22l1.5-1.5L12 22l1.5-1.5L15 22l1.5-1.5L18 22l1.5-1.5L21 22V2l-1.5 1.5L18 2l-1.5 1.5L15 2l-1.5 1.5L12 2l-1.5 1.5L9 2 7.5 3.5 6 2 4.5 3.5 3 2v20z\"/>";
    private const string CheckCircleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.590-7.59L19 8l-9 9z\"/>";

    /// <summary>
    /// Inline styles shared by the filter panel, the invoice table and the pager, plus the party
    /// detail lines in the dialog.
    /// </summary>
    private const string PanelStyle = "border-color: #E2E8F0; background-color: #FFFFFF;";
    private const string HeaderCellStyle = "font-weight: 600; color: #475569; font-size: 12px;";
    private const string PartyDetailStyle = "font-size: 11.5px; color: #475569;";

    protected override async Task OnInitializedAsync()
    {
        // An unauthenticated user is sent to the login page and no invoices are loaded. The two
        // false arguments ask for client-side navigation without forcing a reload and without
        // replacing the history entry.
        if (!OrgContext.IsAuthenticated)
        {
            Nav.NavigateTo("/login", false, false);
            return;
        }

        await LoadInvoicesAsync();
    }

    private async Task LoadInvoicesAsync()
    {
        // Blur and the clear button reload at the same moment; the circuit's DbContext takes one
        // query at a time, so the second load waits for the first.
        await _loadGate.WaitAsync();
        // This is set only after the gate is acquired. A queued call therefore turns loading on
        // again after the previous call's finally block has turned it off.
        _isLoading = true;
        try
        {
            // With no current organization context, Guid.Empty is used as the organization id and
            // the query still runs.
            var currentOrgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            // The PLATFORM_ADMIN role decides whether the list is narrowed by organization below
            // and whether the detail call is made with admin rights.
            var isPlatformAdmin = OrgContext.HasRole("PLATFORM_ADMIN");

            // Holders of PLATFORM_ADMIN send a null organization id, and everyone else sends the
            // current one. The category is always PLATFORM_SUBSCRIPTION and the date range is
            // always open; all other criteria come from the page's fields.
            var filter = new InvoiceFilterDto(
                OrganizationId: isPlatformAdmin ? null : currentOrgId,
                InvoiceCategory: "PLATFORM_SUBSCRIPTION",
                Status: _statusFilter,
                Search: _searchTerm,
                FromDate: null,
                ToDate: null,
                Page: _currentPage,
                PageSize: _pageSize,
                SortBy: _sortBy,
                SortDescending: _sortDescending
            );

            // A successful call replaces the whole result. If it throws, the previous page of rows
            // stays on screen and only the snackbar reports the error.
            _pagedResult = await BillingService.GetInvoicesAsync(filter);
        }
        catch (Exception ex)
        {
            // The exception message is shown to the user as is, and the page stays usable.
            Snackbar.Add($"Error loading invoices: {ex.Message}", Severity.Error);
        }
        finally
        {
            // The finally block runs on success and failure alike. Without the release, every
            // later load or view call would wait on the gate forever.
            _isLoading = false;
            _loadGate.Release();
        }
    }

    /// <summary>
    /// Runs when the search box loses focus. Moving back to page 1 keeps a narrowed result from
    /// being asked for a page past its end.
    /// </summary>
    private async Task OnSearchChanged()
    {
        _currentPage = 1;
        await LoadInvoicesAsync();
    }

    /// <summary>
    /// The term itself is already current because the field writes it on every keystroke, so this
    /// handler only decides when to query.
    /// </summary>
    private async Task OnSearchKeyDown(KeyboardEventArgs e)
    {
        // Only Enter triggers a search. Other keys just edit the stored term.
        if (e.Key == "Enter")
        {
            _currentPage = 1;
            await LoadInvoicesAsync();
        }
    }

    /// <summary>
    /// The stored term is emptied here before reloading, so the query never runs with the old text
    /// still held.
    /// </summary>
    private async Task OnSearchCleared()
    {
        _searchTerm = "";
        _currentPage = 1;
        await LoadInvoicesAsync();
    }

    /// <summary>
    /// The selected option string becomes the Status sent to the service, and paging restarts at
    /// page 1.
    /// </summary>
    private async Task OnStatusFilterChanged(string val)
    {
        _statusFilter = val;
        _currentPage = 1;
        await LoadInvoicesAsync();
    }

    /// <summary>
    /// Changing the sort field keeps the current page number, unlike the filter, search and
    /// page-size handlers.
    /// </summary>
    private async Task OnSortByChanged(string val)
    {
        _sortBy = val;
        await LoadInvoicesAsync();
    }

    /// <summary>
    /// Flips between descending and ascending and reloads. The direction button's icon and label
    /// follow the new value on the next render.
    /// </summary>
    private async Task ToggleSortDirection()
    {
        _sortDescending = !_sortDescending;
        await LoadInvoicesAsync();
    }

    /// <summary>
    /// Receives the 1-based page chosen in the pager and reloads with the other criteria unchanged.
    /// </summary>
    private async Task OnPageChanged(int page)
    {
        _currentPage = page;
        await LoadInvoicesAsync();
    }

    /// <summary>
    /// A new page size resets to page 1. For example, on page 3 of size 10 (rows 21-30), switching
    /// to 50 would otherwise ask for rows 101-150.
    /// </summary>
    private async Task OnPageSizeChanged(int size)
    {
        _pageSize = size;
        _currentPage = 1;
        await LoadInvoicesAsync();
    }

    /// <summary>
    /// Takes the same gate as LoadInvoicesAsync, so a detail fetch never overlaps a list load. It
    /// does not touch _isLoading, so the table shows no progress bar meanwhile.
    /// </summary>
    private async Task ViewInvoiceAsync(Guid invoiceId)
    {
        await _loadGate.WaitAsync();
        try
        {
            var currentOrgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            var isPlatformAdmin = OrgContext.HasRole("PLATFORM_ADMIN");

            // The result is assigned even when null. A missing or refused invoice therefore
            // removes any earlier dialog from the render tree, and the visibility flag is left
            // unchanged.
            _viewInvoice = await BillingService.GetInvoiceDetailAsync(invoiceId, currentOrgId, isPlatformAdmin);
            if (_viewInvoice != null)
            {
                _showInvoiceModal = true;
            }
            else
            {
                Snackbar.Add("Invoice details not found or access unauthorized.", Severity.Warning);
            }
        }
        catch (Exception ex)
        {
            // On an exception the assignment above never completes, so _viewInvoice keeps whatever
            // it held before.
            Snackbar.Add($"Error viewing invoice: {ex.Message}", Severity.Error);
        }
        finally
        {
            _loadGate.Release();
        }
    }

    /// <summary>
    /// The sequence numbers here are fixed literals, which lets the Blazor diff match frames
    /// between renders. The table, pager and dialog each sit in their own region, so their helpers
    /// can number from 0 without clashing with this method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", TextFragment("Billing History & Invoices | GARRORA"));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", "Billing History & Platform Invoices");
        builder.AddComponentParameter(4, "Subtitle", "Server-side ledger of statutory platform subscriptions, B2B tax invoices, GST breakdowns, and payment receipts.");
        builder.AddComponentParameter(5, "Icon", ReceiptLongIcon);
        builder.AddComponentParameter(6, "BadgeText", "Tax Invoices");
        // The method group is cast to RenderFragment so it can be passed as a component parameter
        // value.
        builder.AddComponentParameter(7, "ActionContent", (RenderFragment)RenderHeaderActions);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(8);
        builder.AddComponentParameter(9, "Elevation", 0);
        builder.AddComponentParameter(10, "Class", "pa-4 rounded-lg border mb-4");
        builder.AddComponentParameter(11, "Style", PanelStyle);
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)RenderFilters);
        builder.CloseComponent();

        // A region starts a fresh sequence-number space, so RenderInvoiceTable can reuse 0 and up
        // alongside the numbers already used at this level.
        builder.OpenRegion(13);
        RenderInvoiceTable(builder);
        builder.CloseRegion();

        builder.OpenRegion(14);
        RenderPager(builder);
        builder.CloseRegion();

        // The dialog region stays once an invoice is opened; setting _showInvoiceModal to false
        // passes Visible=false, which closes the dialog.
        if (_viewInvoice != null)
        {
            // The dialog region is emitted only after a successful ViewInvoiceAsync and stays
            // until a later view attempt sets _viewInvoice back to null.
            builder.OpenRegion(15);
            RenderInvoiceDialog(builder, _viewInvoice);
            builder.CloseRegion();
        }
    }

    private void RenderHeaderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "Color", Color.Secondary);
        builder.AddComponentParameter(3, "StartIcon", RefreshIcon);
        builder.AddComponentParameter(4, "Size", Size.Small);
        // Refresh reruns the query with the current filters, sort and page, and none of them are
        // reset.
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadInvoicesAsync));
        builder.AddComponentParameter(6, "Class", "font-weight-medium");
        builder.AddComponentParameter(7, "ChildContent", TextFragment("Refresh"));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(8);
        builder.AddComponentParameter(9, "Variant", Variant.Filled);
        builder.AddComponentParameter(10, "Color", Color.Primary);
        builder.AddComponentParameter(11, "StartIcon", SubscriptionIcon);
        builder.AddComponentParameter(12, "Size", Size.Small);
        // Setting Href makes this button a link to the subscription page rather than an event
        // handler.
        builder.AddComponentParameter(13, "Href", "/subscription");
        builder.AddComponentParameter(14, "Class", "font-weight-bold");
        builder.AddComponentParameter(15, "ChildContent", TextFragment("Subscription Details"));
        builder.CloseComponent();
    }

    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "Spacing", 2);
        builder.AddComponentParameter(2, "Class", "align-center");
        // The four filter controls share one MudGrid. Each RenderGridItem call passes a sequence
        // spaced 10 apart, because the helper uses offsets up to +5.
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(grid =>
        {
            // Search
            RenderGridItem(grid, 0, 12, 6, 4, null, item =>
            {
                item.OpenComponent<MudTextField<string>>(0);
                item.AddComponentParameter(1, "Placeholder", "Search invoice # or entity...");
                item.AddComponentParameter(2, "Adornment", Adornment.Start);
                item.AddComponentParameter(3, "AdornmentIcon", SearchIcon);
                // Immediate stores the term on every keystroke, so Enter (whose key event comes
                // before the change event) searches what was typed. The search itself runs from
                // OnBlur or Enter.
                item.AddComponentParameter(4, "Immediate", true);
                item.AddComponentParameter(5, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnSearchChanged));
                item.AddComponentParameter(6, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKeyDown));
                item.AddComponentParameter(7, "Variant", Variant.Outlined);
                item.AddComponentParameter(8, "Margin", Margin.Dense);
                item.AddComponentParameter(9, "Clearable", true);
                item.AddComponentParameter(10, "OnClearButtonClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSearchCleared));
                item.AddComponentParameter(11, "Value", _searchTerm);
                // This callback only stores the typed text. Reloading is left to blur, Enter and
                // the clear button.
                item.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _searchTerm = value));
                item.CloseComponent();
            });

            // Status filter
            RenderGridItem(grid, 10, 6, 3, 3, null, item =>
            {
                item.OpenComponent<MudSelect<string>>(0);
                item.AddComponentParameter(1, "Value", _statusFilter);
                // The select's chosen string goes straight to OnStatusFilterChanged, which both
                // stores it and reloads.
                item.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, OnStatusFilterChanged));
                item.AddComponentParameter(3, "Label", "Invoice Status");
                item.AddComponentParameter(4, "Variant", Variant.Outlined);
                item.AddComponentParameter(5, "Margin", Margin.Dense);
                item.AddComponentParameter(6, "Dense", true);
                item.AddComponentParameter(7, "ChildContent", (RenderFragment)(options =>
                {
                    // These option values are the exact strings held in _statusFilter and sent as
                    // the filter's Status, with ALL as the starting value.
                    RenderSelectItem(options, 0, "ALL", "All Statuses");
                    RenderSelectItem(options, 10, "PAID", "Paid");
                    RenderSelectItem(options, 20, "UNPAID", "Unpaid");
                    RenderSelectItem(options, 30, "PARTIAL", "Partially Paid");
                }));
                item.CloseComponent();
            });

            // Sort field
            RenderGridItem(grid, 20, 6, 3, 3, null, item =>
            {
                item.OpenComponent<MudSelect<string>>(0);
                item.AddComponentParameter(1, "Value", _sortBy);
                item.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSortByChanged));
                item.AddComponentParameter(3, "Label", "Sort By");
                item.AddComponentParameter(4, "Variant", Variant.Outlined);
                item.AddComponentParameter(5, "Margin", Margin.Dense);
                item.AddComponentParameter(6, "Dense", true);
                item.AddComponentParameter(7, "ChildContent", (RenderFragment)(options =>
                {
                    // These values are the SortBy keys sent to the billing service, and
                    // InvoiceDate is the initial choice.
                    RenderSelectItem(options, 0, "InvoiceDate", "Invoice Date");
                    RenderSelectItem(options, 10, "InvoiceNumber", "Invoice Number");
                    RenderSelectItem(options, 20, "TotalAmount", "Amount");
                    RenderSelectItem(options, 30, "Status", "Payment Status");
                }));
                item.CloseComponent();
            });

            // Sort direction
            RenderGridItem(grid, 30, 12, 12, 2, "d-flex justify-end", item =>
            {
                item.OpenComponent<MudButton>(0);
                item.AddComponentParameter(1, "Variant", Variant.Outlined);
                item.AddComponentParameter(2, "Size", Size.Small);
                // Both the icon and the Desc/Asc label are read from _sortDescending on each
                // render, so they always show the direction of the last query.
                item.AddComponentParameter(3, "StartIcon", _sortDescending ? ArrowDownIcon : ArrowUpIcon);
                item.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSortDirection));
                item.AddComponentParameter(5, "ChildContent", TextFragment(_sortDescending ? "Desc" : "Asc"));
                item.CloseComponent();
            });
        }));
        builder.CloseComponent();
    }

    private void RenderInvoiceTable(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTable<InvoiceListItemDto>>(0);
        // Rows come only from the current page of the last successful load. Sorting and paging are
        // done by the service, not by the table.
        builder.AddComponentParameter(1, "Items", _pagedResult.Items);
        builder.AddComponentParameter(2, "Elevation", 0);
        builder.AddComponentParameter(3, "Hover", true);
        builder.AddComponentParameter(4, "Dense", true);
        builder.AddComponentParameter(5, "Striped", false);
        // Bound to _isLoading, so the table shows its progress bar between the start of a load and
        // its finally block.
        builder.AddComponentParameter(6, "Loading", _isLoading);
        builder.AddComponentParameter(7, "LoadingProgressColor", Color.Primary);
        builder.AddComponentParameter(8, "Class", "rounded-lg border overflow-hidden");
        builder.AddComponentParameter(9, "Style", PanelStyle);
        builder.AddComponentParameter(10, "HeaderContent", (RenderFragment)(header =>
        {
            RenderHeaderCell(header, 0, "width: 70px; " + HeaderCellStyle, "Sl No.");
            RenderHeaderCell(header, 10, HeaderCellStyle, "Invoice Number");
            RenderHeaderCell(header, 20, HeaderCellStyle, "Date");
            RenderHeaderCell(header, 30, HeaderCellStyle, "Category");
            RenderHeaderCell(header, 40, HeaderCellStyle, "Billed Organization");
            RenderHeaderCell(header, 50, "text-align: right; " + HeaderCellStyle, "Amount (INR)");
            RenderHeaderCell(header, 60, HeaderCellStyle, "Status");
            RenderHeaderCell(header, 70, HeaderCellStyle, "Payment Mode");
            RenderHeaderCell(header, 80, "text-align: right; " + HeaderCellStyle, "Actions");
        }));
        // RowTemplate is a RenderFragment<T>. The outer lambda receives the row item and returns
        // the fragment that writes its cells, each spaced 10 apart for RenderCell's offsets.
        builder.AddComponentParameter(11, "RowTemplate", (RenderFragment<InvoiceListItemDto>)(context => row =>
        {
            // Serial numbers continue across pages. For example, on page 2 with page size 10, the
            // row at index 3 shows (2 - 1) * 10 + 3 + 1 = 14.
            RenderCell(row, 0, "Sl No.", "font-size: 12.5px; color: #64748B;", cell =>
                cell.AddContent(0, (_currentPage - 1) * _pageSize + _pagedResult.Items.IndexOf(context) + 1));

            RenderCell(row, 10, "Invoice Number", null, cell =>
            {
                cell.OpenElement(0, "span");
                cell.AddAttribute(1, "class", "font-weight-bold");
                cell.AddAttribute(2, "style", "font-size: 13px; color: #1E293B;");
                cell.AddContent(3, context.InvoiceNumber);
                cell.CloseElement();
            });

            RenderCell(row, 20, "Date", "font-size: 12.5px; color: #334155;", cell =>
                cell.AddContent(0, context.InvoiceDate.ToString("dd MMM yyyy")));

            RenderCell(row, 30, "Category", null, cell =>
            {
                cell.OpenElement(0, "span");
                cell.AddAttribute(1, "class", "badge badge-info");
                cell.AddAttribute(2, "style", "font-size: 10px; padding: 2px 6px;");
                // Any category other than PLATFORM_SUBSCRIPTION is labelled "Professional Fee".
                cell.AddContent(3, context.InvoiceCategory == "PLATFORM_SUBSCRIPTION" ? "SaaS License" : "Professional Fee");
                cell.CloseElement();
            });

            RenderCell(row, 40, "Billed Organization", "font-size: 12.5px; color: #334155;", cell =>
                cell.AddContent(0, context.BilledToOrganizationName));

            RenderCell(row, 50, "Amount", "text-align: right;", cell =>
            {
                cell.OpenElement(0, "div");
                cell.AddAttribute(1, "class", "font-weight-bold");
                cell.AddAttribute(2, "style", "font-size: 13px; color: #0F172A;");
                // N2 formats with two decimals and the current culture's group separator. For
                // example, 1234.5 becomes "1,234.50" under an English culture.
                cell.AddContent(3, "₹" + context.TotalAmountInr.ToString("N2"));
                cell.CloseElement();
                cell.OpenElement(4, "div");
                cell.AddAttribute(5, "class", "text-muted");
                cell.AddAttribute(6, "style", "font-size: 10px;");
                cell.AddContent(7, "Incl. GST ₹" + context.TaxTotalInr.ToString("N2"));
                cell.CloseElement();
            });

            RenderCell(row, 60, "Status", null, cell =>
            {
                cell.OpenElement(0, "span");
                // PAID gets the success badge, PARTIAL the warning badge, and every other status,
                // UNPAID included, the secondary badge.
                cell.AddAttribute(1, "class", "badge " + (context.Status == "PAID" ? "badge-success" : context.Status == "PARTIAL" ? "badge-warning" : "badge-secondary"));
                cell.AddAttribute(2, "style", "font-size: 11px; padding: 2px 8px; font-weight: 600;");
                cell.AddContent(3, context.Status);
                cell.CloseElement();
            });

            RenderCell(row, 70, "Payment Mode", "font-size: 12px; color: #64748B;", cell =>
                cell.AddContent(0, context.PaymentMethodSummary));

            RenderCell(row, 80, "Actions", "text-align: right;", cell =>
            {
                cell.OpenComponent<MudButton>(0);
                cell.AddComponentParameter(1, "Variant", Variant.Outlined);
                cell.AddComponentParameter(2, "Color", Color.Primary);
                cell.AddComponentParameter(3, "Size", Size.Small);
                cell.AddComponentParameter(4, "StartIcon", ViewIcon);
                // The lambda captures this row's Id, so each View button opens its own invoice.
                cell.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewInvoiceAsync(context.Id)));
                cell.AddComponentParameter(6, "ChildContent", TextFragment("View"));
                cell.CloseComponent();
            });
        }));
        // The table shows this block when Items is empty, for example after a filter matching
        // nothing or before the first load returns.
        builder.AddComponentParameter(12, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenElement(0, "div");
            empty.AddAttribute(1, "class", "pa-12 text-center");
            empty.OpenComponent<MudIcon>(2);
            empty.AddComponentParameter(3, "Icon", ReceiptLongIcon);
            empty.AddComponentParameter(4, "Size", Size.Large);
            empty.AddComponentParameter(5, "Color", Color.Secondary);
            empty.AddComponentParameter(6, "Class", "mb-2");
            empty.CloseComponent();
            empty.OpenComponent<MudText>(7);
            empty.AddComponentParameter(8, "Typo", Typo.body2);
            empty.AddComponentParameter(9, "Class", "font-weight-bold");
            empty.AddComponentParameter(10, "ChildContent", TextFragment("No Invoices Found"));
            empty.CloseComponent();
            empty.OpenComponent<MudText>(11);
            empty.AddComponentParameter(12, "Typo", Typo.caption);
            empty.AddComponentParameter(13, "Color", Color.Secondary);
            empty.AddComponentParameter(14, "ChildContent", TextFragment("No billing records match the selected filter criteria."));
            empty.CloseComponent();
            empty.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderPager(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center justify-space-between pa-4 border rounded-b-lg mt-2 flex-wrap gap-2");
        builder.AddAttribute(2, "style", PanelStyle);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "d-flex align-center gap-2");

        // The first entry is the zero-based offset plus one, or plus nothing when the page is
        // empty. For example, page 3 of size 10 with 5 rows gives 21. The first render gives (1 -
        // 1) * 10 + 0 = 0.
        var firstEntry = (_currentPage - 1) * _pageSize + (_pagedResult.Items.Any() ? 1 : 0);
        // The last entry is capped by the total. For example, page 3 of size 10 with a total of 25
        // gives min(30, 25) = 25, so the text reads "Showing 21 to 25 of 25 entries".
        var lastEntry = Math.Min(_currentPage * _pageSize, _pagedResult.TotalCount);

        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.body2);
        builder.AddComponentParameter(7, "Color", Color.Secondary);
        builder.AddComponentParameter(8, "ChildContent", TextFragment($"Showing {firstEntry} to {lastEntry} of {_pagedResult.TotalCount} entries"));
        builder.CloseComponent();

        builder.OpenComponent<MudSelect<int>>(9);
        builder.AddComponentParameter(10, "Value", _pageSize);
        // Only 10, 20 and 50 are offered, and any change goes through OnPageSizeChanged, which
        // restarts at page 1.
        builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<int>(this, OnPageSizeChanged));
        builder.AddComponentParameter(12, "Dense", true);
        builder.AddComponentParameter(13, "Margin", Margin.Dense);
        builder.AddComponentParameter(14, "Style", "width: 80px;");
        builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(options =>
        {
            RenderSelectItem(options, 0, 10, "10");
            RenderSelectItem(options, 10, 20, "20");
            RenderSelectItem(options, 20, 50, "50");
        }));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenComponent<MudPagination>(16);
        // The page count rounds up. For example, 25 invoices at size 10 gives ceil(2.5) = 3, and a
        // total of 0 gives 0 pages.
        builder.AddComponentParameter(17, "Count", (int)Math.Ceiling((double)_pagedResult.TotalCount / _pageSize));
        // Selected reflects the page last requested, and SelectedChanged feeds OnPageChanged to
        // load the new page.
        builder.AddComponentParameter(18, "Selected", _currentPage);
        builder.AddComponentParameter(19, "SelectedChanged", EventCallback.Factory.Create<int>(this, OnPageChanged));
        builder.AddComponentParameter(20, "Color", Color.Primary);
        builder.AddComponentParameter(21, "Variant", Variant.Outlined);
        builder.AddComponentParameter(22, "Size", Size.Small);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderInvoiceDialog(RenderTreeBuilder builder, InvoiceDetailDto invoice)
    {
        builder.OpenComponent<MudDialog>(0);
        // Escape may close the dialog, and it spans the width up to MudBlazor's medium maximum.
        builder.AddComponentParameter(1, "Options", new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Medium, FullWidth = true });
        builder.AddComponentParameter(2, "Visible", _showInvoiceModal);
        // Two-way binding. When the dialog closes itself (Escape), the flag is set false.
        builder.AddComponentParameter(3, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _showInvoiceModal = value));
        builder.AddComponentParameter(4, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(0, "div");
            title.AddAttribute(1, "class", "d-flex align-center justify-space-between w-100");
            title.OpenElement(2, "div");
            title.AddAttribute(3, "class", "d-flex align-center gap-2");
            title.OpenComponent<MudIcon>(4);
            title.AddComponentParameter(5, "Icon", ReceiptIcon);
            title.AddComponentParameter(6, "Color", Color.Primary);
            title.CloseComponent();
            title.OpenComponent<MudText>(7);
            title.AddComponentParameter(8, "Typo", Typo.h6);
            title.AddComponentParameter(9, "ChildContent", TextFragment("Tax Invoice " + invoice.InvoiceNumber));
            title.CloseComponent();
            title.CloseElement();
            title.OpenElement(10, "span");
            title.AddAttribute(11, "class", "badge " + (invoice.Status == "PAID" ? "badge-success" : "badge-secondary"));
            title.AddContent(12, invoice.Status);
            title.CloseElement();
            title.CloseElement();
        }));
        // The body reads the invoice passed in here, which is the same object as _viewInvoice at
        // render time.
        builder.AddComponentParameter(5, "DialogContent", (RenderFragment)(content => RenderInvoiceDetails(content, invoice)));
        builder.AddComponentParameter(6, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(0);
            // Close only hides the dialog. _viewInvoice is kept, so the region stays in the tree
            // with Visible false.
            actions.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showInvoiceModal = false));
            actions.AddComponentParameter(2, "ChildContent", TextFragment("Close"));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderInvoiceDetails(RenderTreeBuilder builder, InvoiceDetailDto invoice)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-column gap-3");

        // Parties
        builder.OpenComponent<MudGrid>(2);
        builder.AddComponentParameter(3, "Spacing", 2);
        builder.AddComponentParameter(4, "Class", "pa-3 rounded-lg");
        builder.AddComponentParameter(5, "Style", "background-color: #F8FAFC; border: 1px solid #E2E8F0;");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(grid =>
        {
            // A null md argument makes RenderGridItem omit the md parameter, so the two party
            // blocks sit side by side from small screens up.
            RenderGridItem(grid, 0, 12, 6, null, null, item =>
                RenderParty(item, "Billed By", invoice.BillingOrganizationName, invoice.BillingGstin ?? "27AAAFS1234K1Z5", invoice.BillingPan ?? "AAAFS1234K"));
            RenderGridItem(grid, 10, 12, 6, null, null, item =>
                RenderParty(item, "Billed To (Customer)", invoice.BilledToOrganizationName, invoice.BilledToGstin ?? "N/A", invoice.BilledToPan ?? "N/A"));
        }));
        builder.CloseComponent();

        // Line items
        builder.OpenComponent<MudTable<SubscriptionInvoiceLineDto>>(7);
        builder.AddComponentParameter(8, "Items", invoice.Lines);
        builder.AddComponentParameter(9, "Elevation", 0);
        builder.AddComponentParameter(10, "Dense", true);
        builder.AddComponentParameter(11, "Class", "border rounded-lg");
        builder.AddComponentParameter(12, "HeaderContent", (RenderFragment)(header =>
        {
            RenderHeaderCell(header, 0, null, "Description");
            RenderHeaderCell(header, 10, null, "SAC/HSN");
            RenderHeaderCell(header, 20, "text-align: right;", "Unit Price");
            RenderHeaderCell(header, 30, "text-align: right;", "GST Rate");
            RenderHeaderCell(header, 40, "text-align: right;", "Total");
        }));
        builder.AddComponentParameter(13, "RowTemplate", (RenderFragment<SubscriptionInvoiceLineDto>)(line => row =>
        {
            RenderCell(row, 0, null, null, cell => cell.AddContent(0, line.Description));
            // A null code is replaced by a fixed literal code.
            RenderCell(row, 10, null, null, cell => cell.AddContent(0, line.SacHsnCode ?? "998313"));
            RenderCell(row, 20, null, "text-align: right;", cell => cell.AddContent(0, "₹" + line.UnitPriceInr.ToString("N2")));
            RenderCell(row, 30, null, "text-align: right;", cell =>
            {
                // The rate and the percent sign are written as two text frames. For example, 18
                // renders as "18%".
                cell.AddContent(0, line.TaxRatePercent);
                cell.AddContent(1, "%");
            });
            // The trailing argument is RenderCell's optional CSS class, which makes only the line
            // total bold.
            RenderCell(row, 40, null, "text-align: right;", cell => cell.AddContent(0, "₹" + line.LineTotalInr.ToString("N2")), "font-weight-bold");
        }));
        builder.CloseComponent();

        // Totals
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "d-flex flex-column align-end gap-1 pa-2");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "style", "font-size: 12.5px;");
        builder.AddContent(18, "Subtotal: ");
        builder.OpenElement(19, "strong");
        builder.AddContent(20, "₹" + invoice.SubTotalInr.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "style", "font-size: 12.5px;");
        // The label text here is fixed. The figure beside it is the invoice's own TaxTotalInr and
        // is not summed from the lines.
        builder.AddContent(23, "IGST / CGST+SGST (18%): ");
        builder.OpenElement(24, "strong");
        builder.AddContent(25, "₹" + invoice.TaxTotalInr.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "font-weight-bold");
        builder.AddAttribute(28, "style", "font-size: 15px; color: #2563EB;");
        builder.AddContent(29, "Grand Total: ₹" + invoice.TotalAmountInr.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();

        // Payments
        if (invoice.Payments.Any())
        {
            builder.OpenComponent<MudText>(30);
            builder.AddComponentParameter(31, "Typo", Typo.caption);
            builder.AddComponentParameter(32, "Class", "font-weight-bold text-uppercase text-muted");
            builder.AddComponentParameter(33, "ChildContent", TextFragment("Settlement Receipts"));
            builder.CloseComponent();

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "d-flex flex-column gap-1");
            // Each pass reuses the same sequence numbers, as Blazor allows in loops. Without keys,
            // payment rows are matched by position between renders.
            foreach (var payment in invoice.Payments)
            {
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "pa-2 rounded d-flex align-center justify-space-between");
                builder.AddAttribute(38, "style", "background-color: #F0FDF4; border: 1px solid #DCFCE7; font-size: 12px;");
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "d-flex align-center gap-2");
                builder.OpenComponent<MudIcon>(41);
                builder.AddComponentParameter(42, "Icon", CheckCircleIcon);
                builder.AddComponentParameter(43, "Color", Color.Success);
                builder.AddComponentParameter(44, "Size", Size.Small);
                builder.CloseComponent();
                builder.OpenElement(45, "span");
                builder.AddContent(46, "Paid ₹" + payment.AmountInr.ToString("N2") + " via ");
                builder.OpenElement(47, "strong");
                builder.AddContent(48, payment.PaymentMethod);
                builder.CloseElement();
                // The hh:mm tt format gives a 12-hour clock with an AM/PM designator after the
                // day, month and year.
                builder.AddContent(49, " (" + payment.PaymentDate.ToString("dd MMM yyyy hh:mm tt") + ")");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(50, "span");
                builder.AddAttribute(51, "class", "text-muted");
                // A payment with no gateway transaction id shows "Ref: N/A".
                builder.AddContent(52, "Ref: " + (payment.GatewayTransactionId ?? "N/A"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Writes one party block: a caption heading, the bold name, then GSTIN and PAN lines. The
    /// caller has already replaced any null value.
    /// </summary>
    private static void RenderParty(RenderTreeBuilder builder, string heading, string name, string gstin, string pan)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.caption);
        builder.AddComponentParameter(2, "Color", Color.Secondary);
        builder.AddComponentParameter(3, "Class", "text-uppercase font-weight-bold");
        builder.AddComponentParameter(4, "ChildContent", TextFragment(heading));
        builder.CloseComponent();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "font-weight-bold");
        builder.AddAttribute(7, "style", "font-size: 13.5px; color: #0F172A;");
        builder.AddContent(8, name);
        builder.CloseElement();
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "style", PartyDetailStyle);
        builder.AddContent(11, "GSTIN: " + gstin);
        builder.CloseElement();
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "style", PartyDetailStyle);
        builder.AddContent(14, "PAN: " + pan);
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps content in a MudItem using offsets +1 to +5 from the given sequence, so callers space
    /// their calls 10 apart. Optional md and class are skipped when null, but the fixed offsets
    /// keep ChildContent on the same sequence either way.
    /// </summary>
    private static void RenderGridItem(RenderTreeBuilder builder, int sequence, int xs, int sm, int? md, string? cssClass, RenderFragment content)
    {
        builder.OpenComponent<MudItem>(sequence);
        builder.AddComponentParameter(sequence + 1, "xs", xs);
        builder.AddComponentParameter(sequence + 2, "sm", sm);
        if (md.HasValue)
        {
            builder.AddComponentParameter(sequence + 3, "md", md.Value);
        }
        if (cssClass != null)
        {
            builder.AddComponentParameter(sequence + 4, "Class", cssClass);
        }
        builder.AddComponentParameter(sequence + 5, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds one MudSelectItem&lt;T&gt; at sequence and sequence + 1 to + 2. T must match the
    /// enclosing MudSelect's value type, string for the filters and int for page size.
    /// </summary>
    private static void RenderSelectItem<T>(RenderTreeBuilder builder, int sequence, T value, string text)
    {
        builder.OpenComponent<MudSelectItem<T>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        builder.AddComponentParameter(sequence + 2, "ChildContent", TextFragment(text));
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds a MudTh with an optional inline style. ChildContent always takes offset +2, whether or
    /// not a style was given.
    /// </summary>
    private static void RenderHeaderCell(RenderTreeBuilder builder, int sequence, string? style, string text)
    {
        builder.OpenComponent<MudTh>(sequence);
        if (style != null)
        {
            builder.AddComponentParameter(sequence + 1, "Style", style);
        }
        builder.AddComponentParameter(sequence + 2, "ChildContent", TextFragment(text));
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds a MudTd, omitting DataLabel, Style and Class when null. Offsets +1 to +4 stay fixed, so
    /// callers stepping by 10 never overlap.
    /// </summary>
    private static void RenderCell(RenderTreeBuilder builder, int sequence, string? dataLabel, string? style, RenderFragment content, string? cssClass = null)
    {
        builder.OpenComponent<MudTd>(sequence);
        if (dataLabel != null)
        {
            builder.AddComponentParameter(sequence + 1, "DataLabel", dataLabel);
        }
        if (style != null)
        {
            builder.AddComponentParameter(sequence + 2, "Style", style);
        }
        if (cssClass != null)
        {
            builder.AddComponentParameter(sequence + 3, "Class", cssClass);
        }
        builder.AddComponentParameter(sequence + 4, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps plain text as a RenderFragment at sequence 0, so literal strings can fill ChildContent
    /// and similar fragment parameters.
    /// </summary>
    private static RenderFragment TextFragment(string text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// Private attribute whose Mode returns the InteractiveServer render mode. It derives from
    /// RenderModeAttribute, which is how Blazor reads a component's render mode from an attribute.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
    }
}
