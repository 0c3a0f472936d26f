/*
 * Runs a page that shows staff workload summaries and a server-paged task workload table for the
 * organization and financial year in the current context. On initialization, ReloadAllDataAsync
 * loads the summaries and then asks the table to reload, which calls ServerReload. ServerReload
 * reads the shared search and status fields to build its filter. The reset action clears those
 * fields before reloading, and the CSV export reads the same context and status but not the search
 * text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using GARRORA.DTOs;
using GARRORA.Services.Organizations;
using GARRORA.Services.Reporting;

namespace GARRORA.Components.Pages.CA;

public partial class CaTaskReportsPage : ComponentBase
{
    [Inject] private IReportService ReportService { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    private MudTable<TaskWorkloadReportItemDto> _table = default!;

    private List<StaffWorkloadSummaryDto> _staffSummaries = new();
    private bool _isLoading;
    private int _totalCount;

    private string _searchQuery = string.Empty;
    private string _selectedStatus = string.Empty;

    protected override async Task OnInitializedAsync()
    {
        await ReloadAllDataAsync();
    }

    private async Task ReloadAllDataAsync()
    {
        _isLoading = true;
        try
        {
            // With no organization in context, the summaries keep their previous value, which
            // starts as an empty list.
            var organizationId = OrgContext.CurrentContext?.OrganizationId;
            if (organizationId.HasValue)
            {
                _staffSummaries = await ReportService.GetStaffWorkloadSummaryAsync(organizationId.Value);
            }

            // The table reference is assigned only after the component renders, so this check
            // skips the reload during initialization.
            if (_table != null)
            {
                await _table.ReloadServerData();
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add("Error loading task reports: " + ex.Message, Severity.Error);
        }
        finally
        {
            // Runs on success and failure alike, so the loading flag can never stay set.
            _isLoading = false;
        }
    }

    private async Task<TableData<TaskWorkloadReportItemDto>> ServerReload(TableState state, CancellationToken token)
    {
        try
        {
            var orgId = OrgContext.CurrentContext?.OrganizationId;
            var fyId = OrgContext.CurrentContext?.FinancialYearId;

            // Blank or whitespace filters become null. MudBlazor pages count from zero and the
            // service counts from one, so table page 0 is requested as page 1.
            var filter = new ReportFilterDto(
                FinancialYearId: fyId,
                Status: string.IsNullOrWhiteSpace(_selectedStatus) ? null : _selectedStatus,
                Search: string.IsNullOrWhiteSpace(_searchQuery) ? null : _searchQuery,
                Page: state.Page + 1,
                PageSize: state.PageSize
            );

            var result = await ReportService.GetTaskWorkloadReportAsync(orgId, filter);
            // Keeps the total for the page to display outside the table.
            _totalCount = result.TotalCount;

            return new TableData<TaskWorkloadReportItemDto>
            {
                Items = result.Items,
                TotalItems = result.TotalCount
            };
        }
        catch (Exception ex)
        {
            Snackbar.Add("Error loading workload tasks: " + ex.Message, Severity.Error);
            // On failure the table gets an empty page with zero items instead of the exception.
            return new TableData<TaskWorkloadReportItemDto> { Items = new List<TaskWorkloadReportItemDto>(), TotalItems = 0 };
        }
    }

    private async Task ReloadTableAsync()
    {
        if (_table != null)
        {
            await _table.ReloadServerData();
        }
    }

    private async Task ResetFilters()
    {
        _searchQuery = string.Empty;
        _selectedStatus = string.Empty;
        await ReloadTableAsync();
    }

    /// <summary>
    /// Adds the row's position within the visible items to the page offset. For example,
    /// CurrentPage 2, RowsPerPage 10 and index 3 give 24. An item that isn't found gives index -1,
    /// and so returns only the offset.
    /// </summary>
    private int CalculateSerialNo(TaskWorkloadReportItemDto item)
    {
        if (_table == null) return 0;
        var index = _table.FilteredItems?.ToList().IndexOf(item) ?? 0;
        return (_table.CurrentPage * _table.RowsPerPage) + index + 1;
    }

    private async Task ExportTasksCsvAsync()
    {
        try
        {
            // Without an organization in context, the export is requested for Guid.Empty.
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            var fyId = OrgContext.CurrentContext?.FinancialYearId;

            // The export carries the financial year and status filters but not the search text.
            var exportDto = new RequestReportExportDto(
                ReportCode: "TASK_WORKLOAD",
                ExportFormat: "CSV",
                FinancialYearId: fyId,
                Status: string.IsNullOrWhiteSpace(_selectedStatus) ? null : _selectedStatus
            );

            var fileBytes = await ReportService.GenerateReportCsvExportAsync(orgId, exportDto);
            var base64 = Convert.ToBase64String(fileBytes);
            // Base64-encodes the CSV into a data URL and has the browser click a temporary link.
            // The download is named with today's UTC date as yyyyMMdd.
            await JS.InvokeVoidAsync("eval", $"let a = document.createElement('a'); a.href = 'data:text/csv;base64,{base64}'; a.download = 'task_workload_{DateTime.UtcNow:yyyyMMdd}.csv'; a.click();");
            Snackbar.Add("Task workload report exported successfully.", Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Export failed: " + ex.Message, Severity.Error);
        }
    }
}
