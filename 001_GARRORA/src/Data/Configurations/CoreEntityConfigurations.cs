/*
 * Maps the identity, organization, compliance-structure, access-grant and internal-mail entities
 * onto relational tables through EF Core's fluent API. The mapping covers table names, primary
 * keys, column lengths and required flags, unique and lookup indexes, and how each relationship
 * behaves on delete. One class implements IEntityTypeConfiguration for every entity type, so the
 * model builder calls the matching Configure overload for each entity when the configuration is
 * applied; the overloads keep no shared state. Dependent rows such as credentials, memberships,
 * profiles and grants cascade away with their principal, while references to shared or lookup rows
 * use Restrict, so deleting a principal that is still referenced fails. The grant check constraint
 * is written in PostgreSQL syntax.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using GARRORA.Data.Entities;

namespace GARRORA.Data.Configurations;

/// <summary>
/// Fluent configuration for every core entity, consolidated in one place. Group boundaries
/// (identity, compliance structure, work, ACL) are kept visually distinct via comments.
/// </summary>
public class CoreEntityConfigurations :
    IEntityTypeConfiguration<User>,
    IEntityTypeConfiguration<UserCredential>,
    IEntityTypeConfiguration<Role>,
    IEntityTypeConfiguration<Permission>,
    IEntityTypeConfiguration<RolePermission>,
    IEntityTypeConfiguration<OrganizationType>,
    IEntityTypeConfiguration<Organization>,
    IEntityTypeConfiguration<OrganizationMembership>,
    IEntityTypeConfiguration<OrganizationMembershipRole>,
    IEntityTypeConfiguration<OrganizationRelationship>,
    IEntityTypeConfiguration<ClientProfile>,
    IEntityTypeConfiguration<FinancialYear>,
    IEntityTypeConfiguration<CompliancePeriod>,
    IEntityTypeConfiguration<Department>,
    IEntityTypeConfiguration<OrganizationSetting>,
    IEntityTypeConfiguration<HierarchyLevel>,
    IEntityTypeConfiguration<UserDepartmentRole>,
    IEntityTypeConfiguration<ResourceAccessGrant>,
    IEntityTypeConfiguration<PartnerProfile>,
    IEntityTypeConfiguration<InternalEmail>
{
    // =====================================================================
    // Identity
    // =====================================================================

    public void Configure(EntityTypeBuilder<User> builder)
    {
        builder.ToTable("users");

        builder.HasKey(u => u.Id);
        // Email is NOT NULL and at most 150 characters; the unique index below makes a second
        // insert of an existing address fail with a unique-violation on SaveChanges.
        builder.Property(u => u.Email).HasMaxLength(150).IsRequired();
        builder.Property(u => u.FullName).HasMaxLength(100).IsRequired();
        // PhoneNumber has no IsRequired, so its nullability follows the property type; its index
        // is non-unique, so several users may share a number and the index only speeds lookups.
        builder.Property(u => u.PhoneNumber).HasMaxLength(20);

        // One account per e-mail address.
        builder.HasIndex(u => u.Email).IsUnique();
        builder.HasIndex(u => u.PhoneNumber);
    }

    /// <summary>
    /// Because the credential's key is the user's key, a second credential for the same user
    /// collides on the primary key rather than on a separate index.
    /// </summary>
    public void Configure(EntityTypeBuilder<UserCredential> builder)
    {
        builder.ToTable("user_credentials");

        // UserId is both the PK and the FK back to users — one credential per user.
        builder.HasKey(c => c.UserId);

        // Cascade: a credential row has no meaning once its user is gone.
        builder.HasOne(c => c.User)
               .WithOne(u => u.Credential)
               .HasForeignKey<UserCredential>(c => c.UserId)
               .OnDelete(DeleteBehavior.Cascade);
    }

    public void Configure(EntityTypeBuilder<Role> builder)
    {
        builder.ToTable("roles");
        builder.HasKey(r => r.Id);
        builder.Property(r => r.RoleCode).HasMaxLength(50).IsRequired();
        // The unique index pairs OrganizationId with RoleCode, so two organizations may each
        // define a role with the same code, but one organization cannot define it twice.
        builder.Property(r => r.RoleName).HasMaxLength(100).IsRequired();

        // RoleCode is unique within one organization's roles.
        builder.HasIndex(r => new { r.OrganizationId, r.RoleCode }).IsUnique();
    }

    public void Configure(EntityTypeBuilder<Permission> builder)
    {
        builder.ToTable("permissions");
        builder.HasKey(p => p.Id);

        // Code is required and capped at 80 characters; its index covers Code alone, so every code
        // appears at most once across the whole table.
        builder.Property(p => p.Code).HasMaxLength(80).IsRequired();

        // Permission codes are a fixed vocabulary, never tenant-specific.
        builder.HasIndex(p => p.Code).IsUnique();
    }

    public void Configure(EntityTypeBuilder<RolePermission> builder)
    {
        builder.ToTable("role_permissions");
        builder.HasKey(rp => rp.Id);

        // The table has its own surrogate Id, so the (RoleId, PermissionId) index is what stops
        // the same permission being attached to one role twice.
        builder.HasIndex(rp => new { rp.RoleId, rp.PermissionId }).IsUnique();
    }

    // =====================================================================
    // Organizations and memberships
    // =====================================================================

    public void Configure(EntityTypeBuilder<OrganizationType> builder)
    {
        builder.ToTable("organization_types");
        // OrganizationType is keyed by its Code string rather than a surrogate id, so
        // Organization.OrgTypeCode stores this code directly and it is limited to 30 characters.
        builder.HasKey(ot => ot.Code);
        builder.Property(ot => ot.Code).HasMaxLength(30);
        builder.Property(ot => ot.Name).HasMaxLength(100).IsRequired();
    }

    public void Configure(EntityTypeBuilder<Organization> builder)
    {
        builder.ToTable("organizations");
        builder.HasKey(o => o.Id);
        builder.Property(o => o.LegalName).HasMaxLength(200).IsRequired();
        builder.Property(o => o.TradeName).HasMaxLength(200);
        builder.Property(o => o.PanNumber).HasMaxLength(15);
        builder.Property(o => o.Gstin).HasMaxLength(20);
        builder.Property(o => o.CinLlpin).HasMaxLength(30);

        // Restrict rather than cascade: removing/renaming a taxonomy value must not silently destroy
        // the organizations carrying it.
        builder.HasOne(o => o.OrganizationType)
               .WithMany(ot => ot.Organizations)
               .HasForeignKey(o => o.OrgTypeCode)
               .OnDelete(DeleteBehavior.Restrict);

        // Both indexes are non-unique, so two organizations may carry the same value; they serve
        // lookups only.
        builder.HasIndex(o => o.PanNumber);
        builder.HasIndex(o => o.Gstin);
    }

    public void Configure(EntityTypeBuilder<OrganizationMembership> builder)
    {
        builder.ToTable("organization_memberships");
        builder.HasKey(om => om.Id);

        // One membership per user per organization; roles are then granted through
        // OrganizationMembershipRole rather than encoded as additional (org, user) rows here.
        builder.HasIndex(om => new { om.OrganizationId, om.UserId }).IsUnique();

        // Cascade from both Organization and User: deleting either removes its membership rows,
        // and through the membership-role cascade below, the role grants on those memberships as
        // well. For example, deleting an organization with three members removes three membership
        // rows and all their role grants in one operation.
        builder.HasOne(om => om.Organization)
               .WithMany(o => o.Memberships)
               .HasForeignKey(om => om.OrganizationId)
               .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(om => om.User)
               .WithMany(u => u.Memberships)
               .HasForeignKey(om => om.UserId)
               .OnDelete(DeleteBehavior.Cascade);
    }

    public void Configure(EntityTypeBuilder<OrganizationMembershipRole> builder)
    {
        builder.ToTable("organization_membership_roles");
        builder.HasKey(omr => omr.Id);

        // A membership may hold several roles, but each (membership, role) pair only once.
        builder.HasIndex(omr => new { omr.MembershipId, omr.RoleId }).IsUnique();

        // Cascade with the membership; a role still granted to a membership cannot be deleted.
        builder.HasOne(omr => omr.Membership)
               .WithMany(m => m.MembershipRoles)
               .HasForeignKey(omr => omr.MembershipId)
               .OnDelete(DeleteBehavior.Cascade);

        // Role's side is Restrict, so the delete of a Role fails while any
        // OrganizationMembershipRole row still points at it.
        builder.HasOne(omr => omr.Role)
               .WithMany(r => r.MembershipRoles)
               .HasForeignKey(omr => omr.RoleId)
               .OnDelete(DeleteBehavior.Restrict);
    }

    public void Configure(EntityTypeBuilder<OrganizationRelationship> builder)
    {
        builder.ToTable("organization_relationships");
        builder.HasKey(r => r.Id);
        builder.Property(r => r.RelationshipType).HasMaxLength(50).IsRequired();
        // RelationshipType and Status are required strings of at most 50 and 30 characters.
        builder.Property(r => r.Status).HasMaxLength(30).IsRequired();

        // Restrict (not Cascade): deleting an organization must not silently delete every edge
        // attached to it.
        builder.HasOne(r => r.FromOrganization)
               .WithMany(o => o.OutgoingRelationships)
               .HasForeignKey(r => r.FromOrganizationId)
               .OnDelete(DeleteBehavior.Restrict);

        // Both ends are Restrict, so an organization cannot be deleted while it appears as either
        // the source or the target of any relationship row.
        builder.HasOne(r => r.ToOrganization)
               .WithMany(o => o.IncomingRelationships)
               .HasForeignKey(r => r.ToOrganizationId)
               .OnDelete(DeleteBehavior.Restrict);

        // One edge per (from, to, type).
        builder.HasIndex(r => new { r.FromOrganizationId, r.ToOrganizationId, r.RelationshipType }).IsUnique();
    }

    public void Configure(EntityTypeBuilder<ClientProfile> builder)
    {
        builder.ToTable("client_profiles");
        builder.HasKey(cp => cp.OrganizationId);

        // Shared primary key: the row cannot exist without its Organization and is deleted with it.
        builder.HasOne(cp => cp.Organization)
               .WithOne(o => o.ClientProfile)
               .HasForeignKey<ClientProfile>(cp => cp.OrganizationId)
               .OnDelete(DeleteBehavior.Cascade);
    }

    public void Configure(EntityTypeBuilder<OrganizationSetting> builder)
    {
        builder.ToTable("organization_settings");
        builder.HasKey(os => os.OrganizationId);

        // Shared primary key: exactly one settings row per organization.
        builder.HasOne(os => os.Organization)
               .WithOne(o => o.Setting)
               .HasForeignKey<OrganizationSetting>(os => os.OrganizationId)
               .OnDelete(DeleteBehavior.Cascade);
    }

    // =====================================================================
    // Compliance structure
    // =====================================================================

    public void Configure(EntityTypeBuilder<FinancialYear> builder)
    {
        builder.ToTable("financial_years");
        builder.HasKey(fy => fy.Id);
        // Code is unique per organization through the index below, so different organizations may
        // reuse the same code.
        builder.Property(fy => fy.Code).HasMaxLength(20).IsRequired();
        builder.Property(fy => fy.DisplayName).HasMaxLength(50).IsRequired();

        builder.HasIndex(fy => new { fy.OrganizationId, fy.Code }).IsUnique();
    }

    public void Configure(EntityTypeBuilder<CompliancePeriod> builder)
    {
        builder.ToTable("compliance_periods");
        builder.HasKey(cp => cp.Id);
        builder.Property(cp => cp.PeriodCode).HasMaxLength(30).IsRequired();
        builder.Property(cp => cp.PeriodName).HasMaxLength(80).IsRequired();

        // Restrict: a financial year cannot be deleted while it still has compliance periods;
        // PeriodCode only needs to be unique within its own year.
        builder.HasOne(cp => cp.FinancialYear)
               .WithMany(fy => fy.CompliancePeriods)
               .HasForeignKey(cp => cp.FinancialYearId)
               .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(cp => new { cp.FinancialYearId, cp.PeriodCode }).IsUnique();
    }

    public void Configure(EntityTypeBuilder<Department> builder)
    {
        builder.ToTable("departments");
        builder.HasKey(d => d.Id);
        builder.Property(d => d.Name).HasMaxLength(100).IsRequired();

        // Department names are unique per organization only; the same name may recur across
        // organizations.
        builder.HasIndex(d => new { d.OrganizationId, d.Name }).IsUnique();
    }

    public void Configure(EntityTypeBuilder<HierarchyLevel> builder)
    {
        builder.ToTable("hierarchy_levels");
        builder.HasKey(hl => hl.Id);
        builder.Property(hl => hl.Title).HasMaxLength(100).IsRequired();

        // Each RankOrder value can belong to at most one hierarchy level within an organization.
        builder.HasIndex(hl => new { hl.OrganizationId, hl.RankOrder }).IsUnique();
    }

    // =====================================================================
    // Work and access
    // =====================================================================

    public void Configure(EntityTypeBuilder<UserDepartmentRole> builder)
    {
        builder.ToTable("user_department_roles");
        builder.HasKey(udr => udr.Id);

        // LevelId is not part of this unique index, so the same user, organization, department and
        // role cannot be stored twice even with a different hierarchy level; a user may still hold
        // several roles in one department, or one role in several departments.
        builder.HasIndex(udr => new { udr.UserId, udr.OrganizationId, udr.DepartmentId, udr.RoleId }).IsUnique();

        // Only the user side cascades; deleting a department, role or hierarchy level that still
        // has assignments fails because those three sides are Restrict.
        builder.HasOne(udr => udr.User)
               .WithMany(u => u.DepartmentRoles)
               .HasForeignKey(udr => udr.UserId)
               .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(udr => udr.Department)
               .WithMany(d => d.DepartmentRoles)
               .HasForeignKey(udr => udr.DepartmentId)
               .OnDelete(DeleteBehavior.Restrict);

        // WithMany() with no argument gives Role no collection navigation for these rows; the
        // foreign key and delete rule still apply.
        builder.HasOne(udr => udr.Role)
               .WithMany()
               .HasForeignKey(udr => udr.RoleId)
               .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(udr => udr.HierarchyLevel)
               .WithMany(hl => hl.DepartmentRoles)
               .HasForeignKey(udr => udr.LevelId)
               .OnDelete(DeleteBehavior.Restrict);
    }

    public void Configure(EntityTypeBuilder<ResourceAccessGrant> builder)
    {
        builder.ToTable("resource_access_grants");
        builder.HasKey(g => g.Id);

        // Every relationship on a grant cascades, so deleting any referenced organization, user,
        // client, job, step, task or document also deletes each grant that points at it.
        builder.HasOne(g => g.GrantorOrganization)
               .WithMany()
               .HasForeignKey(g => g.GrantorOrgId)
               .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(g => g.GranteeOrganization)
               .WithMany()
               .HasForeignKey(g => g.GranteeOrgId)
               .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(g => g.GranteeUser)
               .WithMany()
               .HasForeignKey(g => g.GranteeUserId)
               .OnDelete(DeleteBehavior.Cascade);

        // The six Target* pointers form a one-of choice that the check constraint below enforces:
        // each IS NOT NULL test is cast to 0 or 1 and the sum must equal 1. For example, a grant
        // with both TargetClientId and TargetDocumentId set sums to 2 and is rejected, and one
        // with no target sums to 0 and is rejected too.
        builder.HasOne(g => g.TargetOrganization)
               .WithMany()
               .HasForeignKey(g => g.TargetOrganizationId)
               .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(g => g.TargetClient)
               .WithMany()
               .HasForeignKey(g => g.TargetClientId)
               .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(g => g.TargetComplianceJob)
               .WithMany()
               .HasForeignKey(g => g.TargetComplianceJobId)
               .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(g => g.TargetComplianceStep)
               .WithMany()
               .HasForeignKey(g => g.TargetComplianceStepId)
               .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(g => g.TargetComplianceTask)
               .WithMany()
               .HasForeignKey(g => g.TargetComplianceTaskId)
               .OnDelete(DeleteBehavior.Cascade);

        // The constraint text names these columns in quoted PascalCase, so renaming a target
        // property or adding a new target kind means editing that SQL string by hand as well.
        builder.HasOne(g => g.TargetDocument)
               .WithMany()
               .HasForeignKey(g => g.TargetDocumentId)
               .OnDelete(DeleteBehavior.Cascade);

        // Enforced at the database level: exactly one target pointer is set.
        builder.ToTable(t => t.HasCheckConstraint(
            "chk_exactly_one_target",
            "(\"TargetOrganizationId\" IS NOT NULL)::int + (\"TargetClientId\" IS NOT NULL)::int + (\"TargetComplianceJobId\" IS NOT NULL)::int + (\"TargetComplianceStepId\" IS NOT NULL)::int + (\"TargetComplianceTaskId\" IS NOT NULL)::int + (\"TargetDocumentId\" IS NOT NULL)::int = 1"));

        // These indexes support finding the grants held by a user or by an organization; the
        // target columns get no explicit index here.
        builder.HasIndex(g => g.GranteeUserId);
        builder.HasIndex(g => g.GranteeOrgId);
    }

    public void Configure(EntityTypeBuilder<PartnerProfile> builder)
    {
        builder.ToTable("partner_profiles");
        // PartnerProfile shares its organization's key and is removed with it; WithOne() with no
        // argument gives Organization no navigation back to the profile.
        builder.HasKey(pp => pp.OrganizationId);

        builder.HasOne(pp => pp.Organization)
               .WithOne()
               .HasForeignKey<PartnerProfile>(pp => pp.OrganizationId)
               .OnDelete(DeleteBehavior.Cascade);

        // Restrict: an organization named as another partner's parent dealer cannot be deleted
        // while that reference remains.
        builder.HasOne(pp => pp.ParentDealerOrg)
               .WithMany()
               .HasForeignKey(pp => pp.ParentDealerOrgId)
               .OnDelete(DeleteBehavior.Restrict);

        // A partner's orders and commissions are those whose PartnerOrgId is its organization.
        builder.HasMany(pp => pp.Orders).WithOne().HasForeignKey(o => o.PartnerOrgId).HasPrincipalKey(pp => pp.OrganizationId);
        // No OnDelete is set for orders or commissions, so EF Core's default applies: Cascade when
        // PartnerOrgId is required, ClientSetNull when it is optional.
        builder.HasMany(pp => pp.Commissions).WithOne().HasForeignKey(c => c.PartnerOrgId).HasPrincipalKey(pp => pp.OrganizationId);
    }

    // =====================================================================
    // Internal e-mail
    // =====================================================================
    public void Configure(EntityTypeBuilder<InternalEmail> builder)
    {
        // The table name is PascalCase, unlike the snake_case names above; on PostgreSQL, raw SQL
        // must quote it because unquoted identifiers fold to lower case.
        builder.ToTable("InternalEmails");
        builder.HasKey(e => e.Id);
        // Subject and Folder are only length-limited; with no IsRequired, their nullability
        // follows the property types.
        builder.Property(e => e.Subject).HasMaxLength(500);
        builder.Property(e => e.Folder).HasMaxLength(50);

        // The composite index serves queries filtering on OrganizationId alone or on
        // OrganizationId with Folder, but not on Folder alone, because a B-tree index is used from
        // its leftmost column.
        builder.HasIndex(e => new { e.OrganizationId, e.Folder });
        builder.HasIndex(e => e.SenderUserId);
    }
}
