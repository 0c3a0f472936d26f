/*
 * Stores internal mail and chat conversations in the organization's database context. Sending
 * writes one SENT record for the sender plus one unread INBOX record for each distinct recipient
 * or CC user. Listing, read-marking, moving and unread counts then find a user's records by sender
 * id in SENT, and by the user id's text inside the serialized recipient list in every other
 * folder. The conversation methods first ask the permission service for view access. They then
 * return the single conversation tied to a workflow step or compliance job, adding the caller as a
 * member when absent, or create it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GARRORA.Data;
using GARRORA.Data.Entities;
using Garrora.Shared.Common;
using System.Text.Json;

namespace GARRORA.Services.Chat
{
    public class InternalMessagingService : IInternalMessagingService
    {
        /// <summary>
        /// Each public method that changes data calls SaveChangesAsync on this context before
        /// returning, so callers do not save separately.
        /// </summary>
        private readonly GarroraDbContext _context;
        /// <summary>
        /// Used only by the two conversation methods, and always before any database read there.
        /// </summary>
        private readonly IPermissionEvaluationService _permissionService;
        private readonly ILogger<InternalMessagingService> _logger;

        public InternalMessagingService(
            GarroraDbContext context,
            IPermissionEvaluationService permissionService,
            ILogger<InternalMessagingService> logger)
        {
            _context = context;
            _permissionService = permissionService;
            _logger = logger;
        }

        /// <summary>
        /// Returns the sender's SENT record; recipients each receive a separate INBOX record
        /// created in the same save.
        /// </summary>
        public async Task<InternalEmail> SendInternalEmailAsync(Guid organizationId, Guid senderUserId, List<Guid> recipientUserIds, List<Guid>? ccUserIds, string subject, string bodyHtml)
        {
            // A null or empty recipient list is rejected before anything is added to the context;
            // an empty CC list is allowed and stored as null.
            if (recipientUserIds == null || !recipientUserIds.Any())
            {
                throw new ArgumentException("At least one recipient is required.");
            }

            // Ids are stored as a JSON array string, and later lookups search this text for a user
            // id's string form.
            var recipientsJson = JsonSerializer.Serialize(recipientUserIds);
            var ccJson = ccUserIds != null && ccUserIds.Any() ? JsonSerializer.Serialize(ccUserIds) : null;

            // The sender's copy starts read and keeps the full recipient list; in SENT it is
            // matched by SenderUserId, not by that list.
            var sentEmail = new InternalEmail
            {
                Id = Guid.NewGuid(),
                OrganizationId = organizationId,
                SenderUserId = senderUserId,
                RecipientUserIdsJson = recipientsJson,
                CcUserIdsJson = ccJson,
                Subject = subject,
                BodyHtml = bodyHtml,
                Folder = "SENT",
                IsRead = true,
                SentAt = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            };
            _context.InternalEmails.Add(sentEmail);

            // Example: recipients [A, B] and CC [B, C] yield A, B, C, so three inbox copies are
            // made and B gets one, not two. A sender who lists themselves also gets an inbox copy.
            var allDeliveryUserIds = recipientUserIds.Concat(ccUserIds ?? Enumerable.Empty<Guid>()).Distinct();
            foreach (var userId in allDeliveryUserIds)
            {
                // Each inbox copy lists only its own user as recipient, so the recipient-text
                // match finds it for that user alone, while CcUserIdsJson keeps the full CC list
                // of the send.
                var inboxCopy = new InternalEmail
                {
                    Id = Guid.NewGuid(),
                    OrganizationId = organizationId,
                    SenderUserId = senderUserId,
                    RecipientUserIdsJson = JsonSerializer.Serialize(new List<Guid> { userId }),
                    CcUserIdsJson = ccJson,
                    Subject = subject,
                    BodyHtml = bodyHtml,
                    Folder = "INBOX",
                    IsRead = false,
                    SentAt = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow
                };
                _context.InternalEmails.Add(inboxCopy);
            }

            // A single save writes the sent copy and every inbox copy together.
            await _context.SaveChangesAsync();
            // Count re-runs the deferred Concat and Distinct over the unchanged lists, so it
            // equals the number of inbox copies made.
            _logger.LogInformation("Delivered internal email '{Subject}' to {Count} recipients from user {Sender}", subject, allDeliveryUserIds.Count(), senderUserId);

            return sentEmail;
        }

        /// <summary>
        /// Pages are 1-based and newest first: page 3 with pageSize 20 skips 40 records and returns
        /// up to the next 20.
        /// </summary>
        public async Task<List<InternalEmail>> GetEmailsByFolderAsync(Guid organizationId, Guid userId, string folder = "INBOX", int page = 1, int pageSize = 20)
        {
            var uStr = userId.ToString();
            // The folder is upper-cased before comparing, so "inbox" matches stored "INBOX".
            // Results are untracked, so edits to them are not saved by this context.
            var query = _context.InternalEmails
                .AsNoTracking()
                .Include(e => e.SenderUser)
                .Where(e => e.OrganizationId == organizationId && e.Folder == folder.ToUpperInvariant());

            if (folder.ToUpperInvariant() == "SENT")
            {
                query = query.Where(e => e.SenderUserId == userId);
            }
            else
            {
                // Every non-SENT folder, including custom ones created by moves, is owned through
                // the recipient list text.
                query = query.Where(e => e.RecipientUserIdsJson.Contains(uStr));
            }

            return await query
                .OrderByDescending(e => e.SentAt)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync();
        }

        public async Task<bool> MarkEmailAsReadAsync(Guid emailId, Guid userId)
        {
            var uStr = userId.ToString();
            // Uses the same ownership rule as listing: the sender for SENT, the recipient list for
            // anything else. The method returns false when the email is missing or not the user's.
            var email = await _context.InternalEmails.FirstOrDefaultAsync(e => e.Id == emailId
                && ((e.Folder == "SENT" && e.SenderUserId == userId)
                    || (e.Folder != "SENT" && e.RecipientUserIdsJson.Contains(uStr))));
            if (email == null)
            {
                return false;
            }

            // Saved even when the record is already read; the result is still true.
            email.IsRead = true;
            await _context.SaveChangesAsync();
            return true;
        }

        public async Task<bool> MoveEmailToFolderAsync(Guid emailId, Guid userId, string targetFolder)
        {
            var uStr = userId.ToString();
            var email = await _context.InternalEmails.FirstOrDefaultAsync(e => e.Id == emailId
                && ((e.Folder == "SENT" && e.SenderUserId == userId)
                    || (e.Folder != "SENT" && e.RecipientUserIdsJson.Contains(uStr))));
            if (email == null)
            {
                return false;
            }

            // The target folder is stored upper-cased with no check against known names; any
            // non-SENT folder, including one moved to later, is owned by the recipient list, so a
            // SENT copy that leaves SENT lists the sender alone and stays the sender's.
            var newFolder = targetFolder.ToUpperInvariant();
            if (email.Folder == "SENT" && newFolder != "SENT")
            {
                email.RecipientUserIdsJson = JsonSerializer.Serialize(new List<Guid> { userId });
            }

            // An INBOX or custom-folder copy keeps its single-user recipient list when moved, so
            // the same user still owns it afterwards.
            email.Folder = newFolder;
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Only unread INBOX records are counted; unread copies moved to other folders drop out,
        /// and SENT copies never count because they start read.
        /// </summary>
        public async Task<int> GetUnreadEmailCountAsync(Guid organizationId, Guid userId)
        {
            var uStr = userId.ToString();
            return await _context.InternalEmails
                .CountAsync(e => e.OrganizationId == organizationId
                              && e.Folder == "INBOX"
                              && !e.IsRead
                              && e.RecipientUserIdsJson.Contains(uStr));
        }

        /// <summary>
        /// Throws UnauthorizedAccessException when view access is denied, then
        /// InvalidOperationException when the step does not exist.
        /// </summary>
        public async Task<Conversation> GetOrCreateStepConversationAsync(Guid stepId, Guid currentUserId, Guid organizationId)
        {
            if (!await _permissionService.CanAccessWorkflowStepAsync(currentUserId, stepId, PermissionLevel.View))
            {
                throw new UnauthorizedAccessException("User does not have authorization to access this workflow step conversation.");
            }

            var step = await _context.ComplianceSteps
                .Include(s => s.Job)
                .FirstOrDefaultAsync(s => s.Id == stepId);

            if (step == null)
            {
                throw new InvalidOperationException("Workflow step not found.");
            }

            // Members are loaded with the conversation so the membership check below runs in
            // memory.
            var existing = await _context.Conversations
                .Include(c => c.Members)
                .FirstOrDefaultAsync(c => c.ComplianceStepId == stepId && c.OrganizationId == organizationId);

            if (existing != null)
            {
                // A new caller is added and saved at once; the approver is not added to an
                // existing conversation here.
                if (!existing.Members.Any(m => m.UserId == currentUserId))
                {
                    existing.Members.Add(new ConversationMember
                    {
                        Id = Guid.NewGuid(),
                        ConversationId = existing.Id,
                        UserId = currentUserId,
                        JoinedAt = DateTime.UtcNow
                    });
                    await _context.SaveChangesAsync();
                }
                return existing;
            }

            // The step conversation also carries the step's job id, which is why job lookups must
            // exclude rows that have a step id.
            var conv = new Conversation
            {
                Id = Guid.NewGuid(),
                OrganizationId = organizationId,
                ComplianceJobId = step.JobId,
                ComplianceStepId = stepId,
                ContextType = "STEP_CONTEXT",
                Title = "Step Chat: " + step.Title,
                CreatedAt = DateTime.UtcNow
            };

            conv.Members.Add(new ConversationMember
            {
                Id = Guid.NewGuid(),
                ConversationId = conv.Id,
                UserId = currentUserId,
                JoinedAt = DateTime.UtcNow
            });

            // The approver becomes a second member only when set and different from the caller, so
            // no user is added twice.
            if (step.ApprovedByUserId.HasValue && step.ApprovedByUserId.Value != currentUserId)
            {
                conv.Members.Add(new ConversationMember
                {
                    Id = Guid.NewGuid(),
                    ConversationId = conv.Id,
                    UserId = step.ApprovedByUserId.Value,
                    JoinedAt = DateTime.UtcNow
                });
            }

            _context.Conversations.Add(conv);
            await _context.SaveChangesAsync();
            _logger.LogInformation("Created Step-Isolated Conversation for Step {StepId}", stepId);

            return conv;
        }

        public async Task<Conversation> GetOrCreateJobConversationAsync(Guid jobId, Guid currentUserId, Guid organizationId)
        {
            // Throws UnauthorizedAccessException when view access is denied, then
            // InvalidOperationException when the job does not exist.
            if (!await _permissionService.CanAccessComplianceAsync(currentUserId, jobId, PermissionLevel.View))
            {
                throw new UnauthorizedAccessException("User does not have authorization to access this compliance conversation.");
            }

            var job = await _context.ComplianceJobs
                .Include(j => j.ComplianceDefinition)
                .FirstOrDefaultAsync(j => j.Id == jobId);

            if (job == null)
            {
                throw new InvalidOperationException("Compliance job not found.");
            }

            // Falls back to a generic title when the job has no loaded definition.
            var jobTitle = job.ComplianceDefinition?.Title ?? "Compliance Job";

            // The null step id keeps step conversations, which share the job id, from being
            // returned as the job conversation.
            var existing = await _context.Conversations
                .Include(c => c.Members)
                .FirstOrDefaultAsync(c => c.ComplianceJobId == jobId && c.ComplianceStepId == null && c.OrganizationId == organizationId);

            if (existing != null)
            {
                if (!existing.Members.Any(m => m.UserId == currentUserId))
                {
                    existing.Members.Add(new ConversationMember
                    {
                        Id = Guid.NewGuid(),
                        ConversationId = existing.Id,
                        UserId = currentUserId,
                        JoinedAt = DateTime.UtcNow
                    });
                    await _context.SaveChangesAsync();
                }
                return existing;
            }

            // Unlike step conversations, only the caller is added as a member, and creation is not
            // logged.
            var conv = new Conversation
            {
                Id = Guid.NewGuid(),
                OrganizationId = organizationId,
                ComplianceJobId = jobId,
                ContextType = "JOB_CONTEXT",
                Title = "Job Chat: " + jobTitle,
                CreatedAt = DateTime.UtcNow
            };

            conv.Members.Add(new ConversationMember
            {
                Id = Guid.NewGuid(),
                ConversationId = conv.Id,
                UserId = currentUserId,
                JoinedAt = DateTime.UtcNow
            });

            _context.Conversations.Add(conv);
            await _context.SaveChangesAsync();
            return conv;
        }
    }
}
