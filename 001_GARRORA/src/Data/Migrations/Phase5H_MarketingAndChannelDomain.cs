/*
 * Extends a PostgreSQL schema with partner-channel, lead, margin, target, incentive and
 * license-key data. Up adds new columns to four existing tables (PartnerOrders, partner_profiles,
 * Leads, LeadFollowUps) and creates seven new tables. It then gives every new foreign key column
 * its own index and finally links the new columns on the existing tables to organizations and
 * users. Down removes the same objects in dependency order, taking constraints off before the
 * tables, indexes and columns they rest on. Entity Framework Core runs Up when the database moves
 * to this migration and Down when it is rolled back past it, so any edit to one must be matched in
 * the other.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GARRORA.Data.Migrations
{
    /// <summary>
    /// Phase 5H: Marketing and Channel Domain schema.
    /// </summary>
    public partial class Phase5H_MarketingAndChannelDomain : Migration
    {
        /// <summary>
        /// Adds the Phase 5H columns, tables, indexes and foreign keys: the reverse of Down.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both PartnerOrders columns are nullable, so existing order rows need no default and
            // hold null until set; the foreign keys added at the end of Up only check rows where
            // the value is not null.
            migrationBuilder.AddColumn<Guid>(
                name: "CustomerOrgId",
                table: "PartnerOrders",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "DealerStaffUserId",
                table: "PartnerOrders",
                type: "uuid",
                nullable: true);

            // A non-nullable column added to a table that may already hold rows needs a default,
            // so every existing partner profile gets HierarchyLevel 0 when this runs.
            migrationBuilder.AddColumn<int>(
                name: "HierarchyLevel",
                table: "partner_profiles",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Existing partner profiles receive false here, so after Up any profile created before
            // this migration reads as inactive until something updates it.
            migrationBuilder.AddColumn<bool>(
                name: "IsActive",
                table: "partner_profiles",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // No constraint ties this text to PartnerTypeDefinitions.TypeCode or to the
            // PartnerTypeCode columns of MarginRules and MarginTransactions, so any agreement
            // between those values has to be kept by application code.
            migrationBuilder.AddColumn<string>(
                name: "PartnerTypeCode",
                table: "partner_profiles",
                type: "text",
                nullable: false,
                defaultValue: "");

            // A nullable link from a lead to an organization; its index and foreign key are
            // created later in Up, once all new columns and tables are in place.
            migrationBuilder.AddColumn<Guid>(
                name: "ConvertedToOrganizationId",
                table: "Leads",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LeadSource",
                table: "Leads",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Notes",
                table: "Leads",
                type: "text",
                nullable: true);

            // Every follow-up that exists when this runs is marked not completed (false).
            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "LeadFollowUps",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // IncentiveRules has no foreign keys, and its unconstrained numeric columns store
            // exact decimals with no fixed precision or scale. The minimum percent and
            // EffectiveFrom are required, while the maximum, both incentive values and EffectiveTo
            // may be null.
            migrationBuilder.CreateTable(
                name: "IncentiveRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BeneficiaryType = table.Column<string>(type: "text", nullable: false),
                    MetricType = table.Column<string>(type: "text", nullable: false),
                    MinAchievementPercent = table.Column<decimal>(type: "numeric", nullable: false),
                    MaxAchievementPercent = table.Column<decimal>(type: "numeric", nullable: true),
                    IncentivePercent = table.Column<decimal>(type: "numeric", nullable: true),
                    IncentiveAmountInr = table.Column<decimal>(type: "numeric", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    EffectiveFrom = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EffectiveTo = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IncentiveRules", x => x.Id);
                });

            // PartnerTypeDefinitions has no foreign keys, and the PartnerTypeCode columns
            // elsewhere in this migration hold a type code as text rather than this table's Id.
            migrationBuilder.CreateTable(
                name: "PartnerTypeDefinitions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TypeCode = table.Column<string>(type: "text", nullable: false),
                    TypeName = table.Column<string>(type: "text", nullable: false),
                    DefaultHierarchyLevel = table.Column<int>(type: "integer", nullable: false),
                    DefaultMarginPercent = table.Column<decimal>(type: "numeric", nullable: false),
                    AllowsSubDealers = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PartnerTypeDefinitions", x => x.Id);
                });

            // PlanId may be null, so a margin rule can exist without a subscription plan, and the
            // foreign key below only checks rows where PlanId is set.
            migrationBuilder.CreateTable(
                name: "MarginRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PlanId = table.Column<Guid>(type: "uuid", nullable: true),
                    PartnerTypeCode = table.Column<string>(type: "text", nullable: false),
                    HierarchyLevel = table.Column<int>(type: "integer", nullable: false),
                    MarginPercent = table.Column<decimal>(type: "numeric", nullable: false),
                    SharePercent = table.Column<decimal>(type: "numeric", nullable: false),
                    RulePriority = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    EffectiveFrom = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EffectiveTo = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MarginRules", x => x.Id);
                    // No onDelete is given, so EF Core uses NoAction: deleting a SubscriptionPlan
                    // that a margin rule still points to fails instead of clearing or removing the
                    // rule.
                    table.ForeignKey(
                        name: "FK_MarginRules_SubscriptionPlans_PlanId",
                        column: x => x.PlanId,
                        principalTable: "SubscriptionPlans",
                        principalColumn: "Id");
                });

            // A target may point at a partner organization, a staff user, both or neither, since
            // all three link columns are nullable; FinancialYearId gets no foreign key in this
            // migration.
            migrationBuilder.CreateTable(
                name: "TargetDefinitions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PartnerOrgId = table.Column<Guid>(type: "uuid", nullable: true),
                    StaffUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    FinancialYearId = table.Column<Guid>(type: "uuid", nullable: true),
                    TargetPeriod = table.Column<string>(type: "text", nullable: false),
                    PeriodCode = table.Column<string>(type: "text", nullable: true),
                    TargetMetric = table.Column<string>(type: "text", nullable: false),
                    TargetValue = table.Column<decimal>(type: "numeric", nullable: false),
                    AchievedValue = table.Column<decimal>(type: "numeric", nullable: false),
                    AchievementPercentage = table.Column<decimal>(type: "numeric", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TargetDefinitions", x => x.Id);
                    // Like the other foreign keys without onDelete here, these two default to
                    // NoAction, so an organization or user still named by a target cannot be
                    // deleted.
                    table.ForeignKey(
                        name: "FK_TargetDefinitions_organizations_PartnerOrgId",
                        column: x => x.PartnerOrgId,
                        principalTable: "organizations",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_TargetDefinitions_users_StaffUserId",
                        column: x => x.StaffUserId,
                        principalTable: "users",
                        principalColumn: "Id");
                });

            // Every opportunity must belong to a lead, because LeadId is non-nullable; the
            // partner, sales rep and plan links are optional.
            migrationBuilder.CreateTable(
                name: "Opportunities",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    LeadId = table.Column<Guid>(type: "uuid", nullable: false),
                    PartnerOrgId = table.Column<Guid>(type: "uuid", nullable: true),
                    AssignedSalesRepId = table.Column<Guid>(type: "uuid", nullable: true),
                    PlanId = table.Column<Guid>(type: "uuid", nullable: true),
                    Title = table.Column<string>(type: "text", nullable: false),
                    Stage = table.Column<string>(type: "text", nullable: false),
                    EstimatedValueInr = table.Column<decimal>(type: "numeric", nullable: false),
                    ExpectedCloseDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ClosedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    WinLossReason = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Opportunities", x => x.Id);
                    // Cascade means deleting a lead also deletes all of its opportunities in the
                    // same statement, with no separate cleanup step needed.
                    table.ForeignKey(
                        name: "FK_Opportunities_Leads_LeadId",
                        column: x => x.LeadId,
                        principalTable: "Leads",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The remaining three foreign keys keep the NoAction default, so a referenced
                    // plan, organization or user cannot be deleted while an opportunity still
                    // points to it.
                    table.ForeignKey(
                        name: "FK_Opportunities_SubscriptionPlans_PlanId",
                        column: x => x.PlanId,
                        principalTable: "SubscriptionPlans",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Opportunities_organizations_PartnerOrgId",
                        column: x => x.PartnerOrgId,
                        principalTable: "organizations",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Opportunities_users_AssignedSalesRepId",
                        column: x => x.AssignedSalesRepId,
                        principalTable: "users",
                        principalColumn: "Id");
                });

            // The plan, customer organization and partner order links are each optional; Status
            // and MaxDevices must be set, while ActivatedAt and ExpiresAt may stay null.
            migrationBuilder.CreateTable(
                name: "LicenseKeys",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    KeyCode = table.Column<string>(type: "text", nullable: false),
                    PlanId = table.Column<Guid>(type: "uuid", nullable: true),
                    CustomerOrgId = table.Column<Guid>(type: "uuid", nullable: true),
                    PartnerOrderId = table.Column<Guid>(type: "uuid", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: false),
                    MaxDevices = table.Column<int>(type: "integer", nullable: false),
                    ActivatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LicenseKeys", x => x.Id);
                    // Unlike the MarginTransactions link, this one has no cascade: a partner order
                    // that any license key still references cannot be deleted until those keys are
                    // removed or their PartnerOrderId is cleared.
                    table.ForeignKey(
                        name: "FK_LicenseKeys_PartnerOrders_PartnerOrderId",
                        column: x => x.PartnerOrderId,
                        principalTable: "PartnerOrders",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_LicenseKeys_SubscriptionPlans_PlanId",
                        column: x => x.PlanId,
                        principalTable: "SubscriptionPlans",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_LicenseKeys_organizations_CustomerOrgId",
                        column: x => x.CustomerOrgId,
                        principalTable: "organizations",
                        principalColumn: "Id");
                });

            // Holds rows of amounts and rates per partner order, with CalculationBasis as optional
            // text. PartnerOrderId and PartnerOrgId are both required, but only PartnerOrderId
            // carries a foreign key.
            migrationBuilder.CreateTable(
                name: "MarginTransactions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PartnerOrderId = table.Column<Guid>(type: "uuid", nullable: false),
                    PartnerOrgId = table.Column<Guid>(type: "uuid", nullable: false),
                    PartnerTypeCode = table.Column<string>(type: "text", nullable: false),
                    HierarchyLevel = table.Column<int>(type: "integer", nullable: false),
                    BaseAmountInr = table.Column<decimal>(type: "numeric", nullable: false),
                    AppliedRatePercent = table.Column<decimal>(type: "numeric", nullable: false),
                    EarnedMarginInr = table.Column<decimal>(type: "numeric", nullable: false),
                    SharedUpLineInr = table.Column<decimal>(type: "numeric", nullable: false),
                    CalculationBasis = table.Column<string>(type: "text", nullable: true),
                    CalculatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MarginTransactions", x => x.Id);
                    // Cascade: deleting a partner order deletes its margin transactions with it,
                    // though license keys that reference the same order still block the delete.
                    table.ForeignKey(
                        name: "FK_MarginTransactions_PartnerOrders_PartnerOrderId",
                        column: x => x.PartnerOrderId,
                        principalTable: "PartnerOrders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Every foreign key column in this migration gets a single-column index, fourteen
            // indexes for fourteen foreign keys. PostgreSQL does not index referencing columns on
            // its own, and these indexes let joins and parent-row deletes find child rows without
            // scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_Leads_ConvertedToOrganizationId",
                table: "Leads",
                column: "ConvertedToOrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_LicenseKeys_CustomerOrgId",
                table: "LicenseKeys",
                column: "CustomerOrgId");

            migrationBuilder.CreateIndex(
                name: "IX_LicenseKeys_PartnerOrderId",
                table: "LicenseKeys",
                column: "PartnerOrderId");

            migrationBuilder.CreateIndex(
                name: "IX_LicenseKeys_PlanId",
                table: "LicenseKeys",
                column: "PlanId");

            migrationBuilder.CreateIndex(
                name: "IX_MarginRules_PlanId",
                table: "MarginRules",
                column: "PlanId");

            migrationBuilder.CreateIndex(
                name: "IX_MarginTransactions_PartnerOrderId",
                table: "MarginTransactions",
                column: "PartnerOrderId");

            migrationBuilder.CreateIndex(
                name: "IX_Opportunities_AssignedSalesRepId",
                table: "Opportunities",
                column: "AssignedSalesRepId");

            migrationBuilder.CreateIndex(
                name: "IX_Opportunities_LeadId",
                table: "Opportunities",
                column: "LeadId");

            migrationBuilder.CreateIndex(
                name: "IX_Opportunities_PartnerOrgId",
                table: "Opportunities",
                column: "PartnerOrgId");

            migrationBuilder.CreateIndex(
                name: "IX_Opportunities_PlanId",
                table: "Opportunities",
                column: "PlanId");

            // These two indexes, and the one on Leads above, sit on tables that survive a
            // rollback, so Down drops them by name; indexes on the new tables go away with their
            // tables.
            migrationBuilder.CreateIndex(
                name: "IX_PartnerOrders_CustomerOrgId",
                table: "PartnerOrders",
                column: "CustomerOrgId");

            migrationBuilder.CreateIndex(
                name: "IX_PartnerOrders_DealerStaffUserId",
                table: "PartnerOrders",
                column: "DealerStaffUserId");

            migrationBuilder.CreateIndex(
                name: "IX_TargetDefinitions_PartnerOrgId",
                table: "TargetDefinitions",
                column: "PartnerOrgId");

            migrationBuilder.CreateIndex(
                name: "IX_TargetDefinitions_StaffUserId",
                table: "TargetDefinitions",
                column: "StaffUserId");

            // Foreign keys on the existing PartnerOrders and Leads tables cannot be declared
            // inside CreateTable. They are added here, after their columns were created at the
            // start of Up.
            migrationBuilder.AddForeignKey(
                name: "FK_PartnerOrders_organizations_CustomerOrgId",
                table: "PartnerOrders",
                column: "CustomerOrgId",
                principalTable: "organizations",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_PartnerOrders_users_DealerStaffUserId",
                table: "PartnerOrders",
                column: "DealerStaffUserId",
                principalTable: "users",
                principalColumn: "Id");

            // Like the two before it, this foreign key defaults to NoAction, so an organization
            // cannot be deleted while a lead's ConvertedToOrganizationId points to it.
            migrationBuilder.AddForeignKey(
                name: "FK_Leads_organizations_ConvertedToOrganizationId",
                table: "Leads",
                column: "ConvertedToOrganizationId",
                principalTable: "organizations",
                principalColumn: "Id");
        }

        /// <summary>
        /// Rolls the schema back in four stages: drop the foreign keys added to existing tables,
        /// drop the seven new tables, drop the indexes left on existing tables, then drop the new
        /// columns. All data in the dropped tables and columns is lost, and running Up again does
        /// not bring it back.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These constraints belong to tables that survive the rollback, so unlike the new
            // tables' foreign keys they must be removed by name before their columns are dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_Leads_organizations_ConvertedToOrganizationId",
                table: "Leads");

            migrationBuilder.DropForeignKey(
                name: "FK_PartnerOrders_organizations_CustomerOrgId",
                table: "PartnerOrders");

            migrationBuilder.DropForeignKey(
                name: "FK_PartnerOrders_users_DealerStaffUserId",
                table: "PartnerOrders");

            // None of the seven new tables references another, so they can be dropped in any
            // order. Each DropTable also removes that table's indexes and its own foreign keys to
            // PartnerOrders, Leads, organizations, users and SubscriptionPlans.
            migrationBuilder.DropTable(
                name: "IncentiveRules");

            migrationBuilder.DropTable(
                name: "LicenseKeys");

            migrationBuilder.DropTable(
                name: "MarginRules");

            migrationBuilder.DropTable(
                name: "MarginTransactions");

            migrationBuilder.DropTable(
                name: "Opportunities");

            migrationBuilder.DropTable(
                name: "PartnerTypeDefinitions");

            migrationBuilder.DropTable(
                name: "TargetDefinitions");

            // Indexes on the retained tables are removed before their columns, in the reverse of
            // Up, where each index was created after its column existed.
            migrationBuilder.DropIndex(
                name: "IX_PartnerOrders_CustomerOrgId",
                table: "PartnerOrders");

            migrationBuilder.DropIndex(
                name: "IX_PartnerOrders_DealerStaffUserId",
                table: "PartnerOrders");

            migrationBuilder.DropIndex(
                name: "IX_Leads_ConvertedToOrganizationId",
                table: "Leads");

            // Dropping these columns discards the customer-organization and dealer-staff links
            // stored on partner orders; the partner_profiles and Leads drops below likewise
            // discard their values.
            migrationBuilder.DropColumn(
                name: "CustomerOrgId",
                table: "PartnerOrders");

            migrationBuilder.DropColumn(
                name: "DealerStaffUserId",
                table: "PartnerOrders");

            migrationBuilder.DropColumn(
                name: "HierarchyLevel",
                table: "partner_profiles");

            migrationBuilder.DropColumn(
                name: "IsActive",
                table: "partner_profiles");

            migrationBuilder.DropColumn(
                name: "PartnerTypeCode",
                table: "partner_profiles");

            migrationBuilder.DropColumn(
                name: "ConvertedToOrganizationId",
                table: "Leads");

            migrationBuilder.DropColumn(
                name: "LeadSource",
                table: "Leads");

            migrationBuilder.DropColumn(
                name: "Notes",
                table: "Leads");

            // LeadFollowUps is the last existing table touched. After this step the tables,
            // columns, indexes and foreign keys that Up added are all gone.
            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "LeadFollowUps");
        }
    }
}
