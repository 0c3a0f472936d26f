/*
 * Tests for the data layer and sign-in. Schema and seed data come from the shared fixture, and a
 * second seeding must add no rows. Sign-in is checked for the seeded partner and for a hash in the
 * older single-pass format. Five failed sign-ins must lock an account. The audit interceptor must
 * log old and new values on an update but leave out some entity types.
 */
using System.Security.Cryptography;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.Services.Authentication;
using GARRORA.Services.Organizations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GARRORA.Tests;

[Collection("app")]
public class DataTests(AppFixture app)
{
    [Fact]
    public async Task Schema_IsCreatedAndSeeded_AndASecondSeedAddsNothing()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        // Counts are taken before reseeding so the same four tables can be compared afterwards.
        // Each must be above zero, which shows the fixture seeded them.
        var counts = new[] { await db.OrganizationTypes.CountAsync(), await db.Roles.CountAsync(), await db.SubscriptionPlans.CountAsync(), await db.Users.CountAsync() };
        Assert.All(counts, c => Assert.True(c > 0));
        Assert.True(await db.SubscriptionPlans.AnyAsync(p => p.PlanCode == "PROFESSIONAL"));

        // ActivatorUtilities builds the seeder from the scope's services without the seeder
        // needing its own registration. The second SeedAsync must find everything present and
        // insert nothing.
        await ActivatorUtilities.CreateInstance<DatabaseSeeder>(scope.ServiceProvider).SeedAsync();

        Assert.Equal(counts, new[] { await db.OrganizationTypes.CountAsync(), await db.Roles.CountAsync(), await db.SubscriptionPlans.CountAsync(), await db.Users.CountAsync() });
    }

    [Fact]
    public async Task SeededPartner_SignsIn_WithRoleCaPartner()
    {
        await using var scope = app.CreateScope();
        var auth = scope.ServiceProvider.GetRequiredService<IAuthService>();

        // These are the seeded partner's sign-in details.
        var (success, _, context) = await auth.LoginAsync("partner@garrora.local", "Partner@12345");

        Assert.True(success);
        Assert.Contains("CA_PARTNER", context!.Roles);
        Assert.Equal("CA_FIRM", context.OrgTypeCode);

        // Each stored hash has its own salt, and a hash stored before (one SHA-256 pass) still signs in.
        Assert.NotEqual(AuthService.HashPassword("Partner@12345"), AuthService.HashPassword("Partner@12345"));
        // A new staff user gets a stored hash in the older form. Sign-in must still accept it.
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var email = TestData.NewEmail();
        var user = await TestData.AddUserAsync(db, email, "Old#Pass1", "CA_STAFF");
        // Replaces the stored hash with a Base64 SHA-256 of the password joined to a fixed suffix,
        // made in a single pass.
        user.Credential!.PasswordHash = Convert.ToBase64String(SHA256.HashData("Old#Pass1_PASSWORD_SALT_PLACEHOLDER"u8));
        await db.SaveChangesAsync();
        Assert.True((await auth.LoginAsync(email, "Old#Pass1")).Success);
    }

    [Fact]
    public async Task WrongPassword_Fails_AndFiveFailuresLockTheAccount()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var auth = scope.ServiceProvider.GetRequiredService<IAuthService>();
        var email = TestData.NewEmail();
        await TestData.AddUserAsync(db, email, "Right#Pass1", "CA_STAFF");

        // Each of the five wrong attempts gets the same generic message, which doesn't say whether
        // the email or the password was wrong.
        for (var i = 0; i < 5; i++)
        {
            var (ok, message, _) = await auth.LoginAsync(email, "wrong");
            Assert.False(ok);
            Assert.Equal("Invalid email or password.", message);
        }
        // The sixth attempt uses the right password and still fails, because the fifth failure
        // locked the account.
        var (locked, lockedMessage, _) = await auth.LoginAsync(email, "Right#Pass1");

        Assert.False(locked);
        Assert.Contains("locked", lockedMessage);
        Assert.True(await db.SecurityEventLogs.AnyAsync(e => e.EventType == "ACCOUNT_LOCKED"));
    }

    [Fact]
    public async Task AuditInterceptor_LogsOldAndNewValues_ButSkipsExcludedTypes()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        // The organisation is saved first so that the rename below is logged as an UPDATE, not an
        // INSERT.
        var org = new Organization { LegalName = "Audit Before Ltd", OrgTypeCode = "CORPORATE_CLIENT" };
        db.Organizations.Add(org);
        await db.SaveChangesAsync();

        org.LegalName = "Audit After Ltd";
        // The notification goes into the same save as the rename. It carries the organisation's
        // id, so the audit query would find any row logged for it.
        db.Notifications.Add(new Notification { OrganizationId = org.Id, UserId = (await db.Users.FirstAsync()).Id, Title = "t", Body = "b" });
        await db.SaveChangesAsync();

        var logs = await db.EntityAuditLogs.Where(l => l.OrganizationId == org.Id).ToListAsync();
        var update = Assert.Single(logs, l => l.ActionType == "UPDATE" && l.EntityName == nameof(Organization));
        Assert.Contains("Audit Before Ltd", update.OldValuesJson);
        Assert.Contains("Audit After Ltd", update.NewValuesJson);
        Assert.DoesNotContain(logs, l => l.EntityName == nameof(Notification));
    }
}
