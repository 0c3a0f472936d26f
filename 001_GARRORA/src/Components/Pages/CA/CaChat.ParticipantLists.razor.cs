/*
 * Loads the three chat participant lists (active client organizations, staff memberships and
 * consultant memberships), each read from the database without change tracking. Staff are limited
 * to the caller's organization unless the caller is a platform or super admin or has no
 * organization. The current user is left out of the staff and consultant lists. Each of those two
 * lists keeps one entry per user and is sorted by full name.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.Services;
using GARRORA.Services.Organizations;

namespace GARRORA.Components.Pages.CA;

public partial class CaChat : ComponentBase, IDisposable
{
    private async Task LoadClientsAndStaffMetadata()
    {
        try
        {
            // A missing context gives Guid.Empty, which the staff query treats as no organization
            // filter rather than as a match on nothing.
            Guid orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            Guid currentUserId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
            // Admin status comes from an organization type of PLATFORM or from a PLATFORM_ADMIN or
            // SUPER_ADMIN role. Null roles count as not an admin.
            bool isPlatformAdmin = OrgContext.CurrentContext?.OrgTypeCode == "PLATFORM" ||
                                   OrgContext.CurrentContext?.Roles?.Contains("PLATFORM_ADMIN") == true ||
                                   OrgContext.CurrentContext?.Roles?.Contains("SUPER_ADMIN") == true;

            // 1. Fetch Clients
            _clientsList = await Db.Organizations.AsNoTracking()
                .Where(o => (o.OrgTypeCode == "CORPORATE_CLIENT" || o.OrgTypeCode == "INDIVIDUAL_CLIENT" || o.OrgTypeCode == "CLIENT") && o.IsActive)
                .OrderBy(o => o.LegalName)
                .Select(o => new ValueTuple<Guid, string>(o.Id, o.TradeName ?? o.LegalName))
                .ToListAsync();

            // 2. Fetch Staff Users (Active members in current firm or all members if Admin)
            List<OrganizationMembership> allMemberships = await Db.OrganizationMemberships.AsNoTracking()
                .Include(m => m.User)
                .Include(m => m.Organization)
                .Include(m => m.MembershipRoles)
                    .ThenInclude(mr => mr.Role)
                .Where(m => (isPlatformAdmin || orgId == Guid.Empty || m.OrganizationId == orgId) &&
                            m.IsActive &&
                            m.UserId != currentUserId &&
                            m.Organization.OrgTypeCode != "CORPORATE_CLIENT" &&
                            m.Organization.OrgTypeCode != "INDIVIDUAL_CLIENT")
                .ToListAsync();

            // The second query runs only for an unscoped caller whose first result was empty. A
            // caller scoped to one organization with no other active members keeps an empty staff
            // list.
            if (!allMemberships.Any() && (isPlatformAdmin || orgId == Guid.Empty))
            {
                allMemberships = await Db.OrganizationMemberships.AsNoTracking()
                    .Include(m => m.User)
                    .Include(m => m.Organization)
                    .Include(m => m.MembershipRoles)
                        .ThenInclude(mr => mr.Role)
                    .Where(m => m.IsActive && m.UserId != currentUserId &&
                                m.Organization.OrgTypeCode != "CORPORATE_CLIENT" &&
                                m.Organization.OrgTypeCode != "INDIVIDUAL_CLIENT")
                    .ToListAsync();
            }

            _staffList = allMemberships
                .Where(m => m.User != null)
                .Select(m =>
                {
                    Guid userId = m.UserId;
                    string fullName = m.User!.FullName;
                    string email = m.User!.Email;
                    // Only the first loaded role is used, so a user with several roles shows just
                    // one. A user with no roles shows "Staff".
                    string? roleName = m.MembershipRoles.Select(r => r.Role.RoleName).FirstOrDefault() ?? "Staff";
                    string orgName = m.Organization == null ? "Firm" : (m.Organization.TradeName ?? m.Organization.LegalName);
                    // The subtitle reads, for example, "Partner (TradeName)". Grouping by UserId
                    // then keeps only the first membership, so a user in two firms shows one firm.
                    return new ChatParticipantDto(userId, fullName, email, $"{roleName} ({orgName})", "STAFF");
                })
                .GroupBy(s => s.UserId)
                .Select(g => g.First())
                .OrderBy(s => s.FullName)
                .ToList();

            // 3. Fetch Consultants (Accounting Consultants & CA Firms)
            List<OrganizationMembership> consultantsMemberships = await Db.OrganizationMemberships.AsNoTracking()
                .Include(m => m.User)
                .Include(m => m.Organization)
                .Where(m => (m.Organization.OrgTypeCode == "CONSULTANT" || m.Organization.OrgTypeCode == "CA_FIRM") &&
                            m.IsActive &&
                            m.UserId != currentUserId)
                .ToListAsync();

            // Consultants are not filtered by the caller's organization. A CA_FIRM member in the
            // caller's own firm can therefore appear in both the staff and consultant lists.
            _consultantsList = consultantsMemberships
                .Where(m => m.User != null)
                .Select(m => new ChatParticipantDto(m.UserId, m.User!.FullName, m.User.Email, $"{(m.Organization.TradeName ?? m.Organization.LegalName)} (Consultant/CA)", "CONSULTANT"))
                .GroupBy(c => c.UserId)
                .Select(g => g.First())
                .OrderBy(c => c.FullName)
                .ToList();
        }
        catch (Exception ex)
        {
            // Only the message is written. Lists assigned before the failure keep their new
            // values, and later ones keep their previous values.
            Console.WriteLine($"[CHAT METADATA ERROR]: {ex.Message}");
        }
    }
}
