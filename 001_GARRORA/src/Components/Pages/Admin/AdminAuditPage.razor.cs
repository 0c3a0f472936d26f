/*
 * Shows platform audit log entries at /admin/audit in a MudTable that pages, sorts and filters on
 * the server. The table calls ServerReload, which combines the page's search, action and source
 * fields with the table's paging and sort state into an AuditFilterDto and asks the admin service
 * for one page. Changing a filter has no effect until ReloadDataAsync makes the table call
 * ServerReload again. Choosing a row stores it and opens a detail dialog, and the helper methods
 * shorten ids, pick action colours and indent JSON for display.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using GARRORA.DTOs;
using GARRORA.Services.Organizations;
using GARRORA.Services.Admin;

namespace GARRORA.Components.Pages.Admin;

[Route("/admin/audit")]
public partial class AdminAuditPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IPlatformAdminService AdminService { get; set; } = default!;

    private MudTable<AuditLogListItemDto>? _table;
    private string _searchQuery = "";
    private string _selectedAction = "";
    private string _selectedSource = "";
    private int _totalCount = 0;
    private bool _isLoading = false;

    // Modal States
    private bool _showDetailModal = false;
    private AuditLogListItemDto? _selectedAudit = null;
    private readonly DialogOptions _dialogOptions = new()
    {
        MaxWidth = MaxWidth.Medium,
        FullWidth = true,
        CloseButton = true
    };

    private async Task<TableData<AuditLogListItemDto>> ServerReload(TableState state, CancellationToken token)
    {
        _isLoading = true;
        try
        {
            // Blank filter fields become null so they are left out of the query. MudTable's page
            // index starts at zero but Page starts at one, so table page 0 is sent as 1. With no
            // sort label the results are sorted by CreatedAt.
            var filter = new AuditFilterDto(
                Search: string.IsNullOrWhiteSpace(_searchQuery) ? null : _searchQuery,
                EntityName: null,
                ActionType: string.IsNullOrWhiteSpace(_selectedAction) ? null : _selectedAction,
                OrganizationId: null,
                UserId: null,
                SourceType: string.IsNullOrWhiteSpace(_selectedSource) ? null : _selectedSource,
                FromDate: null,
                ToDate: null,
                Page: state.Page + 1,
                PageSize: state.PageSize,
                SortBy: state.SortLabel ?? "CreatedAt",
                SortDescending: state.SortDirection == SortDirection.Descending
            );

            var result = await AdminService.GetAuditLogsPagedAsync(filter);
            _totalCount = result.TotalCount;

            return new TableData<AuditLogListItemDto>
            {
                Items = result.Items,
                TotalItems = result.TotalCount
            };
        }
        catch (Exception ex)
        {
            // On any failure the message goes to a snackbar and an empty page with a total of zero
            // is returned, so the table shows no rows instead of throwing.
            Snackbar.Add($"Error loading audit records: {ex.Message}", Severity.Error);
            return new TableData<AuditLogListItemDto> { Items = new List<AuditLogListItemDto>(), TotalItems = 0 };
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// The row number is current page times rows per page, plus the item's position in the table's
    /// items, plus one. For example, page 2 (zero-based), 10 rows per page and the third item gives
    /// 2*10+2+1 = 23. Before the table reference is set it returns 0.
    /// </summary>
    private int CalculateSerialNo(AuditLogListItemDto item)
    {
        if (_table == null) return 0;
        var list = _table.FilteredItems?.ToList();
        int index = list?.IndexOf(item) ?? 0;
        return (_table.CurrentPage * _table.RowsPerPage) + index + 1;
    }

    private async Task ReloadDataAsync()
    {
        if (_table != null)
        {
            await _table.ReloadServerData();
        }
    }

    /// <summary>
    /// Clears all three filters and reloads, so ServerReload sends null for each of them.
    /// </summary>
    private async Task ResetFilters()
    {
        _searchQuery = "";
        _selectedAction = "";
        _selectedSource = "";
        await ReloadDataAsync();
    }

    private void ViewAuditDetails(AuditLogListItemDto audit)
    {
        _selectedAudit = audit;
        _showDetailModal = true;
    }

    /// <summary>
    /// A 36-character id becomes its first 16 characters followed by "...". A null or blank id
    /// gives an empty string.
    /// </summary>
    private string TruncateId(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return "";
        return id.Length > 16 ? id.Substring(0, 16) + "..." : id;
    }

    private Color GetActionColor(string action)
    {
        // Upper-casing makes the match case-insensitive. Any action not listed gets the default
        // colour.
        return action.ToUpperInvariant() switch
        {
            "INSERT" => Color.Success,
            "UPDATE" => Color.Info,
            "DELETE" => Color.Error,
            _ => Color.Default
        };
    }

    private string FormatJson(string rawJson)
    {
        // Empty input is shown as "{}". Text that does not parse is returned unchanged by the
        // catch.
        if (string.IsNullOrWhiteSpace(rawJson)) return "{}";
        try
        {
            using var parsed = System.Text.Json.JsonDocument.Parse(rawJson);
            return System.Text.Json.JsonSerializer.Serialize(parsed.RootElement, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });
        }
        catch
        {
            return rawJson;
        }
    }
}
