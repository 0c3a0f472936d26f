/*
 * Backs the platform administrator screens. Every public method first checks that the caller holds
 * the PLATFORM_ADMIN role, then reads or changes data through the shared database context or the
 * gateway settings service. Read methods build an untracked query, narrow it by whichever optional
 * filter fields are set, count the matches, and then sort, page and project the rows into list
 * DTOs. Write methods load a tracked entity, set its fields and timestamps, and save once.
 * Provider methods map the single gateway settings object to one DTO per channel, exposing only
 * whether a secret exists, and write a secret back only when a new one is supplied.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Organizations;
using GARRORA.Services.Alerts;

namespace GARRORA.Services.Admin;

public class PlatformAdminService : IPlatformAdminService
{
    /// <summary>
    /// Shared by every query and save in one instance of the service. Its operations are awaited
    /// one after another because a single context does not support concurrent operations.
    /// </summary>
    private readonly GarroraDbContext _db;
    /// <summary>
    /// Used in this service only for the role check.
    /// </summary>
    private readonly IOrganizationContextService _orgContext;
    /// <summary>
    /// Source of the one settings object behind the email, SMS and WhatsApp provider pages; each
    /// save writes that whole object back.
    /// </summary>
    private readonly IGatewayConfigService _gatewayConfig;

    public PlatformAdminService(GarroraDbContext db, IOrganizationContextService orgContext, IGatewayConfigService gatewayConfig)
    {
        _db = db;
        _orgContext = orgContext;
        _gatewayConfig = gatewayConfig;
    }

    /// <summary>
    /// Called at the top of every public method before any query runs, so a caller without the role
    /// gets UnauthorizedAccessException and nothing is read or written.
    /// </summary>
    private void EnsurePlatformAdmin()
    {
        if (!_orgContext.HasRole("PLATFORM_ADMIN"))
        {
            throw new UnauthorizedAccessException("Access denied. Platform Administrator privileges are strictly required.");
        }
    }

    /// <summary>
    /// Builds the dashboard from separate count and sum queries, each a database round trip,
    /// awaited in turn.
    /// </summary>
    public async Task<AdminDashboardStatsDto> GetDashboardStatsAsync()
    {
        EnsurePlatformAdmin();

        var totalOrgs = await _db.Organizations.CountAsync();
        var activeOrgs = await _db.Organizations.CountAsync(o => o.IsActive);
        var totalUsers = await _db.Users.CountAsync();
        var activeUsers = await _db.Users.CountAsync(u => u.IsActive);
        
        var activeSubs = await _db.OrganizationSubscriptions.CountAsync(s => s.Status == "ACTIVE" && s.EndDate >= DateTime.UtcNow);
        // This filter is the exact negation of the one above, so the two counts split the
        // subscription rows between them. For example, an ACTIVE row whose EndDate has passed
        // counts as expired, and so does a non-ACTIVE row whose EndDate is still in the future.
        var expiredSubs = await _db.OrganizationSubscriptions.CountAsync(s => s.Status != "ACTIVE" || s.EndDate < DateTime.UtcNow);

        // Revenue sums PaidAmountInr over PAID invoices only; amounts on invoices in any other
        // status are left out.
        var totalRevenue = await _db.Invoices.Where(i => i.Status == "PAID").SumAsync(i => i.PaidAmountInr);

        var activePartners = await _db.PartnerProfiles.CountAsync(p => p.IsActive);
        // Any lead status other than CONVERTED and LOST counts as open, including statuses not
        // named here.
        var openLeads = await _db.Leads.CountAsync(l => l.Status != "CONVERTED" && l.Status != "LOST");
        var activeJobs = await _db.ComplianceJobs.CountAsync(j => j.Status == "IN_PROGRESS" || j.Status == "PENDING");

        // The cutoff is computed once so both 24-hour counts share the same window start.
        var since24h = DateTime.UtcNow.AddHours(-24);
        var auditCount24h = await _db.EntityAuditLogs.CountAsync(a => a.CreatedAt >= since24h);
        var securityEventCount24h = await _db.SecurityEventLogs.CountAsync(s => s.CreatedAt >= since24h);

        return new AdminDashboardStatsDto(
            totalOrgs,
            activeOrgs,
            totalUsers,
            activeUsers,
            activeSubs,
            expiredSubs,
            totalRevenue,
            activePartners,
            openLeads,
            activeJobs,
            auditCount24h,
            securityEventCount24h
        );
    }

    // =========================================================================
    // AUDIT LOGS & COMPLIANCE
    // =========================================================================
    public async Task<PagedResultDto<AuditLogListItemDto>> GetAuditLogsPagedAsync(AuditFilterDto filter)
    {
        EnsurePlatformAdmin();

        // The filters below are combined with AND, and each applies only when its field is set, so
        // an empty filter matches every audit row.
        var query = _db.EntityAuditLogs
            .Include(a => a.Organization)
            .Include(a => a.User)
            .AsNoTracking()
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // The term is trimmed and lowercased, and each column is lowercased inside the query,
            // which gives a case-insensitive substring match; for example, "  Invoice " matches an
            // EntityName of "SalesInvoice".
            var term = filter.Search.Trim().ToLower();
            query = query.Where(a => 
                a.EntityName.ToLower().Contains(term) ||
                a.EntityId.ToLower().Contains(term) ||
                (a.User != null && a.User.FullName.ToLower().Contains(term)) ||
                (a.Organization != null && a.Organization.LegalName.ToLower().Contains(term)));
        }

        if (!string.IsNullOrWhiteSpace(filter.EntityName))
        {
            query = query.Where(a => a.EntityName == filter.EntityName);
        }

        if (!string.IsNullOrWhiteSpace(filter.ActionType))
        {
            query = query.Where(a => a.ActionType == filter.ActionType);
        }

        if (filter.OrganizationId.HasValue)
        {
            query = query.Where(a => a.OrganizationId == filter.OrganizationId.Value);
        }

        if (filter.UserId.HasValue)
        {
            query = query.Where(a => a.UserId == filter.UserId.Value);
        }

        if (!string.IsNullOrWhiteSpace(filter.SourceType))
        {
            query = query.Where(a => a.SourceType == filter.SourceType);
        }

        if (filter.FromDate.HasValue)
        {
            // Both date bounds are inclusive, so a row created exactly at FromDate or ToDate is
            // kept.
            query = query.Where(a => a.CreatedAt >= filter.FromDate.Value);
        }

        if (filter.ToDate.HasValue)
        {
            query = query.Where(a => a.CreatedAt <= filter.ToDate.Value);
        }

        // The count runs after filtering but before ordering and paging, so the total covers the
        // whole filtered set rather than the returned page.
        var totalCount = await query.CountAsync();

        // SortBy is matched case-insensitively. A null or unrecognised value falls back to
        // CreatedAt, and SortDescending applies to whichever key is picked.
        query = filter.SortBy?.ToLowerInvariant() switch
        {
            "entityname" => filter.SortDescending ? query.OrderByDescending(a => a.EntityName) : query.OrderBy(a => a.EntityName),
            "actiontype" => filter.SortDescending ? query.OrderByDescending(a => a.ActionType) : query.OrderBy(a => a.ActionType),
            _ => filter.SortDescending ? query.OrderByDescending(a => a.CreatedAt) : query.OrderBy(a => a.CreatedAt)
        };

        var logs = await query
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .Select(a => new AuditLogListItemDto(
                a.Id,
                a.OrganizationId,
                a.Organization != null ? a.Organization.LegalName : "Platform Global",
                a.UserId,
                a.User != null ? a.User.FullName : "System / Automated",
                a.User != null ? a.User.Email : null,
                a.EntityName,
                a.EntityId,
                a.ActionType,
                a.ChangedFieldsJson,
                a.OldValuesJson,
                a.NewValuesJson,
                a.SourceType,
                a.IpAddress,
                a.CorrelationId,
                a.CreatedAt
            ))
            .ToListAsync();

        return new PagedResultDto<AuditLogListItemDto>(logs, totalCount, filter.Page, filter.PageSize);
    }

    // =========================================================================
    // ORGANIZATIONS MANAGEMENT
    // =========================================================================
    public async Task<PagedResultDto<AdminOrgListItemDto>> GetOrganizationsPagedAsync(AdminOrgFilterDto filter)
    {
        EnsurePlatformAdmin();

        // Memberships are loaded with each organization so the member count below can be read from
        // the loaded collection.
        var query = _db.Organizations
            .Include(o => o.OrganizationType)
            .Include(o => o.Memberships)
            .AsNoTracking()
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            var term = filter.Search.Trim().ToLower();
            query = query.Where(o => 
                o.LegalName.ToLower().Contains(term) || 
                (o.TradeName != null && o.TradeName.ToLower().Contains(term)) || 
                (o.PanNumber != null && o.PanNumber.ToLower().Contains(term)) ||
                (o.Gstin != null && o.Gstin.ToLower().Contains(term)));
        }

        if (!string.IsNullOrWhiteSpace(filter.OrgTypeCode))
        {
            query = query.Where(o => o.OrgTypeCode == filter.OrgTypeCode);
        }

        if (filter.IsActive.HasValue)
        {
            query = query.Where(o => o.IsActive == filter.IsActive.Value);
        }

        var totalCount = await query.CountAsync();

        // With no recognised SortBy, organizations are ordered by LegalName.
        query = filter.SortBy?.ToLowerInvariant() switch
        {
            "orgtypecode" => filter.SortDescending ? query.OrderByDescending(o => o.OrgTypeCode) : query.OrderBy(o => o.OrgTypeCode),
            "createdat" => filter.SortDescending ? query.OrderByDescending(o => o.CreatedAt) : query.OrderBy(o => o.CreatedAt),
            _ => filter.SortDescending ? query.OrderByDescending(o => o.LegalName) : query.OrderBy(o => o.LegalName)
        };

        var orgs = await query
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToListAsync();

        // Subscriptions for the whole page are fetched in one second query keyed on the page's
        // organization ids, instead of one query per organization.
        var orgIds = orgs.Select(o => o.Id).ToList();
        var subs = await _db.OrganizationSubscriptions
            .Include(s => s.Plan)
            .Where(s => orgIds.Contains(s.OrganizationId))
            .ToListAsync();

        var items = orgs.Select(o =>
        {
            // The latest subscription is the one with the greatest EndDate; of two subscriptions,
            // the one ending later wins. An organization with none gets a null status and plan
            // name.
            var latestSub = subs.Where(s => s.OrganizationId == o.Id).OrderByDescending(s => s.EndDate).FirstOrDefault();
            return new AdminOrgListItemDto(
                o.Id,
                o.LegalName,
                o.TradeName,
                o.OrgTypeCode,
                o.OrganizationType?.Name ?? o.OrgTypeCode,
                o.PanNumber,
                o.Gstin,
                o.IsActive,
                o.Memberships.Count,
                latestSub?.Status,
                latestSub?.Plan?.PlanName,
                o.CreatedAt
            );
        }).ToList();

        return new PagedResultDto<AdminOrgListItemDto>(items, totalCount, filter.Page, filter.PageSize);
    }

    /// <summary>
    /// Returns one organization in the same shape as a list row, or null when the id does not
    /// exist. The latest subscription is chosen by the same EndDate rule, but in a database query.
    /// </summary>
    public async Task<AdminOrgListItemDto?> GetOrganizationDetailAsync(Guid id)
    {
        EnsurePlatformAdmin();

        var o = await _db.Organizations
            .Include(o => o.OrganizationType)
            .Include(o => o.Memberships)
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.Id == id);

        if (o == null) return null;

        var latestSub = await _db.OrganizationSubscriptions
            .Include(s => s.Plan)
            .Where(s => s.OrganizationId == o.Id)
            .OrderByDescending(s => s.EndDate)
            .FirstOrDefaultAsync();

        return new AdminOrgListItemDto(
            o.Id,
            o.LegalName,
            o.TradeName,
            o.OrgTypeCode,
            o.OrganizationType?.Name ?? o.OrgTypeCode,
            o.PanNumber,
            o.Gstin,
            o.IsActive,
            o.Memberships.Count,
            latestSub?.Status,
            latestSub?.Plan?.PlanName,
            o.CreatedAt
        );
    }

    /// <summary>
    /// Returns false when no organization has the id. Otherwise it sets the flag and UpdatedAt,
    /// even when the flag already had that value.
    /// </summary>
    public async Task<bool> ToggleOrganizationStatusAsync(Guid id, bool isActive)
    {
        EnsurePlatformAdmin();

        // FindAsync checks entities the context already tracks before it queries the database.
        var org = await _db.Organizations.FindAsync(id);
        if (org == null) return false;

        org.IsActive = isActive;
        org.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync();
        return true;
    }

    public async Task<Guid> SaveOrganizationAsync(SaveOrganizationRequest request)
    {
        EnsurePlatformAdmin();

        // A null or empty Guid id means create; any other id means update.
        if (request.Id.HasValue && request.Id.Value != Guid.Empty)
        {
            var org = await _db.Organizations.FindAsync(request.Id.Value);
            // Unlike the other save methods here, an update for a missing organization throws
            // instead of returning false.
            if (org == null) throw new InvalidOperationException("Organization not found.");

            org.LegalName = request.LegalName;
            org.TradeName = request.TradeName;
            org.OrgTypeCode = request.OrgTypeCode;
            org.PanNumber = request.PanNumber;
            org.Gstin = request.Gstin;
            org.CinLlpin = request.CinLlpin;
            org.IsActive = request.IsActive;
            org.UpdatedAt = DateTime.UtcNow;

            await _db.SaveChangesAsync();
            return org.Id;
        }
        else
        {
            // A new organization gets a fresh Guid and CreatedAt here; UpdatedAt stays unset until
            // its first update.
            var org = new Organization
            {
                Id = Guid.NewGuid(),
                LegalName = request.LegalName,
                TradeName = request.TradeName,
                OrgTypeCode = request.OrgTypeCode,
                PanNumber = request.PanNumber,
                Gstin = request.Gstin,
                CinLlpin = request.CinLlpin,
                IsActive = request.IsActive,
                CreatedAt = DateTime.UtcNow
            };

            await _db.Organizations.AddAsync(org);
            await _db.SaveChangesAsync();
            return org.Id;
        }
    }

    // =========================================================================
    // USERS & IDENTITIES
    // =========================================================================
    public async Task<PagedResultDto<AdminUserListItemDto>> GetUsersPagedAsync(AdminUserFilterDto filter)
    {
        EnsurePlatformAdmin();

        // The two Include paths through Memberships load each membership's organization and its
        // roles with their Role, all of which the projection below reads.
        var query = _db.Users
            .Include(u => u.Credential)
            .Include(u => u.Memberships)
                .ThenInclude(m => m.Organization)
            .Include(u => u.Memberships)
                .ThenInclude(m => m.MembershipRoles)
                    .ThenInclude(mr => mr.Role)
            .AsNoTracking()
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            var term = filter.Search.Trim().ToLower();
            // The phone number is compared without lowercasing, so the lowercased term matches
            // digits as they are.
            query = query.Where(u => 
                u.FullName.ToLower().Contains(term) || 
                u.Email.ToLower().Contains(term) || 
                (u.PhoneNumber != null && u.PhoneNumber.Contains(term)));
        }

        if (filter.OrganizationId.HasValue)
        {
            // Matches users with at least one membership in the given organization; a user is
            // still returned only once.
            query = query.Where(u => u.Memberships.Any(m => m.OrganizationId == filter.OrganizationId.Value));
        }

        if (!string.IsNullOrWhiteSpace(filter.RoleCode))
        {
            // The role filter matches a role code on any of the user's memberships, not only the
            // membership in the organization filter.
            query = query.Where(u => u.Memberships.Any(m => m.MembershipRoles.Any(mr => mr.Role.RoleCode == filter.RoleCode)));
        }

        if (filter.IsActive.HasValue)
        {
            query = query.Where(u => u.IsActive == filter.IsActive.Value);
        }

        var totalCount = await query.CountAsync();

        query = filter.SortBy?.ToLowerInvariant() switch
        {
            "email" => filter.SortDescending ? query.OrderByDescending(u => u.Email) : query.OrderBy(u => u.Email),
            "createdat" => filter.SortDescending ? query.OrderByDescending(u => u.CreatedAt) : query.OrderBy(u => u.CreatedAt),
            _ => filter.SortDescending ? query.OrderByDescending(u => u.FullName) : query.OrderBy(u => u.FullName)
        };

        var users = await query
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .Select(u => new AdminUserListItemDto(
                u.Id,
                u.FullName,
                u.Email,
                u.PhoneNumber,
                u.IsActive,
                u.Credential != null && u.Credential.LockoutEndAt.HasValue && u.Credential.LockoutEndAt.Value > DateTime.UtcNow,
                u.Credential != null ? u.Credential.LockoutEndAt : null,
                u.Memberships.Count,
                u.Memberships.Where(m => m.IsPrimaryOrganization).Select(m => m.Organization.LegalName).FirstOrDefault() ?? 
                u.Memberships.Select(m => m.Organization.LegalName).FirstOrDefault() ?? "Unassigned",
                u.Memberships.SelectMany(m => m.MembershipRoles.Select(mr => mr.Role.RoleCode)).Distinct().ToList(),
                u.CreatedAt
            ))
            .ToListAsync();

        return new PagedResultDto<AdminUserListItemDto>(users, totalCount, filter.Page, filter.PageSize);
    }

    /// <summary>
    /// Returns false for an unknown user. Otherwise it sets the flag and UpdatedAt even when the
    /// flag is unchanged.
    /// </summary>
    public async Task<bool> ToggleUserStatusAsync(Guid userId, bool isActive)
    {
        EnsurePlatformAdmin();

        var user = await _db.Users.FindAsync(userId);
        if (user == null) return false;

        user.IsActive = isActive;
        user.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Returns false when the user has no credential row.
    /// </summary>
    public async Task<bool> UnlockUserAccountAsync(Guid userId)
    {
        EnsurePlatformAdmin();

        var credential = await _db.UserCredentials.FirstOrDefaultAsync(c => c.UserId == userId);
        if (credential == null) return false;
        // Sign-in writes the lockout straight to the database, so a copy this context already
        // tracks may be stale; without the reload a repeated unlock would save nothing.
        await _db.Entry(credential).ReloadAsync();

        // Clearing the lockout end and the failure count together lifts the lockout and restarts
        // failed-attempt counting from zero.
        credential.LockoutEndAt = null;
        credential.AccessFailedCount = 0;
        credential.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Only updates existing users: a request without an id, or with an unknown id, returns false
    /// and writes nothing. Email is not changed here.
    /// </summary>
    public async Task<bool> SaveUserAsync(SaveUserAdminRequest request)
    {
        EnsurePlatformAdmin();

        if (request.Id.HasValue && request.Id.Value != Guid.Empty)
        {
            var user = await _db.Users.FindAsync(request.Id.Value);
            if (user == null) return false;

            user.FullName = request.FullName;
            user.PhoneNumber = request.PhoneNumber;
            user.IsActive = request.IsActive;
            user.UpdatedAt = DateTime.UtcNow;

            await _db.SaveChangesAsync();
            return true;
        }
        
        return false;
    }

    // =========================================================================
    // SECURITY EVENTS
    // =========================================================================
    public async Task<PagedResultDto<SecurityEventListItemDto>> GetSecurityEventsPagedAsync(SecurityEventFilterDto filter)
    {
        EnsurePlatformAdmin();

        var query = _db.SecurityEventLogs
            .Include(s => s.User)
            .AsNoTracking()
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // The search is a case-insensitive substring match over event type, details and user
            // name, built the same way as the other list searches.
            var term = filter.Search.Trim().ToLower();
            query = query.Where(s => 
                s.EventType.ToLower().Contains(term) || 
                (s.Details != null && s.Details.ToLower().Contains(term)) ||
                (s.User != null && s.User.FullName.ToLower().Contains(term)));
        }

        if (!string.IsNullOrWhiteSpace(filter.EventType))
        {
            query = query.Where(s => s.EventType == filter.EventType);
        }

        if (filter.UserId.HasValue)
        {
            query = query.Where(s => s.UserId == filter.UserId.Value);
        }

        if (filter.FromDate.HasValue)
        {
            query = query.Where(s => s.CreatedAt >= filter.FromDate.Value);
        }

        if (filter.ToDate.HasValue)
        {
            query = query.Where(s => s.CreatedAt <= filter.ToDate.Value);
        }

        var totalCount = await query.CountAsync();

        // With no recognised SortBy, events are ordered by CreatedAt.
        query = filter.SortBy?.ToLowerInvariant() switch
        {
            "eventtype" => filter.SortDescending ? query.OrderByDescending(s => s.EventType) : query.OrderBy(s => s.EventType),
            _ => filter.SortDescending ? query.OrderByDescending(s => s.CreatedAt) : query.OrderBy(s => s.CreatedAt)
        };

        var events = await query
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .Select(s => new SecurityEventListItemDto(
                s.Id,
                s.UserId,
                s.User != null ? s.User.FullName : null,
                s.User != null ? s.User.Email : null,
                s.EventType,
                s.IpAddress,
                s.UserAgent,
                s.Details,
                s.CreatedAt
            ))
            .ToListAsync();

        return new PagedResultDto<SecurityEventListItemDto>(events, totalCount, filter.Page, filter.PageSize);
    }

    // =========================================================================
    // FINANCIAL YEARS & PERIODS CONTROLS
    // =========================================================================
    public async Task<List<FinancialYearAdminDto>> GetFinancialYearsAsync()
    {
        EnsurePlatformAdmin();

        // Lists every financial year, newest start first, with the number of its compliance
        // periods; the result is not paged.
        return await _db.FinancialYears
            .Include(f => f.CompliancePeriods)
            .AsNoTracking()
            .OrderByDescending(f => f.StartDate)
            .Select(f => new FinancialYearAdminDto(
                f.Id,
                f.Code,
                f.DisplayName,
                f.StartDate,
                f.EndDate,
                f.IsActive,
                f.IsClosed,
                f.ClosedAt,
                f.CompliancePeriods.Count
            ))
            .ToListAsync();
    }

    public async Task<bool> SaveFinancialYearAsync(SaveFinancialYearRequest request)
    {
        EnsurePlatformAdmin();

        // A null or empty Guid id creates a year; any other id updates one.
        if (request.Id.HasValue && request.Id.Value != Guid.Empty)
        {
            var fy = await _db.FinancialYears.FindAsync(request.Id.Value);
            if (fy == null) return false;

            // An update leaves Code, IsClosed and ClosedAt alone; Code is set only on create, and
            // the closed state changes only through the close and reopen methods.
            fy.DisplayName = request.DisplayName;
            // SpecifyKind labels the value as UTC without shifting it, so a midnight start stays
            // at midnight.
            fy.StartDate = DateTime.SpecifyKind(request.StartDate, DateTimeKind.Utc);
            fy.EndDate = DateTime.SpecifyKind(request.EndDate, DateTimeKind.Utc);
            fy.IsActive = request.IsActive;

            await _db.SaveChangesAsync();
            return true;
        }
        else
        {
            var fy = new FinancialYear
            {
                Id = Guid.NewGuid(),
                Code = request.Code,
                DisplayName = request.DisplayName,
                StartDate = DateTime.SpecifyKind(request.StartDate, DateTimeKind.Utc),
                EndDate = DateTime.SpecifyKind(request.EndDate, DateTimeKind.Utc),
                IsActive = request.IsActive,
                IsClosed = false
            };

            await _db.FinancialYears.AddAsync(fy);
            await _db.SaveChangesAsync();
            return true;
        }
    }

    public async Task<bool> CloseFinancialYearAsync(Guid id, Guid adminUserId)
    {
        EnsurePlatformAdmin();

        var fy = await _db.FinancialYears.FindAsync(id);
        // Returns false for an unknown id or for a year that is already closed, so closing it a
        // second time does not move ClosedAt.
        if (fy == null || fy.IsClosed) return false;

        fy.IsClosed = true;
        fy.ClosedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync();
        return true;
    }

    public async Task<bool> ReopenFinancialYearAsync(Guid id, Guid adminUserId, string justification)
    {
        EnsurePlatformAdmin();

        var fy = await _db.FinancialYears.FindAsync(id);
        // Only a closed year can be reopened, and reopening clears ClosedAt.
        if (fy == null || !fy.IsClosed) return false;

        fy.IsClosed = false;
        fy.ClosedAt = null;

        await _db.SaveChangesAsync();
        return true;
    }

    // =========================================================================
    // EMAIL, SMS & WHATSAPP PROVIDER CONFIGURATIONS
    // =========================================================================
    public async Task<EmailProviderConfigDto> GetEmailProviderConfigAsync()
    {
        EnsurePlatformAdmin();

        // The provider pages read and write the gateway settings the senders use (also edited on
        // /admin/alerts).
        var s = await _gatewayConfig.GetSettingsAsync();

        // The DTO carries no secret values; only the HasConfiguredSecret flag reflects them.
        return new EmailProviderConfigDto
        {
            ProviderName = s.EmailProvider,
            Host = s.SmtpHost,
            Port = s.SmtpPort,
            SenderName = s.FromDisplayName,
            SenderEmail = s.FromEmail,
            Username = s.SmtpUsername,
            EnableSsl = s.SmtpEnableSsl,
            HasConfiguredSecret = !string.IsNullOrEmpty(s.EmailProvider == "SENDGRID" ? s.SendGridApiKey : s.SmtpPassword)
        };
    }

    public async Task<bool> SaveEmailProviderConfigAsync(EmailProviderConfigDto config, string passwordSecret)
    {
        EnsurePlatformAdmin();

        var s = await _gatewayConfig.GetSettingsAsync();
        s.EmailProvider = config.ProviderName;
        s.SmtpHost = config.Host;
        s.SmtpPort = config.Port;
        s.FromDisplayName = config.SenderName;
        s.FromEmail = config.SenderEmail;
        s.SmtpUsername = config.Username;
        s.SmtpEnableSsl = config.EnableSsl;
        // A blank secret keeps the stored one (the page clears the field after saving).
        if (!string.IsNullOrEmpty(passwordSecret))
        {
            // The target field follows the provider being saved, so saving as SENDGRID with a new
            // secret sets the API key and leaves the SMTP password as it was.
            if (config.ProviderName == "SENDGRID") s.SendGridApiKey = passwordSecret;
            else s.SmtpPassword = passwordSecret;
        }

        // The whole settings object is written back, including fields these pages don't show.
        await _gatewayConfig.SaveSettingsAsync(s);
        return true;
    }

    public async Task<SmsProviderConfigDto> GetSmsProviderConfigAsync()
    {
        EnsurePlatformAdmin();

        var s = await _gatewayConfig.GetSettingsAsync();

        return new SmsProviderConfigDto
        {
            ProviderName = s.SmsProvider,
            SenderId = s.Msg91SenderId,
            DltEntityId = s.DltEntityId,
            HasConfiguredSecret = !string.IsNullOrEmpty(s.SmsProvider == "TWILIO" ? s.TwilioAuthToken : s.Msg91SmsAuthKey)
        };
    }

    public async Task<bool> SaveSmsProviderConfigAsync(SmsProviderConfigDto config, string apiKeySecret)
    {
        EnsurePlatformAdmin();

        var s = await _gatewayConfig.GetSettingsAsync();
        s.SmsProvider = config.ProviderName;
        s.Msg91SenderId = config.SenderId;
        s.DltEntityId = config.DltEntityId;
        if (!string.IsNullOrEmpty(apiKeySecret))
        {
            // As with email, the provider being saved decides which token field receives the new
            // secret.
            if (config.ProviderName == "TWILIO") s.TwilioAuthToken = apiKeySecret;
            else s.Msg91SmsAuthKey = apiKeySecret;
        }

        await _gatewayConfig.SaveSettingsAsync(s);
        return true;
    }

    public async Task<WhatsAppProviderConfigDto> GetWhatsAppProviderConfigAsync()
    {
        EnsurePlatformAdmin();

        // This page's META_CLOUD_API is the senders' META_DIRECT.
        var s = await _gatewayConfig.GetSettingsAsync();

        return new WhatsAppProviderConfigDto
        {
            ProviderName = s.WhatsAppProvider == "META_DIRECT" ? "META_CLOUD_API" : s.WhatsAppProvider,
            AccountPhoneNumber = s.MetaPhoneNumberId,
            BusinessAccountId = s.MetaWabaId,
            HasConfiguredSecret = !string.IsNullOrEmpty(s.MetaAccessToken)
        };
    }

    public async Task<bool> SaveWhatsAppProviderConfigAsync(WhatsAppProviderConfigDto config, string authTokenSecret)
    {
        EnsurePlatformAdmin();

        var s = await _gatewayConfig.GetSettingsAsync();
        // This reverses the mapping used on read, so saving META_CLOUD_API and loading again
        // returns META_CLOUD_API.
        s.WhatsAppProvider = config.ProviderName == "META_CLOUD_API" ? "META_DIRECT" : config.ProviderName;
        s.MetaPhoneNumberId = config.AccountPhoneNumber;
        s.MetaWabaId = config.BusinessAccountId;
        // One access token field serves whichever WhatsApp provider is chosen.
        if (!string.IsNullOrEmpty(authTokenSecret)) s.MetaAccessToken = authTokenSecret;

        await _gatewayConfig.SaveSettingsAsync(s);
        return true;
    }
}
