/*
 * Runs an admin page that lists, tests, activates and edits storage provider configurations. On
 * start it sends unauthenticated users to /login and users holding neither PLATFORM_ADMIN nor
 * CA_PARTNER to /ca/dashboard, and only then loads the configs. Listing, activating and saving all
 * take their organization from ScopeOrgId, so they stay in one scope. One modal serves both add
 * and edit: the open methods fill its fields, SaveConfigAsync sends them as a single
 * SaveStorageConfigRequest, and a successful save or activation reloads the list. Failures reach
 * the user as snackbar messages rather than escaping the component.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using GARRORA.DTOs;
using GARRORA.Services.Organizations;
using GARRORA.Services.Storage;

namespace GARRORA.Components.Pages.Admin;

public partial class StorageAdminSettings : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IStorageConfigService StorageConfig { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render shows loading before OnInitializedAsync finishes; on the two
    /// redirect paths it is never cleared.
    /// </summary>
    private bool _isLoading = true;
    /// <summary>
    /// One flag covers every config, whichever configId is under test.
    /// </summary>
    private bool _isTesting;
    private List<StorageConfigDto> _configs = new();

    // Modal Configuration State
    private bool _showConfigModal;
    /// <summary>
    /// Null means the modal creates a new config; a value makes the save target that existing Id.
    /// </summary>
    private Guid? _editingConfigId;
    private string _modalProviderType = "LOCAL_AGENT";
    private string _modalBucketPath = "";
    private string? _modalEndpointUrl;
    /// <summary>
    /// Neither open method loads stored credentials, so this is always null when the modal opens.
    /// </summary>
    private string? _modalCredentialsJson;
    private bool _modalIsActive = true;

    /// <summary>
    /// PLATFORM_ADMIN takes precedence even when an organization context exists. For example, a
    /// CA_PARTNER in organization X gets X, while a CA_PARTNER with no current context gets
    /// Guid.Empty, the same scope a platform admin uses.
    /// </summary>
    private Guid ScopeOrgId => OrgContext.HasRole("PLATFORM_ADMIN") ? Guid.Empty : OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

    protected override async Task OnInitializedAsync()
    {
        if (!OrgContext.IsAuthenticated)
        {
            Nav.NavigateTo("/login");
            return;
        }

        if (!OrgContext.HasRole("PLATFORM_ADMIN") && !OrgContext.HasRole("CA_PARTNER"))
        {
            Nav.NavigateTo("/ca/dashboard");
            return;
        }

        await LoadConfigsAsync();
    }

    private async Task LoadConfigsAsync()
    {
        // The finally block clears this even when the load throws; in that case _configs keeps its
        // previous contents.
        _isLoading = true;
        try
        {
            // A platform admin works on the system-wide configs (Guid.Empty, which every
            // organization without its own active config falls back to); with no current
            // organization context the lookup also runs against Guid.Empty, and the same scope is
            // used by set-active and save.
            var orgId = ScopeOrgId;
            _configs = await StorageConfig.GetConfigsAsync(orgId);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading storage configs: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// The service is given only the config Id, not ScopeOrgId. A false result and an exception
    /// produce different error messages.
    /// </summary>
    private async Task TestConnectionAsync(Guid configId)
    {
        _isTesting = true;
        try
        {
            var success = await StorageConfig.TestConnectionAsync(configId);
            if (success)
            {
                Snackbar.Add("Storage connection verified successfully! Provider is responding.", Severity.Success);
            }
            else
            {
                Snackbar.Add("Connection failed. Check target path, endpoint URL, or credentials.", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Test failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isTesting = false;
        }
    }

    /// <summary>
    /// The list reloads only when the service returns true; a false result shows no message at all.
    /// </summary>
    private async Task SetActiveAsync(Guid configId)
    {
        try
        {
            var orgId = ScopeOrgId;
            if (await StorageConfig.SetActiveConfigAsync(orgId, configId))
            {
                Snackbar.Add("Active storage provider updated for your organization.", Severity.Success);
                await LoadConfigsAsync();
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// New configs start inactive and are prefilled with local-agent defaults for path and
    /// endpoint.
    /// </summary>
    private void OpenAddConfigModal()
    {
        _editingConfigId = null;
        _modalProviderType = "LOCAL_AGENT";
        _modalBucketPath = @"C:\GARRORA\ClientVault";
        _modalEndpointUrl = "http://localhost:5050";
        _modalCredentialsJson = null;
        _modalIsActive = false;
        _showConfigModal = true;
    }

    private void OpenEditConfigModal(StorageConfigDto cfg)
    {
        _editingConfigId = cfg.Id;
        _modalProviderType = cfg.ProviderType;
        _modalBucketPath = cfg.BucketOrBasePath;
        _modalEndpointUrl = cfg.EndpointUrl;
        _modalCredentialsJson = null; // Preserve existing if left null
        _modalIsActive = cfg.IsActive;
        _showConfigModal = true;
    }

    /// <summary>
    /// Clearing the edit Id leaves no edit target once the modal is closed; both open methods set
    /// it again before the next use.
    /// </summary>
    private void CloseConfigModal()
    {
        _showConfigModal = false;
        _editingConfigId = null;
        InvokeAsync(StateHasChanged);
    }

    private async Task SaveConfigAsync()
    {
        // Whitespace-only input such as "   " is rejected here, and no other field is checked
        // before the request is sent.
        if (string.IsNullOrWhiteSpace(_modalBucketPath))
        {
            Snackbar.Add("Bucket or Base Folder Path is required.", Severity.Warning);
            return;
        }

        try
        {
            var orgId = ScopeOrgId;
            var req = new SaveStorageConfigRequest(
                _editingConfigId,
                _modalProviderType,
                _modalBucketPath,
                _modalEndpointUrl,
                _modalCredentialsJson,
                _modalIsActive);

            var saved = await StorageConfig.SaveConfigAsync(orgId, req);
            // This runs only after the service returns, so the modal closes whether saved is true
            // or false, while an exception skips it and leaves the modal open.
            _showConfigModal = false;
            if (saved)
            {
                Snackbar.Add("Storage configuration saved successfully!", Severity.Success);
                await LoadConfigsAsync();
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error saving configuration: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Any type not listed, for example a misspelled value, gets the generic "Storage Provider"
    /// label.
    /// </summary>
    private static string GetProviderDisplayName(string providerType) => providerType switch
    {
        "LOCAL_AGENT" => "Customer Local Storage (Agent)",
        "S3_COMPATIBLE" => "S3-Compatible Cloud Storage",
        "GOOGLE_DRIVE" => "Google Drive (Workspace)",
        "ONEDRIVE" => "Microsoft OneDrive / SharePoint",
        "GARRORA_MANAGED" => "GARRORA Managed Cloud Vault",
        _ => "Storage Provider"
    };

    /// <summary>
    /// Returns raw SVG path markup for the page to embed. LOCAL_AGENT has no case of its own, so it
    /// and every unknown type get the default markup.
    /// </summary>
    private static string GetProviderIcon(string providerType) => providerType switch
    {
        "S3_COMPATIBLE" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM19 18H6c-2.21 0-4-1.79-4-4s1.79-4 4-4h.71C7.37 7.69 9.48 6 12 6c3.04 0 5.5 2.46 5.5 5.5v.5H19c1.66 0 3 1.34 3 3s-1.34 3-3 3z\"/>",
        "GOOGLE_DRIVE" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM10 17l-3.5-3.5 1.41-1.41L10 14.17 15.18 9l1.41 1.41L10 17z\"/>",
        "ONEDRIVE" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm4.5 14H8c-1.66 0-3-1.34-3-3s1.34-3 3-3l.14.01C8.58 8.28 10.13 7 12 7c2.21 0 4 1.79 4 4h.5c1.38 0 2.5 1.12 2.5 2.5S17.88 16 16.5 16z\"/>",
        "GARRORA_MANAGED" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4z\"/>",
        _ => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 18c1.1 0 1.99-.9 1.99-2L22 6c0-1.1-.9-2-2-2H4c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2H0v2h24v-2h-4zM4 6h16v10H4V6z\"/>"
    };

    /// <summary>
    /// GARRORA_MANAGED has a display name but no placeholder case, so it falls through to the
    /// generic text along with unknown types.
    /// </summary>
    private static string GetBucketPlaceholder(string providerType) => providerType switch
    {
        "LOCAL_AGENT" => @"e.g. C:\GARRORA\ClientVault\ExampleFirm",
        "S3_COMPATIBLE" => "e.g. my-firm-compliance-vault",
        "GOOGLE_DRIVE" => "e.g. My Drive/GARRORA Documents",
        "ONEDRIVE" => "e.g. Documents/ComplianceFiling",
        _ => "Target bucket or folder"
    };
}
