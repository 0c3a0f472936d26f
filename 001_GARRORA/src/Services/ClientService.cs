/*
 * Serves client organizations managed by a controlling organization. It lists clients with job and
 * task counts, loads one client's detail with its five latest jobs, and creates a client with its
 * profile, address, contact, managing relationship and optionally an admin user. Reads start from
 * OrganizationRelationships filtered by the caller's organization, unless the caller's id is one
 * of the fixed identifiers treated as platform root, which drops that filter. The list and detail
 * reads can fall back to the Organizations table when no relationship matches, and creation stages
 * every entity before one save on the shared context.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Authentication;
using System.Security.Cryptography;

namespace GARRORA.Services;

public class ClientService : IClientService
{
    private readonly GarroraDbContext _context;

    public ClientService(GarroraDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns summaries ordered by legal name; search and state are optional, and a blank state or
    /// "ALL" means no state filter. A client reached through two ACTIVE relationships in scope
    /// appears once per relationship.
    /// </summary>
    public async Task<List<ClientSummaryDto>> GetClientsAsync(Guid controllingOrgId, string search = null, string state = null)
    {
        // When true, the relationship and job queries below skip the controlling-organization
        // condition, so every ACTIVE relationship and every job of the listed clients is counted.
        bool isPlatformRoot = controllingOrgId == Guid.Empty || controllingOrgId == Guid.Parse("00000000-0000-0000-0000-000000000000") || controllingOrgId == Guid.Parse("d0172f50-d93f-4635-9ece-e09edc4b3657");

        // Only ACTIVE relationships count; each row is one relationship whose ToOrganization is
        // the client, with addresses and contacts loaded so the primary ones can be chosen in
        // memory.
        var clientsQuery = _context.OrganizationRelationships
            .Include(r => r.ToOrganization)
                .ThenInclude(o => o.Addresses)
            .Include(r => r.ToOrganization)
                .ThenInclude(o => o.Contacts)
            .Where(r => (isPlatformRoot || r.FromOrganizationId == controllingOrgId) && r.Status == "ACTIVE");

        if (!string.IsNullOrWhiteSpace(state) && state != "ALL")
        {
            // A client matches when any of its addresses, primary or not, has exactly this state
            // value; the state is not lowered or trimmed here.
            clientsQuery = clientsQuery.Where(r => r.ToOrganization.Addresses.Any(a => a.State == state));
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term is trimmed and lowered once, and each field is lowered in the query, so "
            // Acme " matches a legal name "ACME Traders". PAN and GSTIN are null-checked before
            // lowering, and a match on any contact's name, not only the primary one, also counts.
            var term = search.Trim().ToLower();
            clientsQuery = clientsQuery.Where(r =>
                r.ToOrganization.LegalName.ToLower().Contains(term) ||
                (r.ToOrganization.PanNumber != null && r.ToOrganization.PanNumber.ToLower().Contains(term)) ||
                (r.ToOrganization.Gstin != null && r.ToOrganization.Gstin.ToLower().Contains(term)) ||
                r.ToOrganization.Contacts.Any(c => c.ContactName.ToLower().Contains(term))
            );
        }

        // Both filters compose on the same query before this single execution, so state and search
        // must match together.
        var relationships = await clientsQuery.OrderBy(r => r.ToOrganization.LegalName).ToListAsync();
        var summaries = new List<ClientSummaryDto>();

        // The else branch below runs only when no relationship matched at all.
        if (relationships.Any())
        {
            // Job statistics are fetched in one grouped query for all listed clients rather than
            // one query per client.
            var clientIds = relationships.Select(r => r.ToOrganizationId).ToList();
            // ActiveJobs counts jobs whose status is neither FILED nor COMPLETED, so a client with
            // three jobs, one FILED, gets 2. PendingTasks counts every non-COMPLETED task under
            // every step of every job in the group, including jobs already filed. Outside platform
            // root, only jobs controlled by the caller are counted.
            var jobStats = await _context.ComplianceJobs
                .Where(j => clientIds.Contains(j.OwningOrganizationId) &&
                            (isPlatformRoot || j.ControllingOrganizationId == controllingOrgId))
                .GroupBy(j => j.OwningOrganizationId)
                .Select(g => new
                {
                    ClientId = g.Key,
                    ActiveJobs = g.Count(j => j.Status != "FILED" && j.Status != "COMPLETED"),
                    PendingTasks = g.SelectMany(j => j.Steps).SelectMany(s => s.Tasks).Count(t => t.Status != "COMPLETED")
                })
                .ToDictionaryAsync(x => x.ClientId, x => x);

            foreach (var rel in relationships)
            {
                var org = rel.ToOrganization;
                // Prefers the contact flagged primary, else the first loaded contact; with no
                // contacts it is null and the summary gets placeholder text.
                var primaryContact = org.Contacts.FirstOrDefault(c => c.IsPrimary) ?? org.Contacts.FirstOrDefault();
                var primaryAddr = org.Addresses.FirstOrDefault(a => a.IsPrimary) ?? org.Addresses.FirstOrDefault();

                // Clients with no jobs have no dictionary entry, so stat stays null and both
                // counts become 0.
                jobStats.TryGetValue(org.Id, out var stat);

                summaries.Add(new ClientSummaryDto(
                    org.Id,
                    org.LegalName,
                    org.TradeName,
                    org.PanNumber,
                    org.Gstin,
                    org.CinLlpin,
                    org.OrgTypeCode,
                    primaryContact?.ContactName ?? "Not specified",
                    primaryContact?.Email ?? "N/A",
                    primaryContact?.PhoneNumber ?? "N/A",
                    primaryAddr?.City ?? "N/A",
                    primaryAddr?.State ?? "N/A",
                    stat?.ActiveJobs ?? 0,
                    stat?.PendingTasks ?? 0,
                    org.IsActive,
                    rel.StartDate
                ));
            }
        }
        else if (isPlatformRoot && string.IsNullOrWhiteSpace(search) && (string.IsNullOrWhiteSpace(state) || state == "ALL"))
        {
            // Fallback: For the platform root with no relationships and no filters, list all active corporate clients in the directory
            var organizations = await _context.Organizations
                .Include(o => o.Addresses)
                .Include(o => o.Contacts)
                .Where(o => o.OrgTypeCode == "CORPORATE_CLIENT" && o.IsActive)
                .OrderBy(o => o.LegalName)
                .ToListAsync();

            // In this fallback both job counts are 0, and the date column carries the
            // organization's CreatedAt because there is no relationship StartDate.
            foreach (var org in organizations)
            {
                var primaryContact = org.Contacts.FirstOrDefault(c => c.IsPrimary) ?? org.Contacts.FirstOrDefault();
                var primaryAddr = org.Addresses.FirstOrDefault(a => a.IsPrimary) ?? org.Addresses.FirstOrDefault();

                summaries.Add(new ClientSummaryDto(
                    org.Id,
                    org.LegalName,
                    org.TradeName,
                    org.PanNumber,
                    org.Gstin,
                    org.CinLlpin,
                    org.OrgTypeCode,
                    primaryContact?.ContactName ?? "Not specified",
                    primaryContact?.Email ?? "N/A",
                    primaryContact?.PhoneNumber ?? "N/A",
                    primaryAddr?.City ?? "N/A",
                    primaryAddr?.State ?? "N/A",
                    0,
                    0,
                    org.IsActive,
                    org.CreatedAt
                ));
            }
        }

        // Empty when nothing matched and the fallback conditions were not all met.
        return summaries;
    }

    /// <summary>
    /// Returns null when the client cannot be reached for this caller. The relationship lookup
    /// takes the first relationship linking caller and client. The Organizations fallback is tried
    /// only for platform root, so other callers see only clients they have a relationship with.
    /// </summary>
    public async Task<ClientDetailDto?> GetClientDetailsAsync(Guid clientId, Guid controllingOrgId)
    {
        bool isPlatformRoot = controllingOrgId == Guid.Empty || controllingOrgId == Guid.Parse("00000000-0000-0000-0000-000000000000") || controllingOrgId == Guid.Parse("d0172f50-d93f-4635-9ece-e09edc4b3657");

        var rel = await _context.OrganizationRelationships
            .Include(r => r.ToOrganization)
                .ThenInclude(o => o.ClientProfile)
            .Include(r => r.ToOrganization)
                .ThenInclude(o => o.Addresses)
            .Include(r => r.ToOrganization)
                .ThenInclude(o => o.Contacts)
            .FirstOrDefaultAsync(r => (isPlatformRoot || r.FromOrganizationId == controllingOrgId) && r.ToOrganizationId == clientId);

        // Null when no relationship matched; org then comes from the fallback or stays null.
        var org = rel?.ToOrganization;
        if (org == null && isPlatformRoot)
        {
            org = await _context.Organizations
                .Include(o => o.ClientProfile)
                .Include(o => o.Addresses)
                .Include(o => o.Contacts)
                .FirstOrDefaultAsync(o => o.Id == clientId &&
                                          (isPlatformRoot || (o.OrgTypeCode == "CORPORATE_CLIENT" && o.IsActive)));
        }

        if (org == null) return null;

        var profile = org.ClientProfile;
        var primaryContact = org.Contacts.FirstOrDefault(c => c.IsPrimary) ?? org.Contacts.FirstOrDefault();
        var primaryAddr = org.Addresses.FirstOrDefault(a => a.IsPrimary) ?? org.Addresses.FirstOrDefault();

        // Loads only the five jobs with the latest due dates, with steps and tasks included so
        // completion counts can be computed in memory.
        var clientJobs = await _context.ComplianceJobs
            .Include(j => j.ComplianceDefinition)
            .Include(j => j.Period)
            .Include(j => j.FinancialYear)
            .Include(j => j.Steps)
                .ThenInclude(s => s.Tasks)
            .Where(j => j.OwningOrganizationId == clientId && (isPlatformRoot || j.ControllingOrganizationId == controllingOrgId))
            .OrderByDescending(j => j.DueDate)
            .Take(5)
            .ToListAsync();

        var jobDtos = clientJobs.Select(j =>
        {
            // Flattens tasks across all steps. For a job with two steps holding 3 and 2 tasks, 4
            // of them COMPLETED, the DTO gets a total of 5 and a completed count of 4.
            var tasks = j.Steps.SelectMany(s => s.Tasks).ToList();
            return new ComplianceJobDto(
                j.Id,
                org.LegalName,
                org.PanNumber ?? "N/A",
                j.ComplianceDefinition.Code,
                j.ComplianceDefinition.Title,
                j.Period.PeriodCode,
                j.DueDate,
                j.Status,
                tasks.Count,
                tasks.Count(t => t.Status == "COMPLETED"),
                "Staff Audit Team",
                j.FinancialYear.Code
            );
        }).ToList();

        // Missing profile flags default to false, and missing address or contact fields default to
        // empty strings, unlike the list view's "N/A" placeholders.
        return new ClientDetailDto(
            org.Id,
            org.LegalName,
            org.TradeName,
            org.PanNumber,
            org.Gstin,
            org.CinLlpin,
            org.DateOfIncorporation,
            org.OrgTypeCode,
            profile?.BusinessActivity,
            profile?.IndustrySector,
            profile?.AnnualTurnoverInr,
            profile?.HasPfRegistration ?? false,
            profile?.HasEsiRegistration ?? false,
            profile?.HasTdsApplicability ?? false,
            profile?.HasProfessionalTax ?? false,
            primaryAddr?.AddressLine1 ?? "",
            primaryAddr?.City ?? "",
            primaryAddr?.State ?? "",
            primaryAddr?.PostalCode ?? "",
            primaryContact?.ContactName ?? "",
            primaryContact?.Email ?? "",
            primaryContact?.PhoneNumber ?? "",
            jobDtos
        );
    }

    /// <summary>
    /// Returns the new organization's id after one save. Before the numbered steps, PanNumber,
    /// Gstin and CinLlpin are upper-cased. The incorporation date is relabelled as UTC by
    /// DateTime.SpecifyKind without shifting its clock value. The address is always a primary
    /// REGISTERED address in India, and the relationship starts ACTIVE from the current UTC time.
    /// </summary>
    public async Task<Guid> CreateClientAsync(Guid controllingOrgId, CreateClientDto dto)
    {
        // 1. Create Core Organization Profile
        var clientOrg = new Organization
        {
            LegalName = dto.LegalName,
            TradeName = dto.TradeName,
            PanNumber = dto.PanNumber?.ToUpper(),
            Gstin = dto.Gstin?.ToUpper(),
            CinLlpin = dto.CinLlpin?.ToUpper(),
            DateOfIncorporation = dto.DateOfIncorporation != null ? DateTime.SpecifyKind(dto.DateOfIncorporation.Value, DateTimeKind.Utc) : null,
            OrgTypeCode = dto.OrgTypeCode,
            IsActive = true
        };

        // 2. Create Taxation & Compliance Profile
        var profile = new ClientProfile
        {
            Organization = clientOrg,
            BusinessActivity = dto.BusinessActivity,
            IndustrySector = dto.IndustrySector,
            AnnualTurnoverInr = dto.AnnualTurnoverInr,
            HasPfRegistration = dto.HasPfRegistration,
            HasEsiRegistration = dto.HasEsiRegistration,
            HasTdsApplicability = dto.HasTdsApplicability,
            HasProfessionalTax = dto.HasProfessionalTax
        };

        // 3. Create Registered Address
        var address = new OrganizationAddress
        {
            Organization = clientOrg,
            AddressType = "REGISTERED",
            AddressLine1 = dto.AddressLine ?? "",
            City = dto.City,
            State = dto.State,
            PostalCode = dto.PostalCode,
            Country = "India",
            IsPrimary = true
        };

        // 4. Create Primary Contact
        var contact = new OrganizationContact
        {
            Organization = clientOrg,
            ContactName = dto.ContactName ?? "",
            Designation = "Authorized Signatory",
            Email = dto.ContactEmail,
            PhoneNumber = dto.ContactPhone,
            IsPrimary = true
        };

        // 5. Assign Managing Relationship to CA Firm
        var relationship = new OrganizationRelationship
        {
            FromOrganizationId = controllingOrgId,
            ToOrganization = clientOrg,
            RelationshipType = "CA_MANAGES_CLIENT",
            Status = "ACTIVE",
            StartDate = DateTime.UtcNow
        };

        // 6. The primary contact becomes the client's CLIENT_ADMIN user; the random password is
        //    replaced through the password-reset flow. An email that already has a user is skipped.
        var adminEmail = dto.ContactEmail?.Trim();
        // The existence check lowers both sides, so an email differing only in case counts as
        // taken. In that case no user is created, but the organization and its other records still
        // are.
        if (!string.IsNullOrEmpty(adminEmail) && !await _context.Users.AnyAsync(u => u.Email.ToLower() == adminEmail.ToLower()))
        {
            var user = new User { Email = adminEmail, FullName = dto.ContactName ?? dto.LegalName, PhoneNumber = dto.ContactPhone };
            // The initial password hashes 24 random bytes encoded as a 32-character Base64 string,
            // which is not returned or kept in plain form here. MustResetPassword marks it for
            // replacement before use.
            user.Credential = new UserCredential { UserId = user.Id, PasswordHash = AuthService.HashPassword(Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))), MustResetPassword = true };
            var membership = new OrganizationMembership { Organization = clientOrg, User = user, IsPrimaryOrganization = true };
            // FirstAsync throws when no CLIENT_ADMIN role with a null OrganizationId exists.
            // Because nothing has been saved yet, the client is then not created at all.
            membership.MembershipRoles.Add(new OrganizationMembershipRole { Role = await _context.Roles.FirstAsync(r => r.RoleCode == "CLIENT_ADMIN" && r.OrganizationId == null) });
            await _context.Users.AddAsync(user);
            await _context.OrganizationMemberships.AddAsync(membership);
        }

        // Entities are linked through navigation properties rather than ids, so EF Core fills in
        // the foreign keys when they are saved together.
        await _context.Organizations.AddAsync(clientOrg);
        await _context.ClientProfiles.AddAsync(profile);
        await _context.OrganizationAddresses.AddAsync(address);
        await _context.OrganizationContacts.AddAsync(contact);
        await _context.OrganizationRelationships.AddAsync(relationship);

        // One SaveChangesAsync persists the organization, profile, address, contact, relationship
        // and any new user and membership together, so a failure leaves none of them saved.
        await _context.SaveChangesAsync();
        return clientOrg.Id;
    }
}
