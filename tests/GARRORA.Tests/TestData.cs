/*
 * Builds a signed-up user for tests by going through the entity model. It adds a credential hashed
 * by AuthService.HashPassword, and a primary membership in the given organization or in a new
 * GUID-named firm. It also adds one role found by code. All of it is saved in a single
 * SaveChangesAsync.
 */
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.Services.Authentication;
using Microsoft.EntityFrameworkCore;

namespace GARRORA.Tests;

/// <summary>
/// Test data made through the entity model: an organization with a signed-up user in a role.
/// </summary>
public static class TestData
{
    public static string NewEmail() => $"user-{Guid.NewGuid():N}@test.local";

    public static async Task<User> AddUserAsync(GarroraDbContext db, string email, string password, string roleCode, Organization? org = null)
    {
        // Without an organization, every call makes its own uniquely named CA_FIRM.
        org ??= new Organization { LegalName = $"Test Firm {Guid.NewGuid():N}", OrgTypeCode = "CA_FIRM" };
        var user = new User { Email = email, FullName = "Test User" };
        user.Credential = new UserCredential { UserId = user.Id, PasswordHash = AuthService.HashPassword(password) };
        var membership = new OrganizationMembership { Organization = org, User = user, IsPrimaryOrganization = true };
        // The role must already be seeded; an unknown code makes FirstAsync throw.
        membership.MembershipRoles.Add(new OrganizationMembershipRole { Role = await db.Roles.FirstAsync(r => r.RoleCode == roleCode) });
        db.Users.Add(user);
        db.OrganizationMemberships.Add(membership);
        await db.SaveChangesAsync();
        return user;
    }
}
