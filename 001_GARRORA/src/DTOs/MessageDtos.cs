/*
 * Immutable records that shape a message for output, nesting its attachment records and
 * read-receipt records as lists inside the message record.
 */
namespace GARRORA.DTOs;

/// <summary>
/// IsDeleted and IsEdited sit beside the nullable DeletedAt and UpdatedAt timestamps.
/// </summary>
public record MessageDto(
    Guid Id,
    Guid ConversationId,
    Guid SenderUserId,
    string SenderUserName,
    string SenderRoleName,
    bool IsCurrentSender,
    string Content,
    string VisibilityScope,
    DateTime CreatedAt,
    DateTime? UpdatedAt,
    DateTime? DeletedAt,
    bool IsEdited,
    bool IsDeleted,
    List<MessageAttachmentDto> Attachments,
    List<MessageReadStatusDto> ReadReceipts);

public record MessageAttachmentDto(
    Guid Id,
    Guid DocumentId,
    string FileName,
    string FileExtension,
    string FormattedSize,
    string ContentType);

public record MessageReadStatusDto(
    Guid UserId,
    string UserName,
    DateTime ReadAt);
