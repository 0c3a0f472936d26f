/*
 * SeedAsync first checks whether any organization type exists, so it does nothing on later runs.
 * Otherwise it adds the reference rows and both organizations with their users to the context and
 * writes them in one SaveChangesAsync. It then creates the financial year through the financial
 * year service, marks it active and saves again. AddOrganizationWithUser only stages entities in
 * the context, so it must run before the first save. Because the guard looks only at organization
 * types, a run that fails after the first save is not repeated on the next start.
 */
using GARRORA.Data.Entities;
using GARRORA.Services.Authentication;
using GARRORA.Services.Financial;
using Microsoft.EntityFrameworkCore;

namespace GARRORA.Data;

/// <summary>
/// Fills an empty database with what the code looks up by code and what the first sign-in needs:
/// organization types, roles, module permissions, subscription plans, alert templates, the platform organization with its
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

        // Keys the roles by code so the same Role instances can be attached to the seeded
        // memberships. SUPERADMIN, CA_STAFF, CLIENT_ADMIN and CLIENT_USER are created here but not
        // given to any seeded user.
        var roles = new[]
        {
            ("PLATFORM_ADMIN", "Platform Administrator"), ("SUPERADMIN", "Super Administrator"),
            ("CA_PARTNER", "CA Partner"), ("CA_STAFF", "CA Staff"),
            ("CLIENT_ADMIN", "Client Administrator"), ("CLIENT_USER", "Client User")
        }.ToDictionary(r => r.Item1, r => new Role { RoleCode = r.Item1, RoleName = r.Item2 });
        context.Roles.AddRange(roles.Values);

        // One permission per module of the firm's module list (FirmSettingsPage.2's _rolePermissionsList),
        // coded by the module's page; /staff › Roles & Permissions offers them.
        context.Permissions.AddRange(new[]
        {
            ("COMPLIANCE", "Statutory Filing Registry", "GST, Income Tax, TDS, ROC Filings"),
            ("CALENDAR", "Filing Calendar", "Calendar schedules & statutory deadlines"),
            ("TASKS", "Staff Task Execution", "Progress work stages, checklists, and tasks"),
            ("DOCUMENTS", "Document Vault", "Challans, workpapers, invoices and evidence"),
            ("CHAT", "Client Collaboration Chat", "Direct messaging with clients & staff"),
            ("REPORTS", "Compliance Analytics & Reports", "Practice compliance reports & exports"),
            ("AI", "AI Advisory Assistant", "Local AI query engine for statutory rules")
        }.Select(p => new Permission { Code = p.Item1, Name = p.Item2, Category = p.Item3 }));

        // Each plan carries retail, dealer and MRP prices. Only PROFESSIONAL gets plan features,
        // added through the collection initializer of Features.
        context.SubscriptionPlans.AddRange(
            new SubscriptionPlan { PlanCode = "STARTER", PlanName = "Starter", MonthlyPriceInr = 499m, AnnualPriceInr = 4999m, DealerMonthlyPriceInr = 399m, DealerAnnualPriceInr = 3999m, MrpAnnualPriceInr = 5999m, MaxDevices = 1 },
            new SubscriptionPlan
            {
                PlanCode = "PROFESSIONAL", PlanName = "Professional", MonthlyPriceInr = 1499m, AnnualPriceInr = 14999m, DealerMonthlyPriceInr = 1199m, DealerAnnualPriceInr = 11999m, MrpAnnualPriceInr = 17999m, MaxDevices = 2, HasWhatsappApi = true,
                Features = { new PlanFeature { FeatureCode = "CUSTOM_EMAIL" }, new PlanFeature { FeatureCode = "CUSTOM_WHATSAPP" } }
            },
            new SubscriptionPlan { PlanCode = "ENTERPRISE", PlanName = "Enterprise", MonthlyPriceInr = 3999m, AnnualPriceInr = 39999m, DealerMonthlyPriceInr = 3199m, DealerAnnualPriceInr = 31999m, MrpAnnualPriceInr = 47999m, MaxDevices = 10, HasWhatsappApi = true, HasOnlineDatabaseOption = true });

        // The alert templates AlertService.RaiseAlertAsync looks up by code, with the placeholders
        // their callers pass; the category picks the preference, link and SMS rule.
        context.NotificationTemplates.AddRange(new[]
        {
            ("STEP_WAITING_APPROVAL", "WORKFLOW", "Approval needed: {{StepTitle}} for {{ClientName}}", "{{ComplianceCode}} step \"{{StepTitle}}\" for {{ClientName}} is waiting for your approval."),
            ("DOCUMENT_REQUIRED", "WORKFLOW", "Document required: {{TaskName}} for {{ClientName}}", "Please provide the document for {{TaskName}} ({{ClientName}}) by {{DueDate}}."),
            ("TASK_ASSIGNED", "WORKFLOW", "Task assigned: {{TaskName}} for {{ClientName}}", "{{UserName}}, the task {{TaskName}} for {{ClientName}} is assigned to you, due {{DueDate}}."),
            ("COMPLIANCE_DUE_TODAY", "REMINDER", "{{ComplianceName}} for {{ClientName}} is due today", "{{ComplianceName}} for {{ClientName}} is due today ({{DueDate}})."),
            ("COMPLIANCE_DUE_SOON", "REMINDER", "{{ComplianceName}} for {{ClientName}} due in {{DaysRemaining}} days", "{{ComplianceName}} ({{PeriodCode}}) for {{ClientName}} is due on {{DueDate}}, in {{DaysRemaining}} days."),
            ("COMPLIANCE_ESCALATED", "ESCALATION", "Overdue: {{ComplianceName}} for {{ClientName}}", "{{ComplianceName}} for {{ClientName}} was due on {{DueDate}} and is {{DaysOverdue}} days overdue."),
            ("BILLING_INVOICE_GENERATED", "BILLING", "Invoice {{InvoiceNumber}} for {{ClientName}}", "Invoice {{InvoiceNumber}} of {{Amount}} for {{ClientName}} is due on {{DueDate}}."),
            ("LEAD_ASSIGNED", "MARKETING", "Lead assigned: {{LeadName}}", "{{LeadName}} of {{Company}} ({{Phone}}) is assigned to you."),
            ("LEAD_CONVERTED", "MARKETING", "Lead converted: {{ContactName}}", "{{ContactName}} became the customer {{CustomerName}} on {{ConversionDate}}."),
            ("PARTNER_ORDER_FULFILLED", "MARKETING", "Order {{OrderNumber}} fulfilled", "Order {{OrderNumber}} for {{PlanName}} ({{Amount}}) is fulfilled."),
            ("NEW_MESSAGE", "CHAT", "{{SenderName}} in {{ConversationTitle}}", "{{SenderName}}: {{MessagePreview}}"),
            ("PAYMENT_SUCCESS", "BILLING", "Payment received for {{PlanName}}", "Invoice {{InvoiceNumber}}: {{Amount}} paid by {{PaymentMethod}} (transaction {{TransactionId}})."),
            ("PAYMENT_FAILED", "BILLING", "Payment failed for {{PlanName}}", "The payment of {{Amount}} for {{PlanName}} failed: {{ErrorMessage}}."),
            ("SUBSCRIPTION_ACTIVATED", "BILLING", "{{PlanName}} subscription activated", "Your {{BillingCycle}} {{PlanName}} subscription runs until {{ExpiryDate}}."),
            ("SUBSCRIPTION_EXPIRING", "BILLING", "{{PlanName}} subscription expires in {{DaysRemaining}} days", "Your {{PlanName}} subscription expires on {{ExpiryDate}}."),
            ("SUBSCRIPTION_EXPIRED", "BILLING", "Subscription ended", "Your {{PlanName}} subscription ended on {{ExpiryDate}}. {{Reason}}")
        }.Select(t => new NotificationTemplate { TemplateCode = t.Item1, Category = t.Item2, TitleTemplate = t.Item3, BodyTemplate = t.Item4 }));

        // Organization names fall back to fixed defaults. The emails and passwords are read with
        // the null-forgiving operator and have no fallback.
        var seed = configuration.GetSection("Seed");
        AddOrganizationWithUser("PLATFORM", seed["PlatformOrganizationName"] ?? "GARRORA Platform", roles["PLATFORM_ADMIN"],
            seed["PlatformAdminEmail"]!, seed["PlatformAdminPassword"]!, "Platform Administrator");
        AddOrganizationWithUser("CA_FIRM", seed["CaFirmName"] ?? "Demo CA Firm", roles["CA_PARTNER"],
            seed["CaPartnerEmail"]!, seed["CaPartnerPassword"]!, "CA Partner");
        // Writes the reference data, organizations, users and memberships before the financial
        // year service is called.
        await context.SaveChangesAsync();

        var now = DateTime.UtcNow;
        // The year argument switches at April: a run in January to March passes the previous
        // calendar year, and a run from April on passes the current one.
        var fy = await financialYearService.CreateFinancialYearAsync(null, now.Month >= 4 ? now.Year : now.Year - 1);
        // Marks the returned year active, and the second save stores that flag.
        fy.IsActive = true;
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Builds the organization with its settings row, the user with a hashed credential, and a
    /// primary membership holding one role. It only adds them to the context and leaves saving to
    /// SeedAsync.
    /// </summary>
    private void AddOrganizationWithUser(string orgTypeCode, string orgName, Role role, string email, string password, string fullName)
    {
        var org = new Organization { LegalName = orgName, OrgTypeCode = orgTypeCode };
        // org.Id and user.Id are read right after construction, before any save, so the settings
        // and credential rows take whatever Id those entities hold at that moment.
        org.Setting = new OrganizationSetting { OrganizationId = org.Id, PrimaryEmail = email };
        var user = new User { Email = email, FullName = fullName };
        user.Credential = new UserCredential { UserId = user.Id, PasswordHash = AuthService.HashPassword(password) };
        // Linked through navigation properties instead of ids, so the context relates the
        // membership to the organization and user added below.
        var membership = new OrganizationMembership { Organization = org, User = user, IsPrimaryOrganization = true };
        // Reuses the Role instance from the roles dictionary, which was already added to the
        // context in SeedAsync.
        membership.MembershipRoles.Add(new OrganizationMembershipRole { Role = role });
        context.Organizations.Add(org);
        context.Users.Add(user);
        context.OrganizationMemberships.Add(membership);
    }
}
