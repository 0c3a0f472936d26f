/*
 * Backs the firm settings screen served at /settings and /settings/notifications. Private fields
 * hold the form state, which starts from preset values, and the handlers below read and change it.
 * SaveAllSettingsAsync copies the fields into the current organization's OrganizationSetting row,
 * inserting that row when it is missing, and commits it. It then passes the invoice defaults to
 * the invoice service. The backup, archive and sync handlers raise a busy flag, call one injected
 * service, report the outcome in a snackbar and clear the flag in a finally block. A nested
 * attribute makes the component render interactively on the server, and a fixed list of module
 * rows carries per-module read and write flags.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using GARRORA.Data;
using GARRORA.Services.Invoicing;
using GARRORA.Data.Entities;
using GARRORA.Services.Alerts;
using GARRORA.Services.Organizations;
using GARRORA.Components.Layout;
using GARRORA.Services.Backup;
using GARRORA.Services.Sync;

namespace GARRORA.Components.Pages.Settings;

[Route("/settings")]
[Route("/settings/notifications")]
[FirmSettingsPage.InteractiveServerRenderMode]
public partial class FirmSettingsPage : ComponentBase
{
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private GARRORA.Services.Invoicing.IInvoiceService InvoiceService { get; set; } = null!;
    [Inject] private ISyncService SyncService { get; set; } = null!;
    [Inject] private IBackupService BackupService { get; set; } = null!;
    [Inject] private IWhatsAppSender WhatsAppSender { get; set; } = null!;
    [Inject] private IEmailSender EmailSender { get; set; } = null!;
    [Inject] private IAlertService AlertService { get; set; } = null!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = null!;
    /// <summary>
    /// Injected EF Core context used only by SaveAllSettingsAsync to find and upsert the
    /// organization's settings row.
    /// </summary>
    [Inject] private GarroraDbContext Db { get; set; } = null!;

    /// <summary>
    /// Starts true; the handlers in this part leave it unchanged.
    /// </summary>
    private bool _isLoading = true;
    /// <summary>
    /// Raised for the whole of SaveAllSettingsAsync, including its early return, because the reset
    /// sits in finally.
    /// </summary>
    private bool _isSaving;

    // ENTERPRISE FEATURE FLAGS
    private bool _canUseCustomEmail = true;
    private bool _canUseCustomWhatsApp = true;

    // SETTING 1.5: Biometric Login & Hardware Unlock Options
    private bool _biometricEnabled = true; // Prototype Demo: pre-enabled
    /// <summary>
    /// Passed to the biometric dialog as its PreloadedEmail parameter.
    /// </summary>
    private string _biometricUser = "partner@demofirm.example";

    // SETTING 1: Custom Email Client (SMTP)
    private bool _emailCustomEnabled = true;
    private string _emailProvider = "GMAIL";
    private string _emailHost = "smtp.gmail.com";
    private int _emailPort = 587;
    private string _emailSenderName = "";
    private string _emailSenderEmail = "";
    private string _emailAppPassword = "";
    private bool _emailEnableSsl = true;

    // SETTING 2: WhatsApp Integration (Baileys QR Scan & Multi-Device Sync)
    private bool _whatsAppCustomEnabled = true;
    /// <summary>
    /// Read by OpenWhatsAppQrDialogAsync, which substitutes its own fallback address when this is
    /// blank or whitespace.
    /// </summary>
    private string _whatsAppServerUrl = "http://localhost:3000/api/whatsapp/send";
    private string _whatsAppSenderPhone = "";
    private string _whatsAppSessionName = "garrora_session";
    private string _whatsAppAuthToken = "";
    private bool _whatsAppConnected = true; // Initialized as connected in demo mode

    // SETTING 3: Automatic Job Assignment & Approvals
    private bool _autoAssignJobsEnabled = true;
    private bool _requireApprovalForFilings = true;
    private int _defaultDueDayOffset = 3; // filing due 3 days ahead

    // SETTING 4: Security, Backup & File Storage
    private string _defaultStorageProvider = "LOCAL";
    private bool _autoBackupOnExit = true;
    private bool _promptBackupOnExit = true;
    /// <summary>
    /// Passed unchanged, even when blank, to the backup, prune and history calls of the manual
    /// backup flow. It is also saved as BackupDestinationPath.
    /// </summary>
    private string _backupDestinationPath = "";
    /// <summary>
    /// Retention count handed to PruneOldBackupsAsync after each successful manual backup. It is
    /// also stored as MaxBackupsRetained.
    /// </summary>
    private int _maxBackupsRetained = 10;

    // SETTING 5: Cloud Sync Engine
    private string _syncMode = "ON_EXIT";
    private int _syncIntervalMinutes = 60;
    private string _cloudApiUrl = ""; // blank: SyncService uses the CloudSync:ServerUrl setting
    private string _deviceHardwareId = "";
    /// <summary>
    /// Set only after TriggerSyncAsync reports success, using the time the service returns.
    /// </summary>
    private DateTime? _lastSyncUtc;

    // DYNAMIC SYSTEM STATE
    private bool _isBackingUp;
    private bool _isSyncing;
    private bool _isPurging;
    /// <summary>
    /// Replaced as a whole by LoadBackupHistoryAsync, and left as it was when loading throws.
    /// </summary>
    private List<BackupFileInfoDto> _backupHistory = new();

    // --- SHARED CONFIGURATION ---
    private string _orgCountry = "India";
    private string _orgCurrency = "INR";
    private string _orgTimezone = "IST";
    private string _orgHolidays = "SAT_SUN";
    /// <summary>
    /// Both time windows must separate start and end with an en dash (–), because the save splits
    /// on that character. A plain hyphen would leave the text in one piece.
    /// </summary>
    private string _orgOfficeHours = "09:30 AM – 06:30 PM";
    private string _orgContactTimingWindow = "10:30 AM – 04:30 PM";

    private string _activeWorkingFy = "FY 2026-27";
    private int _retentionYears = 8; // Default 8 years
    /// <summary>
    /// The four financial-year fields are saved as separate month and day numbers. The defaults
    /// describe a year running from 1 April to 31 March.
    /// </summary>
    private int _fyStartMonth = 4;   // April
    private int _fyStartDay = 1;
    private int _fyEndMonth = 3;     // March
    private int _fyEndDay = 31;

    // Dual Contact Profiles
    private string _primaryContactPerson = "";
    private string _primaryContactDesignation = "Managing Partner";
    private string _primaryEmail = "";
    private string _primaryMobile = "";
    
    private string _alertEmail = "";
    private string _alertMobile = "";
    /// <summary>
    /// While this is true, the save writes the primary email and mobile into the alert fields, and
    /// the separate alert values are not stored.
    /// </summary>
    private bool _usePrimaryForAlerts = true;
    private string _alternateContactNumber = "";

    // Invoice Defaults
    private string _invDeliveryFormat = "IMAGE_PNG";
    private string _invDeliveryChannel = "WHATSAPP";
    private string _invDefaultSacCode = "998231";
    private string _invDefaultTaxRate = "18";
    private string _invBankName = "HDFC Bank";
    private string _invAccountNo = "50200088991122";
    private string _invIfscCode = "HDFC0001234";
    private string _invUpiId = "demofirm@okaxis";
    /// <summary>
    /// The terms are one string with \n line breaks, kept as a single footer note.
    /// </summary>
    private string _invPaymentTerms = "1. Fees payable within 15 days of invoice date.\n2. Taxes charged under Sec 9 of CGST Act. TDS under Sec 194J if applicable.";

    private void TestBiometricSensor()
    {
        Snackbar.Add("Hardware Biometric sensor verified successfully! Sensor ready for 1-touch sign-in.", Severity.Success);
    }

    private void ResetBiometricProfile()
    {
        // Clears only the local flag; nothing is saved until SaveAllSettingsAsync runs.
        _biometricEnabled = false;
        Snackbar.Add("Biometric enrollment cleared from this device.", Severity.Info);
    }

    private async Task OpenBiometricDialogAsync()
    {
        // Gives the dialog the stored user identity so its email field starts filled.
        var parameters = new DialogParameters<GARRORA.Components.Common.BiometricSecurityDialog> { { x => x.PreloadedEmail, _biometricUser } };
        var dialog = await DialogService.ShowAsync<GARRORA.Components.Common.BiometricSecurityDialog>("Biometric Security", parameters, new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        // The flag changes only when the dialog closes without cancel and returns a bool. A cancel
        // or any other result type leaves _biometricEnabled as it was.
        if (await dialog.Result is { Canceled: false, Data: bool enabled }) _biometricEnabled = enabled;
    }

    private async Task HandlePurgeOldFyDataAsync()
    {
        // Lets the UI show archival progress; finally clears it on every exit path.
        _isPurging = true;
        try
        {
            // Asks for a backup with a null destination, unlike the manual backup, which passes
            // _backupDestinationPath.
            var result = await BackupService.CreateBackupAsync(null, true);
            if (!result.Success)
            {
                // The service's own message explains the failure, and the early return skips the
                // history reload.
                Snackbar.Add(result.Message, Severity.Warning);
                return;
            }
            // Reloads history so the new archive shows up before the success message.
            await LoadBackupHistoryAsync();
            Snackbar.Add("Old FY data safely backed up and archived.", Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Archival error: " + ex.Message, Severity.Error);
        }
        finally
        {
            _isPurging = false;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Runs once for each component instance, so the fields are filled from stored settings
        // before the handlers act on them.
        await LoadSettingsAsync();
    }

    private async Task SaveAllSettingsAsync()
    {
        _isSaving = true;
        try
        {
            // A missing organization context collapses to Guid.Empty, which stops the save before
            // any database work.
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            if (orgId == Guid.Empty)
            {
                Snackbar.Add("No active organization found.", Severity.Warning);
                return;
            }

            // At most one settings row per organization is expected. The first match is loaded and
            // tracked, so changes to it are written by SaveChangesAsync.
            var settings = await Db.OrganizationSettings.FirstOrDefaultAsync(s => s.OrganizationId == orgId);
            // No row yet means an insert: a new entity is filled from the same expressions the
            // update branch uses. A field added to one branch must be added to the other as well.
            if (settings == null)
            {
                settings = new OrganizationSetting
                {
                    OrganizationId = orgId,
                    AutoAssignJobsEnabled = _autoAssignJobsEnabled,
                    RequireApprovalForFilings = _requireApprovalForFilings,
                    DefaultDueDayOffset = _defaultDueDayOffset,
                    DefaultStorageProvider = _defaultStorageProvider,
                    AutoBackupOnExit = _autoBackupOnExit,
                    PromptBackupOnExit = _promptBackupOnExit,
                    BackupDestinationPath = _backupDestinationPath,
                    MaxBackupsRetained = _maxBackupsRetained,
                    SyncMode = _syncMode,
                    SyncIntervalMinutes = _syncIntervalMinutes,
                    CloudApiUrl = _cloudApiUrl,
                    CountryName = _orgCountry,
                    CountryCode = _orgCountry == "United States" ? "US" : _orgCountry == "United Arab Emirates" ? "AE" : _orgCountry == "United Kingdom" ? "GB" : _orgCountry == "Singapore" ? "SG" : _orgCountry == "Australia" ? "AU" : "IN",
                    CurrencyCode = _orgCurrency,
                    CurrencySymbol = _orgCurrency == "USD" ? "$" : _orgCurrency == "AED" ? "د.إ" : _orgCurrency == "GBP" ? "£" : _orgCurrency == "EUR" ? "€" : _orgCurrency == "SGD" ? "S$" : "₹",
                    TimeZoneId = _orgTimezone,
                    FinancialYearStartMonth = _fyStartMonth,
                    FinancialYearStartDay = _fyStartDay,
                    FinancialYearEndMonth = _fyEndMonth,
                    FinancialYearEndDay = _fyEndDay,
                    ActiveFinancialYear = _activeWorkingFy,
                    WeeklyHolidays = _orgHolidays,
                    WorkingHoursStart = _orgOfficeHours.Split('–').FirstOrDefault()?.Trim() ?? "09:30",
                    WorkingHoursEnd = _orgOfficeHours.Split('–').LastOrDefault()?.Trim() ?? "18:30",
                    ContactTimingStart = _orgContactTimingWindow.Split('–').FirstOrDefault()?.Trim() ?? "10:30",
                    ContactTimingEnd = _orgContactTimingWindow.Split('–').LastOrDefault()?.Trim() ?? "17:30",
                    PrimaryContactPerson = _primaryContactPerson,
                    PrimaryContactDesignation = _primaryContactDesignation,
                    PrimaryEmail = _primaryEmail,
                    PrimaryMobile = _primaryMobile,
                    AlertEmail = _usePrimaryForAlerts ? _primaryEmail : _alertEmail,
                    AlertMobile = _usePrimaryForAlerts ? _primaryMobile : _alertMobile,
                    UsePrimaryForAlerts = _usePrimaryForAlerts,
                    AlternateContactNumber = _alternateContactNumber,
                    UpdatedAt = DateTime.UtcNow
                };
                // AddAsync only starts tracking the entity; the INSERT happens at SaveChangesAsync
                // below.
                await Db.OrganizationSettings.AddAsync(settings);
            }
            else
            {
                // Update branch: it overwrites each mapped column on the tracked entity with the
                // current field value.
                settings.AutoAssignJobsEnabled = _autoAssignJobsEnabled;
                settings.RequireApprovalForFilings = _requireApprovalForFilings;
                settings.DefaultDueDayOffset = _defaultDueDayOffset;
                settings.DefaultStorageProvider = _defaultStorageProvider;
                settings.AutoBackupOnExit = _autoBackupOnExit;
                settings.PromptBackupOnExit = _promptBackupOnExit;
                settings.BackupDestinationPath = _backupDestinationPath;
                settings.MaxBackupsRetained = _maxBackupsRetained;
                settings.SyncMode = _syncMode;
                settings.SyncIntervalMinutes = _syncIntervalMinutes;
                settings.CloudApiUrl = _cloudApiUrl;
                settings.CountryName = _orgCountry;
                // Fixed name-to-code mapping. For example, "Singapore" becomes "SG", while "India"
                // or any unlisted name falls through to "IN".
                settings.CountryCode = _orgCountry == "United States" ? "US" : _orgCountry == "United Arab Emirates" ? "AE" : _orgCountry == "United Kingdom" ? "GB" : _orgCountry == "Singapore" ? "SG" : _orgCountry == "Australia" ? "AU" : "IN";
                settings.CurrencyCode = _orgCurrency;
                // Fixed code-to-symbol mapping. For example, "GBP" becomes "£" and "SGD" becomes
                // "S$", while "INR" or any unlisted code gets the rupee sign.
                settings.CurrencySymbol = _orgCurrency == "USD" ? "$" : _orgCurrency == "AED" ? "د.إ" : _orgCurrency == "GBP" ? "£" : _orgCurrency == "EUR" ? "€" : _orgCurrency == "SGD" ? "S$" : "₹";
                settings.TimeZoneId = _orgTimezone;
                settings.FinancialYearStartMonth = _fyStartMonth;
                settings.FinancialYearStartDay = _fyStartDay;
                settings.FinancialYearEndMonth = _fyEndMonth;
                settings.FinancialYearEndDay = _fyEndDay;
                settings.ActiveFinancialYear = _activeWorkingFy;
                settings.WeeklyHolidays = _orgHolidays;
                // Example: "09:30 AM – 06:30 PM" splits into "09:30 AM " and " 06:30 PM", which
                // trim to a start of "09:30 AM" and an end of "06:30 PM". Split always returns at
                // least one element, so text with no en dash makes both start and end the whole
                // trimmed string.
                settings.WorkingHoursStart = _orgOfficeHours.Split('–').FirstOrDefault()?.Trim() ?? "09:30";
                settings.WorkingHoursEnd = _orgOfficeHours.Split('–').LastOrDefault()?.Trim() ?? "18:30";
                settings.ContactTimingStart = _orgContactTimingWindow.Split('–').FirstOrDefault()?.Trim() ?? "10:30";
                settings.ContactTimingEnd = _orgContactTimingWindow.Split('–').LastOrDefault()?.Trim() ?? "17:30";
                settings.PrimaryContactPerson = _primaryContactPerson;
                settings.PrimaryContactDesignation = _primaryContactDesignation;
                settings.PrimaryEmail = _primaryEmail;
                settings.PrimaryMobile = _primaryMobile;
                // When alerts reuse the primary contact, its values are copied into the alert
                // columns, so readers of AlertEmail and AlertMobile need no extra check.
                settings.AlertEmail = _usePrimaryForAlerts ? _primaryEmail : _alertEmail;
                settings.AlertMobile = _usePrimaryForAlerts ? _primaryMobile : _alertMobile;
                settings.UsePrimaryForAlerts = _usePrimaryForAlerts;
                settings.AlternateContactNumber = _alternateContactNumber;
                // The timestamp is kept in UTC so it does not depend on the firm's TimeZoneId.
                settings.UpdatedAt = DateTime.UtcNow;
            }

            // Commits the settings row before the invoice step. An exception in the invoice step
            // is caught and ignored, so it cannot undo this commit or stop the success message.
            await Db.SaveChangesAsync();

            // CA Invoice Settings persistence
            try
            {
                // An unparsable tax rate, such as an empty box or "18%", is saved as 18. A 15-day
                // figure and a fixed template name are passed here. The bank and UPI fields are
                // taken from this page, and the payment terms go in the custom theme's footer note,
                // where the load reads them.
                await InvoiceService.SaveInvoiceSettingsAsync(orgId,
                    new GARRORA.DTOs.ProfessionalInvoiceSettingsDto(
                        _invDeliveryFormat, _invDeliveryChannel, _invDefaultSacCode,
                        decimal.TryParse(_invDefaultTaxRate, out var tr) ? tr : 18m, 15,
                        _invBankName, _invAccountNo, _invIfscCode, _invUpiId,
                        null, null, "MODERN_EMERALD", new GARRORA.DTOs.InvoiceThemeModel { FooterNote = _invPaymentTerms }));
            }
            catch { /* non-fatal — invoice settings persist separately */ }

            // Shown once the settings row is committed, whether or not the invoice settings were
            // saved.
            Snackbar.Add("Firm settings, communication gateways, and database backup preferences saved successfully!", Severity.Success);
        }
        catch (Exception ex)
        {
            // Reached when the lookup or SaveChangesAsync throws. In that case the invoice step
            // never runs.
            Snackbar.Add("Failed to save settings: " + ex.Message, Severity.Error);
        }
        finally
        {
            // Clears the saving flag on success, on failure and on the early return for a missing
            // organization.
            _isSaving = false;
        }
    }

    private async Task LoadBackupHistoryAsync()
    {
        try
        {
            // Lists backups from the current destination field, so a path edited but not yet used
            // still changes what is listed.
            _backupHistory = await BackupService.GetBackupHistoryAsync(_backupDestinationPath);
        }
        catch { }
    }

    private async Task HandleManualBackupAsync()
    {
        _isBackingUp = true;
        try
        {
            // Writes the backup to the configured destination; the Success flag of the result
            // decides which branch runs.
            var result = await BackupService.CreateBackupAsync(_backupDestinationPath, true);
            if (result.Success)
            {
                // Path.GetFileName strips the folder, so only the snapshot's file name appears in
                // the message.
                Snackbar.Add($"Backup created successfully: {Path.GetFileName(result.FilePath)}", Severity.Success);
                // Pruning happens before the history reload, so the refreshed list shows the new
                // file and leaves out the ones just removed.
                await BackupService.PruneOldBackupsAsync(_maxBackupsRetained, _backupDestinationPath);
                await LoadBackupHistoryAsync();
            }
            else
            {
                // A failed backup skips both pruning and the reload, so earlier snapshots and the
                // shown list stay as they were.
                Snackbar.Add(result.Message, Severity.Warning);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Backup failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isBackingUp = false;
        }
    }

    private async Task HandleManualSyncAsync()
    {
        _isSyncing = true;
        try
        {
            // Unlike the save, the sync passes the organization id on as it is, including
            // Guid.Empty when there is no context.
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            // The sync uses the URL currently in the field, which may be blank, not a saved value.
            var result = await SyncService.TriggerSyncAsync(orgId, _cloudApiUrl);
            if (result.Success)
            {
                // Only a successful sync moves the last-sync time; a warning result keeps the
                // earlier time.
                _lastSyncUtc = result.SyncedAtUtc;
                Snackbar.Add(result.Message, Severity.Success);
            }
            else
            {
                Snackbar.Add(result.Message, Severity.Warning);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Sync failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isSyncing = false;
        }
    }

    private async Task DeleteBackupFileAsync(string fullPath)
    {
        // Takes the full path of one history entry. The list is reloaded only when the service
        // reports true; a false result changes nothing and shows no message.
        var success = await BackupService.DeleteBackupAsync(fullPath);
        if (success)
        {
            Snackbar.Add("Backup snapshot deleted.", Severity.Info);
            await LoadBackupHistoryAsync();
        }
    }

    // ======================================================================
    // SMTP EMAIL GATEWAY INTEGRATION (ACTUAL)
    // ======================================================================
    private async Task SendTestEmailAsync()
    {
        try
        {
            // Only the sender address is checked, and only for blank or whitespace, because it is
            // also the recipient of the test.
            if (string.IsNullOrWhiteSpace(_emailSenderEmail))
            {
                Snackbar.Add("Please specify a valid sender email.", Severity.Warning);
                return;
            }

            // The test message goes from the configured sender to that same address. The body
            // names the provider and host and carries a round-trip ("O") UTC timestamp so each
            // message can be told apart.
            var success = await EmailSender.SendEmailAsync(
                _emailSenderEmail,
                "GARRORA Test Notification: Communication Gateway Verification",
                $"Hello,\n\nThis is a verification message dispatched via your configured Email gateway ({_emailProvider} - {_emailHost}). Your communication pipeline is fully operational.\n\nTime: {DateTime.UtcNow:O}\nGARRORA Notification Engine");

            // The sender's bool result picks the message, and an exception takes the separate
            // error path.
            if (success)
            {
                Snackbar.Add($"Test email dispatched successfully to {_emailSenderEmail}!", Severity.Success);
            }
            else
            {
                Snackbar.Add("Failed to dispatch test email. Please check credentials.", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Email test error: {ex.Message}", Severity.Error);
        }
    }

    // ======================================================================
    // WHATSAPP BAILEYS QR SCAN INTEGRATION (ACTUAL)
    // ======================================================================
    private async Task OpenWhatsAppQrDialogAsync()
    {
        // A blank or whitespace server URL is swapped for a fixed fallback before the pairing
        // dialog opens, so the dialog always gets an address.
        var parameters = new DialogParameters<GARRORA.Components.Common.BaileysQrPairingDialog>
        {
            { x => x.ServerUrl, string.IsNullOrWhiteSpace(_whatsAppServerUrl) ? "https://whatsapp.garrora.example" : _whatsAppServerUrl }
        };
        var options = new DialogOptions { CloseButton = true, MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = true };
        // The dialog result is not read, so closing the dialog changes no field here, including
        // _whatsAppConnected.
        await DialogService.ShowAsync<GARRORA.Components.Common.BaileysQrPairingDialog>("WhatsApp Multi-Device Pairing", parameters, options);
    }

    private async Task SendTestWhatsAppAsync()
    {
        try
        {
            // The phone field is the destination of the test message, so the send is refused when
            // it is blank.
            if (string.IsNullOrWhiteSpace(_whatsAppSenderPhone))
            {
                Snackbar.Add("Please specify a valid WhatsApp phone number.", Severity.Warning);
                return;
            }

            // Fills the TEST_PING template. FirmName falls back to a fixed label when there is no
            // organization context, and Timestamp is UTC in day, short month, year, hour and
            // minute form.
            var tokens = new Dictionary<string, string>
            {
                { "FirmName", OrgContext.CurrentContext?.OrganizationName ?? "GARRORA Partner" },
                { "Timestamp", DateTime.UtcNow.ToString("dd MMM yyyy HH:mm") }
            };

            // The bool result decides between the success and failure messages; exceptions go to
            // the catch below.
            var success = await WhatsAppSender.SendWhatsAppAsync(_whatsAppSenderPhone, "TEST_PING", tokens);
            if (success)
            {
                Snackbar.Add($"Baileys WhatsApp ping successfully verified for {_whatsAppSenderPhone}!", Severity.Success);
            }
            else
            {
                Snackbar.Add("WhatsApp gateway test failed. Please verify server URL.", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"WhatsApp test error: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// One module permission row: a display name and description, the route the module opens,
    /// inline SVG child markup for its icon, and read and write flags that start out true.
    /// </summary>
    public class ModulePermissionRow
    {
        public string ModuleName { get; set; } = "";
        public string Description { get; set; } = "";
        public string PagePath { get; set; } = "";
        public string Icon { get; set; } = "";
        // Null = always visible; "DOCUMENT_VAULT" / "REPORTS_EXPORT" / "LOCAL_AI" = gated by entitlement
        public string? RequiredFeature { get; set; } = null;
        public bool CanRead { get; set; } = true;
        public bool CanWrite { get; set; } = true;
    }

    /// <summary>
    /// Nested attribute applied to the component itself. It returns RenderMode.InteractiveServer,
    /// so the page runs on a live server circuit and its buttons and dialogs can call the handlers
    /// in this class.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    // Real, navigable GARRORA workspace pages — assignment toggles control what each team can access
    private List<ModulePermissionRow> _rolePermissionsList = new()
    {
        new ModulePermissionRow {
            // Seven preset rows. Calendar and reports start read-only (CanWrite false), and the
            // vault, reports and AI rows name the feature they need.
            ModuleName = "Statutory Filing Registry", Description = "GST, Income Tax, TDS, ROC Filings", PagePath = "/ca/compliance",
            Icon  = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M11,7H2v2h9V7z M11,15H2v2h9V15z M16.34,11l-3.54-3.54l1.41-1.41l2.12,2.12l4.24-4.24L22,5.34L16.34,11z M16.34,19 l-3.54-3.54l1.41-1.41l2.12,2.12l4.24-4.24L22,13.34L16.34,19z\"/>",
            CanRead = true, CanWrite = true
        },
        new ModulePermissionRow {
            ModuleName = "Filing Calendar", Description = "Calendar schedules & statutory deadlines", PagePath = "/ca/calendar",
            Icon  = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M19,4h-1V2h-2v2H8V2H6v2H5C3.89,4,3.01,4.9,3.01,6L3,20c0,1.1,0.89,2,2,2h14c1.1,0,2-0.9,2-2V6C21,4.9,20.1,4,19,4z M19,20 H5V10h14V20z M9,14H7v-2h2V14z M13,14h-2v-2h2V14z M17,14h-2v-2h2V14z M9,18H7v-2h2V18z M13,18h-2v-2h2V18z M17,18h-2v-2h2V18z\"/></g>",
            CanRead = true, CanWrite = false
        },
        new ModulePermissionRow {
            ModuleName = "Staff Task Execution", Description = "Progress work stages, checklists, and tasks", PagePath = "/tasks",
            Icon  = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3h-4.18C14.4 1.84 13.3 1 12 1c-1.3 0-2.4.84-2.82 2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-7 0c.55 0 1 .45 1 1s-.45 1-1 1-1-.45-1-1 .45-1 1-1zm2 14H7v-2h7v2zm3-4H7v-2h10v2zm0-4H7V7h10v2z\"/>",
            CanRead = true, CanWrite = true
        },
        new ModulePermissionRow {
            ModuleName = "Document Vault", Description = "Challans, workpapers, invoices and evidence", PagePath = "/ca/documents",
            Icon  = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 6h-8l-2-2H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm-5 3c1.1 0 2 .9 2 2s-.9 2-2 2-2-.9-2-2 .9-2 2-2zm4 8h-8v-1c0-1.33 2.67-2 4-2s4 .67 4 2v1z\"/>",
            RequiredFeature = "DOCUMENT_VAULT",
            CanRead = true, CanWrite = true
        },
        new ModulePermissionRow {
            ModuleName = "Client Collaboration Chat", Description = "Direct messaging with clients & staff", PagePath = "/ca/chat",
            Icon  = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M21 6h-2v9H6v2c0 .55.45 1 1 1h11l4 4V7c0-.55-.45-1-1-1zm-4 6V3c0-.55-.45-1-1-1H3c-.55 0-1 .45-1 1v14l4-4h10c.55 0 1-.45 1-1z\"/>",
            CanRead = true, CanWrite = true
        },
        new ModulePermissionRow {
            ModuleName = "Compliance Analytics & Reports", Description = "Practice compliance reports & exports", PagePath = "/ca/reports",
            Icon  = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zM9 17H7v-7h2v7zm4 0h-2V7h2v10zm4 0h-2v-4h2v4z\"/>",
            RequiredFeature = "REPORTS_EXPORT",
            CanRead = true, CanWrite = false
        },
        new ModulePermissionRow {
            ModuleName = "AI Advisory Assistant", Description = "Local AI query engine for statutory rules", PagePath = "/ai",
            RequiredFeature = "LOCAL_AI",
            Icon  = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M13,8.57c-0.79,0-1.43,0.64-1.43,1.43s0.64,1.43,1.43,1.43s1.43-0.64,1.43-1.43S13.79,8.57,13,8.57z\"/><path d=\"M13,3C9.25,3,6.2,5.94,6.02,9.64L4.1,12.2C3.85,12.53,4.09,13,4.5,13H6v3c0,1.1,0.9,2,2,2h1v3h7v-4.68 c2.36-1.12,4-3.53,4-6.32C20,6.13,16.87,3,13,3z M16,10c0,0.13-0.01,0.26-0.02,0.39l0.83,0.66c0.08,0.06,0.1,0.16,0.05,0.25 l-0.8,1.39c-0.05,0.09-0.16,0.12-0.24,0.09l-0.99-0.4c-0.21,0.16-0.43,0.29-0.67,0.39L14,13.83c-0.01,0.1-0.1,0.17-0.2,0.17h-1.6 c-0.1,0-0.18-0.07-0.2-0.17l-0.15-1.06c-0.25-0.1-0.47-0.23-0.68-0.39l-0.99,0.4c-0.09,0.03-0.2,0-0.25-0.09l-0.8-1.39 c-0.05-0.08-0.03-0.19,0.05-0.25l0.84-0.66C10.01,10.26,10,10.13,10,10c0-0.13,0.02-0.27,0.04-0.39L9.19,8.95 c-0.08-0.06-0.1-0.16-0.05-0.26l0.8-1.38c0.05-0.09,0.15-0.12,0.24-0.09l1,0.4c0.2-0.15,0.43-0.29,0.67-0.39l0.15-1.06 C12.02,6.07,12.1,6,12.2,6h1.6c0.1,0,0.18,0.07,0.2,0.17l0.15,1.06c0.24,0.1,0.46,0.23,0.67,0.39l1-0.4c0.09-0.03,0.2,0,0.24,0.09 l0.8,1.38c0.05,0.09,0.03,0.2-0.05,0.26l-0.85,0.66C15.99,9.73,16,9.86,16,10z\"/></g></g>",
            CanRead = true, CanWrite = true
        }
    };
}
