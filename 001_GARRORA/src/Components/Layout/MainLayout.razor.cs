/*
 * Runs once when the layout initializes. It subscribes to the organization context's change event,
 * sends anonymous users to /login, and asks a short-lived DbContext whether the current
 * organization has an active partner profile. NavGroups reads the roles on every render and yields
 * drawer groups in a fixed order: CA practice groups, compliance setup, administration and
 * marketing, the partner group and client links. SignOut reads the organization's settings through
 * the injected scoped context, prompts or backs up as those settings say, and then clears the
 * context. Dispose removes the handler added at initialization.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using GARRORA.Services.Organizations;
using Microsoft.EntityFrameworkCore;

namespace GARRORA.Components.Layout;

/// <summary>
/// Frame for every signed-in page: app bar with the user and organization, sign-out, and a drawer
/// whose links follow the user's roles. Without a signed-in user it sends the browser to /login.
/// </summary>
public partial class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IDbContextFactory<GARRORA.Data.GarroraDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// The drawer starts expanded.
    /// </summary>
    private bool _drawerOpen = true;
    /// <summary>
    /// Set only in OnInitializedAsync. OnContextChanged re-renders but does not query again, so
    /// this keeps the answer for the organization present at initialization.
    /// </summary>
    private bool _isChannelPartner;

    /// <summary>
    /// One drawer section: a heading and its links in display order, each link being its text,
    /// target path and icon.
    /// </summary>
    private sealed record NavGroup(string Title, List<(string Text, string Href, string Icon)> Links);

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the sign-in check, so the unsubscribe in Dispose always matches a
        // subscription, even on the redirect path.
        OrgContext.OnContextChanged += OnContextChanged;
        if (!OrgContext.IsAuthenticated)
        {
            // replace: true overwrites the current history entry, so Back does not return to the
            // page that was refused.
            Nav.NavigateTo("/login", replace: true);
            return;
        }
        // After the IsAuthenticated check the context is taken to be present.
        var orgId = OrgContext.CurrentContext!.OrganizationId;
        // A separate context from the factory, disposed at the end of this method and independent
        // of the injected Db used by SignOut.
        await using var db = await DbFactory.CreateDbContextAsync();
        _isChannelPartner = await db.PartnerProfiles.AnyAsync(p => p.OrganizationId == orgId && p.IsActive);
    }

    /// <summary>
    /// InvokeAsync moves the re-render onto the component's dispatcher, because the event may fire
    /// outside it.
    /// </summary>
    private void OnContextChanged() => InvokeAsync(StateHasChanged);

    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private GARRORA.Data.GarroraDbContext Db { get; set; } = default!;

    [Inject] private GARRORA.Services.Backup.IBackupService BackupService { get; set; } = default!;

    /// <summary>When the organization's PromptBackupOnExit is on, ExitBackupDialog asks first; Cancel stays signed in, and
    /// its silent-mode choice turns the prompt off and AutoBackupOnExit on. With AutoBackupOnExit alone the backup is taken silently.</summary>
    private async Task SignOut()
    {
        var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
        // settings is null when no row matches. Both null-safe checks below then fail and sign-out
        // goes straight to clearing the context.
        var settings = await Db.OrganizationSettings.FindAsync(orgId);
        if (settings?.PromptBackupOnExit == true)
        {
            var dialog = await DialogService.ShowAsync<GARRORA.Components.Common.ExitBackupDialog>("Database Backup & Exit",
                new DialogParameters<GARRORA.Components.Common.ExitBackupDialog> { { x => x.OrganizationId, orgId }, { x => x.InitialSilentAutoBackup, settings.AutoBackupOnExit } });
            var result = await dialog.Result;
            // True when the result is null or canceled. Returning here leaves the context intact,
            // so the user stays signed in.
            if (result?.Canceled != false) return;
            // The settings change only when the dialog returned an ExitBackupResult with
            // SilentModeSaved set. Any other result signs out without touching them.
            if (result.Data is GARRORA.Components.Common.ExitBackupDialog.ExitBackupResult { SilentModeSaved: true })
            {
                settings.AutoBackupOnExit = true;
                settings.PromptBackupOnExit = false;
                // Saved through Db, which tracks the entity returned by FindAsync, so the two flag
                // changes are written without an explicit update.
                await Db.SaveChangesAsync();
            }
        }
        else if (settings?.AutoBackupOnExit == true)
        {
            // The silent path: no dialog is shown, and the backup finishes before the context is
            // cleared.
            await BackupService.CreateBackupAsync();
        }
        // Cleared before navigating, so the login page finds no signed-in context.
        OrgContext.ClearContext();
        Nav.NavigateTo("/login");
    }

    private IEnumerable<NavGroup> NavGroups()
    {
        var isAdmin = OrgContext.HasRole("PLATFORM_ADMIN");
        var isPartner = OrgContext.HasRole("CA_PARTNER");
        // A CA partner counts as CA even without the CA_STAFF role.
        var isCa = isPartner || OrgContext.HasRole("CA_STAFF");
        // Matches any role with the CLIENT_ prefix, such as CLIENT_ADMIN, and is false when there
        // is no context.
        var isClient = OrgContext.CurrentContext?.Roles.Any(r => r.StartsWith("CLIENT_")) ?? false;

        if (isCa)
        {
            yield return new("Practice", [
                ("Dashboard", "/ca/dashboard", Icons.Material.Filled.Dashboard),
                ("Clients", "/clients", Icons.Material.Filled.Business),
                ("Compliance", "/ca/compliance", Icons.Material.Filled.AssignmentTurnedIn),
                ("Calendar", "/ca/calendar", Icons.Material.Filled.CalendarMonth),
                ("Tasks", "/ca/tasks", Icons.Material.Filled.Task),
                ("Documents", "/ca/documents", Icons.Material.Filled.Folder),
                ("Client Chat", "/ca/chat", Icons.Material.Filled.Chat),
                ("Notifications", "/notifications", Icons.Material.Filled.Notifications)]);
            yield return new("Reports", [
                ("Compliance", "/ca/reports/compliance", Icons.Material.Filled.Assessment),
                ("Clients", "/ca/reports/clients", Icons.Material.Filled.People),
                ("Tasks", "/ca/reports/tasks", Icons.Material.Filled.Checklist),
                ("Documents", "/ca/reports/documents", Icons.Material.Filled.Folder)]);
            yield return new("Team", [
                ("Staff", "/staff", Icons.Material.Filled.Badge),
                ("Staff Chat", "/staff/chat", Icons.Material.Filled.Forum),
                ("Messages", "/staff/messages", Icons.Material.Filled.Mail)]);
            yield return new("Firm", [
                ("Settings", "/settings", Icons.Material.Filled.Settings),
                ("Billing", "/billing", Icons.Material.Filled.Receipt),
                ("Subscription", "/subscription", Icons.Material.Filled.WorkspacePremium)]);
        }

        // Partners also get compliance setup, alongside their practice groups.
        if (isAdmin || isPartner)
        {
            yield return new("Compliance Setup", [
                ("Catalogue", "/admin/compliance", Icons.Material.Filled.LibraryBooks),
                ("Templates", "/admin/compliance/templates", Icons.Material.Filled.AccountTree),
                ("Schedules", "/admin/compliance/schedules", Icons.Material.Filled.Schedule),
                ("Applicability", "/admin/compliance/preview", Icons.Material.Filled.Rule),
                ("Storage", "/admin/storage", Icons.Material.Filled.Storage)]);
        }

        if (isAdmin)
        {
            yield return new("Administration", [
                ("Alerts & Gateways", "/admin/alerts", Icons.Material.Filled.NotificationsActive),
                ("Notification Providers", "/admin/notifications", Icons.Material.Filled.Campaign),
                ("Users", "/admin/users", Icons.Material.Filled.ManageAccounts),
                ("Audit Log", "/admin/audit", Icons.Material.Filled.History),
                ("Security", "/admin/security", Icons.Material.Filled.Security),
                ("Reports", "/admin/reports", Icons.Material.Filled.Insights),
                ("Billing", "/billing", Icons.Material.Filled.Receipt)]);
            // These links reach partner and dealer pages, so admins see them without having a
            // partner profile.
            yield return new("Marketing", [
                ("Dashboard", "/marketing/dashboard", Icons.Material.Filled.TrendingUp),
                ("Leads", "/marketing/leads", Icons.Material.Filled.People),
                ("Follow-ups", "/marketing/follow-ups", Icons.Material.Filled.EventNote),
                ("Partners", "/marketing/partners", Icons.Material.Filled.AccountTree),
                ("Orders", "/partner/orders", Icons.Material.Filled.VpnKey),
                ("Margins", "/admin/margins", Icons.Material.Filled.Percent),
                ("Commissions", "/partner/commissions", Icons.Material.Filled.Payments),
                ("Dealer", "/dealer/dashboard", Icons.Material.Filled.Storefront)]);
        }

        // Admins are excluded because Marketing already lists /partner/orders. An admin
        // organization with an active partner profile therefore sees Orders once, under Marketing.
        if (_isChannelPartner && !isAdmin)
        {
            yield return new("Partner", [
                ("Orders", "/partner/orders", Icons.Material.Filled.VpnKey)]);
        }

        // Independent of the checks above, so a user holding both CA and CLIENT_ roles gets both
        // sets of groups.
        if (isClient)
        {
            yield return new("My Company", [
                ("Dashboard", "/client/dashboard", Icons.Material.Filled.Dashboard),
                ("Documents", "/client/documents", Icons.Material.Filled.Folder),
                ("Chat", "/client/chat", Icons.Material.Filled.Chat),
                ("Reports", "/client/reports", Icons.Material.Filled.Assessment),
                ("Notifications", "/notifications", Icons.Material.Filled.Notifications)]);
        }
    }

    /// <summary>
    /// Undoes the subscription from OnInitializedAsync, so the context service no longer holds a
    /// reference to this layout.
    /// </summary>
    public void Dispose() => OrgContext.OnContextChanged -= OnContextChanged;
}
