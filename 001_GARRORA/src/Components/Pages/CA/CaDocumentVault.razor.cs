/*
 * Drives the CA document vault page. A MudTable pulls pages through ServerReload, which builds a
 * DocumentFilterDto from the search, client and status fields. Each filter change stores its value
 * and reloads the table. The upload and new-version dialogs share _file and _remarks. After each
 * share, revoke or evidence decision, both the details and the table are refreshed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using MudBlazor;
using GARRORA.DTOs;
using GARRORA.Services;
using GARRORA.Services.Organizations;
using GARRORA.Services.Storage;

namespace GARRORA.Components.Pages.CA;

/// <summary>
/// The CA side of the document vault: list and search, upload, download, new versions, shares,
/// archive and evidence verification, all through IDocumentVaultService.
/// </summary>
public partial class CaDocumentVault : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IDocumentVaultService Vault { get; set; } = default!;
    [Inject] private IClientService ClientService { get; set; } = default!;

    /// <summary>
    /// 15 × 1024 × 1024 = 15,728,640 bytes. OpenReadStream throws once a file goes past this size,
    /// and the upload's catch reports that as "Upload failed".
    /// </summary>
    private const long MaxUploadBytes = 15L * 1024 * 1024;
    private readonly DialogOptions _dialogOptions = new() { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Small, FullWidth = true };

    private MudTable<DocumentItemDto>? _table;
    private List<ClientSummaryDto> _clients = new();
    private string _search = "";
    private Guid _clientFilter = Guid.Empty;
    private string _status = "ACTIVE";
    /// <summary>
    /// _busy is true while an upload runs. _clientsLoaded becomes true after the client load
    /// attempt, even a failed one.
    /// </summary>
    private bool _busy, _clientsLoaded;

    // Upload and new-version dialogs
    private bool _showUpload, _showNewVersion;
    private IBrowserFile? _file;
    private Guid _uploadClientId = Guid.Empty;
    private string _classification = "STANDARD";
    private string? _remarks;
    private DocumentItemDto? _versionDoc;

    // Details dialog: shares and evidence
    private bool _showDetails;
    private DocumentDetailsDto? _details;
    private Guid? _shareOrgId;
    private bool _shareCanDownload = true;
    private int _shareMaxDownloads;
    private DateTime? _shareExpires;
    private string? _evidenceRemarks;

    /// <summary>
    /// With no context, both ids are Guid.Empty, and that value is what every vault call receives.
    /// </summary>
    private Guid UserId => OrgContext.CurrentContext?.UserId ?? Guid.Empty;
    private Guid OrgId => OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

    protected override async Task OnInitializedAsync()
    {
        if (!OrgContext.IsAuthenticated)
        {
            Nav.NavigateTo("/login");
            return;
        }

        try
        {
            // Same firm resolution as the Clients page: a platform admin sees every client.
            _clients = await ClientService.GetClientsAsync(OrgContext.HasRole("PLATFORM_ADMIN") ? Guid.Empty : OrgId);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading clients: {ex.Message}", Severity.Error);
        }
        // Set even after an error, so the page goes on with an empty client list.
        _clientsLoaded = true;
    }

    /// <summary>
    /// MudTable pages start at 0 and the filter's pages start at 1, so table page 0 is requested as
    /// Page 1. On an error the table gets an empty page with a total of 0 and does not fail.
    /// </summary>
    private async Task<TableData<DocumentItemDto>> ServerReload(TableState state, CancellationToken token)
    {
        try
        {
            var filter = new DocumentFilterDto(
                Search: _search,
                ClientId: _clientFilter,
                Status: _status,
                Page: state.Page + 1,
                PageSize: state.PageSize);
            var result = await Vault.GetDocumentsAsync(UserId, OrgId, false, filter);
            return new TableData<DocumentItemDto> { Items = result.Items, TotalItems = result.TotalCount };
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading documents: {ex.Message}", Severity.Error);
            return new TableData<DocumentItemDto> { Items = new List<DocumentItemDto>(), TotalItems = 0 };
        }
    }

    private async Task ReloadTableAsync()
    {
        // Before the table reference is set, the reload does nothing.
        if (_table is not null) await _table.ReloadServerData();
    }

    private async Task OnSearchChangedAsync(string value) { _search = value; await ReloadTableAsync(); }
    private async Task OnClientFilterChangedAsync(Guid value) { _clientFilter = value; await ReloadTableAsync(); }
    private async Task OnStatusChangedAsync(string value) { _status = value; await ReloadTableAsync(); }

    /// <summary>
    /// Restores the same values the fields start with.
    /// </summary>
    private async Task ResetFiltersAsync()
    {
        _search = "";
        _clientFilter = Guid.Empty;
        _status = "ACTIVE";
        await ReloadTableAsync();
    }

    /// <summary>
    /// Only the file and remarks are reset. _uploadClientId and _classification keep the previous
    /// upload's choices.
    /// </summary>
    private void OpenUpload()
    {
        _file = null;
        _remarks = null;
        _showUpload = true;
    }

    private void OpenNewVersion(DocumentItemDto doc)
    {
        _versionDoc = doc;
        _file = null;
        _remarks = null;
        _showNewVersion = true;
    }

    /// <summary>
    /// An empty client id or financial-year id is sent as null, and so are blank remarks. The
    /// dialog closes only on success, so a failed upload can be retried with the same inputs. _busy
    /// is cleared in finally on every path.
    /// </summary>
    private async Task UploadAsync()
    {
        if (_file == null) return;
        _busy = true;
        try
        {
            var fy = OrgContext.CurrentContext?.FinancialYearId;
            var request = new UploadDocumentRequest(_file.Name, _file.ContentType, _file.Size,
                _uploadClientId == Guid.Empty ? null : _uploadClientId, fy == Guid.Empty ? null : fy, _classification,
                InitialRemarks: string.IsNullOrWhiteSpace(_remarks) ? null : _remarks);
            await using var stream = _file.OpenReadStream(MaxUploadBytes);
            await Vault.UploadDocumentAsync(UserId, OrgId, request, stream);
            Snackbar.Add($"Document '{_file.Name}' uploaded.", Severity.Success);
            _showUpload = false;
            await ReloadTableAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Upload failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task UploadNewVersionAsync()
    {
        if (_file == null || _versionDoc == null) return;
        _busy = true;
        try
        {
            var request = new UploadNewVersionRequest(_file.Name, _file.ContentType, _file.Size, string.IsNullOrWhiteSpace(_remarks) ? null : _remarks);
            await using var stream = _file.OpenReadStream(MaxUploadBytes);
            // The returned version number is shown in the success message.
            var version = await Vault.UploadNewVersionAsync(_versionDoc.Id, UserId, OrgId, request, stream);
            Snackbar.Add($"Version {version} of '{_file.Name}' uploaded.", Severity.Success);
            _showNewVersion = false;
            await ReloadTableAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Upload failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task DownloadAsync(Guid documentId, int? versionNumber, string fileName)
    {
        try
        {
            // A null versionNumber is passed through as it is. A null result is reported as an
            // access failure, and the rest follows the same base64 handoff as the chat download.
            var result = await Vault.DownloadDocumentAsync(documentId, versionNumber, UserId, OrgId);
            if (result == null)
            {
                Snackbar.Add("Unable to stream document. Access unauthorized.", Severity.Error);
                return;
            }
            using var ms = new MemoryStream();
            await using (result.ContentStream) await result.ContentStream.CopyToAsync(ms);
            await JS.InvokeVoidAsync("downloadFileFromBase64", fileName, result.ContentType, Convert.ToBase64String(ms.ToArray()));
            Snackbar.Add($"Downloaded '{fileName}'.", Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Download failed: {ex.Message}", Severity.Error);
        }
    }

    private async Task ArchiveAsync(DocumentItemDto doc)
    {
        // A false result is reported as a missing document, and the table is not reloaded.
        if (await Vault.ArchiveDocumentAsync(doc.Id, UserId, OrgId))
        {
            Snackbar.Add($"'{doc.FileName}' archived.", Severity.Success);
            await ReloadTableAsync();
        }
        else
        {
            Snackbar.Add("Document not found.", Severity.Error);
        }
    }

    /// <summary>
    /// Opening resets the share target and evidence remarks. The download flag, maximum downloads
    /// and expiry keep their last values.
    /// </summary>
    private async Task OpenDetailsAsync(Guid documentId)
    {
        _details = await Vault.GetDocumentDetailsAsync(documentId, UserId, OrgId, false);
        if (_details == null)
        {
            Snackbar.Add("Document not found or access denied.", Severity.Error);
            return;
        }
        _shareOrgId = null;
        _evidenceRemarks = null;
        _showDetails = true;
    }

    private async Task RefreshDetailsAsync()
    {
        // If the re-fetch returns null, _details becomes null.
        if (_details != null) _details = await Vault.GetDocumentDetailsAsync(_details.Id, UserId, OrgId, false);
        await ReloadTableAsync();
    }

    private async Task ShareAsync()
    {
        if (_details == null || _shareOrgId == null) return;
        // The expiry is midnight after the chosen day, labelled UTC without conversion, so a share
        // lasts through the whole chosen day in UTC. Without a date, no expiry is sent.
        var expires = _shareExpires.HasValue ? DateTime.SpecifyKind(_shareExpires.Value.Date.AddDays(1), DateTimeKind.Utc) : (DateTime?)null;
        // The maximum number of downloads is sent as entered, starting at 0.
        var request = new CreateDocumentShareRequest(null, _shareOrgId, _shareCanDownload, _shareMaxDownloads, expires);
        if (await Vault.ShareDocumentAsync(_details.Id, UserId, OrgId, request))
        {
            Snackbar.Add("Document shared.", Severity.Success);
            _shareOrgId = null;
            await RefreshDetailsAsync();
        }
        else
        {
            Snackbar.Add("Could not share the document.", Severity.Error);
        }
    }

    private async Task RevokeAsync(Guid shareId)
    {
        if (await Vault.RevokeShareAsync(shareId, UserId, OrgId))
        {
            Snackbar.Add("Share revoked.", Severity.Success);
            await RefreshDetailsAsync();
        }
        else
        {
            Snackbar.Add("Share not found.", Severity.Error);
        }
    }

    private async Task VerifyAsync(Guid evidenceId, bool isVerified)
    {
        // Blank remarks are sent as null. The remarks are cleared only after a successful verify
        // or reject.
        if (await Vault.VerifyEvidenceAsync(evidenceId, UserId, OrgId, isVerified, string.IsNullOrWhiteSpace(_evidenceRemarks) ? null : _evidenceRemarks))
        {
            Snackbar.Add(isVerified ? "Evidence verified." : "Evidence rejected.", Severity.Success);
            _evidenceRemarks = null;
            await RefreshDetailsAsync();
        }
        else
        {
            Snackbar.Add("Evidence not found.", Severity.Error);
        }
    }
}
