/*
 * Gathers every persisted type of the application into one EF Core context: a DbSet per entity,
 * grouped by module from identity and organizations through compliance, workflow, documents,
 * messaging, billing, sales, licensing, audit and retention, plus master and tenant models from
 * Garrora.Shared. Each set is an expression-bodied call to Set<T>(), so declaring it is what
 * brings the type into the model by convention, and reading it returns EF's set rather than a
 * stored field. Column, key and relationship details come from configuration classes applied in
 * OnModelCreating, while the constructor only forwards the options that pick the provider and
 * connection.
 */
using Microsoft.EntityFrameworkCore;
using Garrora.Shared.Models.Master;
using Garrora.Shared.Models.Tenant;
using GARRORA.Data.Entities;
using SubscriptionPlan = GARRORA.Data.Entities.SubscriptionPlan;
using LicenseKey = GARRORA.Data.Entities.LicenseKey;

namespace GARRORA.Data;

/// <summary>
/// Inside this class, SubscriptionPlan and LicenseKey resolve through the two using aliases to the
/// GARRORA.Data.Entities types, even though the Master and Tenant model namespaces are also
/// imported; any other entity name here must be unambiguous across the imported namespaces or the
/// file fails to compile.
/// </summary>
public class GarroraDbContext : DbContext
{
    /// <summary>
    /// The options carry the provider, connection string and other settings chosen by whoever
    /// builds the context, such as a dependency injection registration; they must reach the base
    /// constructor, or EF throws on first use because no provider is configured.
    /// </summary>
    public GarroraDbContext(DbContextOptions<GarroraDbContext> options)
        : base(options)
    {
    }

    // Core identity tables
    public DbSet<User> Users => Set<User>();
    /// <summary>
    /// Unless a configuration sets a table name, EF names each table after its DbSet property, so
    /// UserCredentials maps to a UserCredentials table and renaming any property here changes the
    /// expected table name.
    /// </summary>
    public DbSet<UserCredential> UserCredentials => Set<UserCredential>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<UserRefreshToken> UserRefreshTokens => Set<UserRefreshToken>();

    // Organization module
    public DbSet<OrganizationType> OrganizationTypes => Set<OrganizationType>();
    /// <summary>
    /// Types linked by navigation properties are also pulled into the model by convention, so a
    /// related entity stays mapped even if its set is removed from this list.
    /// </summary>
    public DbSet<Organization> Organizations => Set<Organization>();
    public DbSet<OrganizationMembership> OrganizationMemberships => Set<OrganizationMembership>();
    public DbSet<OrganizationMembershipRole> OrganizationMembershipRoles => Set<OrganizationMembershipRole>();
    public DbSet<OrganizationRelationship> OrganizationRelationships => Set<OrganizationRelationship>();
    public DbSet<ClientProfile> ClientProfiles => Set<ClientProfile>();
    public DbSet<ClientProfileHistory> ClientProfileHistories => Set<ClientProfileHistory>();
    public DbSet<OrganizationAddress> OrganizationAddresses => Set<OrganizationAddress>();
    public DbSet<OrganizationContact> OrganizationContacts => Set<OrganizationContact>();
    public DbSet<OrganizationBankDetail> OrganizationBankDetails => Set<OrganizationBankDetail>();
    public DbSet<OrganizationSetting> OrganizationSettings => Set<OrganizationSetting>();

    // Financial year & compliance calendar
    public DbSet<FinancialYear> FinancialYears => Set<FinancialYear>();
    public DbSet<CompliancePeriod> CompliancePeriods => Set<CompliancePeriod>();
    public DbSet<FinancialYearClosure> FinancialYearClosures => Set<FinancialYearClosure>();

    // Departments & hierarchy & user assignments
    public DbSet<Department> Departments => Set<Department>();
    public DbSet<HierarchyLevel> HierarchyLevels => Set<HierarchyLevel>();
    public DbSet<UserDepartmentRole> UserDepartmentRoles => Set<UserDepartmentRole>();
    public DbSet<Skill> Skills => Set<Skill>();
    public DbSet<UserSkill> UserSkills => Set<UserSkill>();
    public DbSet<StaffReportingHierarchy> StaffReportingHierarchies => Set<StaffReportingHierarchy>();
    public DbSet<ResourceAccessGrant> ResourceAccessGrants => Set<ResourceAccessGrant>();
    public DbSet<ClientAssignmentScope> ClientAssignmentScopes => Set<ClientAssignmentScope>();

    // Compliance master setup & templates
    public DbSet<ComplianceCategory> ComplianceCategories => Set<ComplianceCategory>();
    public DbSet<ComplianceDefinition> ComplianceDefinitions => Set<ComplianceDefinition>();
    public DbSet<ComplianceTemplate> ComplianceTemplates => Set<ComplianceTemplate>();
    public DbSet<TemplateStep> TemplateSteps => Set<TemplateStep>();
    public DbSet<TemplateEvidenceRequirement> TemplateEvidenceRequirements => Set<TemplateEvidenceRequirement>();

    // Rules engine & scheduling
    public DbSet<ComplianceRule> ComplianceRules => Set<ComplianceRule>();
    public DbSet<RuleCriteria> RuleCriteria => Set<RuleCriteria>();
    public DbSet<RuleEvaluationLog> RuleEvaluationLogs => Set<RuleEvaluationLog>();
    public DbSet<ComplianceSchedule> ComplianceSchedules => Set<ComplianceSchedule>();
    public DbSet<AssignmentPolicy> AssignmentPolicies => Set<AssignmentPolicy>();

    // Workflow & task execution
    public DbSet<ComplianceJob> ComplianceJobs => Set<ComplianceJob>();
    public DbSet<ComplianceStep> ComplianceSteps => Set<ComplianceStep>();
    public DbSet<ComplianceTask> ComplianceTasks => Set<ComplianceTask>();
    public DbSet<TaskDependency> TaskDependencies => Set<TaskDependency>();
    public DbSet<TaskAssignmentHistory> TaskAssignmentHistories => Set<TaskAssignmentHistory>();
    /// <summary>
    /// The property name equals the entity type name here, as with RuleCriteria and
    /// DocumentMetadata, so by convention these tables carry the type name itself rather than a
    /// pluralised form.
    /// </summary>
    public DbSet<TaskEvidence> TaskEvidence => Set<TaskEvidence>();
    public DbSet<WorkflowStateTransition> WorkflowStateTransitions => Set<WorkflowStateTransition>();

    // DMS base
    public DbSet<StorageProviderConfig> StorageProviderConfigs => Set<StorageProviderConfig>();
    public DbSet<DocumentMetadata> DocumentMetadata => Set<DocumentMetadata>();
    public DbSet<DocumentVersion> DocumentVersions => Set<DocumentVersion>();
    public DbSet<DocumentShare> DocumentShares => Set<DocumentShare>();
    public DbSet<DocumentAccessLog> DocumentAccessLogs => Set<DocumentAccessLog>();

    // Communication center
    public DbSet<Conversation> Conversations => Set<Conversation>();
    public DbSet<ConversationMember> ConversationMembers => Set<ConversationMember>();
    public DbSet<Message> Messages => Set<Message>();
    public DbSet<MessageAttachment> MessageAttachments => Set<MessageAttachment>();
    public DbSet<MessageRead> MessageReads => Set<MessageRead>();
    public DbSet<Comment> Comments => Set<Comment>();

    // Notification engine
    public DbSet<NotificationTemplate> NotificationTemplates => Set<NotificationTemplate>();
    public DbSet<Notification> Notifications => Set<Notification>();
    public DbSet<NotificationPreference> NotificationPreferences => Set<NotificationPreference>();
    public DbSet<NotificationDelivery> NotificationDeliveries => Set<NotificationDelivery>();

    // Subscription & billing
    public DbSet<SubscriptionPlan> SubscriptionPlans => Set<SubscriptionPlan>();
    public DbSet<PlanFeature> PlanFeatures => Set<PlanFeature>();
    public DbSet<OrganizationSubscription> OrganizationSubscriptions => Set<OrganizationSubscription>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<InvoiceLine> InvoiceLines => Set<InvoiceLine>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<OrganizationQuotaUsage> OrganizationQuotaUsages => Set<OrganizationQuotaUsage>();

    // Sales channel
    public DbSet<PartnerProfile> PartnerProfiles => Set<PartnerProfile>();
    public DbSet<PartnerTier> PartnerTiers => Set<PartnerTier>();
    public DbSet<PartnerTypeDefinition> PartnerTypeDefinitions => Set<PartnerTypeDefinition>();
    public DbSet<Lead> Leads => Set<Lead>();
    public DbSet<LeadFollowUp> LeadFollowUps => Set<LeadFollowUp>();
    public DbSet<Opportunity> Opportunities => Set<Opportunity>();
    public DbSet<PartnerOrder> PartnerOrders => Set<PartnerOrder>();

    // Licensing & margin
    public DbSet<CommissionTransaction> CommissionTransactions => Set<CommissionTransaction>();
    /// <summary>
    /// LicenseKey is the alias declared at the top of the file, so this set maps
    /// GARRORA.Data.Entities.LicenseKey; dropping that alias would change or break which type this
    /// set refers to, and the same holds for SubscriptionPlans.
    /// </summary>
    public DbSet<LicenseKey> LicenseKeys => Set<LicenseKey>();
    public DbSet<LicenseDevice> LicenseDevices => Set<LicenseDevice>();
    public DbSet<MarginRule> MarginRules => Set<MarginRule>();
    public DbSet<MarginTransaction> MarginTransactions => Set<MarginTransaction>();
    public DbSet<TargetDefinition> TargetDefinitions => Set<TargetDefinition>();
    public DbSet<IncentiveRule> IncentiveRules => Set<IncentiveRule>();

    // Audit & reporting
    public DbSet<EntityAuditLog> EntityAuditLogs => Set<EntityAuditLog>();
    public DbSet<SecurityEventLog> SecurityEventLogs => Set<SecurityEventLog>();
    public DbSet<TaskAuditLog> TaskAuditLogs => Set<TaskAuditLog>();
    public DbSet<DashboardMetricSnapshot> DashboardMetricSnapshots => Set<DashboardMetricSnapshot>();
    public DbSet<ReportDefinition> ReportDefinitions => Set<ReportDefinition>();
    public DbSet<ReportExportJob> ReportExportJobs => Set<ReportExportJob>();

    // Retention
    public DbSet<RetentionPolicy> RetentionPolicies => Set<RetentionPolicy>();
    public DbSet<ArchiveJob> ArchiveJobs => Set<ArchiveJob>();
    public DbSet<LocalAiAuditLog> LocalAiAuditLogs => Set<LocalAiAuditLog>();
    // master context
    public DbSet<MasterDownloadAndForm> MasterDownloadsAndForms => Set<MasterDownloadAndForm>();
    /// <summary>
    /// Master and tenant models from Garrora.Shared share this context with the core entities, so
    /// one SaveChanges call on a relational provider commits changes to both groups in a single
    /// transaction by default.
    /// </summary>
    public DbSet<MagicLinkRegistry> MagicLinkRegistries => Set<MagicLinkRegistry>();
    public DbSet<PortalLiteUser> PortalLiteUsers => Set<PortalLiteUser>();

    // tenant context
    public DbSet<PersonalVehicle> PersonalVehicles => Set<PersonalVehicle>();
    public DbSet<UtilityAndRentalCompliance> UtilityAndRentalCompliances => Set<UtilityAndRentalCompliance>();
    public DbSet<LocalDownloadAndForm> LocalDownloadsAndForms => Set<LocalDownloadAndForm>();
    public DbSet<TenantConfiguration> TenantConfigurations => Set<TenantConfiguration>();



    /// <summary>
    /// Adding a set here changes only the in-memory model; the database schema must be brought in
    /// line separately, for example with a migration, before queries against the new table succeed.
    /// </summary>
    public DbSet<ChartOfAccount> ChartOfAccounts => Set<ChartOfAccount>();
    public DbSet<JournalVoucher> JournalVouchers => Set<JournalVoucher>();
    public DbSet<JournalVoucherLine> JournalVoucherLines => Set<JournalVoucherLine>();
    public DbSet<InternalEmail> InternalEmails => Set<InternalEmail>();

    /// <summary>
    /// EF Core runs this once when it first builds the model for this context type and caches the
    /// result, so it does not rerun for each new context instance.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Base setup runs first so the assembly configurations applied next can refine it.
        // ApplyConfigurationsFromAssembly creates every non-abstract IEntityTypeConfiguration<T>
        // class that has a parameterless constructor; a configuration class without one is skipped
        // without any error.
        base.OnModelCreating(modelBuilder);

        // Scans only the assembly that holds this context. Configurations placed in
        // Garrora.Shared are not picked up here.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(GarroraDbContext).Assembly);
    }
}
