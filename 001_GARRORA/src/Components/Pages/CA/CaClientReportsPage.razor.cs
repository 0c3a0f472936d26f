/*
 * Backs a page that shows a server-paged, searchable table of client report rows for the current
 * organization and exports them as a CSV download. The table pulls each page through ServerReload
 * using its own paging state. Searching and resetting both go through ReloadTableAsync, which asks
 * the table to fetch again. Export requests CSV bytes from the report service and hands them to
 * the browser as a download.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using GARRORA.DTOs;
using GARRORA.Services.Organizations;
using GARRORA.Services.Reporting;

namespace GARRORA.Components.Pages.CA;

public partial class CaClientReportsPage
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = null!;
    [Inject] private IReportService ReportService { get; set; } = null!;

    private MudTable<ClientReportItemDto>? _table;
    private bool _isLoading;
    private string _searchQuery = string.Empty;
    private int _totalCount;

    /// <summary>
    /// When no organization is selected or the call throws, this returns an empty page, so the
    /// table shows no rows instead of failing. _isLoading is cleared in finally on every path.
    /// </summary>
    private async Task<TableData<ClientReportItemDto>> ServerReload(TableState state, CancellationToken token)
    {
        _isLoading = true;
        try
        {
            var orgId = OrgContext.CurrentContext?.OrganizationId;
            if (!orgId.HasValue)
            {
                return new TableData<ClientReportItemDto> { Items = new List<ClientReportItemDto>(), TotalItems = 0 };
            }

            // A blank or whitespace-only search is sent as null rather than as text.
            var searchTerm = string.IsNullOrWhiteSpace(_searchQuery) ? null : _searchQuery;
            // The table's page index starts at zero while the filter takes a one-based page, so
            // table page 0 is requested as page 1.
            var filter = new ReportFilterDto(
                null, null, null, null, null, null, null, null,
                null, null,
                searchTerm,
                state.Page + 1,
                state.PageSize,
                null,
                false);

            var result = await ReportService.GetClientDirectoryReportAsync(orgId.Value, filter);
            _totalCount = result.TotalCount;

            return new TableData<ClientReportItemDto> { Items = result.Items, TotalItems = result.TotalCount };
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading clients report: {ex.Message}", Severity.Error);
            return new TableData<ClientReportItemDto> { Items = new List<ClientReportItemDto>(), TotalItems = 0 };
        }
        finally
        {
            _isLoading = false;
        }
    }

    private async Task ReloadTableAsync()
    {
        // _table is null until the component has rendered and bound it, so a reload before then
        // does nothing.
        if (_table != null)
        {
            await _table.ReloadServerData();
        }
    }

    private async Task ResetFilters()
    {
        _searchQuery = string.Empty;
        await ReloadTableAsync();
    }

    private int CalculateSerialNo(ClientReportItemDto item)
    {
        if (_table == null)
        {
            return 0;
        }

        // If the item is not in the current rows, IndexOf gives -1.
        var index = _table.FilteredItems?.ToList().IndexOf(item) ?? 0;
        // For example, the third row (index 2) on page 2 with 10 rows per page gives 2*10+2+1 =
        // 23.
        return _table.CurrentPage * _table.RowsPerPage + index + 1;
    }

    private async Task ExportClientsCsvAsync()
    {
        try
        {
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            var fyId = OrgContext.CurrentContext?.FinancialYearId;
            var request = new RequestReportExportDto("CLIENT_COMP", "CSV", fyId, null, null, null, null);

            var bytes = await ReportService.GenerateReportCsvExportAsync(orgId, request, false);
            // The bytes become Base64 so they fit in a data URL, which a temporary anchor clicks
            // to save a file named with today's UTC date.
            var base64 = Convert.ToBase64String(bytes);

            await JS.InvokeVoidAsync("eval",
                $"let a = document.createElement('a'); a.href = 'data:text/csv;base64,{base64}'; a.download = 'clients_report_{DateTime.UtcNow:yyyyMMdd}.csv'; a.click();");

            Snackbar.Add("Clients report exported successfully.", Severity.Success);
        }
        catch (Exception ex)
        {
            // Any failure is shown as a message rather than propagated.
            Snackbar.Add($"Export failed: {ex.Message}", Severity.Error);
        }
    }
}
