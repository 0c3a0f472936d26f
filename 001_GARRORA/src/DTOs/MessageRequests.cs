/*
 * Inputs for sending and editing messages; a send defaults to CLIENT_VISIBLE scope and no
 * attachments.
 */
namespace GARRORA.DTOs;

public record SendMessageRequest(
    Guid ConversationId,
    string Content,
    string VisibilityScope = "CLIENT_VISIBLE",
    List<Guid>? AttachedDocumentIds = null);

public record EditMessageRequest(
    Guid MessageId,
    string Content);
