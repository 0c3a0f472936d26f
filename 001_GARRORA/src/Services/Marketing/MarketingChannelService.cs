/*
 * Manages sales leads: a filtered, sorted and paged lead list, a detail view with follow-ups and
 * opportunities, create and update, status changes, and conversion of a lead into a customer
 * organization. All methods share one database context, and each write method stages its changes
 * before committing them with a single SaveChangesAsync call. SaveLeadAsync re-reads its result
 * through GetLeadDetailAsync, so both return the same detail shape. Alerts go through the alert
 * service: when a new lead is assigned, the alert is raised before saving, and after a conversion
 * it is raised after saving.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Alerts;
using System.Text.Json;

namespace GARRORA.Services.Marketing;

public partial class MarketingChannelService : IMarketingChannelService
{
    /// <summary>
    /// Shared by every method; entities loaded without AsNoTracking are tracked here and written by
    /// the next SaveChangesAsync.
    /// </summary>
    private readonly GarroraDbContext _db;
    /// <summary>
    /// Receives the LEAD_ASSIGNED and LEAD_CONVERTED alerts with their text tokens.
    /// </summary>
    private readonly IAlertService _alertService;

    public MarketingChannelService(GarroraDbContext db, IAlertService alertService)
    {
        _db = db;
        _alertService = alertService;
    }

    #region 2. Leads Directory

    /// <summary>
    /// Filters are combined with AND; the total is counted before sorting and paging, and the page
    /// is projected straight into list DTOs.
    /// </summary>
    public async Task<PagedResultDto<LeadListItemDto>> GetLeadsPagedAsync(LeadFilterDto filter)
    {
        var query = _db.Leads
            .AsNoTracking()
            .Include(l => l.PartnerOrg)
            .Include(l => l.AssignedSalesRep)
            .Include(l => l.FollowUps)
            .AsQueryable();

        // 1. Apply filters
        if (filter.PartnerOrgId.HasValue && filter.PartnerOrgId.Value != Guid.Empty)
        {
            // A null or empty Guid leaves this filter off; the sales rep filter below follows the
            // same rule.
            query = query.Where(l => l.PartnerOrgId == filter.PartnerOrgId.Value);
        }

        if (filter.AssignedSalesRepId.HasValue && filter.AssignedSalesRepId.Value != Guid.Empty)
        {
            query = query.Where(l => l.AssignedSalesRepId == filter.AssignedSalesRepId.Value);
        }

        // A blank value or "ALL" means no status filter; otherwise the match is an exact string
        // comparison, and lead source works the same way.
        if (!string.IsNullOrWhiteSpace(filter.Status) && filter.Status != "ALL")
        {
            query = query.Where(l => l.Status == filter.Status);
        }

        if (!string.IsNullOrWhiteSpace(filter.LeadSource) && filter.LeadSource != "ALL")
        {
            query = query.Where(l => l.LeadSource == filter.LeadSource);
        }

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // The term is trimmed and lowercased and matched as a substring of the lowercased
            // name, organization and email, so " Acme " finds "ACME Ltd". The phone number is
            // compared without lowercasing.
            var s = filter.Search.Trim().ToLower();
            query = query.Where(l =>
                l.ContactName.ToLower().Contains(s) ||
                l.OrganizationName.ToLower().Contains(s) ||
                l.Email.ToLower().Contains(s) ||
                l.PhoneNumber.Contains(s));
        }

        // Counted after filtering but before Skip/Take, so this is the total number of matching
        // rows across all pages.
        var totalCount = await query.CountAsync();

        // 2. Apply sorting
        query = filter.SortBy switch
        {
            "ContactName" => filter.SortDescending ? query.OrderByDescending(l => l.ContactName) : query.OrderBy(l => l.ContactName),
            "OrganizationName" => filter.SortDescending ? query.OrderByDescending(l => l.OrganizationName) : query.OrderBy(l => l.OrganizationName),
            "Status" => filter.SortDescending ? query.OrderByDescending(l => l.Status) : query.OrderBy(l => l.Status),
            _ => filter.SortDescending ? query.OrderByDescending(l => l.CreatedAt) : query.OrderBy(l => l.CreatedAt)
        };

        // 3. Paging
        var page = Math.Max(1, filter.Page);
        // Page is at least 1 and size is held to 5..100, so PageSize 0 becomes 5 and 500 becomes
        // 100; page 3 with size 20 skips 40 rows. An unrecognized SortBy value above falls back to
        // CreatedAt.
        var pageSize = Math.Clamp(filter.PageSize, 5, 100);

        // The next follow-up is the earliest dated follow-up that is not completed. The overdue
        // flag is true if any such date is earlier than the current UTC time.
        var items = await query
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(l => new LeadListItemDto(
                l.Id,
                l.ContactName,
                l.OrganizationName,
                l.Email,
                l.PhoneNumber,
                l.LeadSource,
                l.Status,
                l.PartnerOrg != null ? l.PartnerOrg.LegalName : null,
                l.AssignedSalesRep != null ? l.AssignedSalesRep.FullName : null,
                l.FollowUps
                    .Where(f => !f.IsCompleted && f.NextFollowUpDate.HasValue)
                    .OrderBy(f => f.NextFollowUpDate)
                    .Select(f => f.NextFollowUpDate)
                    .FirstOrDefault(),
                l.FollowUps.Any(f => !f.IsCompleted && f.NextFollowUpDate.HasValue && f.NextFollowUpDate.Value < DateTime.UtcNow),
                l.CreatedAt
            ))
            .ToListAsync();

        // Returns the adjusted page and page size, not the raw values from the filter.
        return new PagedResultDto<LeadListItemDto>(items, totalCount, page, pageSize);
    }

    /// <summary>
    /// Returns null when no lead has this id. Related data is loaded in one query and then shaped
    /// in memory.
    /// </summary>
    public async Task<LeadDetailDto?> GetLeadDetailAsync(Guid leadId)
    {
        var lead = await _db.Leads
            .AsNoTracking()
            .Include(l => l.PartnerOrg)
            .Include(l => l.AssignedSalesRep)
            .Include(l => l.ConvertedToOrganization)
            .Include(l => l.FollowUps).ThenInclude(f => f.User)
            .Include(l => l.Opportunities).ThenInclude(o => o.Plan)
            .FirstOrDefaultAsync(l => l.Id == leadId);

        if (lead == null) return null;

        // Follow-ups are listed with the most recent interaction first. The overdue flag uses the
        // same rule as the list view and is evaluated at call time.
        var followUpsDto = lead.FollowUps.OrderByDescending(f => f.InteractionAt).Select(f => new LeadFollowUpDto(
            f.Id,
            f.LeadId,
            lead.ContactName,
            lead.OrganizationName,
            f.UserId,
            f.User.FullName,
            f.InteractionNotes,
            f.InteractionAt,
            f.NextFollowUpDate,
            f.IsCompleted,
            !f.IsCompleted && f.NextFollowUpDate.HasValue && f.NextFollowUpDate.Value < DateTime.UtcNow,
            f.CreatedAt
        )).ToList();

        // Opportunities keep their load order. Partner and sales rep names come from the lead
        // rather than from each opportunity.
        var opportunitiesDto = lead.Opportunities.Select(o => new OpportunityListItemDto(
            o.Id,
            o.LeadId,
            o.Title,
            lead.ContactName,
            lead.OrganizationName,
            o.Stage,
            o.EstimatedValueInr,
            o.Plan?.PlanName,
            lead.PartnerOrg?.LegalName,
            lead.AssignedSalesRep?.FullName,
            o.ExpectedCloseDate,
            o.ClosedAt
        )).ToList();

        return new LeadDetailDto(
            lead.Id,
            lead.ContactName,
            lead.OrganizationName,
            lead.Email,
            lead.PhoneNumber,
            lead.LeadSource,
            lead.Status,
            lead.Notes,
            lead.PartnerOrgId,
            lead.PartnerOrg?.LegalName,
            lead.AssignedSalesRepId,
            lead.AssignedSalesRep?.FullName,
            lead.ConvertedToOrganizationId,
            lead.ConvertedToOrganization?.LegalName,
            lead.ConvertedAt,
            lead.CreatedAt,
            lead.UpdatedAt,
            followUpsDto,
            opportunitiesDto
        );
    }

    /// <summary>
    /// A non-empty Id updates the tracked lead and throws if it is missing; otherwise a new lead is
    /// created. Text fields are trimmed in both cases.
    /// </summary>
    public async Task<LeadDetailDto> SaveLeadAsync(SaveLeadRequest request)
    {
        Lead lead;
        if (request.Id.HasValue && request.Id.Value != Guid.Empty)
        {
            lead = await _db.Leads.FirstOrDefaultAsync(l => l.Id == request.Id.Value)
                ?? throw new InvalidOperationException("Lead not found.");

            lead.ContactName = request.ContactName.Trim();
            lead.OrganizationName = request.OrganizationName.Trim();
            lead.Email = request.Email.Trim();
            lead.PhoneNumber = request.PhoneNumber.Trim();
            lead.LeadSource = request.LeadSource;
            lead.Status = request.Status;
            lead.Notes = request.Notes;
            lead.PartnerOrgId = request.PartnerOrgId;
            lead.AssignedSalesRepId = request.AssignedSalesRepId;
            // On update, Status is copied as given, even when blank. Only new leads default a
            // blank status to "NEW".
            lead.UpdatedAt = DateTime.UtcNow;
        }
        else
        {
            lead = new Lead
            {
                Id = Guid.NewGuid(),
                ContactName = request.ContactName.Trim(),
                OrganizationName = request.OrganizationName.Trim(),
                Email = request.Email.Trim(),
                PhoneNumber = request.PhoneNumber.Trim(),
                LeadSource = request.LeadSource,
                Status = string.IsNullOrWhiteSpace(request.Status) ? "NEW" : request.Status,
                Notes = request.Notes,
                PartnerOrgId = request.PartnerOrgId,
                AssignedSalesRepId = request.AssignedSalesRepId,
                CreatedAt = DateTime.UtcNow
            };
            // Only staged here; the row is written by the SaveChangesAsync below.
            await _db.Leads.AddAsync(lead);

            // Raise alert if assigned to a sales rep
            if (lead.AssignedSalesRepId.HasValue)
            {
                // These tokens fill the alert text. The alert fires only when a new lead has a
                // rep; changing the rep on an existing lead raises nothing.
                var tokens = new Dictionary<string, string>
                {
                    { "LeadName", lead.ContactName },
                    { "Company", lead.OrganizationName },
                    { "Phone", lead.PhoneNumber }
                };
                // Called before SaveChangesAsync, so the alert exists before the lead row is
                // committed.
                await _alertService.RaiseAlertAsync("LEAD_ASSIGNED", lead.PartnerOrgId, lead.AssignedSalesRepId.Value, tokens);
            }
        }

        // One save commits either the update or the insert.
        await _db.SaveChangesAsync();
        // Reloads through GetLeadDetailAsync so the result includes partner and rep names. The
        // lead was just saved, so a null result is not expected.
        return (await GetLeadDetailAsync(lead.Id))!;
    }

    /// <summary>
    /// Returns false when the lead is missing. The new status is stored as passed, without checking
    /// it here.
    /// </summary>
    public async Task<bool> UpdateLeadStatusAsync(Guid leadId, string newStatus)
    {
        var lead = await _db.Leads.FirstOrDefaultAsync(l => l.Id == leadId);
        if (lead == null) return false;

        lead.Status = newStatus;
        lead.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Picks or creates the customer organization, links the dealer, marks the lead converted and
    /// optionally adds a WON opportunity, all in one save; the alert follows.
    /// </summary>
    public async Task<ConvertLeadResultDto> ConvertLeadAsync(ConvertLeadRequest request, Guid userId)
    {
        var lead = await _db.Leads.FirstOrDefaultAsync(l => l.Id == request.LeadId)
            ?? throw new InvalidOperationException("Lead not found.");

        Organization customerOrg;
        // An explicitly chosen organization must exist, otherwise the conversion throws before
        // anything is staged.
        if (request.ExistingOrgId.HasValue && request.ExistingOrgId.Value != Guid.Empty)
        {
            customerOrg = await _db.Organizations.FirstOrDefaultAsync(o => o.Id == request.ExistingOrgId.Value)
                ?? throw new InvalidOperationException("Selected organization not found.");
        }
        else
        {
            // Create a new CORPORATE_CLIENT organization
            var orgName = string.IsNullOrWhiteSpace(request.NewOrgLegalName) ? lead.OrganizationName : request.NewOrgLegalName.Trim();
            // The name comes from the request or else from the lead. A case-insensitive legal-name
            // match reuses an existing organization, so "acme ltd" reuses "ACME Ltd" and the PAN
            // and GSTIN in the request are then not applied.
            var existing = await _db.Organizations.FirstOrDefaultAsync(o => o.LegalName.ToLower() == orgName.ToLower());
            customerOrg = existing ?? new Organization
            {
                Id = Guid.NewGuid(),
                OrgTypeCode = "CORPORATE_CLIENT",
                LegalName = orgName,
                TradeName = orgName,
                PanNumber = request.PanNumber?.Trim().ToUpperInvariant(),
                Gstin = request.Gstin?.Trim().ToUpperInvariant(),
                IsActive = true,
                CreatedAt = DateTime.UtcNow
            };

            // A new organization gets its Id up front, so the relationship and the lead can
            // reference it before it is saved.
            if (existing == null)
            {
                await _db.Organizations.AddAsync(customerOrg);
            }
        }

        // Record the acquisition relationship if a dealer originated it
        if (lead.PartnerOrgId.HasValue)
        {
            // Prevents a duplicate DEALER_ACQUIRED_CLIENT link for the same dealer and customer
            // pair. For a newly created organization nothing is found, so a link is always added.
            var alreadyRelated = await _db.OrganizationRelationships
                .AnyAsync(r => r.FromOrganizationId == lead.PartnerOrgId.Value && 
                               r.ToOrganizationId == customerOrg.Id &&
                               r.RelationshipType == "DEALER_ACQUIRED_CLIENT");
            if (!alreadyRelated)
            {
                await _db.OrganizationRelationships.AddAsync(new OrganizationRelationship
                {
                    Id = Guid.NewGuid(),
                    FromOrganizationId = lead.PartnerOrgId.Value,
                    ToOrganizationId = customerOrg.Id,
                    RelationshipType = "DEALER_ACQUIRED_CLIENT",
                    Status = "ACTIVE",
                    StartDate = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow
                });
            }
        }

        // Update original Lead
        lead.Status = "CONVERTED";
        // The lead keeps its row and records which organization it became and when.
        lead.ConvertedToOrganizationId = customerOrg.Id;
        lead.ConvertedAt = DateTime.UtcNow;
        lead.UpdatedAt = DateTime.UtcNow;

        // Optionally create an initial won opportunity
        Opportunity? opp = null;
        // If a plan id is given but no plan matches, the conversion still succeeds without an
        // opportunity.
        if (request.PlanId.HasValue)
        {
            var plan = await _db.SubscriptionPlans.FirstOrDefaultAsync(p => p.Id == request.PlanId.Value);
            if (plan != null)
            {
                // A null BillingCycle counts as annual. Any other value except "ANNUAL" (ignoring
                // case) uses the monthly price, so "annual" gives AnnualPriceInr and "QUARTERLY"
                // gives MonthlyPriceInr.
                var isAnnual = (request.BillingCycle ?? "ANNUAL").Equals("ANNUAL", StringComparison.OrdinalIgnoreCase);
                var finalAmount = isAnnual ? plan.AnnualPriceInr : plan.MonthlyPriceInr;
                opp = new Opportunity
                {
                    Id = Guid.NewGuid(),
                    LeadId = lead.Id,
                    PartnerOrgId = lead.PartnerOrgId,
                    AssignedSalesRepId = lead.AssignedSalesRepId,
                    PlanId = plan.Id,
                    Title = string.IsNullOrWhiteSpace(request.InitialOpportunityTitle) ? $"Conversion — {plan.PlanName} ({customerOrg.LegalName})" : request.InitialOpportunityTitle,
                    EstimatedValueInr = finalAmount,
                    Stage = "WON",
                    ExpectedCloseDate = DateTime.UtcNow,
                    ClosedAt = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow
                };
                // The opportunity is recorded as already won, with close dates set to now and its
                // value taken from the plan price.
                await _db.Opportunities.AddAsync(opp);
            }
        }

        // Commits the organization, relationship, lead changes and opportunity together. The alert
        // that follows runs only after this commit.
        await _db.SaveChangesAsync();

        // Alert
        await _alertService.RaiseAlertAsync("LEAD_CONVERTED", lead.PartnerOrgId, lead.AssignedSalesRepId, new Dictionary<string, string>
        {
            { "ContactName", lead.ContactName },
            { "CustomerName", customerOrg.LegalName },
            { "ConversionDate", DateTime.UtcNow.ToString("dd MMM yyyy") }
        });

        // Success is reported as true. The opportunity id is null when no plan produced one, and
        // the last field is always null here.
        return new ConvertLeadResultDto(
            true,
            "Lead successfully converted to Customer Organization!",
            customerOrg.Id,
            opp?.Id,
            null
        );
    }

    #endregion
}
