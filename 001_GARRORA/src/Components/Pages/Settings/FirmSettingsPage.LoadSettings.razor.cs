/*
 * Fills the firm settings page's fields from the current organization. It derives the custom email
 * and WhatsApp permissions from the organization context, reads that organization's settings row
 * without change tracking, and copies the row's values into page fields, with defaults for blank
 * or non-positive values. It then loads backup history, invoice settings and sender details.
 * Invoice-settings errors are discarded so the rest still loads, while any other exception shows
 * as a snackbar error. The loading flag is cleared in the finally block however the method exits.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Authorization;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Organizations;
using GARRORA.Services.Billing;
using GARRORA.Services.Backup;
using System.Net.Http.Json;

namespace GARRORA.Components.Pages.Settings;

public partial class FirmSettingsPage
{
    private async Task LoadSettingsAsync()
    {
        _isLoading = true;
        try
        {
            // With no current context the id becomes Guid.Empty, so the lookups below still run
            // instead of throwing.
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            // Any one of the five checks grants access. The plan-name test is a case-insensitive
            // substring match, so a plan named "Professional" also passes the "Pro" test.
            _canUseCustomEmail = OrgContext.HasRole("PLATFORM_ADMIN") || OrgContext.CanUse("CUSTOM_EMAIL") || OrgContext.CurrentContext?.IsSubscribed == true || OrgContext.CurrentContext?.SubscriptionPlanName?.Contains("Pro", StringComparison.OrdinalIgnoreCase) == true || OrgContext.CurrentContext?.SubscriptionPlanName?.Contains("Enterprise", StringComparison.OrdinalIgnoreCase) == true;
            _canUseCustomWhatsApp = OrgContext.HasRole("PLATFORM_ADMIN") || OrgContext.CanUse("CUSTOM_WHATSAPP") || OrgContext.CurrentContext?.IsSubscribed == true || OrgContext.CurrentContext?.SubscriptionPlanName?.Contains("Pro", StringComparison.OrdinalIgnoreCase) == true || OrgContext.CurrentContext?.SubscriptionPlanName?.Contains("Enterprise", StringComparison.OrdinalIgnoreCase) == true;
            
            // Load organization settings
            var settings = await Db.OrganizationSettings
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.OrganizationId == orgId);
            
            // This runs before the null check, so the device id is set whether or not a settings
            // row exists.
            _deviceHardwareId = SyncService.GetDeviceHardwareId();

            if (settings != null)
            {
                _autoAssignJobsEnabled = settings.AutoAssignJobsEnabled;
                _requireApprovalForFilings = settings.RequireApprovalForFilings;
                _defaultDueDayOffset = settings.DefaultDueDayOffset;
                // A stored value that is null, empty or whitespace falls back to "LOCAL".
                _defaultStorageProvider = string.IsNullOrWhiteSpace(settings.DefaultStorageProvider) ? "LOCAL" : settings.DefaultStorageProvider;
                _autoBackupOnExit = settings.AutoBackupOnExit;
                _promptBackupOnExit = settings.PromptBackupOnExit;
                _backupDestinationPath = string.IsNullOrWhiteSpace(settings.BackupDestinationPath)
                    ? BackupService.GetDefaultBackupDirectory()
                    : settings.BackupDestinationPath;
                // A stored 0 or -3 becomes 10, while a stored 5 is kept as it is.
                _maxBackupsRetained = settings.MaxBackupsRetained <= 0 ? 10 : settings.MaxBackupsRetained;
                _syncMode = string.IsNullOrWhiteSpace(settings.SyncMode) ? "ON_EXIT" : settings.SyncMode;
                // Same rule as the retention count: a non-positive interval becomes 60.
                _syncIntervalMinutes = settings.SyncIntervalMinutes <= 0 ? 60 : settings.SyncIntervalMinutes;
                _cloudApiUrl = settings.CloudApiUrl; // blank: SyncService uses the CloudSync:ServerUrl setting
                _lastSyncUtc = settings.LastSyncUtc;

                _orgCountry = settings.CountryName;
                _orgCurrency = settings.CurrencyCode;
                _orgTimezone = settings.TimeZoneId;
                _fyStartMonth = settings.FinancialYearStartMonth;
                _fyStartDay = settings.FinancialYearStartDay;
                _fyEndMonth = settings.FinancialYearEndMonth;
                _fyEndDay = settings.FinancialYearEndDay;
                _activeWorkingFy = settings.ActiveFinancialYear;
                _orgHolidays = settings.WeeklyHolidays;
                // Start and end are joined into one display string with an en dash, for example
                // "09:00 – 18:00". If both are null, the result is just " – ".
                _orgOfficeHours = $"{settings.WorkingHoursStart} – {settings.WorkingHoursEnd}";
                _orgContactTimingWindow = $"{settings.ContactTimingStart} – {settings.ContactTimingEnd}";

                _primaryContactPerson = settings.PrimaryContactPerson;
                _primaryContactDesignation = settings.PrimaryContactDesignation;
                _primaryEmail = settings.PrimaryEmail;
                _primaryMobile = settings.PrimaryMobile;
                _alertEmail = settings.AlertEmail;
                _alertMobile = settings.AlertMobile;
                _usePrimaryForAlerts = settings.UsePrimaryForAlerts;
                _alternateContactNumber = settings.AlternateContactNumber;
            }
            else
            {
                // Without a settings row, only the backup path is set here. Every other field
                // keeps whatever value it already had.
                _backupDestinationPath = BackupService.GetDefaultBackupDirectory();
            }

            // This is awaited inside the outer try, so a failure here reaches the snackbar and
            // skips the invoice and sender steps below.
            await LoadBackupHistoryAsync();

            // The empty catch discards any invoice-service error. Fields assigned before the
            // failure keep their new values, and the later ones keep their previous values.
            try 
            {
                var invoiceSettings = await InvoiceService.GetInvoiceSettingsAsync(orgId);
                _invDeliveryFormat = invoiceSettings.PreferredFormat;
                _invDeliveryChannel = invoiceSettings.PreferredDeliveryChannel;
                _invDefaultSacCode = invoiceSettings.DefaultSacCode;
                // ToString uses the current culture, so the decimal separator follows the user's
                // locale.
                _invDefaultTaxRate = invoiceSettings.DefaultTaxRatePercent.ToString();
                // Each null bank or payment field is replaced by a fixed literal, so the form
                // never shows empty values for them.
                _invBankName = invoiceSettings.BankName ?? "HDFC Bank";
                _invAccountNo = invoiceSettings.AccountNumber ?? "00000000000000";
                _invIfscCode = invoiceSettings.IfscCode ?? "HDFC0001234";
                _invUpiId = invoiceSettings.UpiId ?? "demofirm@okaxis";
                _invPaymentTerms = invoiceSettings.CustomTheme?.FooterNote ?? "Payment due within 15 days.";
            }
            catch { }
            
            // Sender details come from the organization context, not from the settings row. The
            // WhatsApp phone is a fixed literal.
            _emailSenderName = OrgContext.CurrentContext?.OrganizationName ?? "GARRORA Practice";
            _emailSenderEmail = OrgContext.CurrentContext?.Email ?? "filings@firm.example";
            _whatsAppSenderPhone = "+91 90000 00000";
        }
        catch (Exception ex)
        {
            // Only the exception message is shown. The fields keep whatever values were assigned
            // before the failure.
            Snackbar.Add($"Error loading settings: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isLoading = false;
        }
    }
}
