/*
 * Messaging data. Conversations belong to an organization and can also point at a client
 * organization, a compliance job or a compliance step. The file also covers conversation members,
 * messages with document attachments, per-user read records, and comments on jobs or tasks.
 * Deletion and archiving are recorded as nullable timestamps on the rows.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace GARRORA.Data.Entities;

[Table("Conversations")]
public class Conversation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid? ClientOrganizationId { get; set; }
    public Guid? ComplianceJobId { get; set; }
    public Guid? ComplianceStepId { get; set; }
    /// <summary>
    /// "GENERAL" by default. The nullable client, job and step ids above tie a conversation to
    /// something more specific.
    /// </summary>
    public string ContextType { get; set; } = "GENERAL";
    public string? Title { get; set; }
    /// <summary>
    /// Stored on the conversation itself and null until set. It is not read from Messages.
    /// </summary>
    public DateTime? LastMessageAt { get; set; }
    public DateTime? ArchivedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public Organization? ClientOrganization { get; set; }
    public ComplianceJob? ComplianceJob { get; set; }
    public ICollection<ConversationMember> Members { get; set; } = new List<ConversationMember>();
    public ICollection<Message> Messages { get; set; } = new List<Message>();
}

[Table("ConversationMembers")]
public class ConversationMember
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ConversationId { get; set; }
    public Guid UserId { get; set; }
    public DateTime JoinedAt { get; set; }
    public User User { get; set; } = null!;
}

[Table("Messages")]
public class Message
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ConversationId { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid SenderUserId { get; set; }
    public string Content { get; set; } = string.Empty;
    /// <summary>
    /// Messages default to "CLIENT_VISIBLE", while Comment below defaults to "INTERNAL_ONLY".
    /// </summary>
    public string VisibilityScope { get; set; } = "CLIENT_VISIBLE";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    public User SenderUser { get; set; } = null!;
    public ICollection<MessageAttachment> Attachments { get; set; } = new List<MessageAttachment>();
    /// <summary>
    /// Read receipts are separate rows, each with a UserId and a ReadAt time. Nothing in this class
    /// stops duplicate rows for the same user.
    /// </summary>
    public ICollection<MessageRead> Reads { get; set; } = new List<MessageRead>();
}

[Table("MessageAttachments")]
public class MessageAttachment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid MessageId { get; set; }
    public Guid DocumentId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DocumentMetadata Document { get; set; } = null!;
}

[Table("MessageReads")]
public class MessageRead
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid MessageId { get; set; }
    public Guid UserId { get; set; }
    public DateTime ReadAt { get; set; }
    public User User { get; set; } = null!;
}

[Table("Comments")]
public class Comment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid? ComplianceJobId { get; set; }
    /// <summary>
    /// Both targets are nullable, so a comment can point at a job, a task, both or neither.
    /// </summary>
    public Guid? ComplianceTaskId { get; set; }
    public Guid AuthorUserId { get; set; }
    public string Body { get; set; } = string.Empty;
    public string VisibilityScope { get; set; } = "INTERNAL_ONLY";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? DeletedAt { get; set; }
    public User AuthorUser { get; set; } = null!;
}
