/*
 * Manages user notifications. It renders a stored template into an alert for one user, or for up
 * to 25 active members of an organization, then stores it, pushes in-app copies live and queues
 * PENDING email, SMS and WhatsApp delivery rows. A later dispatch pass takes up to 50 pending
 * rows, calls the matching sender and marks each one DELIVERED or FAILED. Other members serve the
 * notification bell, per-category channel preferences, template editing, a delivery log view, and
 * a manual alert that sends at once and records its deliveries as SENT. The default preferences
 * shown to users match the fallbacks used when raising alerts. All state lives in one shared
 * database context.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using Microsoft.Extensions.Logging;

namespace GARRORA.Services.Alerts;

public class AlertService : IAlertService
{
    /// <summary>
    /// This one context serves every method. Each RecordPendingDeliveryAsync call saves through it,
    /// so any other tracked changes are flushed at the same time.
    /// </summary>
    private readonly GarroraDbContext _context;
    private readonly IEmailSender _emailSender;
    private readonly ISmsSender _smsSender;
    private readonly IWhatsAppSender _whatsAppSender;
    private readonly INotificationTemplateEngine _templateEngine;
    /// <summary>
    /// Used only by RaiseAlertAsync, to push a newly stored in-app notification to the recipient in
    /// real time.
    /// </summary>
    private readonly INotificationNotifier _notifier;
    private readonly ILogger<AlertService> _logger;

    public AlertService(
        GarroraDbContext context,
        IEmailSender emailSender,
        ISmsSender smsSender,
        IWhatsAppSender whatsAppSender,
        INotificationTemplateEngine templateEngine,
        INotificationNotifier notifier,
        ILogger<AlertService> logger)
    {
        _context = context;
        _emailSender = emailSender;
        _smsSender = smsSender;
        _whatsAppSender = whatsAppSender;
        _templateEngine = templateEngine;
        _notifier = notifier;
        _logger = logger;
    }

    /// <summary>
    /// The template is looked up by code, rendered once and fanned out to each target user.
    /// Per-user preferences, a 15-minute duplicate check and the user's contact details decide
    /// which records are written for that user.
    /// </summary>
    public async Task RaiseAlertAsync(string alertCode, Guid? organizationId, Guid? recipientUserId, Dictionary<string, string> placeholderValues)
    {
        var template = await _context.NotificationTemplates
            .FirstOrDefaultAsync(t => t.TemplateCode == alertCode);
        // An unknown code logs a warning and stores nothing for anyone.
        if (template == null)
        {
            _logger.LogWarning("Template '{AlertCode}' not found in NotificationTemplates", alertCode);
            return;
        }

        var targetUsers = new List<User>();
        // A recipient id takes precedence over the organization. An unknown or inactive user
        // leaves the list empty, and so does passing neither id; with an empty list nothing is
        // stored or queued.
        if (recipientUserId.HasValue)
        {
            var u = await _context.Users.FindAsync(recipientUserId.Value);
            if (u != null && u.IsActive) targetUsers.Add(u);
        }
        else if (organizationId.HasValue)
        {
            // Only active memberships whose user is also active are counted. No ordering is
            // applied before the cap, so with more than 25 members the query does not fix which 25
            // are chosen.
            targetUsers = await _context.OrganizationMemberships
                .Where(m => m.OrganizationId == organizationId.Value && m.IsActive)
                .Select(m => m.User)
                .Where(u => u.IsActive)
                .Take(25) // Cap broadcast to 25 recipients
                .ToListAsync();
        }

        // Rendering happens once, so every recipient gets identical title and body text, which is
        // what the duplicate check compares.
        var renderedTitle = _templateEngine.Render(template.TitleTemplate, placeholderValues);
        var renderedBody = _templateEngine.Render(template.BodyTemplate, placeholderValues);

        string? navUrl = null;
        // The first matching rule wins: a non-blank JobId beats ConversationId, which beats the
        // category rules. For example, JobId "42" gives "/ca/compliance/job/42", even for a
        // BILLING template; with no rule matched the URL stays null.
        if (placeholderValues.TryGetValue("JobId", out var jobIdString) && !string.IsNullOrWhiteSpace(jobIdString))
        {
            navUrl = $"/ca/compliance/job/{jobIdString}";
        }
        else if (placeholderValues.TryGetValue("ConversationId", out var convIdString) && !string.IsNullOrWhiteSpace(convIdString))
        {
            navUrl = "/ca/chat";
        }
        else if (template.Category == "BILLING")
        {
            navUrl = "/subscription";
        }
        else if (template.Category == "MARKETING" || template.Category == "CHANNEL")
        {
            navUrl = "/marketing/dashboard";
        }

        foreach (var user in targetUsers)
        {
            // Preferences are matched by the template's Category against the stored EventType.
            // With no row, in-app and email default on, and push and WhatsApp default off.
            var pref = await _context.NotificationPreferences
                .FirstOrDefaultAsync(p => p.UserId == user.Id && p.EventType == template.Category);
            
            var allowInApp = pref?.AllowInApp ?? true;
            var allowEmail = pref?.AllowEmail ?? true;
            var allowPush = pref?.AllowPush ?? false;
            var allowWhatsApp = pref?.AllowWhatsApp ?? false;

            // Skip a notification with the same title sent to the same user within 15 minutes
            var cutoff = DateTime.UtcNow.AddMinutes(-15);
            // The match is on rendered title alone, including delivery-only records stored as
            // read. For example, an alert raised twice 10 minutes apart with the same title
            // reaches the user once, while one raised 20 minutes later goes through.
            var isDuplicate = await _context.Notifications.AnyAsync(n => 
                n.UserId == user.Id && 
                n.Title == renderedTitle && 
                n.CreatedAt >= cutoff);

            if (isDuplicate)
            {
                _logger.LogInformation("Skipping duplicate notification '{Title}' for user {UserId}", renderedTitle, user.Id);
                continue;
            }

            // This stays null when in-app is off, which tells the block below whether a parent
            // record still has to be created.
            Notification? notification = null;

            // 1. Dispatch In App and queue SignalR push
            if (allowInApp)
            {
                notification = new Notification
                {
                    Id = Guid.NewGuid(),
                    UserId = user.Id,
                    OrganizationId = organizationId ?? Guid.Empty,
                    Title = renderedTitle,
                    Body = renderedBody,
                    NavigationUrl = navUrl,
                    IsRead = false,
                    CreatedAt = DateTime.UtcNow
                };
                await _context.Notifications.AddAsync(notification);
                await _context.SaveChangesAsync(); // Save parent notification record first

                // Built from the just-saved record with IsRead false, no ReadAt and an empty
                // delivery list. Delivery rows for this notification are only added further down.
                var notifDto = new NotificationItemDto(
                    notification.Id,
                    notification.UserId,
                    notification.OrganizationId,
                    notification.Title,
                    notification.Body,
                    notification.NavigationUrl,
                    false,
                    null,
                    notification.CreatedAt,
                    new List<NotificationDeliverySummaryDto>()
                );

                // Real-time SignalR Push
                await _notifier.BroadcastNotificationAsync(user.Id, notifDto);
            }

            // 2. Queue reliable delivery records (Email, SMS, WhatsApp)
            var needsDelivery = (allowEmail && !string.IsNullOrWhiteSpace(user.Email))
                || (!string.IsNullOrWhiteSpace(user.PhoneNumber)
                    && (template.Category == "REMINDER" || template.Category == "ESCALATION" || allowWhatsApp));
            // needsDelivery repeats exactly the conditions of the three delivery blocks below. A
            // parent is therefore created only when at least one delivery row will point at it.
            if (notification == null && needsDelivery)
            {
                // Deliveries need a stored parent even when in-app is off; it is stored as read.
                notification = new Notification
                {
                    Id = Guid.NewGuid(),
                    UserId = user.Id,
                    OrganizationId = organizationId ?? Guid.Empty,
                    Title = renderedTitle,
                    Body = renderedBody,
                    NavigationUrl = navUrl,
                    IsRead = true,
                    ReadAt = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow
                };
                await _context.Notifications.AddAsync(notification);
                await _context.SaveChangesAsync();
            }
            // The random fallback id is only taken when needsDelivery was false, and then none of
            // the blocks below records a delivery, so no row ever receives it.
            var parentNotifId = notification?.Id ?? Guid.NewGuid();

            if (allowEmail && !string.IsNullOrWhiteSpace(user.Email))
            {
                await RecordPendingDeliveryAsync(parentNotifId, "EMAIL");
            }

            if (!string.IsNullOrWhiteSpace(user.PhoneNumber))
            {
                // SMS ignores the user's preferences. It is queued for every REMINDER or
                // ESCALATION alert once a phone number exists.
                if (template.Category == "REMINDER" || template.Category == "ESCALATION")
                {
                    await RecordPendingDeliveryAsync(parentNotifId, "SMS");
                }

                // WhatsApp needs both a phone number and an opt-in, because its default is off.
                if (allowWhatsApp)
                {
                    await RecordPendingDeliveryAsync(parentNotifId, "WHATSAPP");
                }
            }
        }
    }

    /// <summary>
    /// Returns every template grouped by category, then by code, with no paging.
    /// </summary>
    public async Task<List<NotificationTemplate>> GetAlertDefinitionsAsync()
    {
        return await _context.NotificationTemplates
            .OrderBy(t => t.Category)
            .ThenBy(t => t.TemplateCode)
            .ToListAsync();
    }

    /// <summary>
    /// An unknown id is ignored silently; only the two template texts and UpdatedAt change.
    /// </summary>
    public async Task UpdateTemplateAsync(Guid id, string titleTemplate, string bodyTemplate)
    {
        var t = await _context.NotificationTemplates.FindAsync(id);
        if (t != null)
        {
            t.TitleTemplate = titleTemplate;
            t.BodyTemplate = bodyTemplate;
            t.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
        }
    }

    // --- USER BELL ---
    public async Task<PagedResultDto<NotificationItemDto>> GetUserNotificationsAsync(Guid userId, NotificationFilterDto filter)
    {
        // This read-only query loads deliveries so that each item carries its per-channel status.
        var query = _context.Notifications
            .AsNoTracking()
            .Include(n => n.Deliveries)
            .Where(n => n.UserId == userId);

        if (filter.IsRead.HasValue)
            query = query.Where(n => n.IsRead == filter.IsRead.Value);

        // Both sides are lower-cased and matched as a substring of the title or body. For example,
        // "  Due " becomes "due" and matches a title "Return DUE soon".
        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            var term = filter.Search.Trim().ToLower();
            query = query.Where(n => n.Title.ToLower().Contains(term) || n.Body.ToLower().Contains(term));
        }

        // The total is counted after filtering but before paging, so it reflects every match
        // rather than the current page.
        var totalCount = await query.CountAsync();

        query = filter.SortDescending
            ? query.OrderByDescending(n => n.CreatedAt)
            : query.OrderBy(n => n.CreatedAt);

        // Page is 1-based. For example, Page 3 with PageSize 20 skips 40 rows and returns rows 41
        // to 60 in the chosen date order.
        var items = await query
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .Select(n => new NotificationItemDto(
                n.Id,
                n.UserId,
                n.OrganizationId,
                n.Title,
                n.Body,
                n.NavigationUrl,
                n.IsRead,
                n.ReadAt,
                n.CreatedAt,
                n.Deliveries.Select(d => new NotificationDeliverySummaryDto(
                    d.Id, d.Channel, d.Status, d.SentAt, d.DeliveredAt
                )).ToList()
            ))
            .ToListAsync();

        return new PagedResultDto<NotificationItemDto>(items, totalCount, filter.Page, filter.PageSize);
    }

    /// <summary>
    /// Delivery-only records are stored already read, so they never add to this count.
    /// </summary>
    public async Task<int> GetUnreadCountAsync(Guid userId)
    {
        return await _context.Notifications
            .Where(n => n.UserId == userId && !n.IsRead)
            .CountAsync();
    }

    public async Task MarkAsReadAsync(Guid notificationId, Guid userId)
    {
        // Filtering on userId as well means another user's notification id finds nothing and
        // changes nothing.
        var n = await _context.Notifications.FirstOrDefaultAsync(x => x.Id == notificationId && x.UserId == userId);
        // An already-read notification keeps its original ReadAt.
        if (n != null && !n.IsRead)
        {
            n.IsRead = true;
            n.ReadAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
        }
    }

    public async Task MarkAllAsReadAsync(Guid userId)
    {
        var unread = await _context.Notifications
            .Where(n => n.UserId == userId && !n.IsRead)
            .ToListAsync();

        if (unread.Any())
        {
            // One timestamp is shared, so every notification marked in this call gets the same
            // ReadAt.
            var now = DateTime.UtcNow;
            foreach (var n in unread)
            {
                n.IsRead = true;
                n.ReadAt = now;
            }
            await _context.SaveChangesAsync();
        }
    }

    // --- PREFERENCES ---
    public async Task<List<UserPreferenceDto>> GetUserPreferencesAsync(Guid userId)
    {
        var existing = await _context.NotificationPreferences
            .AsNoTracking()
            .Where(p => p.UserId == userId)
            .ToListAsync();

        // The result always has these six entries in this order, whatever rows are stored. Stored
        // rows for other event types are not returned.
        var categories = new[] { "WORKFLOW", "REMINDER", "ESCALATION", "CHAT", "BILLING", "MARKETING" };

        var result = new List<UserPreferenceDto>();
        foreach (var cat in categories)
        {
            var match = existing.FirstOrDefault(p => p.EventType == cat);
            if (match != null)
            {
                result.Add(new UserPreferenceDto(match.Id, match.UserId, match.EventType, match.AllowInApp, match.AllowEmail, match.AllowPush, match.AllowWhatsApp, match.UpdatedAt));
            }
            else
            {
                // Categories without a stored row are reported with Guid.Empty as id and the same
                // defaults RaiseAlertAsync assumes, so the screen shows the effective settings.
                result.Add(new UserPreferenceDto(Guid.Empty, userId, cat, true, true, false, false, DateTime.UtcNow));
            }
        }

        return result;
    }

    /// <summary>
    /// Upserts one row per user and event type. Every flag is overwritten, so callers must pass all
    /// four values, not just the changed one.
    /// </summary>
    public async Task SaveUserPreferenceAsync(Guid userId, string eventType, bool allowInApp, bool allowEmail, bool allowPush, bool allowWhatsApp)
    {
        var existing = await _context.NotificationPreferences
            .FirstOrDefaultAsync(p => p.UserId == userId && p.EventType == eventType);

        if (existing != null)
        {
            existing.AllowInApp = allowInApp;
            existing.AllowEmail = allowEmail;
            existing.AllowPush = allowPush;
            existing.AllowWhatsApp = allowWhatsApp;
            existing.UpdatedAt = DateTime.UtcNow;
        }
        else
        {
            var created = new NotificationPreference
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                EventType = eventType,
                AllowInApp = allowInApp,
                AllowEmail = allowEmail,
                AllowPush = allowPush,
                AllowWhatsApp = allowWhatsApp,
                UpdatedAt = DateTime.UtcNow
            };
            await _context.NotificationPreferences.AddAsync(created);
        }

        await _context.SaveChangesAsync();
    }

    // --- DELIVERY LOGS ---
    public async Task<PagedResultDto<DeliveryLogItemDto>> GetDeliveryLogsAsync(int page, int pageSize, string? channel = null, string? status = null)
    {
        // Deliveries for all users, with the parent notification and its user loaded for the name,
        // contact and title columns.
        var query = _context.NotificationDeliveries
            .Include(d => d.Notification).ThenInclude(n => n.User)
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(channel))
            query = query.Where(d => d.Channel == channel);

        if (!string.IsNullOrWhiteSpace(status))
            query = query.Where(d => d.Status == status);

        // As in the bell listing, the total counts filtered rows before paging; items come newest
        // first.
        var totalCount = await query.CountAsync();

        var items = await query
            .OrderByDescending(d => d.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(d => new DeliveryLogItemDto(
                d.Id,
                d.NotificationId,
                d.Notification.User.FullName ?? "Unknown",
                d.Notification.User.Email ?? d.Notification.User.PhoneNumber ?? "-",
                d.Notification.Title,
                d.Channel,
                d.Status,
                d.GatewayResponse,
                d.CreatedAt,
                d.SentAt,
                d.DeliveredAt
            ))
            .ToListAsync();

        return new PagedResultDto<DeliveryLogItemDto>(items, totalCount, page, pageSize);
    }

    /// <summary>
    /// Processes one batch. It returns false only when no pending row exists and true otherwise,
    /// even if every send in the batch failed.
    /// </summary>
    public async Task<bool> DispatchPendingDeliveriesAsync()
    {
        // At most 50 rows per call, so a larger backlog needs repeated calls until this returns
        // false.
        var pendingDeliveries = await _context.NotificationDeliveries
            .Include(d => d.Notification).ThenInclude(n => n.User)
            .Where(d => d.Status == "PENDING")
            .Take(50)
            .ToListAsync();

        if (!pendingDeliveries.Any())
        {
            return false;
        }

        foreach (var delivery in pendingDeliveries)
        {
            // A delivery whose parent or user did not load fails at once without reaching a
            // sender.
            var user = delivery.Notification?.User;
            if (user == null)
            {
                delivery.Status = "FAILED";
                delivery.GatewayResponse = "Recipient user record missing";
                continue;
            }

            if (delivery.Notification == null)
            {
                delivery.Status = "FAILED";
                delivery.GatewayResponse = "Parent notification record missing";
                continue;
            }

            try
            {
                bool isSuccess = false;
                // The channel is compared case-insensitively. An unrecognized channel, or a
                // missing email or phone, leaves isSuccess false and the row is marked FAILED.
                switch (delivery.Channel.ToUpperInvariant())
                {
                    case "EMAIL":
                        if (!string.IsNullOrWhiteSpace(user.Email))
                        {
                            isSuccess = await _emailSender.SendEmailAsync(user.Email, delivery.Notification.Title, delivery.Notification.Body);
                        }
                        break;

                    case "SMS":
                        if (!string.IsNullOrWhiteSpace(user.PhoneNumber))
                        {
                            // SMS carries only the notification title, not the body.
                            isSuccess = await _smsSender.SendSmsAsync(user.PhoneNumber, delivery.Notification.Title);
                        }
                        break;

                    case "WHATSAPP":
                        if (!string.IsNullOrWhiteSpace(user.PhoneNumber))
                        {
                            // Every queued WhatsApp message uses this one template name, with
                            // title and body passed as values.
                            isSuccess = await _whatsAppSender.SendWhatsAppAsync(user.PhoneNumber, "COMPLIANCE_REMINDER", new Dictionary<string, string>
                            {
                                ["Title"] = delivery.Notification.Title,
                                ["Body"] = delivery.Notification.Body
                            });
                        }
                        break;
                }

                // SentAt is set on failure too; only success sets DeliveredAt.
                delivery.Status = isSuccess ? "DELIVERED" : "FAILED";
                delivery.SentAt = DateTime.UtcNow;
                if (isSuccess)
                {
                    delivery.DeliveredAt = DateTime.UtcNow;
                }
                delivery.GatewayResponse = isSuccess ? "Dispatched successfully via gateway" : "Gateway returned false";
            }
            catch (Exception ex)
            {
                // The exception is caught per delivery, so one gateway error marks only that row
                // FAILED and the rest of the batch still runs.
                _logger.LogError(ex, "Failed delivery {DeliveryId} channel {Channel}", delivery.Id, delivery.Channel);
                delivery.Status = "FAILED";
                delivery.GatewayResponse = ex.Message;
            }
        }

        // All status changes are saved together at the end. If the loop does not finish, nothing
        // is saved and the rows stay PENDING for the next call.
        await _context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Each delivery is saved on its own as soon as it is added, so rows queued earlier survive a
    /// later failure in the same alert.
    /// </summary>
    private async Task RecordPendingDeliveryAsync(Guid notificationId, string channel)
    {
        var delivery = new NotificationDelivery
        {
            Id = Guid.NewGuid(),
            NotificationId = notificationId,
            Channel = channel,
            Status = "PENDING",
            CreatedAt = DateTime.UtcNow
        };
        await _context.NotificationDeliveries.AddAsync(delivery);
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Sends directly through each requested gateway instead of queuing, then stores the
    /// notification and SENT delivery rows in one save. Any exception returns false.
    /// </summary>
    public async Task<bool> SendManualAlertAsync(ManualAlertRequestDto request)
    {
        try
        {
            // One id is shared by the in-app record and every delivery row written for this
            // request.
            var notificationId = Guid.NewGuid();

            if (request.SendInApp)
            {
                // With no recipient user the record is stored under Guid.Empty. The link is fixed
                // to "/compliance" rather than derived from placeholders.
                var dbNotif = new Notification
                {
                    Id = notificationId,
                    UserId = request.RecipientUserId ?? Guid.Empty,
                    OrganizationId = request.OrganizationId,
                    Title = request.Subject,
                    Body = request.MessageBody,
                    IsRead = false,
                    NavigationUrl = "/compliance",
                    CreatedAt = DateTime.UtcNow
                };
                _context.Notifications.Add(dbNotif);
            }
            
            if (request.SendEmail && !string.IsNullOrWhiteSpace(request.RecipientEmail))
            {
                await _emailSender.SendEmailAsync(request.RecipientEmail, request.Subject, request.MessageBody);
                _context.NotificationDeliveries.Add(new NotificationDelivery
                {
                    Id = Guid.NewGuid(),
                    NotificationId = notificationId,
                    Channel = "EMAIL",
                    Status = "SENT",
                    SentAt = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow
                });
            }

            if (request.SendWhatsApp && !string.IsNullOrWhiteSpace(request.RecipientPhone))
            {
                await _whatsAppSender.SendWhatsAppAsync(request.RecipientPhone, "CUSTOM_ALERT", new Dictionary<string, string>
                {
                    ["Title"] = request.Subject,
                    ["Body"] = request.MessageBody
                });
                _context.NotificationDeliveries.Add(new NotificationDelivery
                {
                    Id = Guid.NewGuid(),
                    NotificationId = notificationId,
                    Channel = "WHATSAPP",
                    Status = "SENT",
                    SentAt = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow
                });
            }

            if (request.SendSms && !string.IsNullOrWhiteSpace(request.RecipientPhone))
            {
                // SMS here combines subject and body as "Subject: Body". For example, subject
                // "Audit" and body "Files due" send "Audit: Files due".
                await _smsSender.SendSmsAsync(request.RecipientPhone, $"{request.Subject}: {request.MessageBody}");
                _context.NotificationDeliveries.Add(new NotificationDelivery
                {
                    Id = Guid.NewGuid(),
                    NotificationId = notificationId,
                    Channel = "SMS",
                    Status = "SENT",
                    SentAt = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow
                });
            }

            // Gateway calls run before this save. If a later send throws, messages already sent
            // have gone out, yet no notification or delivery row from this request is stored.
            await _context.SaveChangesAsync();
            return true;
        }
        catch (Exception ex)
        {
            // Failures are only logged and reported as false; nothing is retried.
            _logger.LogError(ex, "Failed to dispatch manual alert for {Recipient}", request.RecipientName);
            return false;
        }
    }
}
