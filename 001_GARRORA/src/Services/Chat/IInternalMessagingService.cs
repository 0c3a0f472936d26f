/*
 * Declares internal email and conversation operations that return data entities rather than DTOs.
 * They send mail to recipient and CC user lists, page a user's mail by folder name, mark mail
 * read, move it between folders and count unread mail. They also get or create a conversation tied
 * to a step or a job.
 */
using GARRORA.Data.Entities;

namespace GARRORA.Services.Chat;

public interface IInternalMessagingService
{
    Task<InternalEmail> SendInternalEmailAsync(Guid organizationId, Guid senderUserId, List<Guid> recipientUserIds, List<Guid> ccUserIds, string subject, string bodyHtml);
    /// <summary>
    /// When callers pass only the organization and user, the folder is "INBOX", on page 1, with 20
    /// per page.
    /// </summary>
    Task<List<InternalEmail>> GetEmailsByFolderAsync(Guid organizationId, Guid userId, string folder = "INBOX", int page = 1, int pageSize = 20);
    Task<bool> MarkEmailAsReadAsync(Guid emailId, Guid userId);
    Task<bool> MoveEmailToFolderAsync(Guid emailId, Guid userId, string targetFolder);
    Task<int> GetUnreadEmailCountAsync(Guid organizationId, Guid userId);
    Task<Conversation> GetOrCreateStepConversationAsync(Guid stepId, Guid currentUserId, Guid organizationId);
    Task<Conversation> GetOrCreateJobConversationAsync(Guid jobId, Guid currentUserId, Guid organizationId);
}
