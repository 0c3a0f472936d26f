/*
 * Renders a client-portal page that lists the signed-in organization's documents with search, sort
 * and paging, and lets the user submit a new file, view a document's details and download a file.
 * The component builds its markup by hand in BuildRenderTree, which calls Render* helpers and
 * small static Add* helpers that each wrap their output in a region. State lives in private
 * fields: the filter fields feed LoadDocumentsAsync, which asks the document vault service for one
 * page and stores it in _pagedResult, and every filter handler changes a field and then reloads.
 * Upload, details and download each read the user and organization ids from the organization
 * context, call the vault service, and report the outcome through snackbars. Initialization
 * redirects to the login page when the user is not authenticated; otherwise it loads the
 * financial-year list and then the first page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using MudBlazor;
using GARRORA.Components.Common;
using GARRORA.Data;
using GARRORA.DTOs;
using GARRORA.Services.Organizations;
using GARRORA.Services.Storage;

namespace GARRORA.Components.Pages.Client;

/// <summary>
/// The page answers at this route; with the render-mode attribute below, its event handlers run on
/// the server over an interactive circuit.
/// </summary>
[Route("/client/documents")]
[ClientDocuments.InteractiveServerRenderMode]
public class ClientDocuments : ComponentBase
{
    /// <summary>
    /// Used only to call the browser-side download function after a file has been read into memory.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Used directly only for the financial-year list; every document read and write goes through
    /// DocumentVault.
    /// </summary>
    [Inject] private GarroraDbContext Db { get; set; } = default!;
    /// <summary>
    /// Supplies the authentication flag, the user id, the organization id and the badge's
    /// financial-year code. When CurrentContext is null, the calls below pass Guid.Empty for both
    /// ids.
    /// </summary>
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IDocumentVaultService DocumentVault { get; set; } = default!;

    /// <summary>
    /// SVG path markup passed as an icon parameter. It is shared by the header button, the
    /// empty-state button and the upload dialog's title.
    /// </summary>
    private const string UploadIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zm4 18H6V4h7v5h5v11zM8 15.01l1.41 1.41L11 14.84V19h2v-4.16l1.59 1.59L16 15.01 12.01 11z\"/>";
    /// <summary>
    /// SVG path markup shared by the table row, the mobile card and the details dialog, each as the
    /// icon of a download control.
    /// </summary>
    private const string DownloadIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>";
    /// <summary>
    /// Inline style shared by the filter panel, the loading and empty panels, the table, the cards
    /// and the pager, so they all draw the same border and background.
    /// </summary>
    private const string CardStyle = "border-color: #E2E8F0; background-color: #FFFFFF;";

    /// <summary>
    /// Starts true so that the first render, which happens before OnInitializedAsync finishes,
    /// shows the loading panel instead of the empty-state panel.
    /// </summary>
    private bool _isLoading = true;
    /// <summary>
    /// Stays null until the first successful load. A later failed load leaves the previous page in
    /// place, so the list keeps showing it.
    /// </summary>
    private PagedResult<DocumentItemDto>? _pagedResult;
    
    /// <summary>
    /// Two-way bound to the search box and updated on every change; it does not trigger a load by
    /// itself.
    /// </summary>
    private string _searchTerm = "";
    /// <summary>
    /// Set inside LoadDocumentsAsync to the term that was just sent to the service. OnSearchChanged
    /// compares against it to tell whether the box holds a term that has not been loaded yet.
    /// </summary>
    private string _loadedSearchTerm = "";
    /// <summary>
    /// Takes one of three values from the Sort By select, "UploadedAt", "FileName" or "Size", and
    /// is passed unchanged to the service as the sort key.
    /// </summary>
    private string _sortBy = "UploadedAt";
    private bool _sortDescending = true;
    /// <summary>
    /// One-based page number, matching MudPagination's Selected value; reset to 1 by search and
    /// page-size changes.
    /// </summary>
    private int _currentPage = 1;
    /// <summary>
    /// Matches the select options 10, 20 and 50. Its starting value must be one of them, or the
    /// select would hold a value with no matching item.
    /// </summary>
    private int _pageSize = 10;

    // Dropdown lists
    private List<(Guid fyId, string fyCode, string fyDisplay)> _financialYearsList = new();

    // Client Upload Modal States
    private bool _showUploadModal;
    /// <summary>
    /// The handle returned by InputFile. Only its name, size and content type are read before
    /// submission; the content is streamed when the upload runs.
    /// </summary>
    private IBrowserFile? _selectedFile;
    /// <summary>
    /// Null means the "General Document" option. OpenUploadModal does not reset it, so the last
    /// choice stays selected the next time the dialog opens.
    /// </summary>
    private Guid? _uploadFinancialYearId;
    private string? _uploadRemarks;
    /// <summary>
    /// True while an upload runs. It disables both dialog buttons and swaps the submit label for a
    /// spinner, so a second submit cannot start during the first.
    /// </summary>
    private bool _isUploading;

    // Details Modal States
    private bool _showDetailsModal;
    /// <summary>
    /// Holds the last details loaded. Closing the dialog only clears _showDetailsModal, so the DTO
    /// and the dialog stay in the tree until another document's details replace them.
    /// </summary>
    private DocumentDetailsDto? _activeDetails;

    /// <summary>
    /// Each top-level section sits in its own region, so the sequence numbers inside a Render*
    /// helper only need to be unique within that helper. The two dialogs stay in the tree and their
    /// flags drive Visible (a MudDialog taken out of the tree stays open); the details dialog also
    /// needs a loaded DTO, so it renders nothing until one is loaded.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser tab's title from its child content; it sits outside the
        // regions, so its sequence numbers share this method's numbering with the region numbers 2
        // to 7.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "My Documents | Client Portal")));
        builder.CloseComponent();

        builder.OpenRegion(2);
        RenderHeader(builder);
        builder.CloseRegion();

        builder.OpenRegion(3);
        RenderFilters(builder);
        builder.CloseRegion();

        builder.OpenRegion(4);
        RenderSummary(builder);
        builder.CloseRegion();

        builder.OpenRegion(5);
        RenderDocuments(builder);
        builder.CloseRegion();

        builder.OpenRegion(6);
        RenderUploadModal(builder);
        builder.CloseRegion();

        // The check also lets RenderDetailsModal take a non-null DTO. Once set, _activeDetails
        // only becomes null again when a details call returns null.
        if (_activeDetails != null)
        {
            builder.OpenRegion(7);
            RenderDetailsModal(builder, _activeDetails);
            builder.CloseRegion();
        }
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageHeader>(0);
        builder.AddComponentParameter(1, "Title", "My Filing Documents & Evidence");
        builder.AddComponentParameter(2, "Subtitle", "Secure client repository for statutory filings, challans, returns, and evidence submissions.");
        builder.AddComponentParameter(3, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 6h-8l-2-2H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm-5 3c1.1 0 2 .9 2 2s-.9 2-2 2-2-.9-2-2 .9-2 2-2zm4 8h-8v-1c0-1.33 2.67-2 4-2s4 .67 4 2v1z\"/>");
        // Shows the financial-year code from the organization context, or the fixed fallback text
        // when there is no context or no code.
        builder.AddComponentParameter(4, "BadgeText", OrgContext.CurrentContext?.FinancialYearCode ?? "FY 2025-26");
        builder.AddComponentParameter(5, "ActionContent", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(0);
            actions.AddComponentParameter(1, "Variant", Variant.Outlined);
            actions.AddComponentParameter(2, "Color", Color.Secondary);
            actions.AddComponentParameter(3, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>");
            actions.AddComponentParameter(4, "Size", Size.Small);
            // Refresh reloads with the current search, sort and page, without resetting to page 1.
            actions.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadDocumentsAsync));
            actions.AddComponentParameter(6, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Refresh")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(7);
            actions.AddComponentParameter(8, "Variant", Variant.Filled);
            actions.AddComponentParameter(9, "Color", Color.Primary);
            actions.AddComponentParameter(10, "StartIcon", UploadIcon);
            actions.AddComponentParameter(11, "Size", Size.Small);
            // Opening the dialog also clears the previously chosen file and notes; see
            // OpenUploadModal.
            actions.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenUploadModal));
            actions.AddComponentParameter(13, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Submit Document")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "pa-4 rounded-lg border mb-4");
        builder.AddComponentParameter(3, "Style", CardStyle);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudGrid>(0);
            paper.AddComponentParameter(1, "Spacing", 2);
            paper.AddComponentParameter(2, "Class", "align-center");
            paper.AddComponentParameter(3, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(0);
                grid.AddComponentParameter(1, "xs", 12);
                grid.AddComponentParameter(2, "sm", 6);
                grid.AddComponentParameter(3, "md", 5);
                grid.AddComponentParameter(4, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTextField<string>>(0);
                    item.AddComponentParameter(1, "Placeholder", "Search file name...");
                    item.AddComponentParameter(2, "Adornment", Adornment.Start);
                    item.AddComponentParameter(3, "AdornmentIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>");
                    // With Immediate off, the field reports its value on change rather than on
                    // each keystroke, so _searchTerm only updates when the text is committed.
                    item.AddComponentParameter(4, "Immediate", false);
                    // Blur is one of three triggers for a search load, along with Enter and the
                    // clear button; OnSearchChanged skips the load when the term has not changed.
                    item.AddComponentParameter(5, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnSearchChanged));
                    // Enter is taken on key-up: the text field sends its new text on change, which
                    // comes after key-down.
                    item.AddComponentParameter(6, "OnKeyUp", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKeyDown));
                    item.AddComponentParameter(7, "Variant", Variant.Outlined);
                    item.AddComponentParameter(8, "Margin", Margin.Dense);
                    item.AddComponentParameter(9, "Clearable", true);
                    // The clear button empties the term and reloads from page 1 in one step,
                    // without waiting for a blur.
                    item.AddComponentParameter(10, "OnClearButtonClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSearchCleared));
                    item.AddComponentParameter(11, "Value", _searchTerm);
                    // Only stores the text; loading is left to the blur, Enter and clear handlers,
                    // so typing alone never queries.
                    item.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _searchTerm = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(5);
                grid.AddComponentParameter(6, "xs", 6);
                grid.AddComponentParameter(7, "sm", 3);
                grid.AddComponentParameter(8, "md", 4);
                grid.AddComponentParameter(9, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudSelect<string>>(0);
                    item.AddComponentParameter(1, "Value", _sortBy);
                    // A sort-key change reloads at once and keeps the current page.
                    item.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSortByChanged));
                    item.AddComponentParameter(3, "Label", "Sort By");
                    item.AddComponentParameter(4, "Variant", Variant.Outlined);
                    item.AddComponentParameter(5, "Margin", Margin.Dense);
                    item.AddComponentParameter(6, "Dense", true);
                    item.AddComponentParameter(7, "ChildContent", (RenderFragment)(options =>
                    {
                        // These sequence numbers are local to the options fragment, since
                        // AddSelectItem wraps each option in its own region.
                        AddSelectItem(options, 0, "UploadedAt", "Date Uploaded");
                        AddSelectItem(options, 1, "FileName", "File Name");
                        AddSelectItem(options, 2, "Size", "File Size");
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(10);
                grid.AddComponentParameter(11, "xs", 6);
                grid.AddComponentParameter(12, "sm", 3);
                grid.AddComponentParameter(13, "md", 3);
                grid.AddComponentParameter(14, "Class", "d-flex align-center justify-end");
                grid.AddComponentParameter(15, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudIconButton>(0);
                    // The icon reflects the current direction; ToggleSortDirection flips
                    // _sortDescending and reloads.
                    item.AddComponentParameter(1, "Icon", _sortDescending
                        ? "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 12l-1.41-1.41L13 16.17V4h-2v12.17l-5.58-5.59L4 12l8 8 8-8z\"/>"
                        : "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M4 12l1.41 1.41L11 7.83V20h2V7.83l5.58 5.59L20 12l-8-8-8 8z\"/>");
                    item.AddComponentParameter(2, "Size", Size.Small);
                    item.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSortDirection));
                    item.AddComponentParameter(4, "aria-label", "Toggle Sort Direction");
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderSummary(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center justify-space-between flex-wrap gap-2 mb-3");

        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(4, "Class", "font-weight-bold");
        builder.AddComponentParameter(5, "Style", "color: #334155;");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(0, "Available Documents (");
            // Shows 0 before the first successful load, when _pagedResult is still null.
            text.AddContent(1, _pagedResult?.TotalCount ?? 0);
            text.AddContent(2, " total)");
        }));
        builder.CloseComponent();

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "text-muted");
        builder.AddAttribute(9, "style", "font-size: 13px;");
        builder.AddContent(10, "Showing ");
        // The start and end indexes come from the paged result as computed by the service; with no
        // result yet both show 0.
        builder.AddContent(11, _pagedResult?.StartItemIndex ?? 0);
        builder.AddContent(12, " - ");
        builder.AddContent(13, _pagedResult?.EndItemIndex ?? 0);
        builder.AddContent(14, " of ");
        builder.AddContent(15, _pagedResult?.TotalCount ?? 0);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderDocuments(RenderTreeBuilder builder)
    {
        // The spinner shows only while the first load is pending. On later reloads _pagedResult is
        // already set, so the old rows stay on screen until the new page arrives.
        if (_isLoading && _pagedResult == null)
        {
            builder.OpenComponent<MudPaper>(0);
            builder.AddComponentParameter(1, "Elevation", 0);
            builder.AddComponentParameter(2, "Class", "pa-12 text-center rounded-lg border");
            builder.AddComponentParameter(3, "Style", CardStyle);
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudProgressCircular>(0);
                paper.AddComponentParameter(1, "Color", Color.Primary);
                paper.AddComponentParameter(2, "Indeterminate", true);
                paper.AddComponentParameter(3, "Size", Size.Large);
                paper.AddComponentParameter(4, "Class", "mb-3");
                paper.CloseComponent();

                paper.OpenComponent<MudText>(5);
                paper.AddComponentParameter(6, "Typo", Typo.body2);
                paper.AddComponentParameter(7, "Color", Color.Secondary);
                paper.AddComponentParameter(8, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Loading authorized documents...")));
                paper.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else if (_pagedResult == null || !_pagedResult.Items.Any())
        {
            // Also reached when a load finished without ever producing a result, for example when
            // the first call threw, so the user sees the empty state and an upload button.
            builder.OpenComponent<MudPaper>(5);
            builder.AddComponentParameter(6, "Elevation", 0);
            builder.AddComponentParameter(7, "Class", "pa-12 text-center rounded-lg border");
            builder.AddComponentParameter(8, "Style", CardStyle);
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudIcon>(0);
                paper.AddComponentParameter(1, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 6h-8l-2-2H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm0 12H4V8h16v10z\"/>");
                paper.AddComponentParameter(2, "Size", Size.Large);
                paper.AddComponentParameter(3, "Color", Color.Secondary);
                paper.AddComponentParameter(4, "Class", "mb-2");
                paper.CloseComponent();

                paper.OpenComponent<MudText>(5);
                paper.AddComponentParameter(6, "Typo", Typo.h6);
                paper.AddComponentParameter(7, "Class", "font-weight-bold mb-1");
                paper.AddComponentParameter(8, "ChildContent", (RenderFragment)(text => text.AddContent(0, "No Documents Available")));
                paper.CloseComponent();

                paper.OpenComponent<MudText>(9);
                paper.AddComponentParameter(10, "Typo", Typo.body2);
                paper.AddComponentParameter(11, "Color", Color.Secondary);
                paper.AddComponentParameter(12, "Class", "mb-4");
                paper.AddComponentParameter(13, "ChildContent", (RenderFragment)(text => text.AddContent(0, "You do not currently have any statutory filing documents in this view.")));
                paper.CloseComponent();

                paper.OpenComponent<MudButton>(14);
                paper.AddComponentParameter(15, "Variant", Variant.Filled);
                paper.AddComponentParameter(16, "Color", Color.Primary);
                paper.AddComponentParameter(17, "StartIcon", UploadIcon);
                paper.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenUploadModal));
                paper.AddComponentParameter(19, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Submit Document")));
                paper.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            var result = _pagedResult;

            // The table and the cards are both rendered every time; CSS classes on their wrappers
            // decide which one shows, so data and handlers are bound twice per document.
            builder.OpenRegion(10);
            RenderTable(builder, result);
            builder.CloseRegion();

            builder.OpenRegion(11);
            RenderCards(builder, result);
            builder.CloseRegion();

            builder.OpenRegion(12);
            RenderPager(builder, result);
            builder.CloseRegion();
        }
    }

    private void RenderTable(RenderTreeBuilder builder, PagedResult<DocumentItemDto> result)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-none d-md-block");

        // The table shows only at medium width and up, through the d-none d-md-block classes on
        // the wrapper.
        builder.OpenComponent<MudTable<DocumentItemDto>>(2);
        builder.AddComponentParameter(3, "Items", result.Items);
        builder.AddComponentParameter(4, "Hover", true);
        builder.AddComponentParameter(5, "Elevation", 0);
        builder.AddComponentParameter(6, "Dense", true);
        builder.AddComponentParameter(7, "Class", "rounded-lg border");
        builder.AddComponentParameter(8, "Style", CardStyle);
        builder.AddComponentParameter(9, "HeaderContent", (RenderFragment)(header =>
        {
            AddHeaderCell(header, 0, "font-weight: 700; width: 60px;", "Sl No.");
            AddHeaderCell(header, 1, "font-weight: 700;", "Document Name");
            AddHeaderCell(header, 2, "font-weight: 700; width: 80px; text-align: center;", "Version");
            AddHeaderCell(header, 3, "font-weight: 700; width: 90px; text-align: right;", "Size");
            AddHeaderCell(header, 4, "font-weight: 700;", "Evidence Status");
            AddHeaderCell(header, 5, "font-weight: 700;", "Uploaded");
            AddHeaderCell(header, 6, "font-weight: 700; width: 140px; text-align: center;", "Actions");
        }));
        // RowTemplate is a RenderFragment of DocumentItemDto: MudTable calls it once per item,
        // passing the item as context, and each AddCell wraps one MudTd in its own region.
        builder.AddComponentParameter(10, "RowTemplate", (RenderFragment<DocumentItemDto>)(context => row =>
        {
            AddCell(row, 0, null, cell =>
            {
                cell.OpenElement(0, "span");
                cell.AddAttribute(1, "class", "font-weight-bold");
                cell.AddAttribute(2, "style", "color: #64748B; font-size: 13px;");
                // The row number is StartItemIndex plus the item's zero-based position in Items.
                // For example, with StartItemIndex 11, the third item shows 13. IndexOf scans the
                // list, so each row does a linear search.
                cell.AddContent(3, result.StartItemIndex + result.Items.IndexOf(context));
                cell.CloseElement();
            });

            AddCell(row, 1, null, cell =>
            {
                cell.OpenElement(0, "div");
                cell.AddAttribute(1, "class", "d-flex align-center gap-2");

                cell.OpenComponent<MudIcon>(2);
                // Icon and colour both come from the extension; the extension must not be null,
                // because the helpers lowercase it.
                cell.AddComponentParameter(3, "Icon", GetFileIcon(context.FileExtension));
                cell.AddComponentParameter(4, "Color", GetFileIconColor(context.FileExtension));
                cell.CloseComponent();

                cell.OpenElement(5, "div");
                cell.OpenElement(6, "div");
                cell.AddAttribute(7, "class", "font-weight-bold text-truncate");
                cell.AddAttribute(8, "style", "max-width: 320px; font-size: 13.5px;");
                cell.AddAttribute(9, "title", context.FileName);
                cell.AddContent(10, context.FileName);
                cell.CloseElement();
                cell.OpenElement(11, "div");
                cell.AddAttribute(12, "class", "text-muted");
                cell.AddAttribute(13, "style", "font-size: 11px;");
                // Documents with no financial year show "General", which matches the "General
                // Document" option in the upload dialog.
                cell.AddContent(14, context.FinancialYearCode ?? "General");
                cell.CloseElement();
                cell.CloseElement();

                cell.CloseElement();
            });

            AddCell(row, 2, "text-align: center;", cell =>
            {
                cell.OpenComponent<MudChip<string>>(0);
                cell.AddComponentParameter(1, "Color", Color.Primary);
                cell.AddComponentParameter(2, "Size", Size.Small);
                cell.AddComponentParameter(3, "Variant", Variant.Filled);
                cell.AddComponentParameter(4, "Style", "height: 20px; font-size: 11px;");
                // Shows the current version number with a "v" prefix, for example "v3" for version
                // 3.
                cell.AddComponentParameter(5, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, $"v{context.CurrentVersionNumber}")));
                cell.CloseComponent();
            });

            AddCell(row, 3, "text-align: right; font-size: 12.5px; font-family: monospace;", cell =>
            {
                cell.AddContent(0, context.FormattedSize);
            });

            AddCell(row, 4, null, cell =>
            {
                // Any positive link count shows the "Linked Evidence" chip; zero or less shows the
                // plain text label.
                if (context.EvidenceLinksCount > 0)
                {
                    cell.OpenComponent<MudChip<string>>(0);
                    cell.AddComponentParameter(1, "Color", Color.Success);
                    cell.AddComponentParameter(2, "Size", Size.Small);
                    cell.AddComponentParameter(3, "Variant", Variant.Outlined);
                    cell.AddComponentParameter(4, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>");
                    cell.AddComponentParameter(5, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, "Linked Evidence")));
                    cell.CloseComponent();
                }
                else
                {
                    // Fixed markup inserted as raw HTML; it holds no document data.
                    cell.AddMarkupContent(6, "<span class=\"text-muted\" style=\"font-size: 12px;\">Standard Document</span>");
                }
            });

            AddCell(row, 5, null, cell =>
            {
                cell.OpenElement(0, "div");
                cell.AddAttribute(1, "style", "font-size: 12px; color: #1E293B;");
                // Formatted with the server's current culture, which decides the month
                // abbreviation.
                cell.AddContent(2, context.UploadedAt.ToString("dd MMM yyyy"));
                cell.CloseElement();
                cell.OpenElement(3, "div");
                cell.AddAttribute(4, "class", "text-muted");
                cell.AddAttribute(5, "style", "font-size: 11px;");
                cell.AddContent(6, "by ");
                cell.AddContent(7, context.UploadedByName);
                cell.CloseElement();
            });

            AddCell(row, 6, "text-align: center;", cell =>
            {
                cell.OpenElement(0, "div");
                cell.AddAttribute(1, "class", "d-flex justify-center align-center gap-1");

                cell.OpenComponent<MudIconButton>(2);
                cell.AddComponentParameter(3, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4.5C7 4.5 2.73 7.61 1 12c1.73 4.39 6 7.5 11 7.5s9.27-3.11 11-7.5c-1.73-4.39-6-7.5-11-7.5zM12 17c-2.76 0-5-2.24-5-5s2.24-5 5-5 5 2.24 5 5-2.24 5-5 5zm0-8c-1.66 0-3 1.34-3 3s1.34 3 3 3 3-1.34 3-3-1.34-3-3-3z\"/>");
                cell.AddComponentParameter(4, "Size", Size.Small);
                cell.AddComponentParameter(5, "Color", Color.Primary);
                // The lambda captures this row's id, so each button opens the details of its own
                // document.
                cell.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewDocumentDetailsAsync(context.Id)));
                cell.AddComponentParameter(7, "aria-label", "View Details");
                cell.CloseComponent();

                cell.OpenComponent<MudIconButton>(8);
                cell.AddComponentParameter(9, "Icon", DownloadIcon);
                cell.AddComponentParameter(10, "Size", Size.Small);
                cell.AddComponentParameter(11, "Color", Color.Success);
                // Every download call in this component passes null for the version number and
                // leaves the choice to the service. The row's file name is used as the saved
                // file's name.
                cell.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadDocumentAsync(context.Id, null, context.FileName)));
                cell.AddComponentParameter(13, "aria-label", "Download File");
                cell.CloseComponent();

                cell.CloseElement();
            });
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderCards(RenderTreeBuilder builder, PagedResult<DocumentItemDto> result)
    {
        builder.OpenElement(0, "div");
        // The cards show only below medium width, through d-md-none, and stack vertically.
        builder.AddAttribute(1, "class", "d-md-none d-flex flex-column gap-3");

        // The sequence numbers repeat on each loop pass, which Blazor accepts for a loop; each
        // card is one MudPaper with sequence 2.
        foreach (var doc in result.Items)
        {
            builder.OpenComponent<MudPaper>(2);
            builder.AddComponentParameter(3, "Elevation", 0);
            builder.AddComponentParameter(4, "Class", "pa-3 rounded-lg border");
            builder.AddComponentParameter(5, "Style", CardStyle);
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenElement(0, "div");
                card.AddAttribute(1, "class", "d-flex align-start justify-space-between gap-2 mb-2");
                card.OpenElement(2, "div");
                card.AddAttribute(3, "class", "d-flex align-center gap-2");

                card.OpenComponent<MudIcon>(4);
                card.AddComponentParameter(5, "Icon", GetFileIcon(doc.FileExtension));
                card.AddComponentParameter(6, "Color", GetFileIconColor(doc.FileExtension));
                card.CloseComponent();

                card.OpenElement(7, "div");
                card.OpenElement(8, "div");
                card.AddAttribute(9, "class", "font-weight-bold");
                card.AddAttribute(10, "style", "font-size: 14px; word-break: break-all;");
                card.AddContent(11, doc.FileName);
                card.CloseElement();
                card.OpenElement(12, "div");
                card.AddAttribute(13, "class", "text-muted");
                card.AddAttribute(14, "style", "font-size: 11px;");
                card.AddContent(15, "Sl No. ");
                // Same numbering as the table: StartItemIndex plus the item's zero-based position
                // in Items.
                card.AddContent(16, result.StartItemIndex + result.Items.IndexOf(doc));
                card.AddContent(17, " • ");
                card.AddContent(18, doc.FormattedSize);
                card.AddContent(19, $" • v{doc.CurrentVersionNumber}");
                card.CloseElement();
                card.CloseElement();

                card.CloseElement();
                card.CloseElement();

                card.OpenElement(20, "div");
                card.AddAttribute(21, "class", "d-flex justify-space-between align-center py-1 border-t border-b my-2");
                card.AddAttribute(22, "style", "font-size: 12px;");
                card.OpenElement(23, "div");
                card.AddMarkupContent(24, "<span class=\"text-muted\">Uploaded:</span> ");
                card.OpenElement(25, "span");
                card.AddContent(26, doc.UploadedAt.ToString("dd MMM yyyy"));
                card.CloseElement();
                card.CloseElement();
                card.OpenElement(27, "div");
                card.AddMarkupContent(28, "<span class=\"text-muted\">By:</span> ");
                card.OpenElement(29, "span");
                card.AddAttribute(30, "class", "font-weight-medium");
                card.AddContent(31, doc.UploadedByName);
                card.CloseElement();
                card.CloseElement();
                card.CloseElement();

                card.OpenElement(32, "div");
                card.AddAttribute(33, "class", "d-flex justify-end align-center gap-2 mt-2");

                card.OpenComponent<MudButton>(34);
                card.AddComponentParameter(35, "Size", Size.Small);
                card.AddComponentParameter(36, "Variant", Variant.Text);
                card.AddComponentParameter(37, "Color", Color.Primary);
                // Captures doc from this loop pass, so each card's buttons act on their own
                // document.
                card.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewDocumentDetailsAsync(doc.Id)));
                card.AddComponentParameter(39, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Details")));
                card.CloseComponent();

                card.OpenComponent<MudIconButton>(40);
                card.AddComponentParameter(41, "Icon", DownloadIcon);
                card.AddComponentParameter(42, "Size", Size.Small);
                card.AddComponentParameter(43, "Color", Color.Success);
                card.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadDocumentAsync(doc.Id, null, doc.FileName)));
                card.CloseComponent();

                card.CloseElement();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void RenderPager(RenderTreeBuilder builder, PagedResult<DocumentItemDto> result)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "pa-3 rounded-lg border mt-3 d-flex justify-space-between align-center flex-wrap gap-2");
        builder.AddComponentParameter(3, "Style", CardStyle);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenElement(0, "div");
            paper.AddAttribute(1, "class", "d-flex align-center gap-2");

            paper.OpenComponent<MudText>(2);
            paper.AddComponentParameter(3, "Typo", Typo.caption);
            paper.AddComponentParameter(4, "Color", Color.Secondary);
            paper.AddComponentParameter(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Rows per page:")));
            paper.CloseComponent();

            paper.OpenComponent<MudSelect<int>>(6);
            paper.AddComponentParameter(7, "Value", _pageSize);
            // A page-size change resets to page 1 before reloading; see OnPageSizeChanged.
            paper.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<int>(this, OnPageSizeChanged));
            paper.AddComponentParameter(9, "Variant", Variant.Outlined);
            paper.AddComponentParameter(10, "Margin", Margin.Dense);
            paper.AddComponentParameter(11, "Dense", true);
            paper.AddComponentParameter(12, "Style", "width: 80px;");
            paper.AddComponentParameter(13, "ChildContent", (RenderFragment)(options =>
            {
                AddSelectItem(options, 0, 10, "10");
                AddSelectItem(options, 1, 20, "20");
                AddSelectItem(options, 2, 50, "50");
            }));
            paper.CloseComponent();

            paper.CloseElement();

            paper.OpenElement(14, "div");
            paper.AddAttribute(15, "class", "d-flex align-center gap-2");

            paper.OpenComponent<MudPagination>(16);
            // TotalPages comes from the service, and the pager offers that many pages.
            paper.AddComponentParameter(17, "Count", result.TotalPages);
            paper.AddComponentParameter(18, "Selected", _currentPage);
            // Selecting a page stores it and reloads with the same search, sort and size.
            paper.AddComponentParameter(19, "SelectedChanged", EventCallback.Factory.Create<int>(this, OnPageChanged));
            paper.AddComponentParameter(20, "Color", Color.Primary);
            paper.AddComponentParameter(21, "Variant", Variant.Outlined);
            paper.AddComponentParameter(22, "ShowFirstButton", true);
            paper.AddComponentParameter(23, "ShowLastButton", true);
            paper.AddComponentParameter(24, "Size", Size.Small);
            paper.CloseComponent();

            paper.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderUploadModal(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        // Visible is two-way: closing the dialog from MudDialog's own controls flows back into
        // _showUploadModal through VisibleChanged.
        builder.AddComponentParameter(1, "Visible", _showUploadModal);
        builder.AddComponentParameter(2, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _showUploadModal = value));
        builder.AddComponentParameter(3, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(0, "div");
            title.AddAttribute(1, "class", "d-flex align-center gap-2");

            title.OpenComponent<MudIcon>(2);
            title.AddComponentParameter(3, "Icon", UploadIcon);
            title.AddComponentParameter(4, "Color", Color.Primary);
            title.CloseComponent();

            title.OpenComponent<MudText>(5);
            title.AddComponentParameter(6, "Typo", Typo.h6);
            title.AddComponentParameter(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Submit Document to CA Firm")));
            title.CloseComponent();

            title.CloseElement();
        }));
        builder.AddComponentParameter(4, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(0, "div");
            content.AddAttribute(1, "class", "d-flex flex-column gap-3");

            content.OpenElement(2, "div");
            content.AddMarkupContent(3, "<label class=\"form-label font-weight-bold\" style=\"font-size: 13px;\">Select File</label>");
            content.OpenComponent<InputFile>(4);
            // InputFile raises OnChange once per selection; OnFileSelected keeps only the selected
            // file's handle.
            content.AddComponentParameter(5, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFileSelected));
            content.AddComponentParameter(6, "class", "form-control");
            content.CloseComponent();
            // The line with the selected file's name and size appears only after a file is chosen;
            // the size is formatted locally from the browser-reported byte count.
            if (_selectedFile != null)
            {
                content.OpenElement(7, "div");
                content.AddAttribute(8, "class", "mt-1");
                content.AddAttribute(9, "style", "font-size: 12px; color: #16A34A;");
                content.AddContent(10, "Selected: ");
                content.AddContent(11, _selectedFile.Name);
                content.AddContent(12, " (");
                content.AddContent(13, FormatBytesFromLong(_selectedFile.Size));
                content.AddContent(14, ")");
                content.CloseElement();
            }
            content.CloseElement();

            content.OpenComponent<MudSelect<Guid?>>(15);
            content.AddComponentParameter(16, "Label", "Financial Year");
            content.AddComponentParameter(17, "Variant", Variant.Outlined);
            content.AddComponentParameter(18, "Margin", Margin.Dense);
            content.AddComponentParameter(19, "Value", _uploadFinancialYearId);
            content.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => _uploadFinancialYearId = value));
            content.AddComponentParameter(21, "ChildContent", (RenderFragment)(options =>
            {
                // The null option stands for a document with no financial year. Every year option
                // uses sequence 1, which is allowed because each call opens its own region.
                AddSelectItem<Guid?>(options, 0, null, "General Document");
                foreach (var fy in _financialYearsList)
                {
                    // Each option's label joins the year's code and its display name in
                    // parentheses, in the newest-first order loaded by LoadDropdownsAsync.
                    AddSelectItem<Guid?>(options, 1, fy.fyId, $"{fy.fyCode} ({fy.fyDisplay})");
                }
            }));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(22);
            content.AddComponentParameter(23, "Label", "Notes for CA Team");
            content.AddComponentParameter(24, "Placeholder", "e.g. September sales invoice batch with credit notes");
            content.AddComponentParameter(25, "Variant", Variant.Outlined);
            content.AddComponentParameter(26, "Margin", Margin.Dense);
            content.AddComponentParameter(27, "Lines", 2);
            content.AddComponentParameter(28, "Value", _uploadRemarks);
            content.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _uploadRemarks = value));
            content.CloseComponent();

            content.CloseElement();
        }));
        builder.AddComponentParameter(5, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(0);
            // Cancel only hides the dialog; the chosen file and notes stay until OpenUploadModal
            // clears them.
            actions.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showUploadModal = false));
            actions.AddComponentParameter(2, "Disabled", _isUploading);
            actions.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(4);
            actions.AddComponentParameter(5, "Color", Color.Primary);
            actions.AddComponentParameter(6, "Variant", Variant.Filled);
            actions.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExecuteUploadAsync));
            // Submit stays disabled until a file is chosen and while an upload is in progress.
            actions.AddComponentParameter(8, "Disabled", _selectedFile == null || _isUploading);
            actions.AddComponentParameter(9, "ChildContent", (RenderFragment)(button =>
            {
                // While uploading, the button content is a small spinner and "Submitting...";
                // otherwise it is the plain submit label.
                if (_isUploading)
                {
                    button.OpenComponent<MudProgressCircular>(0);
                    button.AddComponentParameter(1, "Size", Size.Small);
                    button.AddComponentParameter(2, "Indeterminate", true);
                    button.AddComponentParameter(3, "Class", "mr-2");
                    button.CloseComponent();
                    button.AddMarkupContent(4, "<span>Submitting...</span>");
                }
                else
                {
                    button.AddMarkupContent(5, "<span>Submit File</span>");
                }
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderDetailsModal(RenderTreeBuilder builder, DocumentDetailsDto details)
    {
        builder.OpenComponent<MudDialog>(0);
        // A medium maximum width with full width, so the dialog fills that width and leaves room
        // for the long checksum line.
        builder.AddComponentParameter(1, "Options", new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        builder.AddComponentParameter(2, "Visible", _showDetailsModal);
        // Closing from MudDialog's own controls clears _showDetailsModal but keeps _activeDetails,
        // so the closed dialog stays in the tree.
        builder.AddComponentParameter(3, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _showDetailsModal = value));
        builder.AddComponentParameter(4, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(0, "div");
            title.AddAttribute(1, "class", "d-flex align-center gap-2");

            title.OpenComponent<MudIcon>(2);
            title.AddComponentParameter(3, "Icon", GetFileIcon(details.FileExtension));
            title.AddComponentParameter(4, "Color", GetFileIconColor(details.FileExtension));
            title.CloseComponent();

            title.OpenComponent<MudText>(5);
            title.AddComponentParameter(6, "Typo", Typo.h6);
            title.AddComponentParameter(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, details.FileName)));
            title.CloseComponent();

            title.CloseElement();
        }));
        builder.AddComponentParameter(5, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(0, "div");
            content.AddAttribute(1, "class", "d-flex flex-column gap-3");

            content.OpenComponent<MudGrid>(2);
            content.AddComponentParameter(3, "Spacing", 2);
            content.AddComponentParameter(4, "ChildContent", (RenderFragment)(grid =>
            {
                // These four fields each take half the width (xs 6), so they lay out two per row;
                // the checksum below takes a full row (xs 12).
                AddDetailField(grid, 0, "Current Version", $"Version {details.CurrentVersionNumber}");
                AddDetailField(grid, 1, "File Size", details.FormattedSize);
                // A document with no financial year shows "N/A" here, while the list shows
                // "General" for the same case.
                AddDetailField(grid, 2, "Financial Year", details.FinancialYearCode ?? "N/A");
                AddDetailField(grid, 3, "Uploaded Date", details.UploadedAt.ToString("dd MMM yyyy"));

                grid.OpenComponent<MudItem>(4);
                grid.AddComponentParameter(5, "xs", 12);
                grid.AddComponentParameter(6, "ChildContent", (RenderFragment)(item =>
                {
                    AddCaption(item, 0, "SHA-256 Checksum");
                    item.OpenElement(1, "div");
                    item.AddAttribute(2, "class", "pa-2 rounded border mt-1");
                    item.AddAttribute(3, "style", "background-color: #F8FAFC; border-color: #E2E8F0; font-family: monospace; font-size: 11px; word-break: break-all;");
                    // The hash string is shown as the service returned it, in monospace with word
                    // breaking so it wraps inside the dialog.
                    item.AddContent(4, details.Sha256Hash);
                    item.CloseElement();
                }));
                grid.CloseComponent();
            }));
            content.CloseComponent();

            content.CloseElement();
        }));
        builder.AddComponentParameter(6, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(0);
            actions.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showDetailsModal = false));
            actions.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Close")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(3);
            actions.AddComponentParameter(4, "Color", Color.Success);
            actions.AddComponentParameter(5, "Variant", Variant.Filled);
            actions.AddComponentParameter(6, "StartIcon", DownloadIcon);
            // Downloads the document whose details are open, with a null version like the other
            // download buttons.
            actions.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadDocumentAsync(details.Id, null, details.FileName)));
            actions.AddComponentParameter(8, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Download")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps one select option in its own region, so callers can number options 0, 1, 2 locally,
    /// and a loop can reuse one number for every item it adds.
    /// </summary>
    private static void AddSelectItem<T>(RenderTreeBuilder builder, int sequence, T value, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelectItem<T>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(item => item.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Adds one table header cell inside its own region, with the given inline style and text.
    /// </summary>
    private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string style, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        builder.AddComponentParameter(1, "Style", style);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Adds one table cell inside its own region. A null style skips the Style parameter, so the
    /// cell keeps MudTd's default styling.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string? style, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        if (style != null)
        {
            builder.AddComponentParameter(1, "Style", style);
        }
        builder.AddComponentParameter(2, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Adds a small secondary-coloured caption in its own region; used for labels in the details
    /// dialog.
    /// </summary>
    private static void AddCaption(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.caption);
        builder.AddComponentParameter(2, "Color", Color.Secondary);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(caption => caption.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Adds a half-width grid item holding a caption and a value below it, in its own region.
    /// </summary>
    private static void AddDetailField(RenderTreeBuilder builder, int sequence, string label, string value)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 6);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(item =>
        {
            AddCaption(item, 0, label);
            item.OpenElement(1, "div");
            item.AddAttribute(2, "class", "font-weight-medium");
            item.AddContent(3, value);
            item.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Runs once when the component starts. A user who is not authenticated is sent to the login
    /// page and nothing is loaded.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!OrgContext.IsAuthenticated)
        {
            // forceLoad false keeps navigation inside the app rather than reloading the browser
            // page.
            Nav.NavigateTo("/login", forceLoad: false);
            return;
        }

        // Both loads are awaited one after another, so the financial-year query finishes before
        // the document query starts.
        await LoadDropdownsAsync();
        await LoadDocumentsAsync();
    }

    private async Task LoadDropdownsAsync()
    {
        try
        {
            // Reads all financial years without change tracking, newest StartDate first, and
            // projects only the three columns the dialog needs.
            var fys = await Db.FinancialYears.AsNoTracking()
                .OrderByDescending(f => f.StartDate)
                .Select(f => new { f.Id, f.Code, f.DisplayName })
                .ToListAsync();
            // Turns the anonymous rows into the tuple shape of _financialYearsList.
            _financialYearsList = fys.Select(f => (f.Id, f.Code, f.DisplayName)).ToList();
        }
        catch { }
    }

    private async Task LoadDocumentsAsync()
    {
        // When called from an event handler, the first await lets Blazor render with this flag
        // set, but the spinner only appears if there is no result yet.
        _isLoading = true;

        try
        {
            // A missing context sends Guid.Empty for both ids; the service decides what that
            // returns.
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

            // The client view is fixed to all uploaders, active status, every financial year and
            // every document type; the service limits it to the organization's own documents and
            // those shared with it. Only search, sort and paging come from the page.
            var filter = new DocumentFilterDto(
                Search: _loadedSearchTerm = _searchTerm,
                ClientId: null,
                FinancialYearId: null,
                Classification: null,
                Status: "ACTIVE",
                SortBy: _sortBy,
                SortDescending: _sortDescending,
                Page: _currentPage,
                PageSize: _pageSize
            );

            // isClientUser is true here, matching the details call, so the service applies its
            // client-portal rules.
            _pagedResult = await DocumentVault.GetDocumentsAsync(userId, orgId, isClientUser: true, filter);
        }
        catch (Exception ex)
        {
            // The message includes the exception text. _pagedResult is left unchanged, so the
            // previous page stays visible.
            Snackbar.Add($"Error loading documents: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs on success and failure alike, so the loading flag never stays set after a call
            // ends.
            _isLoading = false;
        }
    }

    /// <summary>
    /// Every change to the search or the page size resets to page 1, because the old page number
    /// may now be past the last page. A sort change keeps the page.
    /// </summary>
    // A blur with an unchanged term does not reload: the reload would run beside the click that
    // caused the blur (e.g. a download) on the same DbContext.
    private async Task OnSearchChanged() { if (_searchTerm == _loadedSearchTerm) return; _currentPage = 1; await LoadDocumentsAsync(); }
    /// <summary>
    /// Enter reloads from page 1 even when the term has not changed, unlike the blur handler, and
    /// also records the term as loaded.
    /// </summary>
    private async Task OnSearchKeyDown(KeyboardEventArgs e) { if (e.Key == "Enter") { _currentPage = 1; await LoadDocumentsAsync(); } }
    /// <summary>
    /// Clearing both empties the term and resets the page before reloading, so the list returns to
    /// the unfiltered first page.
    /// </summary>
    private async Task OnSearchCleared() { _searchTerm = ""; _currentPage = 1; await LoadDocumentsAsync(); }
    /// <summary>
    /// Keeps the page number while the sort key changes.
    /// </summary>
    private async Task OnSortByChanged(string sortBy) { _sortBy = sortBy; await LoadDocumentsAsync(); }
    /// <summary>
    /// Flips the direction and reloads the same page, so the page now shows the other end of the
    /// ordering.
    /// </summary>
    private async Task ToggleSortDirection() { _sortDescending = !_sortDescending; await LoadDocumentsAsync(); }
    /// <summary>
    /// Stores the page chosen in the pager and reloads with the same search, sort and size.
    /// </summary>
    private async Task OnPageChanged(int page) { _currentPage = page; await LoadDocumentsAsync(); }
    /// <summary>
    /// Resets to page 1, since the old page number may be past the last page at the new size. For
    /// example, page 5 at size 10 does not exist at size 50 with 45 items.
    /// </summary>
    private async Task OnPageSizeChanged(int size) { _pageSize = size; _currentPage = 1; await LoadDocumentsAsync(); }

    /// <summary>
    /// Clears the file and notes from any earlier visit but keeps the financial-year choice, then
    /// shows the dialog.
    /// </summary>
    private void OpenUploadModal()
    {
        _selectedFile = null;
        _uploadRemarks = null;
        _showUploadModal = true;
    }

    /// <summary>
    /// Replaces any earlier choice; nothing is read from the file until the upload runs.
    /// </summary>
    private void OnFileSelected(InputFileChangeEventArgs e)
    {
        _selectedFile = e.File;
    }

    /// <summary>
    /// Sends the chosen file to the vault service, then closes the dialog and reloads the list. On
    /// failure the dialog stays open with its inputs, so the user can retry.
    /// </summary>
    private async Task ExecuteUploadAsync()
    {
        // Guards against a call with no file, although the disabled submit button normally
        // prevents it.
        if (_selectedFile == null) return;
        _isUploading = true;

        try
        {
            // Falls back to Guid.Empty for both ids, as in the other service calls; the
            // organization id is used both as the request's ClientOrgId and as the caller's
            // organization.
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

            // The two positional nulls fill the request's parameters between Classification and
            // InitialRemarks. Their order must match the record's constructor.
            var request = new UploadDocumentRequest(
                FileName: _selectedFile.Name,
                ContentType: _selectedFile.ContentType,
                FileSizeBytes: _selectedFile.Size,
                ClientOrgId: orgId,
                FinancialYearId: _uploadFinancialYearId,
                Classification: "STANDARD",
                null,
                null,
                InitialRemarks: _uploadRemarks
            );

            // The limit is 15 × 1024 × 1024 = 15,728,640 bytes; a larger file makes OpenReadStream
            // throw, and the catch reports it as a failed upload. The stream is disposed when the
            // method leaves the try block.
            await using var stream = _selectedFile.OpenReadStream(15L * 1024 * 1024);

            // The service receives the request metadata and the open stream, and is awaited before
            // the success message.
            await DocumentVault.UploadDocumentAsync(userId, orgId, request, stream);

            // The reload keeps the current search, sort and page, so the new document appears only
            // if it falls on that page.
            Snackbar.Add($"Document '{_selectedFile.Name}' submitted to your CA firm successfully!", Severity.Success);
            _showUploadModal = false;
            await LoadDocumentsAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Upload failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isUploading = false;
        }
    }

    /// <summary>
    /// Loads one document's details and opens the dialog. Errors are reported and leave the
    /// previous state as it was.
    /// </summary>
    private async Task ViewDocumentDetailsAsync(Guid docId)
    {
        try
        {
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

            // A null result sets _activeDetails to null, so the details region disappears and the
            // dialog stays closed.
            _activeDetails = await DocumentVault.GetDocumentDetailsAsync(docId, userId, orgId, isClientUser: true);
            if (_activeDetails != null)
            {
                _showDetailsModal = true;
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Reads the whole file through the vault service, encodes it as base64 and hands it to a
    /// browser function that saves it under fileName.
    /// </summary>
    private async Task DownloadDocumentAsync(Guid docId, int? versionNumber, string fileName)
    {
        try
        {
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

            // A null result shows an unauthorized-access message and ends the download.
            var result = await DocumentVault.DownloadDocumentAsync(docId, versionNumber, userId, orgId);
            if (result == null)
            {
                Snackbar.Add("Unable to stream document. Access unauthorized.", Severity.Error);
                return;
            }

            // The whole file is held in memory and then as a base64 string about four thirds its
            // size; for example, 3,000,000 bytes become 4,000,000 characters.
            using var ms = new MemoryStream();
            // The content stream is disposed as soon as its bytes are copied, before the encoding
            // and the browser call.
            await using (result.ContentStream) await result.ContentStream.CopyToAsync(ms);
            var base64 = Convert.ToBase64String(ms.ToArray());

            // Calls a global JavaScript function with this name, which the page's scripts must
            // define. If the call fails, the exception is caught below and reported as a failed
            // download.
            await JS.InvokeVoidAsync("downloadFileFromBase64", fileName, result.ContentType, base64);
            Snackbar.Add($"Downloaded '{fileName}'.", Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Download failed: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Formats a byte count with a binary (1024-based) unit; zero or negative input returns "0 B".
    /// </summary>
    private static string FormatBytesFromLong(long bytes)
    {
        if (bytes <= 0) return "0 B";
        string[] suffix = { "B", "KB", "MB", "GB", "TB" };
        // The unit index is the floor of the base-1024 logarithm. For 1536 bytes the log is about
        // 1.06, so i is 1 (KB).
        int i = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
        // Divides by 1024 to the power i and rounds to one decimal: 1536 / 1024 = 1.5, giving "1.5
        // KB".
        double p = Math.Round(bytes / Math.Pow(1024, i), 1);
        return $"{p} {suffix[i]}";
    }

    /// <summary>
    /// Picks SVG icon markup by lowercased extension, so ".PDF" and ".pdf" match. The extension
    /// includes the dot, and a null value throws.
    /// </summary>
    private static string GetFileIcon(string ext)
    {
        return ext.ToLowerInvariant() switch
        {
            ".pdf" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 2H8c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm-8.5 7.5c0 .83-.67 1.5-1.5 1.5H9v2H7.5V7H10c.83 0 1.5.67 1.5 1.5v1zm5 2c0 .83-.67 1.5-1.5 1.5h-2.5V7H15c.83 0 1.5.67 1.5 1.5v3zm4-3H19v1h1.5V11H19v2h-1.5V7h3v1.5zM9 9.5h1v-1H9v1zM4 6H2v14c0 1.1.9 2 2 2h14v-2H4V6zm10 5.5h1v-3h-1v3z\"/>",
            ".xls" or ".csv" or ".xlsx" => "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M10 10.02h5V21h-5zM17 21h3c1.1 0 2-.9 2-2v-9h-5v11zm3-18H5c-1.1 0-2 .9-2 2v3h19V5c0-1.1-.9-2-2-2zM3 19c0 1.1.9 2 2 2h3V10H3v9z\"/>",
            ".doc" or ".docx" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zm2 16H8v-2h8v2zm0-4H8v-2h8v2zm-3-5V3.5L18.5 9H13z\"/>",
            ".jpg" or ".png" or ".jpeg" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M21 19V5c0-1.1-.9-2-2-2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2zM8.5 13.5l2.5 3.01L14.5 12l4.5 6H5l3.5-4.5z\"/>",
            _ => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 2c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6H6zm7 7V3.5L18.5 9H13z\"/>"
        };
    }

    /// <summary>
    /// Picks the icon colour by lowercased extension. Image extensions have their own icon in
    /// GetFileIcon but fall to Color.Default here.
    /// </summary>
    private static Color GetFileIconColor(string ext)
    {
        return ext.ToLowerInvariant() switch
        {
            ".pdf" => Color.Error,
            ".xlsx" or ".xls" or ".csv" => Color.Success,
            ".doc" or ".docx" => Color.Primary,
            _ => Color.Default
        };
    }

    /// <summary>
    /// Render-mode attribute used on this component; Blazor reads its Mode property to choose
    /// interactive server rendering.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
