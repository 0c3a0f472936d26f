/*
 * Lists, saves and toggles lead follow-ups and sales opportunities, reading and writing through
 * the shared _db context. The two paged list methods start from an untracked query and apply
 * optional filters. They count the filtered rows, then sort, bound the page values and project one
 * page to DTOs inside the query. The two save methods load and update a row when the request
 * carries a non-empty Id, or otherwise create one, then save and reload the row with its related
 * entities to build the returned DTO. The toggle flips a follow-up's completion flag and reports
 * whether the row existed.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.DTOs;

namespace GARRORA.Services.Marketing
{
    public partial class MarketingChannelService : IMarketingChannelService
    {
        #region Follow-ups

        /// <summary>
        /// Each filter is added only when its value is given, and all given filters must match
        /// together, so an empty filter returns every follow-up.
        /// </summary>
        public async Task<PagedResultDto<LeadFollowUpDto>> GetFollowUpsPagedAsync(FollowUpFilterDto filter)
        {
            // Read-only listing, so entities are not tracked by the context.
            IQueryable<Data.Entities.LeadFollowUp> query = _db.LeadFollowUps
                .AsNoTracking()
                .Include(f => f.Lead)
                .Include(f => f.User);

            if (filter.IsCompleted.HasValue)
            {
                // A null IsCompleted skips this step, which returns both completed and open
                // follow-ups.
                query = query.Where(f => f.IsCompleted == filter.IsCompleted.Value);
            }

            if (filter.IsOverdueOnly == true)
            {
                // Overdue means open, with a next date earlier than the current UTC time; a
                // follow-up with no next date is never overdue.
                query = query.Where(f => !f.IsCompleted && f.NextFollowUpDate.HasValue && f.NextFollowUpDate.Value < DateTime.UtcNow);
            }

            // Guid.Empty is treated the same as no rep filter.
            if (filter.SalesRepId.HasValue && filter.SalesRepId.Value != Guid.Empty)
            {
                // Matches follow-ups the rep logged and follow-ups on leads assigned to the rep,
                // even when another user logged them.
                query = query.Where(f => f.UserId == filter.SalesRepId.Value || f.Lead.AssignedSalesRepId == filter.SalesRepId.Value);
            }

            if (!string.IsNullOrWhiteSpace(filter.Search))
            {
                // The term is trimmed and lowered, and the fields are lowered too, so letter case
                // and surrounding spaces do not affect a match.
                var search = filter.Search.Trim().ToLower();
                query = query.Where(f => f.Lead.ContactName.ToLower().Contains(search) ||
                                         f.Lead.OrganizationName.ToLower().Contains(search) ||
                                         f.InteractionNotes.ToLower().Contains(search));
            }

            // Counted after filtering but before paging, so totalCount is the number of matches
            // across all pages.
            var totalCount = await query.CountAsync();

            // Any other SortBy value, including null, sorts by NextFollowUpDate.
            query = filter.SortBy switch
            {
                "InteractionAt" => filter.SortDescending ? query.OrderByDescending(f => f.InteractionAt) : query.OrderBy(f => f.InteractionAt),
                _ => filter.SortDescending ? query.OrderByDescending(f => f.NextFollowUpDate) : query.OrderBy(f => f.NextFollowUpDate)
            };

            // A page below 1 becomes 1, and the page size is forced into 5..100, so 0 becomes 5
            // and 250 becomes 100.
            var page = Math.Max(1, filter.Page);
            var pageSize = Math.Clamp(filter.PageSize, 5, 100);

            // The offset is (page - 1) * pageSize, so page 3 of size 20 skips 40 rows. The overdue
            // flag uses the same rule as the overdue filter.
            var items = await query
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(f => new LeadFollowUpDto(
                    f.Id,
                    f.LeadId,
                    f.Lead.ContactName,
                    f.Lead.OrganizationName,
                    f.UserId,
                    f.User.FullName,
                    f.InteractionNotes,
                    f.InteractionAt,
                    f.NextFollowUpDate,
                    f.IsCompleted,
                    !f.IsCompleted && f.NextFollowUpDate.HasValue && f.NextFollowUpDate.Value < DateTime.UtcNow,
                    f.CreatedAt))
                .ToListAsync();

            // Reports the adjusted page and pageSize rather than the raw filter values.
            return new PagedResultDto<LeadFollowUpDto>(items, totalCount, page, pageSize);
        }

        /// <summary>
        /// A non-empty Id means update and a missing or empty Id means create. currentUserId is
        /// used only on create, so an update keeps the original author and lead.
        /// </summary>
        public async Task<LeadFollowUpDto> SaveFollowUpAsync(SaveFollowUpRequest request, Guid currentUserId)
        {
            Data.Entities.LeadFollowUp followUp;

            if (request.Id.HasValue && request.Id.Value != Guid.Empty)
            {
                // Loaded as a tracked entity so the assignments below are written by
                // SaveChangesAsync. An unknown Id throws instead of creating a row.
                followUp = await _db.LeadFollowUps
                    .Include(f => f.Lead)
                    .Include(f => f.User)
                    .FirstOrDefaultAsync(f => f.Id == request.Id.Value)
                    ?? throw new InvalidOperationException("Follow-up not found.");

                // Notes are trimmed. The other fields are copied as given.
                followUp.InteractionNotes = request.InteractionNotes.Trim();
                followUp.InteractionAt = request.InteractionAt;
                followUp.NextFollowUpDate = request.NextFollowUpDate;
                followUp.IsCompleted = request.IsCompleted;
            }
            else
            {
                // New rows get a fresh Guid and a UTC creation time.
                followUp = new Data.Entities.LeadFollowUp
                {
                    Id = Guid.NewGuid(),
                    LeadId = request.LeadId,
                    UserId = currentUserId,
                    InteractionNotes = request.InteractionNotes.Trim(),
                    InteractionAt = request.InteractionAt,
                    NextFollowUpDate = request.NextFollowUpDate,
                    IsCompleted = request.IsCompleted,
                    CreatedAt = DateTime.UtcNow
                };
                await _db.LeadFollowUps.AddAsync(followUp);
            }

            // One save covers both the update path and the insert path.
            await _db.SaveChangesAsync();

            // Reloaded by Id with Lead and User so the returned DTO can carry the contact,
            // organization and user names.
            var savedFollowUp = await _db.LeadFollowUps
                .Include(f => f.Lead)
                .Include(f => f.User)
                .FirstAsync(f => f.Id == followUp.Id);

            // The overdue flag is computed in memory with the same rule as the list query.
            return new LeadFollowUpDto(
                savedFollowUp.Id,
                savedFollowUp.LeadId,
                savedFollowUp.Lead.ContactName,
                savedFollowUp.Lead.OrganizationName,
                savedFollowUp.UserId,
                savedFollowUp.User.FullName,
                savedFollowUp.InteractionNotes,
                savedFollowUp.InteractionAt,
                savedFollowUp.NextFollowUpDate,
                savedFollowUp.IsCompleted,
                !savedFollowUp.IsCompleted && savedFollowUp.NextFollowUpDate.HasValue && savedFollowUp.NextFollowUpDate.Value < DateTime.UtcNow,
                savedFollowUp.CreatedAt);
        }

        /// <summary>
        /// Returns false for an unknown Id. Otherwise it flips the flag and saves, so two calls
        /// restore the original state.
        /// </summary>
        public async Task<bool> ToggleFollowUpCompleteAsync(Guid followUpId)
        {
            var followUp = await _db.LeadFollowUps.FirstOrDefaultAsync(f => f.Id == followUpId);
            if (followUp == null) return false;

            followUp.IsCompleted = !followUp.IsCompleted;
            await _db.SaveChangesAsync();

            return true;
        }

        #endregion

        #region Opportunities

        /// <summary>
        /// Follows the same filter, count, sort and page steps as the follow-up list.
        /// </summary>
        public async Task<PagedResultDto<OpportunityListItemDto>> GetOpportunitiesPagedAsync(OpportunityFilterDto filter)
        {
            IQueryable<Data.Entities.Opportunity> query = _db.Opportunities
                .AsNoTracking()
                .Include(o => o.Lead)
                .Include(o => o.Plan)
                .Include(o => o.PartnerOrg)
                .Include(o => o.AssignedSalesRep);

            // An empty stage or the value "ALL" means no stage filter.
            if (!string.IsNullOrWhiteSpace(filter.Stage) && filter.Stage != "ALL")
            {
                // Stage must match the stored string exactly.
                query = query.Where(o => o.Stage == filter.Stage);
            }

            if (filter.PartnerOrgId.HasValue && filter.PartnerOrgId.Value != Guid.Empty)
            {
                query = query.Where(o => o.PartnerOrgId == filter.PartnerOrgId.Value);
            }

            if (filter.AssignedSalesRepId.HasValue && filter.AssignedSalesRepId.Value != Guid.Empty)
            {
                query = query.Where(o => o.AssignedSalesRepId == filter.AssignedSalesRepId.Value);
            }

            if (!string.IsNullOrWhiteSpace(filter.Search))
            {
                var search = filter.Search.Trim().ToLower();
                // Searches the opportunity title and the lead's contact and organization names.
                query = query.Where(o => o.Title.ToLower().Contains(search) ||
                                         o.Lead.ContactName.ToLower().Contains(search) ||
                                         o.Lead.OrganizationName.ToLower().Contains(search));
            }

            // Counted before paging, so the total covers all matching opportunities.
            var totalCount = await query.CountAsync();

            // "EstimatedValue" sorts by EstimatedValueInr. Any unlisted SortBy, including null,
            // sorts by ExpectedCloseDate.
            query = filter.SortBy switch
            {
                "Title" => filter.SortDescending ? query.OrderByDescending(o => o.Title) : query.OrderBy(o => o.Title),
                "EstimatedValue" => filter.SortDescending ? query.OrderByDescending(o => o.EstimatedValueInr) : query.OrderBy(o => o.EstimatedValueInr),
                "Stage" => filter.SortDescending ? query.OrderByDescending(o => o.Stage) : query.OrderBy(o => o.Stage),
                _ => filter.SortDescending ? query.OrderByDescending(o => o.ExpectedCloseDate) : query.OrderBy(o => o.ExpectedCloseDate)
            };

            // Same bounds as the follow-up list: page at least 1, and size between 5 and 100.
            var page = Math.Max(1, filter.Page);
            var pageSize = Math.Clamp(filter.PageSize, 5, 100);

            // Plan, partner organization and sales rep are optional links, so each name is null
            // when its link is unset.
            var items = await query
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(o => new OpportunityListItemDto(
                    o.Id,
                    o.LeadId,
                    o.Title,
                    o.Lead.ContactName,
                    o.Lead.OrganizationName,
                    o.Stage,
                    o.EstimatedValueInr,
                    o.Plan != null ? o.Plan.PlanName : null,
                    o.PartnerOrg != null ? o.PartnerOrg.LegalName : null,
                    o.AssignedSalesRep != null ? o.AssignedSalesRep.FullName : null,
                    o.ExpectedCloseDate,
                    o.ClosedAt))
                .ToListAsync();

            return new PagedResultDto<OpportunityListItemDto>(items, totalCount, page, pageSize);
        }

        /// <summary>
        /// A non-empty Id updates an existing opportunity, and a missing or empty Id creates one.
        /// </summary>
        public async Task<OpportunityListItemDto> SaveOpportunityAsync(SaveOpportunityRequest request)
        {
            Data.Entities.Opportunity opp;

            if (request.Id.HasValue && request.Id.Value != Guid.Empty)
            {
                // Tracked load. An unknown Id throws.
                opp = await _db.Opportunities
                    .Include(o => o.Lead)
                    .Include(o => o.Plan)
                    .FirstOrDefaultAsync(o => o.Id == request.Id.Value)
                    ?? throw new InvalidOperationException("Opportunity not found.");

                // Every editable field is overwritten from the request, so a null PlanId,
                // PartnerOrgId or AssignedSalesRepId clears that link. LeadId is not changed on
                // update.
                opp.Title = request.Title.Trim();
                opp.EstimatedValueInr = request.EstimatedValueInr;
                opp.Stage = request.Stage;
                opp.PlanId = request.PlanId;
                opp.PartnerOrgId = request.PartnerOrgId;
                opp.AssignedSalesRepId = request.AssignedSalesRepId;
                opp.ExpectedCloseDate = request.ExpectedCloseDate;
                opp.WinLossReason = request.WinLossReason;
                opp.UpdatedAt = DateTime.UtcNow;

                // On reaching "WON" or "LOST", ClosedAt is stamped only if it is still empty, so
                // saving a closed opportunity again keeps its first close time.
                if (request.Stage == "WON" || request.Stage == "LOST")
                {
                    opp.ClosedAt ??= DateTime.UtcNow;
                }
            }
            else
            {
                // New opportunities get a fresh Guid and a UTC creation time. UpdatedAt is set
                // only by the update path.
                opp = new Data.Entities.Opportunity
                {
                    Id = Guid.NewGuid(),
                    LeadId = request.LeadId,
                    Title = request.Title.Trim(),
                    EstimatedValueInr = request.EstimatedValueInr,
                    Stage = request.Stage,
                    PlanId = request.PlanId,
                    PartnerOrgId = request.PartnerOrgId,
                    AssignedSalesRepId = request.AssignedSalesRepId,
                    ExpectedCloseDate = request.ExpectedCloseDate,
                    WinLossReason = request.WinLossReason,
                    CreatedAt = DateTime.UtcNow
                };
                await _db.Opportunities.AddAsync(opp);
            }

            // One save covers both paths.
            await _db.SaveChangesAsync();

            // Reloaded with all four related entities so the DTO can show the lead, plan, partner
            // and rep names.
            var savedOpp = await _db.Opportunities
                .Include(o => o.Lead)
                .Include(o => o.Plan)
                .Include(o => o.PartnerOrg)
                .Include(o => o.AssignedSalesRep)
                .FirstAsync(o => o.Id == opp.Id);

            // Optional names use null-conditional access, which matches the list projection.
            return new OpportunityListItemDto(
                savedOpp.Id,
                savedOpp.LeadId,
                savedOpp.Title,
                savedOpp.Lead.ContactName,
                savedOpp.Lead.OrganizationName,
                savedOpp.Stage,
                savedOpp.EstimatedValueInr,
                savedOpp.Plan?.PlanName,
                savedOpp.PartnerOrg?.LegalName,
                savedOpp.AssignedSalesRep?.FullName,
                savedOpp.ExpectedCloseDate,
                savedOpp.ClosedAt);
        }

        #endregion
    }
}
