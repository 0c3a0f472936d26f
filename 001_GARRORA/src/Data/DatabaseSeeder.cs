using GARRORA.Data.Entities;
using GARRORA.Services.Authentication;
using GARRORA.Services.Financial;
using Microsoft.EntityFrameworkCore;

namespace GARRORA.Data;

/// <summary>
/// Fills an empty database with what the code looks up by code and what the first sign-in needs:
/// organization types, roles, subscription plans, the platform organization with its
/// PLATFORM_ADMIN user, one CA firm with its CA_PARTNER user, and the current financial year.
/// The two users' emails and passwords come from the "Seed" settings. Does nothing once any
/// organization type exists.
/// </summary>
public class DatabaseSeeder(GarroraDbContext context, IFinancialYearService financialYearService, IConfiguration configuration)
{
    public async Task SeedAsync()
    {
        if (await context.OrganizationTypes.AnyAsync()) return;

        context.OrganizationTypes.AddRange(
            new OrganizationType { Code = "PLATFORM", Name = "Platform" },
            new OrganizationType { Code = "CA_FIRM", Name = "Chartered Accountant Firm" },
            new OrganizationType { Code = "CONSULTANT", Name = "Consultant" },
            new OrganizationType { Code = "CORPORATE_CLIENT", Name = "Corporate Client" },
            new OrganizationType { Code = "INDIVIDUAL_CLIENT", Name = "Individual Client" },
            new OrganizationType { Code = "CLIENT", Name = "Client" });

        var roles = new[]
        {
            ("PLATFORM_ADMIN", "Platform Administrator"), ("SUPERADMIN", "Super Administrator"),
            ("CA_PARTNER", "CA Partner"), ("CA_STAFF", "CA Staff"),
            ("CLIENT_ADMIN", "Client Administrator"), ("CLIENT_USER", "Client User")
        }.ToDictionary(r => r.Item1, r => new Role { RoleCode = r.Item1, RoleName = r.Item2 });
        context.Roles.AddRange(roles.Values);

        context.SubscriptionPlans.AddRange(
            new SubscriptionPlan { PlanCode = "STARTER", PlanName = "Starter", MonthlyPriceInr = 499m, AnnualPriceInr = 4999m, DealerMonthlyPriceInr = 399m, DealerAnnualPriceInr = 3999m, MrpAnnualPriceInr = 5999m, MaxDevices = 1 },
            new SubscriptionPlan
            {
                PlanCode = "PROFESSIONAL", PlanName = "Professional", MonthlyPriceInr = 1499m, AnnualPriceInr = 14999m, DealerMonthlyPriceInr = 1199m, DealerAnnualPriceInr = 11999m, MrpAnnualPriceInr = 17999m, MaxDevices = 2, HasWhatsappApi = true,
                Features = { new PlanFeature { FeatureCode = "CUSTOM_EMAIL" }, new PlanFeature { FeatureCode = "CUSTOM_WHATSAPP" } }
            },
            new SubscriptionPlan { PlanCode = "ENTERPRISE", PlanName = "Enterprise", MonthlyPriceInr = 3999m, AnnualPriceInr = 39999m, DealerMonthlyPriceInr = 3199m, DealerAnnualPriceInr = 31999m, MrpAnnualPriceInr = 47999m, MaxDevices = 10, HasWhatsappApi = true, HasOnlineDatabaseOption = true });

        var seed = configuration.GetSection("Seed");
        AddOrganizationWithUser("PLATFORM", seed["PlatformOrganizationName"] ?? "GARRORA Platform", roles["PLATFORM_ADMIN"],
            seed["PlatformAdminEmail"]!, seed["PlatformAdminPassword"]!, "Platform Administrator");
        AddOrganizationWithUser("CA_FIRM", seed["CaFirmName"] ?? "Demo CA Firm", roles["CA_PARTNER"],
            seed["CaPartnerEmail"]!, seed["CaPartnerPassword"]!, "CA Partner");
        await context.SaveChangesAsync();

        var now = DateTime.UtcNow;
        var fy = await financialYearService.CreateFinancialYearAsync(null, now.Month >= 4 ? now.Year : now.Year - 1);
        fy.IsActive = true;
        await context.SaveChangesAsync();
    }

    private void AddOrganizationWithUser(string orgTypeCode, string orgName, Role role, string email, string password, string fullName)
    {
        var org = new Organization { LegalName = orgName, OrgTypeCode = orgTypeCode };
        org.Setting = new OrganizationSetting { OrganizationId = org.Id, PrimaryEmail = email };
        var user = new User { Email = email, FullName = fullName };
        user.Credential = new UserCredential { UserId = user.Id, PasswordHash = AuthService.HashPassword(password) };
        var membership = new OrganizationMembership { Organization = org, User = user, IsPrimaryOrganization = true };
        membership.MembershipRoles.Add(new OrganizationMembershipRole { Role = role });
        context.Organizations.Add(org);
        context.Users.Add(user);
        context.OrganizationMemberships.Add(membership);
    }
}
