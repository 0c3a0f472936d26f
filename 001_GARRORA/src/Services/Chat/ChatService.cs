/*
 * Serves a chat feature backed by Entity Framework Core: it lists and opens conversations, pages
 * and posts messages, and records read receipts, edits and soft deletes. Every read or write that
 * takes an organization first runs the same access rule in IsUserAuthorizedForConversation. Edit
 * and delete only check that the caller sent the message. Changes are saved through the shared
 * context and then pushed to clients through the notifier. New messages also raise an alert, and a
 * failure there is logged without undoing the send. Conversations are created either free-form or
 * one per compliance job, and both paths return the result of GetConversationDetailsAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;

namespace GARRORA.Services.Chat
{
    /// <summary>
    /// One instance works through one context for every call, so anything left tracked after a
    /// failed save would be saved by the next call on that context.
    /// </summary>
    public class ChatService : IChatService
    {
        /// <summary>
        /// Used for queries and saves. Most reads use AsNoTracking, while edit, delete and job
        /// lookup load tracked entities so that SaveChangesAsync persists their changes.
        /// </summary>
        private readonly GarroraDbContext _context;
        /// <summary>
        /// Called only after a successful save, so pushed events never describe changes that were
        /// not stored.
        /// </summary>
        private readonly IChatNotifier _notifier;
        /// <summary>
        /// Used only by SendMessageAsync, inside a try/catch that logs and swallows any failure.
        /// </summary>
        private readonly GARRORA.Services.Alerts.IAlertService _alertService;
        private readonly ILogger<ChatService> _logger;

        public ChatService(GarroraDbContext context, IChatNotifier notifier, GARRORA.Services.Alerts.IAlertService alertService, ILogger<ChatService> logger)
        {
            _context = context;
            _notifier = notifier;
            _alertService = alertService;
            _logger = logger;
        }

        /// <summary>
        /// Builds the inbox list, filtering by role in the query and then computing preview, unread
        /// count and member names in memory. Messages are included twice with the same
        /// deleted-message filter because EF Core requires a filtered navigation that is included
        /// more than once to use identical filters. Archived conversations never appear, so the
        /// archived flag in each item is always false here. The empty org id and two fixed org ids
        /// skip all scoping. Clients are held to their own client organization, and other staff to
        /// their organization or to conversations they are members of.
        /// </summary>
        public async Task<List<ConversationListItemDto>> GetConversationsAsync(Guid currentUserId, Guid currentOrgId, bool isClientUser, string? searchTerm)
        {
            // Build query to pull conversations scoped to user context
            // 1. System Administrator and internal staff (firm employees) see ALL conversations (INTERNAL_FIRM and PARTNER_CLIENT)
            // 2. Enterprise clients (isClientUser == true) only see conversations where ClientOrganizationId == currentOrgId
            //    and exclude internal firm-only team discussions (INTERNAL_FIRM context type)

            var query = _context.Conversations
                .AsNoTracking()
                .Include(c => c.ClientOrganization)
                .Include(c => c.ComplianceJob)
                    .ThenInclude(j => j!.ComplianceDefinition)
                .Include(c => c.Members)
                    .ThenInclude(m => m.User)
                .Include(c => c.Messages.Where(m => !m.DeletedAt.HasValue))
                    .ThenInclude(m => m.SenderUser)
                .Include(c => c.Messages.Where(m => !m.DeletedAt.HasValue))
                    .ThenInclude(m => m.Reads)
                .Where(c => c.ArchivedAt == null);

            // Determine access level
            bool isFirmAdmin = currentOrgId == Guid.Empty || 
                               currentOrgId == Guid.Parse("d0172f50-d93f-4635-9ece-e09edc4b3657") || 
                               currentOrgId == Guid.Parse("00000000-0000-0000-0000-000000000001");

            // The client branch is checked before the fixed-org check, so a client caller stays
            // scoped even if its org id is one of the fixed ids.
            if (isClientUser)
            {
                // Enterprise client: only conversations tied to their organization
                // AND exclude strictly INTERNAL_FIRM team chats
                query = query.Where(c => c.ClientOrganizationId == currentOrgId && c.ContextType != "INTERNAL_FIRM");
            }
            else if (!isFirmAdmin)
            {
                // Internal firm employee: see conversations tied to their fiduciary organization or where they are explicitly members
                query = query.Where(c => c.OrganizationId == currentOrgId || c.Members.Any(m => m.UserId == currentUserId));
            }
            // isFirmAdmin: no additional filters, returns ALL conversations (including client partners it's connected to)

            // Filter by search term if provided
            if (!string.IsNullOrWhiteSpace(searchTerm))
            {
                // Both sides are lowercased, so the match ignores case: "Tax" matches a title
                // containing "TAX review". A term of only whitespace skips filtering entirely.
                var term = searchTerm.Trim().ToLower();
                query = query.Where(c => 
                    c.Title.ToLower().Contains(term) || 
                    (c.ClientOrganization != null && c.ClientOrganization.LegalName.ToLower().Contains(term)) ||
                    (c.ComplianceJob != null && c.ComplianceJob.ComplianceDefinition != null && c.ComplianceJob.ComplianceDefinition.Title.ToLower().Contains(term))
                );
            }

            // Sorting uses LastMessageAt, falling back to CreatedAt, so a conversation with no
            // messages sorts by when it was created.
            var conversations = await query
                .OrderByDescending(c => c.LastMessageAt ?? c.CreatedAt)
                .ToListAsync();

            var items = new List<ConversationListItemDto>();

            // The per-conversation work below runs in memory over the already loaded messages,
            // members and reads, with no further queries.
            foreach (var conv in conversations)
            {
                // Filter messages if client access
                var visibleMessages = isClientUser
                    ? conv.Messages.Where(m => m.VisibilityScope != "INTERNAL_ONLY" && !m.DeletedAt.HasValue).ToList()
                    : conv.Messages.Where(m => !m.DeletedAt.HasValue).ToList();

                // For clients this skips INTERNAL_ONLY messages, so the preview and time shown can
                // come from an older message than the one that set LastMessageAt.
                var latestMsg = visibleMessages.OrderByDescending(m => m.CreatedAt).FirstOrDefault();
                // A message is unread when someone else sent it and the caller has no read row on
                // it. The caller's own messages never count.
                var unreadCount = visibleMessages.Count(m => m.SenderUserId != currentUserId && !m.Reads.Any(r => r.UserId == currentUserId));

                // Names follow the order of the loaded Members collection and may contain
                // duplicates if a user was added twice.
                var memberNames = conv.Members.Select(m => m.User.FullName).ToList();
                string? previewText = null;
                string? senderName = null;
                if (latestMsg != null)
                {
                    // Content over 60 characters is cut to 57 plus "...", so the preview never
                    // exceeds 60. A 61-character message becomes 57 characters plus the ellipsis,
                    // while a 60-character one is kept whole.
                    previewText = latestMsg.Content.Length > 60 
                        ? latestMsg.Content.Substring(0, 57) + "..." 
                        : latestMsg.Content;
                    senderName = latestMsg.SenderUser?.FullName;
                }

                // The client organization's trade name is preferred over its legal name. The
                // timestamp falls back from the latest visible message to LastMessageAt to
                // CreatedAt.
                items.Add(new ConversationListItemDto(
                    conv.Id,
                    conv.Title,
                    conv.ContextType,
                    conv.ClientOrganizationId,
                    conv.ClientOrganization?.TradeName ?? conv.ClientOrganization?.LegalName,
                    conv.ComplianceJobId,
                    conv.ComplianceJob?.ComplianceDefinition?.Title,
                    previewText,
                    senderName,
                    latestMsg?.CreatedAt ?? conv.LastMessageAt ?? conv.CreatedAt,
                    unreadCount,
                    memberNames,
                    conv.ArchivedAt.HasValue
                ));
            }

            return items;
        }

        /// <summary>
        /// Returns null both when the conversation does not exist and when the caller may not see
        /// it, so callers cannot tell the two apart. Unlike the list, this lookup does not exclude
        /// archived conversations.
        /// </summary>
        public async Task<ConversationDetailsDto?> GetConversationDetailsAsync(Guid conversationId, Guid currentUserId, Guid currentOrgId, bool isClientUser)
        {
            // Members must be loaded here because the access check looks at membership.
            var conversation = await _context.Conversations
                .AsNoTracking()
                .Include(c => c.ClientOrganization)
                .Include(c => c.ComplianceJob)
                    .ThenInclude(j => j!.ComplianceDefinition)
                .Include(c => c.Members)
                    .ThenInclude(m => m.User)
                .FirstOrDefaultAsync(c => c.Id == conversationId);

            if (conversation == null)
                return null;

            // Verify user has access to this conversation
            if (!IsUserAuthorizedForConversation(conversation, currentUserId, currentOrgId, isClientUser))
                return null;

            // Each member's role is fetched with its own query, so a conversation with N members
            // runs N extra queries.
            var membersDto = new List<ConversationMemberDto>();
            foreach (var m in conversation.Members)
            {
                // Takes whatever row the database returns first when a user has several department
                // roles, since no ordering is applied.
                var rolesFromDeptLinkage = await _context.UserDepartmentRoles
                    .Include(r => r.Role)
                    .Where(r => r.UserId == m.UserId)
                    .Select(r => r.Role.RoleName)
                    .FirstOrDefaultAsync();

                // When the user has no department role, the name is null and the DTO falls back to
                // "Participant".
                var mappedRoleName = rolesFromDeptLinkage;

                membersDto.Add(new ConversationMemberDto(
                    m.UserId,
                    m.User.FullName,
                    mappedRoleName ?? "Participant",
                    m.User.Email,
                    m.JoinedAt
                ));
            }

            return new ConversationDetailsDto(
                conversation.Id,
                conversation.Title,
                conversation.ContextType,
                conversation.ClientOrganizationId,
                conversation.ClientOrganization?.TradeName ?? conversation.ClientOrganization?.LegalName,
                conversation.ComplianceJobId,
                conversation.ComplianceJob?.ComplianceDefinition?.Title,
                conversation.CreatedAt,
                membersDto
            );
        }

        /// <summary>
        /// Returns one page of messages, newest pages first, with each page in chronological order.
        /// As a side effect it records read receipts for that page. Page numbers start at 1. An
        /// unauthorized caller or an unknown conversation gets an empty result with a total of 0
        /// rather than an error.
        /// </summary>
        public async Task<PagedMessagesResult> GetMessagesPagedAsync(Guid conversationId, Guid currentUserId, Guid currentOrgId, bool isClientUser, int page, int pageSize)
        {
            // Members are included so the access check can match the caller as a member.
            var conversation = await _context.Conversations.AsNoTracking().Include(c => c.Members).FirstOrDefaultAsync(c => c.Id == conversationId);
            if (conversation == null || !IsUserAuthorizedForConversation(conversation, currentUserId, currentOrgId, isClientUser))
            {
                return new PagedMessagesResult(new List<MessageDto>(), 0, false);
            }

            var query = _context.Messages
                .AsNoTracking()
                .Include(m => m.SenderUser)
                .Include(m => m.Attachments)
                    .ThenInclude(a => a.Document)
                .Include(m => m.Reads)
                    .ThenInclude(r => r.User)
                .Where(m => m.ConversationId == conversationId && m.DeletedAt == null);

            // Clients never see INTERNAL_ONLY messages. The count below uses the same filtered
            // query, so totals and paging match what the caller can see.
            if (isClientUser)
            {
                query = query.Where(m => m.VisibilityScope != "INTERNAL_ONLY");
            }

            // The total is counted before paging so hasMore can be worked out without fetching
            // every row.
            var totalCount = await query.CountAsync();
            // A page of 0 or less is clamped to skip 0. Page 3 with pageSize 20 skips 40 rows.
            var skip = Math.Max(0, (page - 1) * pageSize);

            var entities = await query
                .OrderByDescending(m => m.CreatedAt)
                .Skip(skip)
                .Take(pageSize)
                .ToListAsync();

            // Rows are fetched newest-first so page 1 holds the latest messages. Reversing them
            // puts each page oldest-to-newest for display.
            entities.Reverse(); // chronological

            // Mark unread messages as read
            var unreadMessages = entities.Where(m => m.SenderUserId != currentUserId && !m.Reads.Any(r => r.UserId == currentUserId)).ToList();
            // Only messages on the returned page are marked read. Older unread messages stay
            // unread until their page is loaded or MarkConversationAsReadAsync runs.
            if (unreadMessages.Any())
            {
                var now = DateTime.UtcNow;
                // All receipts in one call share the same timestamp.
                var newReads = unreadMessages.Select(unread => new MessageRead
                {
                    Id = Guid.NewGuid(),
                    MessageId = unread.Id,
                    UserId = currentUserId,
                    ReadAt = now
                }).ToList();

                try
                {
                    await _context.MessageReads.AddRangeAsync(newReads);
                    await _context.SaveChangesAsync();

                    // Broadcast via SignalR
                    await _notifier.NotifyConversationReadAsync(conversationId, currentUserId);
                }
                catch (Exception ex)
                {
                    // Log warning, but proceed with read flags for returned list
                    _logger.LogWarning(ex, "Non-fatal error marking conversation {Id} reads.", conversationId);
                    // Clearing the tracker drops the unsaved MessageRead rows so a later
                    // SaveChangesAsync on this context does not try them again. The loaded
                    // entities were untracked, so nothing else is lost.
                    _context.ChangeTracker.Clear();
                }
            }

            // The read lists come from the reads loaded before this call. Receipts added above are
            // not in the returned DTOs, so the caller's own receipt shows up only on a later load.
            var dtos = entities.Select(m => new MessageDto(
                m.Id,
                m.ConversationId,
                m.SenderUserId,
                m.SenderUser?.FullName ?? "Unknown",
                m.SenderUserId == currentUserId ? "You" : null,
                m.SenderUserId == currentUserId,
                m.Content,
                m.VisibilityScope,
                m.CreatedAt,
                m.UpdatedAt,
                m.DeletedAt,
                m.UpdatedAt.HasValue,
                m.DeletedAt.HasValue,
                m.Attachments.Select(a => new MessageAttachmentDto(
                    a.Id,
                    a.DocumentId,
                    a.Document?.FileName ?? "Attachment",
                    a.Document?.FileExtension ?? "",
                    FormatBytes(a.Document?.FileSizeBytes ?? 0),
                    a.Document?.ContentType ?? "application/octet-stream"
                )).ToList(),
                m.Reads.Select(r => new MessageReadStatusDto(
                    r.UserId,
                    r.User?.FullName ?? "Member",
                    r.ReadAt
                )).ToList()
            )).ToList();

            // With 45 messages, page 2 and size 20 give skip 20, and 45 > 40 means more remain. On
            // page 3, 45 > 60 is false.
            var hasMore = totalCount > (skip + pageSize);
            return new PagedMessagesResult(dtos, totalCount, hasMore);
        }

        /// <summary>
        /// Posts a message after the access check, then saves it along with its attachments and the
        /// sender's own read receipt. It then builds the DTO, broadcasts it and raises an alert.
        /// Throws when the conversation is missing or the caller may not post, unlike the reads,
        /// which return empty or null.
        /// </summary>
        public async Task<MessageDto> SendMessageAsync(Guid currentUserId, Guid currentOrgId, bool isClientUser, SendMessageRequest request)
        {
            // Loaded untracked, so LastMessageAt is changed below by a direct update rather than
            // through this entity.
            var conversation = await _context.Conversations
                .AsNoTracking()
                .Include(c => c.Members)
                .FirstOrDefaultAsync(c => c.Id == request.ConversationId);

            if (conversation == null)
                throw new InvalidOperationException("Conversation not found.");

            if (!IsUserAuthorizedForConversation(conversation, currentUserId, currentOrgId, isClientUser))
                throw new UnauthorizedAccessException("You are not authorized to send messages in this conversation.");

            // Force CLIENT_VISIBLE for client partners, or default to it if left null
            var visibilityScope = isClientUser ? "CLIENT_VISIBLE" : request.VisibilityScope;

            // Clients always post CLIENT_VISIBLE. Staff may pass any scope, and a null or blank
            // one becomes CLIENT_VISIBLE.
            var message = new Message
            {
                Id = Guid.NewGuid(),
                ConversationId = conversation.Id,
                SenderUserId = currentUserId,
                Content = request.Content.Trim(),
                VisibilityScope = string.IsNullOrWhiteSpace(visibilityScope) ? "CLIENT_VISIBLE" : visibilityScope,
                CreatedAt = DateTime.UtcNow
            };

            // Process attachments
            if (request.AttachedDocumentIds != null && request.AttachedDocumentIds.Any())
            {
                // One attachment row is made per listed id with no check that the document exists.
                // An id listed twice yields two attachments.
                foreach (var docId in request.AttachedDocumentIds)
                {
                    message.Attachments.Add(new MessageAttachment
                    {
                        Id = Guid.NewGuid(),
                        MessageId = message.Id,
                        DocumentId = docId,
                        CreatedAt = DateTime.UtcNow
                    });
                }
            }

            // Sender automatically read their own message
            message.Reads.Add(new MessageRead
            {
                Id = Guid.NewGuid(),
                MessageId = message.Id,
                UserId = currentUserId,
                ReadAt = DateTime.UtcNow
            });

            // Update parent conversation's LastMessageAt using bulk update
            await _context.Conversations
                .Where(c => c.Id == conversation.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(c => c.LastMessageAt, DateTime.UtcNow));

            // ExecuteUpdateAsync above runs as its own statement at once, while the message,
            // attachments and receipt are inserted together here.
            await _context.Messages.AddAsync(message);
            await _context.SaveChangesAsync();

            // Fetch sender alias explicitly to avoid context lookup conflicts
            var senderUser = await _context.Users.FindAsync(currentUserId);
            // The attachments are reloaded with their Document so the DTO can carry file name,
            // extension, size and content type. The in-memory attachments only hold DocumentId.
            var createdAttachments = await _context.MessageAttachments
                .Include(a => a.Document)
                .Where(a => a.MessageId == message.Id)
                .ToListAsync();

            // The edited and deleted flags are fixed to false because the message was just
            // created. The read list holds only the sender.
            var dto = new MessageDto(
                message.Id,
                message.ConversationId,
                message.SenderUserId,
                senderUser?.FullName ?? "User",
                "You",
                true,
                message.Content,
                message.VisibilityScope,
                message.CreatedAt,
                message.UpdatedAt,
                message.DeletedAt,
                false,
                false,
                createdAttachments.Select(a => new MessageAttachmentDto(
                    a.Id,
                    a.DocumentId,
                    a.Document?.FileName ?? "Attachment",
                    a.Document?.FileExtension ?? "",
                    FormatBytes(a.Document?.FileSizeBytes ?? 0),
                    a.Document?.ContentType ?? "application/octet-stream"
                )).ToList(),
                new List<MessageReadStatusDto> { new MessageReadStatusDto(currentUserId, senderUser?.FullName ?? "You", DateTime.UtcNow) }
            );

            // Broadcast new message via SignalR
            await _notifier.NotifyMessageSentAsync(conversation.Id, dto);

            // Raise a notification bell alert
            try
            {
                // The alert excerpt allows 100 characters. A 101-character message becomes 97
                // characters plus "...".
                var excerpt = message.Content.Length > 100 
                    ? message.Content.Substring(0, 97) + "..." 
                    : message.Content;

                // The alert goes to the client organization when there is one, otherwise to the
                // owning organization. A null recipient leaves the choice of users to the alert
                // service.
                var alertOrgId = conversation.ClientOrganizationId ?? conversation.OrganizationId;
                await _alertService.RaiseAlertAsync(
                    alertCode: "NEW_MESSAGE",
                    organizationId: alertOrgId,
                    recipientUserId: null,
                    placeholderValues: new Dictionary<string, string>
                    {
                        ["SenderName"] = senderUser?.FullName ?? "Team Member",
                        ["ConversationTitle"] = conversation.Title,
                        ["MessagePreview"] = excerpt,
                        ["ConversationId"] = conversation.Id.ToString()
                    }
                );
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to dispatch alert for new message in conversation {ConversationId}", conversation.Id);
            }

            return dto;
        }

        /// <summary>
        /// Only the sender can edit, and only while the message is not deleted. Any other case
        /// returns null. No conversation access check is made and the visibility scope stays
        /// unchanged.
        /// </summary>
        public async Task<MessageDto?> EditMessageAsync(Guid messageId, Guid currentUserId, EditMessageRequest request)
        {
            // Loaded tracked, so the content and timestamp changes below are saved by
            // SaveChangesAsync.
            var message = await _context.Messages
                .Include(m => m.SenderUser)
                .Include(m => m.Attachments)
                    .ThenInclude(a => a.Document)
                .Include(m => m.Reads)
                    .ThenInclude(r => r.User)
                .FirstOrDefaultAsync(m => m.Id == messageId && m.DeletedAt == null);

            // A message from someone else and a missing or deleted message give the same null
            // result.
            if (message == null || message.SenderUserId != currentUserId)
                return null;

            // Content is trimmed, matching how SendMessageAsync stores new messages.
            message.Content = request.Content.Trim();
            message.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();

            var dto = new MessageDto(
                message.Id,
                message.ConversationId,
                message.SenderUserId,
                message.SenderUser?.FullName ?? "Unknown",
                "You",
                true,
                message.Content,
                message.VisibilityScope,
                message.CreatedAt,
                message.UpdatedAt,
                message.DeletedAt,
                true,
                false,
                message.Attachments.Select(a => new MessageAttachmentDto(
                    a.Id,
                    a.DocumentId,
                    a.Document?.FileName ?? "Attachment",
                    a.Document?.FileExtension ?? "",
                    FormatBytes(a.Document?.FileSizeBytes ?? 0),
                    a.Document?.ContentType ?? "application/octet-stream"
                )).ToList(),
                message.Reads.Select(r => new MessageReadStatusDto(r.UserId, r.User.FullName, r.ReadAt)).ToList()
            );

            // Broadcast message edit
            await _notifier.NotifyMessageUpdatedAsync(message.ConversationId, dto);

            return dto;
        }

        /// <summary>
        /// Soft-deletes the caller's own message by stamping DeletedAt. The row stays, and every
        /// other query here skips it.
        /// </summary>
        public async Task<bool> DeleteMessageAsync(Guid messageId, Guid currentUserId)
        {
            // Already deleted messages are not found, so deleting twice returns false the second
            // time and sends no second broadcast.
            var message = await _context.Messages.FirstOrDefaultAsync(m => m.Id == messageId && m.DeletedAt == null);
            if (message == null || message.SenderUserId != currentUserId)
                return false;

            // Content, attachments and reads are kept. Only DeletedAt marks the message as gone.
            message.DeletedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();

            // Broadcast deletion
            await _notifier.NotifyMessageDeletedAsync(message.ConversationId, messageId);
            return true;
        }

        /// <summary>
        /// Adds a read receipt for every undeleted message in the conversation that someone else
        /// sent and the caller has not yet read. It makes no access check and ignores visibility
        /// scope.
        /// </summary>
        public async Task<bool> MarkConversationAsReadAsync(Guid conversationId, Guid currentUserId)
        {
            // The read check runs in SQL, so only messages that still need a receipt are loaded.
            var unreadMessages = await _context.Messages
                .Where(m => m.ConversationId == conversationId && m.SenderUserId != currentUserId && m.DeletedAt == null && !m.Reads.Any(r => r.UserId == currentUserId))
                .ToListAsync();

            // Returns true without saving or broadcasting when nothing is unread, so callers get
            // true in every case that does not throw.
            if (!unreadMessages.Any())
                return true;

            var now = DateTime.UtcNow;
            foreach (var unread in unreadMessages)
            {
                _context.MessageReads.Add(new MessageRead
                {
                    Id = Guid.NewGuid(),
                    MessageId = unread.Id,
                    UserId = currentUserId,
                    ReadAt = now
                });
            }

            await _context.SaveChangesAsync();
            await _notifier.NotifyConversationReadAsync(conversationId, currentUserId);
            return true;
        }

        /// <summary>
        /// Finds the single conversation for a compliance job or creates one. The caller is added
        /// as a member on either path. The result is always built as for a staff caller, so client
        /// scoping is not applied to the returned details.
        /// </summary>
        public async Task<ConversationDetailsDto> GetOrCreateJobConversationAsync(Guid jobId, Guid currentUserId, Guid currentOrgId)
        {
            // Loaded tracked so that adding to Members below is saved. Only the first conversation
            // with this job id is used.
            var existing = await _context.Conversations
                .Include(c => c.ClientOrganization)
                .Include(c => c.ComplianceJob)
                    .ThenInclude(j => j!.ComplianceDefinition)
                .Include(c => c.Members)
                    .ThenInclude(m => m.User)
                .FirstOrDefaultAsync(c => c.ComplianceJobId == jobId);

            // Membership is added only when missing, so repeat calls by the same user do not
            // duplicate it.
            if (existing != null)
            {
                // Ensure current user is a member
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
                // GetConversationDetailsAsync reloads the conversation and runs the access check
                // with the caller's org id. Because the caller was just made a member, the check
                // passes.
                return (await GetConversationDetailsAsync(existing.Id, currentUserId, currentOrgId, false))!;
            }

            // Definition, both organizations and the period are loaded because the title and
            // welcome text read from them.
            var job = await _context.ComplianceJobs
                .Include(j => j.ComplianceDefinition)
                .Include(j => j.OwningOrganization)
                .Include(j => j.ControllingOrganization)
                .Include(j => j.Period)
                .FirstOrDefaultAsync(j => j.Id == jobId);

            if (job == null)
                throw new InvalidOperationException("Compliance job not found.");

            // The title is built as "{Code}: {Title} - {name}", using the owning organization's
            // trade name, or its legal name when there is none.
            var title = $"{job.ComplianceDefinition.Code}: {job.ComplianceDefinition.Title} - {job.OwningOrganization.TradeName ?? job.OwningOrganization.LegalName}";

            // The controlling organization owns the conversation and the owning organization is
            // the client. LastMessageAt starts at creation so a new thread sorts at the top of
            // lists.
            var conv = new Conversation
            {
                Id = Guid.NewGuid(),
                OrganizationId = job.ControllingOrganizationId,
                ClientOrganizationId = job.OwningOrganizationId,
                ComplianceJobId = job.Id,
                ContextType = "JOB_CONTEXT",
                Title = title,
                CreatedAt = DateTime.UtcNow,
                LastMessageAt = DateTime.UtcNow
            };

            // Add current user
            conv.Members.Add(new ConversationMember
            {
                Id = Guid.NewGuid(),
                ConversationId = conv.Id,
                UserId = currentUserId,
                JoinedAt = DateTime.UtcNow
            });

            // Try adding client owner contact from organization memberships
            var primaryClientUserId = await _context.OrganizationMemberships
                .Where(m => m.OrganizationId == job.OwningOrganizationId && m.IsActive)
                .Select(m => m.UserId)
                .FirstOrDefaultAsync();

            // FirstOrDefaultAsync on a Guid gives Guid.Empty when no active membership exists,
            // which skips this step. The current-user check stops the creator being added twice.
            if (primaryClientUserId != Guid.Empty && primaryClientUserId != currentUserId)
            {
                conv.Members.Add(new ConversationMember
                {
                    Id = Guid.NewGuid(),
                    ConversationId = conv.Id,
                    UserId = primaryClientUserId,
                    JoinedAt = DateTime.UtcNow
                });
            }

            // Add welcome message
            var initialMsg = new Message
            {
                Id = Guid.NewGuid(),
                ConversationId = conv.Id,
                SenderUserId = currentUserId,
                Content = $"Filing discussion thread initialized for {job.ComplianceDefinition.Title} ({job.Period.PeriodName}). Upload queries or evidence here.",
                VisibilityScope = "CLIENT_VISIBLE",
                CreatedAt = DateTime.UtcNow,
                Reads = { new MessageRead { UserId = currentUserId, ReadAt = DateTime.UtcNow } }
            };
            // The welcome message carries the creator's read receipt, so it does not count as
            // unread for the creator.
            conv.Messages.Add(initialMsg);

            await _context.Conversations.AddAsync(conv);
            await _context.SaveChangesAsync();

            return (await GetConversationDetailsAsync(conv.Id, currentUserId, currentOrgId, false))!;
        }

        /// <summary>
        /// Creates a free-form conversation with the creator as first member, optional extra
        /// members and an optional first message, all saved in one SaveChangesAsync. The client
        /// organization and context type come from the request as given.
        /// </summary>
        public async Task<ConversationDetailsDto> CreateConversationAsync(Guid currentUserId, Guid currentOrgId, bool isClientUser, CreateConversationRequest request)
        {
            // A client's query belongs to the firm that manages the client, so the firm's team sees it.
            var managingFirmId = isClientUser
                ? await _context.OrganizationRelationships
                    .Where(r => r.ToOrganizationId == currentOrgId && r.RelationshipType == "CA_MANAGES_CLIENT" && r.Status == "ACTIVE")
                    .Select(r => (Guid?)r.FromOrganizationId)
                    .FirstOrDefaultAsync()
                : null;

            // When a client's organization has no active managing relationship, the conversation
            // is owned by the client's own org id.
            var conv = new Conversation
            {
                Id = Guid.NewGuid(),
                OrganizationId = managingFirmId ?? currentOrgId,
                ClientOrganizationId = request.ClientOrgId,
                ComplianceJobId = request.ComplianceJobId,
                ContextType = request.ContextType,
                Title = request.Title.Trim(),
                CreatedAt = DateTime.UtcNow,
                LastMessageAt = DateTime.UtcNow
            };

            conv.Members.Add(new ConversationMember
            {
                Id = Guid.NewGuid(),
                ConversationId = conv.Id,
                UserId = currentUserId,
                JoinedAt = DateTime.UtcNow
            });

            if (request.MemberUserIds != null)
            {
                // Distinct and the exclusion of the creator mean each user gets exactly one
                // membership row, whatever the request repeats.
                foreach (var uid in request.MemberUserIds.Distinct().Where(u => u != currentUserId))
                {
                    conv.Members.Add(new ConversationMember
                    {
                        Id = Guid.NewGuid(),
                        ConversationId = conv.Id,
                        UserId = uid,
                        JoinedAt = DateTime.UtcNow
                    });
                }
            }

            // A null or blank initial message adds no message, leaving LastMessageAt at creation
            // time.
            if (!string.IsNullOrWhiteSpace(request.InitialMessage))
            {
                conv.Messages.Add(new Message
                {
                    Id = Guid.NewGuid(),
                    ConversationId = conv.Id,
                    SenderUserId = currentUserId,
                    Content = request.InitialMessage.Trim(),
                    VisibilityScope = "CLIENT_VISIBLE",
                    CreatedAt = DateTime.UtcNow,
                    // The sender has read their own message, as in SendMessageAsync.
                    Reads = { new MessageRead { UserId = currentUserId, ReadAt = DateTime.UtcNow } }
                });
            }

            await _context.Conversations.AddAsync(conv);
            await _context.SaveChangesAsync();

            // The details are read back with the caller's own role. A client who creates an
            // INTERNAL_FIRM conversation therefore fails the access check there, and the method
            // returns null despite the save.
            return (await GetConversationDetailsAsync(conv.Id, currentUserId, currentOrgId, isClientUser))!;
        }

        /// <summary>
        /// This is the single access rule shared by details, paging and sending. It needs
        /// conversation.Members loaded, because membership grants access otherwise denied by
        /// organization.
        /// </summary>
        private static bool IsUserAuthorizedForConversation(Conversation conversation, Guid currentUserId, Guid currentOrgId, bool isClientUser)
        {
            // The empty org id and the two fixed org ids grant access to every conversation,
            // matching the unscoped branch of GetConversationsAsync.
            if (currentOrgId == Guid.Empty || currentOrgId == Guid.Parse("d0172f50-d93f-4635-9ece-e09edc4b3657") || currentOrgId == Guid.Parse("00000000-0000-0000-0000-000000000001"))
                return true; // Master implementation

            // For clients, INTERNAL_FIRM is refused before membership is checked, so being a
            // member of such a conversation does not let a client in.
            if (isClientUser)
            {
                // Client partner must be attached to the target client organization OR explicitly listed as a member
                if (conversation.ContextType == "INTERNAL_FIRM")
                    return false;

                return conversation.ClientOrganizationId == currentOrgId || 
                       conversation.Members.Any(m => m.UserId == currentUserId);
            }

            // Firm user must be member of firm context OR organization fiduciary
            return conversation.OrganizationId == currentOrgId || 
                   conversation.Members.Any(m => m.UserId == currentUserId);
        }

        /// <summary>
        /// Turns a byte count into a short size with one decimal. Zero and negative values give "0
        /// B".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes <= 0)
                return "0 B";

            // The exponent indexes this table, so the largest unit produced is TB.
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            // The exponent is the floor of the base-1024 log. For 1536 bytes, log is about 1.06,
            // so i is 1, and 1536/1024 rounds to 1.5, giving "1.5 KB". For 500 bytes, i is 0,
            // giving "500 B".
            int i = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            double number = Math.Round(bytes / Math.Pow(1024, i), 1);
            return $"{number} {suffix[i]}";
        }
    }
}
