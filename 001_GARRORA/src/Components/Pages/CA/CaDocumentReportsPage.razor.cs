/*
 * Backs a Blazor page that shows a document summary and a server-paged, searchable document
 * activity table for the current organization, plus a CSV download. On initialization
 * ReloadAllDataAsync loads the summary and asks the MudTable to refetch, which runs ServerReload.
 * ServerReload reads the search text in _searchQuery, so ResetFilters clears it before reloading.
 * Failures in each path are shown in the snackbar, not rethrown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using GARRORA.DTOs;
using GARRORA.Services.Organizations;
using GARRORA.Services.Reporting;

namespace GARRORA.Components.Pages.CA;

public partial class CaDocumentReportsPage : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IReportService ReportService { get; set; } = default!;

    private MudTable<DocumentActivityReportItemDto> _table = default!;
    private bool _isLoading;
    private string _searchQuery = string.Empty;

    private DocumentSummaryReportDto? _summary;
    private int _totalCount;

    protected override async Task OnInitializedAsync()
    {
        await ReloadAllDataAsync();
    }

    private async Task ReloadAllDataAsync()
    {
        _isLoading = true;
        try
        {
            // With no organization context this is null, and it is passed to the service
            // unchanged.
            var orgId = OrgContext.CurrentContext?.OrganizationId;

            // Load KPI Summary
            _summary = await ReportService.GetDocumentSummaryReportAsync(orgId, false);

            // Trigger MudTable Server-side fetch
            if (_table is not null)
            {
                await _table.ReloadServerData();
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading document reports: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isLoading = false;
        }
    }

    private async Task<TableData<DocumentActivityReportItemDto>> ServerReload(TableState state, CancellationToken token)
    {
        try
        {
            var orgId = OrgContext.CurrentContext?.OrganizationId;
            // Only the search text and paging are set. Blank or whitespace-only search text is
            // sent as null, so no search is applied.
            var filter = new ReportFilterDto(
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                string.IsNullOrWhiteSpace(_searchQuery) ? null : _searchQuery,
                state.Page + 1,
                state.PageSize,
                null,
                false);

            var report = await ReportService.GetDocumentActivityReportAsync(orgId, filter, false);
            _totalCount = report.TotalCount;

            return new TableData<DocumentActivityReportItemDto>
            {
                Items = report.Items,
                TotalItems = report.TotalCount
            };
        }
        catch (Exception ex)
        {
            // Returns an empty page with zero total, so the table shows no rows instead of
            // failing.
            Snackbar.Add($"Error loading document table: {ex.Message}", Severity.Error);
            return new TableData<DocumentActivityReportItemDto>
            {
                Items = new List<DocumentActivityReportItemDto>(),
                TotalItems = 0
            };
        }
    }

    private async Task ReloadTableAsync()
    {
        if (_table is not null)
        {
            await _table.ReloadServerData();
        }
    }

    private async Task ResetFilters()
    {
        _searchQuery = string.Empty;
        await ReloadTableAsync();
    }

    private int CalculateSerialNo(DocumentActivityReportItemDto item)
    {
        if (_table == null) return 0;
        // If FilteredItems is null the index falls back to 0. For example, page 2 with 10 rows per
        // page and the item at index 2 gives 2*10+2+1 = 23.
        var idx = _table.FilteredItems?.ToList().IndexOf(item) ?? 0;
        return (_table.CurrentPage * _table.RowsPerPage) + idx + 1;
    }

    private async Task ExportDocumentsCsvAsync()
    {
        try
        {
            // Unlike the table and summary reads, this falls back to Guid.Empty when no
            // organization context exists.
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            var request = new RequestReportExportDto("DOC_ACTIVITY", "CSV", null, null, null, null, null);
            var bytes = await ReportService.GenerateReportCsvExportAsync(orgId, request, false);
            var base64 = Convert.ToBase64String(bytes);
            // The CSV bytes go into a base64 data URI on a temporary anchor, which is clicked to
            // start the download. The file name carries the current UTC date.
            await JS.InvokeVoidAsync("eval", $"let a = document.createElement('a'); a.href = 'data:text/csv;base64,{base64}'; a.download = 'document_vault_report_{DateTime.UtcNow:yyyyMMdd}.csv'; a.click();");
            Snackbar.Add("Document vault report exported successfully.", Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Export failed: {ex.Message}", Severity.Error);
        }
    }
}
