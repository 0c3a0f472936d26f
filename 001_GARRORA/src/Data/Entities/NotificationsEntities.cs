/*
 * Entity classes for notification templates, the notifications sent to a user within an
 * organization, per-user channel preferences for each event type, and a record of each delivery by
 * channel. A Notification owns a collection of NotificationDelivery rows that point back through
 * NotificationId, so one notification can hold a separate status for every channel.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace GARRORA.Data.Entities;

[Table("NotificationTemplates")]
public class NotificationTemplate
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string TemplateCode { get; set; } = string.Empty;
    public string Category { get; set; } = "GENERAL";
    public string TitleTemplate { get; set; } = string.Empty;
    public string BodyTemplate { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

[Table("Notifications")]
public class Notification
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string? NavigationUrl { get; set; }
    public bool IsRead { get; set; }
    public DateTime? ReadAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// User is non-nullable but starts as null!, which only silences the compiler's nullable
    /// warning. The property stays null until something assigns or loads it.
    /// </summary>
    public User User { get; set; } = null!;
    public ICollection<NotificationDelivery> Deliveries { get; set; } = new List<NotificationDelivery>();
}

[Table("NotificationPreferences")]
public class NotificationPreference
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public string EventType { get; set; } = string.Empty;
    /// <summary>
    /// A new preference allows in-app and email by default. WhatsApp and push stay false until they
    /// are set.
    /// </summary>
    public bool AllowInApp { get; set; } = true;
    public bool AllowEmail { get; set; } = true;
    public bool AllowWhatsApp { get; set; }
    public bool AllowPush { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

[Table("NotificationDeliveries")]
public class NotificationDelivery
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid NotificationId { get; set; }
    public string Channel { get; set; } = string.Empty;
    /// <summary>
    /// Each delivery starts as "PENDING" with no SentAt or DeliveredAt. The timestamps and
    /// GatewayResponse are filled in separately as they become known.
    /// </summary>
    public string Status { get; set; } = "PENDING";
    public string? GatewayResponse { get; set; }
    public DateTime? SentAt { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public Notification Notification { get; set; } = null!;
}
