/*
 * Backs a Blazor page that shows the current user's notifications as a searchable, filterable,
 * paged list, alongside per-event-type delivery preferences. On initialization it subscribes to
 * the notifier's broadcast event and then loads notifications and preferences from the alert
 * service. Dispose removes the subscription. Paging, search, read filter and page size live in
 * shared fields that every reload reads, so each handler sets those fields before calling
 * LoadNotificationsAsync. Marking items read, paging, filtering and live broadcasts all funnel
 * through that one reload, which also refreshes the unread count.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using GARRORA.Components.Common;
using GARRORA.DTOs;
using GARRORA.Services.Alerts;
using GARRORA.Services.Organizations;

namespace GARRORA.Components.Pages.Notifications;

public partial class NotificationCenterPage : ComponentBase, IDisposable
{
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = null!;
    [Inject] private INotificationNotifier Notifier { get; set; } = null!;
    [Inject] private IAlertService AlertService { get; set; } = null!;

    /// <summary>
    /// Starts true so the first render, before initialization finishes, shows the loading state.
    /// </summary>
    private bool _isLoading = true;
    private List<NotificationItemDto> _notifications = new();
    private List<PreferenceViewModel> _preferences = new();

    private int _unreadCount;
    private int _totalCount;
    /// <summary>
    /// Page numbers start at 1, and any change to the filter or search resets this to 1.
    /// </summary>
    private int _page = 1;
    private int _pageSize = 10;
    private int _totalPages = 1;
    private string _searchQuery = "";
    private bool? _readFilter = null;

    /// <summary>
    /// The listener is registered before the loads, so a broadcast that arrives during loading
    /// triggers another reload.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Register real-time broadcast listener
        Notifier.OnNotificationBroadcast += HandleNotificationReceived;

        await LoadNotificationsAsync();
        await LoadPreferencesAsync();
    }

    public void Dispose()
    {
        // Without this, the notifier would keep calling into a disposed component.
        Notifier.OnNotificationBroadcast -= HandleNotificationReceived;
    }

    /// <summary>
    /// Every subscribed page receives each broadcast, so it is filtered by target user. With no
    /// organization context the current id is Guid.Empty, and only broadcasts aimed at Guid.Empty
    /// match.
    /// </summary>
    private async void HandleNotificationReceived(Guid targetUserId, NotificationItemDto dto)
    {
        var currentUserId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
        if (targetUserId == currentUserId)
        {
            // The event may be raised off the renderer's thread, so the state changes run through
            // InvokeAsync.
            await InvokeAsync(async () =>
            {
                // This is an immediate bump. The reload below overwrites it with the count fetched
                // from the service.
                _unreadCount++;
                Snackbar.Add($"New Alert: {dto.Title}", Severity.Info);
                await LoadNotificationsAsync();
                // A re-render is requested explicitly because this path does not start from a UI
                // event.
                StateHasChanged();
            });
        }
    }

    private async Task LoadNotificationsAsync()
    {
        _isLoading = true;
        try
        {
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            _unreadCount = await AlertService.GetUnreadCountAsync(userId);

            // A blank or whitespace search is sent as null, not as an empty string.
            var filter = new NotificationFilterDto(
                string.IsNullOrWhiteSpace(_searchQuery) ? null : _searchQuery,
                _readFilter,
                null,
                _page,
                _pageSize,
                "CreatedAt",
                true
            );

            var paged = await AlertService.GetUserNotificationsAsync(userId, filter);
            _notifications = paged.Items;
            _totalCount = paged.TotalCount;
            // With 23 items and a page size of 10, 2.3 rounds up to 3 pages. With 0 items the
            // result is 0, so the next line raises it to 1.
            _totalPages = (int)Math.Ceiling((double)_totalCount / _pageSize);
            if (_totalPages == 0) _totalPages = 1;
        }
        catch (Exception ex)
        {
            // On failure the previous list and counts stay in place, and the finally block still
            // clears the loading flag.
            Snackbar.Add($"Error loading notifications: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isLoading = false;
        }
    }

    private async Task LoadPreferencesAsync()
    {
        try
        {
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            var prefs = await AlertService.GetUserPreferencesAsync(userId);

            // The DTOs are copied into mutable view models so the page can change the channel
            // flags before saving them.
            _preferences = prefs.Select(p => new PreferenceViewModel
            {
                Id = p.Id,
                UserId = p.UserId,
                EventType = p.EventType,
                AllowInApp = p.AllowInApp,
                AllowEmail = p.AllowEmail,
                AllowPush = p.AllowPush,
                AllowWhatsApp = p.AllowWhatsApp
            }).ToList();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading preferences: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// An unread item is marked read first, which reloads the list. The dialog then receives a copy
    /// made with 'with' and flagged as read, so it matches the new state even though notif is the
    /// stale instance.
    /// </summary>
    private async Task OpenNotificationDetailAsync(NotificationItemDto notif)
    {
        if (!notif.IsRead)
        {
            await MarkAsReadAsync(notif.Id);
        }

        var parameters = new DialogParameters<NotificationDetailDialog>();
        parameters.Add(x => x.Notification, notif with { IsRead = true });

        var options = new DialogOptions { CloseButton = true, MaxWidth = MaxWidth.Large, FullWidth = true };
        await DialogService.ShowAsync<NotificationDetailDialog>("Notification Details", parameters, options);
    }

    private async Task MarkAsReadAsync(Guid id)
    {
        try
        {
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            await AlertService.MarkAsReadAsync(id, userId);
            await LoadNotificationsAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error: {ex.Message}", Severity.Error);
        }
    }

    private async Task MarkAllAsReadAsync()
    {
        try
        {
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            await AlertService.MarkAllAsReadAsync(userId);
            Snackbar.Add("All notifications marked as read.", Severity.Success);
            await LoadNotificationsAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error: {ex.Message}", Severity.Error);
        }
    }

    private async Task SavePreferenceAsync(PreferenceViewModel vm)
    {
        try
        {
            // The save call passes user and event type rather than the preference Id. Failures are
            // reported in a snackbar and are not rethrown.
            await AlertService.SaveUserPreferenceAsync(vm.UserId, vm.EventType, vm.AllowInApp, vm.AllowEmail, vm.AllowPush, vm.AllowWhatsApp);
            Snackbar.Add($"Preferences for '{vm.EventType}' updated successfully.", Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to save preferences: {ex.Message}", Severity.Error);
        }
    }

    private async Task OnPageChanged(int newPage)
    {
        _page = newPage;
        await LoadNotificationsAsync();
    }

    private async Task OnReadFilterChanged(bool? val)
    {
        _readFilter = val;
        _page = 1;
        await LoadNotificationsAsync();
    }

    private async Task HandleSearchKeyUp(KeyboardEventArgs e)
    {
        // Only Enter runs the search. Other keys just edit the query without reloading.
        if (e.Key == "Enter")
        {
            _page = 1;
            await LoadNotificationsAsync();
        }
    }

    /// <summary>
    /// The match is exact and case-sensitive, so any other value falls through to the general
    /// description.
    /// </summary>
    private string GetCategoryDescription(string category) => category switch
    {
        "WORKFLOW" => "Job assignments, task status transitions, and client approvals",
        "REMINDER" => "Upcoming statutory deadlines and schedule alerts (due soon, due today)",
        "ESCALATION" => "Overdue filings escalated to practice partners and leadership",
        "CHAT" => "Client messages and internal filing comments",
        "BILLING" => "Subscription renewals, invoices, and payment receipts",
        "MARKETING" => "New leads, customer conversions, and dealer updates",
        _ => "General platform updates"
    };

    /// <summary>
    /// A mutable copy of a user preference that the page edits and passes to SavePreferenceAsync.
    /// </summary>
    private class PreferenceViewModel
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string EventType { get; set; } = "";
        public bool AllowInApp { get; set; }
        public bool AllowEmail { get; set; }
        public bool AllowPush { get; set; }
        public bool AllowWhatsApp { get; set; }
    }
}
