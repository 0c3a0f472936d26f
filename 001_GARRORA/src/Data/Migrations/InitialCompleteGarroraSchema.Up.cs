using NpgsqlTypes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using GARRORA.Data;

#nullable disable

namespace GARRORA.Data.Migrations
{
    [DbContext(typeof(GarroraDbContext))]
    [Migration("20261008000000_InitialCompleteGarroraSchema")]
    public partial class InitialCompleteGarroraSchema : Migration
    {
        /// <summary>
        /// Creates every table that Down drops, as they stood before the later migrations added
        /// their columns and tables: the reverse of Down.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each foreign key is declared inline with its table, and PostgreSQL needs the
            // referenced table to exist at that moment, so principals come before dependents.
            // Every table from here to UserSkills has no foreign key of its own, so their order
            // among themselves does not matter. From compliance_definitions down, a table must
            // stay below every table it points at. OrganizationId here is a plain uuid with no
            // foreign key: the database neither rejects an unknown organization nor removes these
            // rows when one is deleted.
            migrationBuilder.CreateTable(
                name: "ArchiveJobs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    RecordsArchived = table.Column<int>(type: "integer", nullable: false),
                    StartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ArchiveJobs", x => x.Id);
                });

            // Every id except the key is a plain uuid with no foreign key.
            migrationBuilder.CreateTable(
                name: "AssignmentPolicies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    ComplianceDefinitionId = table.Column<Guid>(type: "uuid", nullable: true),
                    DepartmentId = table.Column<Guid>(type: "uuid", nullable: true),
                    DefaultAssigneeUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AssignmentPolicies", x => x.Id);
                });

            // Both organization ids and UserId are plain uuids; no unique index stops the same
            // scope being stored twice.
            migrationBuilder.CreateTable(
                name: "ClientAssignmentScopes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ClientOrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClientAssignmentScopes", x => x.Id);
                });

            // SnapshotJson is plain text; PostgreSQL does not check that it parses as JSON.
            migrationBuilder.CreateTable(
                name: "ClientProfileHistories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    SnapshotJson = table.Column<string>(type: "text", nullable: true),
                    ChangedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClientProfileHistories", x => x.Id);
                });

            // Code is not unique in this table. Deleting a category cascades into
            // compliance_definitions and everything below it.
            migrationBuilder.CreateTable(
                name: "compliance_categories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_compliance_categories", x => x.Id);
                });

            // MetricValue is unconstrained numeric, so values are stored exactly at any scale.
            migrationBuilder.CreateTable(
                name: "DashboardMetricSnapshots",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    MetricCode = table.Column<string>(type: "text", nullable: false),
                    MetricValue = table.Column<decimal>(type: "numeric", nullable: false),
                    CapturedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DashboardMetricSnapshots", x => x.Id);
                });

            // Name is capped at 100 characters and unique per organization through the index
            // created below. Deleting a department is blocked by user_department_roles (RESTRICT)
            // and by assigned tasks (NO ACTION).
            migrationBuilder.CreateTable(
                name: "departments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Code = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_departments", x => x.Id);
                });

            // A financial year is referenced by compliance_periods (RESTRICT, which blocks the
            // delete), by compliance_jobs and invoices (CASCADE), and by document_metadata and
            // CommissionTransactions (NO ACTION, which also blocks it). Deleting a year with none
            // of the blocking rows removes its jobs and invoices and everything below them.
            // OrganizationId is nullable and, as the unique index shows, NULL rows are not
            // deduplicated by Code.
            migrationBuilder.CreateTable(
                name: "financial_years",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: true),
                    Code = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    DisplayName = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    StartDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsClosed = table.Column<bool>(type: "boolean", nullable: false),
                    IsArchived = table.Column<bool>(type: "boolean", nullable: false),
                    ClosedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_financial_years", x => x.Id);
                });

            // FinancialYearId and OrganizationId are plain uuids with no foreign key, so closures
            // are not checked against financial_years and are not removed with them.
            migrationBuilder.CreateTable(
                name: "FinancialYearClosures",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    FinancialYearId = table.Column<Guid>(type: "uuid", nullable: false),
                    ClosedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ClosedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ClosureRemarks = table.Column<string>(type: "text", nullable: true),
                    AllowsCorrectionFiling = table.Column<bool>(type: "boolean", nullable: false),
                    ReopenedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ReopenedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReopenReason = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FinancialYearClosures", x => x.Id);
                });

            // RankOrder is unique per organization through an index created below. A level named
            // by user_department_roles cannot be deleted.
            migrationBuilder.CreateTable(
                name: "hierarchy_levels",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    Title = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    RankOrder = table.Column<int>(type: "integer", nullable: false),
                    CanApproveFilings = table.Column<bool>(type: "boolean", nullable: false),
                    CanSignDocuments = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_hierarchy_levels", x => x.Id);
                });

            // No unique index covers (UserId, EventType), so one user can hold several rows for
            // the same event type.
            migrationBuilder.CreateTable(
                name: "NotificationPreferences",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    EventType = table.Column<string>(type: "text", nullable: false),
                    AllowInApp = table.Column<bool>(type: "boolean", nullable: false),
                    AllowEmail = table.Column<bool>(type: "boolean", nullable: false),
                    AllowWhatsApp = table.Column<bool>(type: "boolean", nullable: false),
                    AllowPush = table.Column<bool>(type: "boolean", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotificationPreferences", x => x.Id);
                });

            // TemplateCode carries no uniqueness.
            migrationBuilder.CreateTable(
                name: "NotificationTemplates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TemplateCode = table.Column<string>(type: "text", nullable: false),
                    Category = table.Column<string>(type: "text", nullable: false),
                    TitleTemplate = table.Column<string>(type: "text", nullable: false),
                    BodyTemplate = table.Column<string>(type: "text", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotificationTemplates", x => x.Id);
                });

            // The primary key is the Code string itself, not a uuid, and organizations.OrgTypeCode
            // stores that string directly. A code longer than 30 characters is rejected with an
            // error by PostgreSQL, not cut short.
            migrationBuilder.CreateTable(
                name: "organization_types",
                columns: table => new
                {
                    Code = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_organization_types", x => x.Code);
                });

            // CurrentUsageValue is bigint, allowing counts past integer's 2,147,483,647. No unique
            // index covers (OrganizationId, FeatureCode).
            migrationBuilder.CreateTable(
                name: "OrganizationQuotaUsages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    FeatureCode = table.Column<string>(type: "text", nullable: false),
                    CurrentUsageValue = table.Column<long>(type: "bigint", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrganizationQuotaUsages", x => x.Id);
                });

            // TierCode carries no uniqueness, and partner_profiles.TierCode refers to it only by
            // value.
            migrationBuilder.CreateTable(
                name: "PartnerTiers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TierCode = table.Column<string>(type: "text", nullable: false),
                    TierName = table.Column<string>(type: "text", nullable: false),
                    DefaultMarginPercent = table.Column<decimal>(type: "numeric", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PartnerTiers", x => x.Id);
                });

            // Code is unique across all rows through the index created below and capped at 80
            // characters. Name and Category are optional.
            migrationBuilder.CreateTable(
                name: "permissions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Category = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_permissions", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ReportDefinitions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ReportCode = table.Column<string>(type: "text", nullable: false),
                    ReportName = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReportDefinitions", x => x.Id);
                });

            // ReportCatalogId and EntityId are text, not uuid, and FinancialYearId has no foreign
            // key.
            migrationBuilder.CreateTable(
                name: "ReportExportJobs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    FinancialYearId = table.Column<Guid>(type: "uuid", nullable: true),
                    RequestedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReportCode = table.Column<string>(type: "text", nullable: false),
                    ReportCatalogId = table.Column<string>(type: "text", nullable: true),
                    EntityType = table.Column<string>(type: "text", nullable: true),
                    EntityId = table.Column<string>(type: "text", nullable: true),
                    ExportType = table.Column<string>(type: "text", nullable: false),
                    ExportFormat = table.Column<string>(type: "text", nullable: false),
                    FilterJson = table.Column<string>(type: "text", nullable: true),
                    DateFrom = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DateTo = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: false),
                    RowsExported = table.Column<int>(type: "integer", nullable: false),
                    ErrorMessage = table.Column<string>(type: "text", nullable: true),
                    Source = table.Column<string>(type: "text", nullable: false),
                    RequestedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    StartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReportExportJobs", x => x.Id);
                });

            // RetentionDays is a plain integer with no range check.
            migrationBuilder.CreateTable(
                name: "RetentionPolicies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    EntityType = table.Column<string>(type: "text", nullable: false),
                    RetentionDays = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RetentionPolicies", x => x.Id);
                });

            // OrganizationId is nullable; see the unique index below for how NULL rows behave.
            // RoleCode over 50 characters is rejected.
            migrationBuilder.CreateTable(
                name: "roles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: true),
                    RoleCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    RoleName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_roles", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "RuleEvaluationLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    RuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    FinancialYearId = table.Column<Guid>(type: "uuid", nullable: true),
                    IsApplicableResult = table.Column<bool>(type: "boolean", nullable: false),
                    EvaluationReason = table.Column<string>(type: "text", nullable: true),
                    EvaluatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RuleEvaluationLogs", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Skills",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Category = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Skills", x => x.Id);
                });

            // Neither user column has a foreign key, and nothing stops UserId equalling
            // ManagerUserId.
            migrationBuilder.CreateTable(
                name: "StaffReportingHierarchies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ManagerUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StaffReportingHierarchies", x => x.Id);
                });

            // OrganizationId is nullable and has no foreign key. A config named by
            // document_metadata.StorageConfigId cannot be deleted, because that key is NO ACTION.
            migrationBuilder.CreateTable(
                name: "StorageProviderConfigs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: true),
                    ProviderType = table.Column<string>(type: "text", nullable: false),
                    EndpointUrl = table.Column<string>(type: "text", nullable: true),
                    BucketOrBasePath = table.Column<string>(type: "text", nullable: true),
                    EncryptedCredentialsJson = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StorageProviderConfigs", x => x.Id);
                });

            // Deleting a plan cascades to OrganizationSubscriptions and PartnerOrders. It fails if
            // PlanFeatures.SubscriptionPlanId still points at the plan. It also fails if any
            // cascaded order is named by a CommissionTransactions row, since that key is NO ACTION
            // and the commission is not deleted in the same statement. The price columns are
            // unconstrained numeric, so no scale is imposed.
            migrationBuilder.CreateTable(
                name: "SubscriptionPlans",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PlanCode = table.Column<string>(type: "text", nullable: false),
                    PlanName = table.Column<string>(type: "text", nullable: false),
                    MonthlyPriceInr = table.Column<decimal>(type: "numeric", nullable: false),
                    AnnualPriceInr = table.Column<decimal>(type: "numeric", nullable: false),
                    DealerMonthlyPriceInr = table.Column<decimal>(type: "numeric", nullable: false),
                    DealerAnnualPriceInr = table.Column<decimal>(type: "numeric", nullable: false),
                    MrpAnnualPriceInr = table.Column<decimal>(type: "numeric", nullable: false),
                    OfferTag = table.Column<string>(type: "text", nullable: true),
                    MaxDevices = table.Column<int>(type: "integer", nullable: false),
                    HasWhatsappApi = table.Column<bool>(type: "boolean", nullable: false),
                    HasOnlineDatabaseOption = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SubscriptionPlans", x => x.Id);
                });

            // Neither column has a foreign key, and no unique index covers the pair. Duplicate
            // pairs and a task depending on itself are both stored.
            migrationBuilder.CreateTable(
                name: "task_dependencies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TaskId = table.Column<Guid>(type: "uuid", nullable: false),
                    DependsOnTaskId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_task_dependencies", x => x.Id);
                });

            // TaskId has no foreign key, so these rows remain when a task is removed through its
            // step's cascade.
            migrationBuilder.CreateTable(
                name: "TaskAuditLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TaskId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ActionType = table.Column<string>(type: "text", nullable: false),
                    Details = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskAuditLogs", x => x.Id);
                });

            // Only the primary key is indexed. A lookup by TokenHash or UserId has no supporting
            // index.
            migrationBuilder.CreateTable(
                name: "UserRefreshTokens",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    TokenHash = table.Column<string>(type: "text", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    RevokedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserRefreshTokens", x => x.Id);
                });

            // Deleting a user cascades into credentials, memberships, department roles, comments,
            // notifications, messages they sent, conversation memberships, message reads,
            // follow-ups, entity audit logs and grants they receive. The delete fails while the
            // user is still named through a NO ACTION key. Those keys are: security events,
            // uploaded documents, access logs, document shares, document versions, assigned leads,
            // AI audit logs, approved steps, state transitions, assigned tasks and verified
            // evidence.
            migrationBuilder.CreateTable(
                name: "users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Email = table.Column<string>(type: "character varying(150)", maxLength: 150, nullable: false),
                    FullName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    PhoneNumber = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_users", x => x.Id);
                });

            // Neither column has a foreign key, and no unique index covers (UserId, SkillId).
            migrationBuilder.CreateTable(
                name: "UserSkills",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    SkillId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProficiencyLevel = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserSkills", x => x.Id);
                });

            // Deleting a category cascades through every definition in it. That reaches their
            // templates, template steps and evidence requirements, rules and rule criteria,
            // schedules, and compliance jobs with their steps, tasks, evidence links, transitions
            // and grants. OrganizationId is nullable and has no foreign key.
            migrationBuilder.CreateTable(
                name: "compliance_definitions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: true),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Title = table.Column<string>(type: "text", nullable: false),
                    Frequency = table.Column<string>(type: "text", nullable: false),
                    DefaultFrequency = table.Column<string>(type: "text", nullable: false),
                    IsStatutory = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    JurisdictionState = table.Column<string>(type: "text", nullable: true),
                    SectionReference = table.Column<string>(type: "text", nullable: true),
                    EffectiveFrom = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    EffectiveTo = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_compliance_definitions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_compliance_definitions_compliance_categories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "compliance_categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A PeriodCode over 30 characters or a PeriodName over 80 is rejected by PostgreSQL
            // with an error, not truncated. No check orders StartDate before EndDate.
            migrationBuilder.CreateTable(
                name: "compliance_periods",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    FinancialYearId = table.Column<Guid>(type: "uuid", nullable: false),
                    PeriodCode = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                    PeriodName = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                    PeriodType = table.Column<string>(type: "text", nullable: false),
                    StartDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    StatutoryCutoffDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_compliance_periods", x => x.Id);
                    // RESTRICT is checked immediately, not at the end of the statement as the
                    // default NO ACTION is. While any period points at a financial year, deleting
                    // that year fails outright, even though compliance_jobs and invoices are
                    // declared to cascade from it. Those cascades therefore only ever run for a
                    // year that has no periods.
                    table.ForeignKey(
                        name: "FK_compliance_periods_financial_years_FinancialYearId",
                        column: x => x.FinancialYearId,
                        principalTable: "financial_years",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Deleting an organization cascades into client_profiles, organization_settings,
            // memberships, addresses, bank details, contacts, subscriptions, partner_profiles,
            // invoices on either side, payments, compliance_jobs on either side, documents it
            // owns, audit logs and access grants. It is blocked while any
            // organization_relationships row names it. It is also blocked while a partner profile
            // names it as ParentDealerOrgId, or a document, lead, share or conversation points at
            // it through a NO ACTION key.
            migrationBuilder.CreateTable(
                name: "organizations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    LegalName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    TradeName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    PanNumber = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    Gstin = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    CinLlpin = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    OrgTypeCode = table.Column<string>(type: "character varying(30)", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    DateOfIncorporation = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    AddressState = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_organizations", x => x.Id);
                    // RESTRICT keeps an organization type from being deleted while any
                    // organization uses it. No update action is given, so changing a referenced
                    // Code is refused as well. OrgTypeCode is declared character varying(30)
                    // without a maxLength argument, but the store type alone caps it at 30
                    // characters, matching organization_types.Code.
                    table.ForeignKey(
                        name: "FK_organizations_organization_types_OrgTypeCode",
                        column: x => x.OrgTypeCode,
                        principalTable: "organization_types",
                        principalColumn: "Code",
                        onDelete: ReferentialAction.Restrict);
                });

            // Role and permission links cascade from both ends.
            migrationBuilder.CreateTable(
                name: "role_permissions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    RoleId = table.Column<Guid>(type: "uuid", nullable: false),
                    PermissionId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_role_permissions", x => x.Id);
                    // Deleting a permission or a role removes the link rows through these
                    // cascades. The role delete is still blocked by memberships or department
                    // roles that reference it.
                    table.ForeignKey(
                        name: "FK_role_permissions_permissions_PermissionId",
                        column: x => x.PermissionId,
                        principalTable: "permissions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_role_permissions_roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // QuotaValue is bigint.
            migrationBuilder.CreateTable(
                name: "PlanFeatures",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PlanId = table.Column<Guid>(type: "uuid", nullable: false),
                    FeatureCode = table.Column<string>(type: "text", nullable: false),
                    QuotaValue = table.Column<long>(type: "bigint", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    SubscriptionPlanId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PlanFeatures", x => x.Id);
                    // Only SubscriptionPlanId is bound to SubscriptionPlans; PlanId is a plain
                    // uuid with no constraint. With no onDelete given, this key is created as NO
                    // ACTION. So deleting a plan fails while any feature row's SubscriptionPlanId
                    // still points at it.
                    table.ForeignKey(
                        name: "FK_PlanFeatures_SubscriptionPlans_SubscriptionPlanId",
                        column: x => x.SubscriptionPlanId,
                        principalTable: "SubscriptionPlans",
                        principalColumn: "Id");
                });

            // Comments cascade from their author. ComplianceJobId and ComplianceTaskId are plain
            // uuids with no foreign key.
            migrationBuilder.CreateTable(
                name: "Comments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    ComplianceJobId = table.Column<Guid>(type: "uuid", nullable: true),
                    ComplianceTaskId = table.Column<Guid>(type: "uuid", nullable: true),
                    AuthorUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Body = table.Column<string>(type: "text", nullable: false),
                    VisibilityScope = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Comments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Comments_users_AuthorUserId",
                        column: x => x.AuthorUserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // IsRead and ReadAt are separate columns; nothing in the schema keeps them consistent.
            migrationBuilder.CreateTable(
                name: "Notifications",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Title = table.Column<string>(type: "text", nullable: false),
                    Body = table.Column<string>(type: "text", nullable: false),
                    NavigationUrl = table.Column<string>(type: "text", nullable: true),
                    IsRead = table.Column<bool>(type: "boolean", nullable: false),
                    ReadAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Notifications", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Notifications_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // UserId is nullable, so events without a user are stored. The key is NO ACTION, so a
            // user with any logged event cannot be deleted.
            migrationBuilder.CreateTable(
                name: "SecurityEventLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    EventType = table.Column<string>(type: "text", nullable: false),
                    Details = table.Column<string>(type: "text", nullable: true),
                    IpAddress = table.Column<string>(type: "text", nullable: true),
                    UserAgent = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SecurityEventLogs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SecurityEventLogs_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id");
                });

            // The primary key is UserId itself, giving at most one credential row per user. It is
            // removed with the user.
            migrationBuilder.CreateTable(
                name: "user_credentials",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    PasswordHash = table.Column<string>(type: "text", nullable: false),
                    AccessFailedCount = table.Column<int>(type: "integer", nullable: false),
                    IsTwoFactorEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    LockoutEndAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    MustResetPassword = table.Column<bool>(type: "boolean", nullable: false),
                    PasswordChangedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    TwoFactorSecret = table.Column<string>(type: "text", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_user_credentials", x => x.UserId);
                    table.ForeignKey(
                        name: "FK_user_credentials_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // UserId cascades; department, role and level are RESTRICT. LevelId is optional.
            migrationBuilder.CreateTable(
                name: "user_department_roles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    DepartmentId = table.Column<Guid>(type: "uuid", nullable: false),
                    RoleId = table.Column<Guid>(type: "uuid", nullable: false),
                    LevelId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_user_department_roles", x => x.Id);
                    table.ForeignKey(
                        name: "FK_user_department_roles_departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "departments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_user_department_roles_hierarchy_levels_LevelId",
                        column: x => x.LevelId,
                        principalTable: "hierarchy_levels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // RESTRICT on role, department and level: none can be deleted while a
                    // user_department_roles row names it. Deleting the user alone removes these
                    // rows.
                    table.ForeignKey(
                        name: "FK_user_department_roles_roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_user_department_roles_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Templates cascade from their definition. Nothing limits IsCurrentVersion to one row
            // per definition, and VersionNumber is not unique.
            migrationBuilder.CreateTable(
                name: "compliance_templates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ComplianceDefinitionId = table.Column<Guid>(type: "uuid", nullable: false),
                    Title = table.Column<string>(type: "text", nullable: false),
                    VersionNumber = table.Column<int>(type: "integer", nullable: false),
                    IsCurrentVersion = table.Column<bool>(type: "boolean", nullable: false),
                    EffectiveFrom = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_compliance_templates", x => x.Id);
                    // PostgreSQL caps identifiers at 63 bytes, so the generated name is cut to fit
                    // and ends in "~". Here "FK_" plus the two table names plus "ComplianceDefin"
                    // reaches 62 characters, and the "~" makes 63. Any later operation that drops
                    // or renames this constraint must use the cut name exactly.
                    table.ForeignKey(
                        name: "FK_compliance_templates_compliance_definitions_ComplianceDefin~",
                        column: x => x.ComplianceDefinitionId,
                        principalTable: "compliance_definitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Rules cascade from their definition, and criteria cascade from rules.
            // RuleEvaluationLogs.RuleId has no foreign key, so evaluation rows remain after a rule
            // is deleted.
            migrationBuilder.CreateTable(
                name: "ComplianceRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: true),
                    ComplianceDefinitionId = table.Column<Guid>(type: "uuid", nullable: false),
                    RuleCode = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    EffectiveFrom = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    EffectiveTo = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ComplianceRules", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ComplianceRules_compliance_definitions_ComplianceDefinition~",
                        column: x => x.ComplianceDefinitionId,
                        principalTable: "compliance_definitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Schedules cascade from their definition. The day-offset columns are plain integers
            // with no range or sign check.
            migrationBuilder.CreateTable(
                name: "ComplianceSchedules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: true),
                    ComplianceDefinitionId = table.Column<Guid>(type: "uuid", nullable: false),
                    ScheduleName = table.Column<string>(type: "text", nullable: false),
                    DueDayOffset = table.Column<int>(type: "integer", nullable: false),
                    ReminderDaysBeforeDue = table.Column<int>(type: "integer", nullable: false),
                    EscalationDaysOverdue = table.Column<int>(type: "integer", nullable: false),
                    AdjustForHolidays = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ComplianceSchedules", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ComplianceSchedules_compliance_definitions_ComplianceDefini~",
                        column: x => x.ComplianceDefinitionId,
                        principalTable: "compliance_definitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The primary key is OrganizationId itself, giving at most one profile per
            // organization, removed with it.
            migrationBuilder.CreateTable(
                name: "client_profiles",
                columns: table => new
                {
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    AnnualTurnoverInr = table.Column<decimal>(type: "numeric", nullable: true),
                    BusinessActivity = table.Column<string>(type: "text", nullable: true),
                    IndustrySector = table.Column<string>(type: "text", nullable: true),
                    HasEsiRegistration = table.Column<bool>(type: "boolean", nullable: false),
                    HasPfRegistration = table.Column<bool>(type: "boolean", nullable: false),
                    HasProfessionalTax = table.Column<bool>(type: "boolean", nullable: false),
                    HasTdsApplicability = table.Column<bool>(type: "boolean", nullable: false),
                    IsCompositionScheme = table.Column<bool>(type: "boolean", nullable: false),
                    EmployeeCountBracket = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_client_profiles", x => x.OrganizationId);
                    table.ForeignKey(
                        name: "FK_client_profiles_organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The owning organization cascades, while the client organization, financial year,
            // storage config and uploader are NO ACTION and block their own deletes. FileSizeBytes
            // is bigint because integer stops at 2,147,483,647 bytes, about 2 GiB.
            // CurrentVersionNumber is not tied to DocumentVersions.
            migrationBuilder.CreateTable(
                name: "document_metadata",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OwningOrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    ClientOrganizationId = table.Column<Guid>(type: "uuid", nullable: true),
                    FinancialYearId = table.Column<Guid>(type: "uuid", nullable: true),
                    StorageConfigId = table.Column<Guid>(type: "uuid", nullable: true),
                    UploadedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    FileName = table.Column<string>(type: "text", nullable: false),
                    FileExtension = table.Column<string>(type: "text", nullable: true),
                    ContentType = table.Column<string>(type: "text", nullable: true),
                    FileSizeBytes = table.Column<long>(type: "bigint", nullable: false),
                    Sha256Hash = table.Column<string>(type: "text", nullable: true),
                    StorageKey = table.Column<string>(type: "text", nullable: false),
                    CurrentVersionNumber = table.Column<int>(type: "integer", nullable: false),
                    Classification = table.Column<string>(type: "text", nullable: false),
                    IsArchived = table.Column<bool>(type: "boolean", nullable: false),
                    ArchivedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_document_metadata", x => x.Id);
                    table.ForeignKey(
                        name: "FK_document_metadata_StorageProviderConfigs_StorageConfigId",
                        column: x => x.StorageConfigId,
                        principalTable: "StorageProviderConfigs",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_document_metadata_financial_years_FinancialYearId",
                        column: x => x.FinancialYearId,
                        principalTable: "financial_years",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_document_metadata_organizations_ClientOrganizationId",
                        column: x => x.ClientOrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_document_metadata_organizations_OwningOrganizationId",
                        column: x => x.OwningOrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_document_metadata_users_UploadedByUserId",
                        column: x => x.UploadedByUserId,
                        principalTable: "users",
                        principalColumn: "Id");
                });

            // Both keys cascade, so deleting a user or an organization also deletes the audit rows
            // tied to it. EntityId is text, so keys of any form fit.
            migrationBuilder.CreateTable(
                name: "EntityAuditLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    FinancialYearId = table.Column<Guid>(type: "uuid", nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    EntityName = table.Column<string>(type: "text", nullable: false),
                    EntityId = table.Column<string>(type: "text", nullable: false),
                    ActionType = table.Column<string>(type: "text", nullable: false),
                    ChangesJson = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EntityAuditLogs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_EntityAuditLogs_organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_EntityAuditLogs_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // numeric with no precision or scale stores the exact value written, with no rounding.
            // 100.005 is kept as 100.005, not 100.01. Nothing ties TotalAmountInr to SubTotalInr
            // plus TaxTotalInr, or PaidAmountInr to the payment rows.
            migrationBuilder.CreateTable(
                name: "invoices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BillingOrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    BilledToOrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    FinancialYearId = table.Column<Guid>(type: "uuid", nullable: false),
                    InvoiceNumber = table.Column<string>(type: "text", nullable: false),
                    InvoiceCategory = table.Column<string>(type: "text", nullable: false),
                    InvoiceDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    DueDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    SubTotalInr = table.Column<decimal>(type: "numeric", nullable: false),
                    TaxTotalInr = table.Column<decimal>(type: "numeric", nullable: false),
                    TotalAmountInr = table.Column<decimal>(type: "numeric", nullable: false),
                    PaidAmountInr = table.Column<decimal>(type: "numeric", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    PaidAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_invoices", x => x.Id);
                    table.ForeignKey(
                        name: "FK_invoices_financial_years_FinancialYearId",
                        column: x => x.FinancialYearId,
                        principalTable: "financial_years",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_invoices_organizations_BilledToOrganizationId",
                        column: x => x.BilledToOrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_invoices_organizations_BillingOrganizationId",
                        column: x => x.BillingOrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PartnerOrgId and AssignedSalesRepId are NO ACTION, so an organization or user still
            // named by a lead cannot be deleted.
            migrationBuilder.CreateTable(
                name: "Leads",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PartnerOrgId = table.Column<Guid>(type: "uuid", nullable: true),
                    AssignedSalesRepId = table.Column<Guid>(type: "uuid", nullable: true),
                    ContactName = table.Column<string>(type: "text", nullable: false),
                    OrganizationName = table.Column<string>(type: "text", nullable: true),
                    Email = table.Column<string>(type: "text", nullable: true),
                    PhoneNumber = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: false),
                    ConvertedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Leads", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Leads_organizations_PartnerOrgId",
                        column: x => x.PartnerOrgId,
                        principalTable: "organizations",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Leads_users_AssignedSalesRepId",
                        column: x => x.AssignedSalesRepId,
                        principalTable: "users",
                        principalColumn: "Id");
                });

            // DurationMs is integer, which tops out at 2,147,483,647 ms, about 24.8 days. The user
            // link is NO ACTION.
            migrationBuilder.CreateTable(
                name: "LocalAiAuditLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    OperationType = table.Column<string>(type: "text", nullable: false),
                    ContextTokensCount = table.Column<int>(type: "integer", nullable: false),
                    OutputTokensCount = table.Column<int>(type: "integer", nullable: false),
                    DurationMs = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalAiAuditLogs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LocalAiAuditLogs_organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_LocalAiAuditLogs_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id");
                });

            // Both keys cascade. Nothing limits IsPrimaryOrganization to one row per user.
            migrationBuilder.CreateTable(
                name: "organization_memberships",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsPrimaryOrganization = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_organization_memberships", x => x.Id);
                    table.ForeignKey(
                        name: "FK_organization_memberships_organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_organization_memberships_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // RelationshipType and Status are capped at 50 and 30 characters; longer values are
            // rejected.
            migrationBuilder.CreateTable(
                name: "organization_relationships",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    FromOrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    ToOrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    RelationshipType = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Status = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    StartDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_organization_relationships", x => x.Id);
                    // Both ends are RESTRICT. An organization on either side of any relationship
                    // cannot be deleted until the relationship rows are removed first.
                    table.ForeignKey(
                        name: "FK_organization_relationships_organizations_FromOrganizationId",
                        column: x => x.FromOrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_organization_relationships_organizations_ToOrganizationId",
                        column: x => x.ToOrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // One settings row per organization, keyed by OrganizationId. The financial-year day
            // and month columns are plain integers with no range check, so day 31 of month 2 is
            // stored. ActiveFinancialYear is text, not a key to financial_years.
            migrationBuilder.CreateTable(
                name: "organization_settings",
                columns: table => new
                {
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    AlertEmail = table.Column<string>(type: "text", nullable: true),
                    AlertMobile = table.Column<string>(type: "text", nullable: true),
                    AlternateContactNumber = table.Column<string>(type: "text", nullable: true),
                    AutoAssignJobsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    ContactTimingStart = table.Column<string>(type: "text", nullable: true),
                    ContactTimingEnd = table.Column<string>(type: "text", nullable: true),
                    CountryCode = table.Column<string>(type: "text", nullable: false),
                    CountryName = table.Column<string>(type: "text", nullable: false),
                    CurrencyCode = table.Column<string>(type: "text", nullable: false),
                    CurrencySymbol = table.Column<string>(type: "text", nullable: false),
                    DefaultDueDayOffset = table.Column<int>(type: "integer", nullable: false),
                    DefaultStorageProvider = table.Column<string>(type: "text", nullable: true),
                    FinancialYearStartDay = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearStartMonth = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearEndDay = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearEndMonth = table.Column<int>(type: "integer", nullable: false),
                    PrimaryContactDesignation = table.Column<string>(type: "text", nullable: true),
                    PrimaryContactPerson = table.Column<string>(type: "text", nullable: true),
                    PrimaryEmail = table.Column<string>(type: "text", nullable: true),
                    PrimaryMobile = table.Column<string>(type: "text", nullable: true),
                    RequireApprovalForFilings = table.Column<bool>(type: "boolean", nullable: false),
                    TimeZoneId = table.Column<string>(type: "text", nullable: false),
                    UsePrimaryForAlerts = table.Column<bool>(type: "boolean", nullable: false),
                    WeeklyHolidays = table.Column<string>(type: "text", nullable: true),
                    WorkingHoursStart = table.Column<string>(type: "text", nullable: true),
                    WorkingHoursEnd = table.Column<string>(type: "text", nullable: true),
                    ActiveFinancialYear = table.Column<string>(type: "text", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_organization_settings", x => x.OrganizationId);
                    table.ForeignKey(
                        name: "FK_organization_settings_organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Addresses cascade from the organization. Nothing limits IsPrimary to one row per
            // organization; the same holds for bank details and contacts below.
            migrationBuilder.CreateTable(
                name: "OrganizationAddresses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    AddressType = table.Column<string>(type: "text", nullable: false),
                    AddressLine1 = table.Column<string>(type: "text", nullable: false),
                    City = table.Column<string>(type: "text", nullable: true),
                    State = table.Column<string>(type: "text", nullable: true),
                    PostalCode = table.Column<string>(type: "text", nullable: true),
                    Country = table.Column<string>(type: "text", nullable: false),
                    IsPrimary = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrganizationAddresses", x => x.Id);
                    table.ForeignKey(
                        name: "FK_OrganizationAddresses_organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Bank rows cascade from the organization.
            migrationBuilder.CreateTable(
                name: "OrganizationBankDetails",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    BankName = table.Column<string>(type: "text", nullable: true),
                    AccountNumber = table.Column<string>(type: "text", nullable: true),
                    IfscCode = table.Column<string>(type: "text", nullable: true),
                    IsPrimary = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrganizationBankDetails", x => x.Id);
                    table.ForeignKey(
                        name: "FK_OrganizationBankDetails_organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Contacts cascade from the organization.
            migrationBuilder.CreateTable(
                name: "OrganizationContacts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    ContactName = table.Column<string>(type: "text", nullable: false),
                    Designation = table.Column<string>(type: "text", nullable: true),
                    Email = table.Column<string>(type: "text", nullable: true),
                    PhoneNumber = table.Column<string>(type: "text", nullable: true),
                    IsPrimary = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrganizationContacts", x => x.Id);
                    table.ForeignKey(
                        name: "FK_OrganizationContacts_organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Subscriptions cascade from both the organization and the plan.
            migrationBuilder.CreateTable(
                name: "OrganizationSubscriptions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    PlanId = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    StartDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CancelledAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrganizationSubscriptions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_OrganizationSubscriptions_SubscriptionPlans_PlanId",
                        column: x => x.PlanId,
                        principalTable: "SubscriptionPlans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_OrganizationSubscriptions_organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One partner profile per organization, keyed by OrganizationId. TierCode is text with
            // no key to PartnerTiers.
            migrationBuilder.CreateTable(
                name: "partner_profiles",
                columns: table => new
                {
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    ParentDealerOrgId = table.Column<Guid>(type: "uuid", nullable: true),
                    TierCode = table.Column<string>(type: "text", nullable: false),
                    OnboardedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_partner_profiles", x => x.OrganizationId);
                    table.ForeignKey(
                        name: "FK_partner_profiles_organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // RESTRICT, so a dealer organization cannot be deleted while any partner
                    // profile lists it as parent. This holds even though its own profile would
                    // cascade away.
                    table.ForeignKey(
                        name: "FK_partner_profiles_organizations_ParentDealerOrgId",
                        column: x => x.ParentDealerOrgId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Deliveries cascade from their notification, which cascades from its user. Deleting a
            // user removes both levels.
            migrationBuilder.CreateTable(
                name: "NotificationDeliveries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    NotificationId = table.Column<Guid>(type: "uuid", nullable: false),
                    Channel = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    GatewayResponse = table.Column<string>(type: "text", nullable: true),
                    SentAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeliveredAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotificationDeliveries", x => x.Id);
                    table.ForeignKey(
                        name: "FK_NotificationDeliveries_Notifications_NotificationId",
                        column: x => x.NotificationId,
                        principalTable: "Notifications",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Deleting either the owning or the controlling organization deletes the job, and with
            // it its steps, tasks, evidence links, state transitions and access grants. Period and
            // template are optional NO ACTION links. Unlike most tables, UpdatedAt is nullable
            // here.
            migrationBuilder.CreateTable(
                name: "compliance_jobs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OwningOrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    ControllingOrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    ComplianceDefinitionId = table.Column<Guid>(type: "uuid", nullable: false),
                    FinancialYearId = table.Column<Guid>(type: "uuid", nullable: false),
                    PeriodId = table.Column<Guid>(type: "uuid", nullable: true),
                    TemplateVersionId = table.Column<Guid>(type: "uuid", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: false),
                    DueDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    StatutoryExtendedDueDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    StartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    RiskLevel = table.Column<string>(type: "text", nullable: true),
                    DisclosureLevel = table.Column<string>(type: "text", nullable: true),
                    UdinNumber = table.Column<string>(type: "text", nullable: true),
                    FilingAcknowledgmentNumber = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_compliance_jobs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_compliance_jobs_compliance_definitions_ComplianceDefinition~",
                        column: x => x.ComplianceDefinitionId,
                        principalTable: "compliance_definitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // NO ACTION. A period still named by a job cannot be deleted, on top of the
                    // RESTRICT that financial_years already places on periods.
                    table.ForeignKey(
                        name: "FK_compliance_jobs_compliance_periods_PeriodId",
                        column: x => x.PeriodId,
                        principalTable: "compliance_periods",
                        principalColumn: "Id");
                    // NO ACTION, checked at the end of the statement. Deleting a compliance
                    // definition removes its templates and its jobs together, so a job pointing at
                    // one of those templates does not block the delete. A template named by a job
                    // that survives the delete cannot be removed.
                    table.ForeignKey(
                        name: "FK_compliance_jobs_compliance_templates_TemplateVersionId",
                        column: x => x.TemplateVersionId,
                        principalTable: "compliance_templates",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_compliance_jobs_financial_years_FinancialYearId",
                        column: x => x.FinancialYearId,
                        principalTable: "financial_years",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_compliance_jobs_organizations_ControllingOrganizationId",
                        column: x => x.ControllingOrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_compliance_jobs_organizations_OwningOrganizationId",
                        column: x => x.OwningOrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Steps cascade from their template. No unique index covers (TemplateId,
            // StepSequence).
            migrationBuilder.CreateTable(
                name: "template_steps",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TemplateId = table.Column<Guid>(type: "uuid", nullable: false),
                    Title = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    StepSequence = table.Column<int>(type: "integer", nullable: false),
                    RequiresApproval = table.Column<bool>(type: "boolean", nullable: false),
                    RequiredApprovalLevelRank = table.Column<int>(type: "integer", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_template_steps", x => x.Id);
                    table.ForeignKey(
                        name: "FK_template_steps_compliance_templates_TemplateId",
                        column: x => x.TemplateId,
                        principalTable: "compliance_templates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Criteria cascade from their rule; Operator and TargetValue are free text.
            migrationBuilder.CreateTable(
                name: "RuleCriteria",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    RuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    FieldName = table.Column<string>(type: "text", nullable: false),
                    Operator = table.Column<string>(type: "text", nullable: false),
                    TargetValue = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RuleCriteria", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RuleCriteria_ComplianceRules_RuleId",
                        column: x => x.RuleId,
                        principalTable: "ComplianceRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Access log rows cascade from their document, so deleting a document deletes its
            // access history. UserId is nullable and NO ACTION.
            migrationBuilder.CreateTable(
                name: "DocumentAccessLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ActionType = table.Column<string>(type: "text", nullable: false),
                    IpAddress = table.Column<string>(type: "text", nullable: true),
                    AccessedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DocumentAccessLogs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DocumentAccessLogs_document_metadata_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "document_metadata",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_DocumentAccessLogs_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id");
                });

            // Shares cascade from the document. The org, creator and shared-with user are NO
            // ACTION. A null MaxDownloadCount is stored as null, and the database does not compare
            // CurrentDownloadCount with it.
            migrationBuilder.CreateTable(
                name: "DocumentShares",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: false),
                    SharedWithOrgId = table.Column<Guid>(type: "uuid", nullable: true),
                    SharedWithUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CanDownload = table.Column<bool>(type: "boolean", nullable: false),
                    MaxDownloadCount = table.Column<int>(type: "integer", nullable: true),
                    CurrentDownloadCount = table.Column<int>(type: "integer", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DocumentShares", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DocumentShares_document_metadata_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "document_metadata",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_DocumentShares_organizations_SharedWithOrgId",
                        column: x => x.SharedWithOrgId,
                        principalTable: "organizations",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_DocumentShares_users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalTable: "users",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_DocumentShares_users_SharedWithUserId",
                        column: x => x.SharedWithUserId,
                        principalTable: "users",
                        principalColumn: "Id");
                });

            // Versions cascade from their document. No unique index covers (DocumentId,
            // VersionNumber), so the same number can be stored twice for one document.
            migrationBuilder.CreateTable(
                name: "DocumentVersions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: false),
                    VersionNumber = table.Column<int>(type: "integer", nullable: false),
                    StorageKey = table.Column<string>(type: "text", nullable: false),
                    FileSizeBytes = table.Column<long>(type: "bigint", nullable: false),
                    Sha256Hash = table.Column<string>(type: "text", nullable: true),
                    ChangeSummary = table.Column<string>(type: "text", nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DocumentVersions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DocumentVersions_document_metadata_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "document_metadata",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_DocumentVersions_users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalTable: "users",
                        principalColumn: "Id");
                });

            // Lines cascade from their invoice. LineTotalInr is stored as written; the database
            // does not derive it from Quantity, UnitPriceInr and TaxRatePercent.
            migrationBuilder.CreateTable(
                name: "InvoiceLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    InvoiceId = table.Column<Guid>(type: "uuid", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: false),
                    SacHsnCode = table.Column<string>(type: "text", nullable: true),
                    Quantity = table.Column<decimal>(type: "numeric", nullable: false),
                    UnitPriceInr = table.Column<decimal>(type: "numeric", nullable: false),
                    TaxRatePercent = table.Column<decimal>(type: "numeric", nullable: false),
                    LineTotalInr = table.Column<decimal>(type: "numeric", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InvoiceLines", x => x.Id);
                    table.ForeignKey(
                        name: "FK_InvoiceLines_invoices_InvoiceId",
                        column: x => x.InvoiceId,
                        principalTable: "invoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Payments cascade from both the invoice and the organization. FinancialYearId is a
            // plain uuid with no foreign key, so it is not checked against financial_years.
            migrationBuilder.CreateTable(
                name: "payments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    InvoiceId = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    FinancialYearId = table.Column<Guid>(type: "uuid", nullable: true),
                    AmountInr = table.Column<decimal>(type: "numeric", nullable: false),
                    PaymentDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    PaymentMethod = table.Column<string>(type: "text", nullable: false),
                    GatewayTransactionId = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_payments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_payments_invoices_InvoiceId",
                        column: x => x.InvoiceId,
                        principalTable: "invoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_payments_organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Follow-ups cascade from both the lead and the user.
            migrationBuilder.CreateTable(
                name: "LeadFollowUps",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    LeadId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    InteractionAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    InteractionNotes = table.Column<string>(type: "text", nullable: true),
                    NextFollowUpDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LeadFollowUps", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LeadFollowUps_Leads_LeadId",
                        column: x => x.LeadId,
                        principalTable: "Leads",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_LeadFollowUps_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Role rows cascade from their membership, while RoleId is RESTRICT.
            migrationBuilder.CreateTable(
                name: "organization_membership_roles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    MembershipId = table.Column<Guid>(type: "uuid", nullable: false),
                    RoleId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_organization_membership_roles", x => x.Id);
                    table.ForeignKey(
                        name: "FK_organization_membership_roles_organization_memberships_Memb~",
                        column: x => x.MembershipId,
                        principalTable: "organization_memberships",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // RESTRICT. A role assigned to any membership cannot be deleted, while
                    // deleting the membership removes its role rows through the cascade above.
                    table.ForeignKey(
                        name: "FK_organization_membership_roles_roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // OrderNumber carries no unique index.
            migrationBuilder.CreateTable(
                name: "PartnerOrders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PartnerOrgId = table.Column<Guid>(type: "uuid", nullable: false),
                    PlanId = table.Column<Guid>(type: "uuid", nullable: false),
                    FinancialYearId = table.Column<Guid>(type: "uuid", nullable: true),
                    OrderNumber = table.Column<string>(type: "text", nullable: false),
                    LicenseKeyCount = table.Column<int>(type: "integer", nullable: false),
                    TotalAmountInr = table.Column<decimal>(type: "numeric", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    OrderDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    FulfilledAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PartnerOrders", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PartnerOrders_SubscriptionPlans_PlanId",
                        column: x => x.PlanId,
                        principalTable: "SubscriptionPlans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_PartnerOrders_organizations_PartnerOrgId",
                        column: x => x.PartnerOrgId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // PartnerOrgId carries two keys, one to organizations.Id and one to
                    // partner_profiles.OrganizationId. An order can only be written for an
                    // organization that also has a partner profile. Deleting either row removes
                    // the order, and the organization delete reaches it by both paths, which
                    // PostgreSQL accepts.
                    table.ForeignKey(
                        name: "FK_PartnerOrders_partner_profiles_PartnerOrgId",
                        column: x => x.PartnerOrgId,
                        principalTable: "partner_profiles",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Deleting a job deletes its steps, and each step's tasks go with it. ApprovedByUserId
            // is NO ACTION, so a user who approved a step cannot be deleted. TemplateStepId is a
            // plain uuid with no constraint.
            migrationBuilder.CreateTable(
                name: "compliance_steps",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    JobId = table.Column<Guid>(type: "uuid", nullable: false),
                    TemplateStepId = table.Column<Guid>(type: "uuid", nullable: true),
                    Title = table.Column<string>(type: "text", nullable: false),
                    StepOrder = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    RequiresApproval = table.Column<bool>(type: "boolean", nullable: false),
                    RequiredApprovalLevelRank = table.Column<int>(type: "integer", nullable: true),
                    ApprovedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ApprovedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    StartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_compliance_steps", x => x.Id);
                    table.ForeignKey(
                        name: "FK_compliance_steps_compliance_jobs_JobId",
                        column: x => x.JobId,
                        principalTable: "compliance_jobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_compliance_steps_users_ApprovedByUserId",
                        column: x => x.ApprovedByUserId,
                        principalTable: "users",
                        principalColumn: "Id");
                });

            // OrganizationId and ComplianceStepId are plain uuids with no foreign key. The job and
            // client organization links are NO ACTION, and each one blocks the delete of what it
            // names.
            migrationBuilder.CreateTable(
                name: "Conversations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    ClientOrganizationId = table.Column<Guid>(type: "uuid", nullable: true),
                    ComplianceJobId = table.Column<Guid>(type: "uuid", nullable: true),
                    ComplianceStepId = table.Column<Guid>(type: "uuid", nullable: true),
                    ContextType = table.Column<string>(type: "text", nullable: false),
                    Title = table.Column<string>(type: "text", nullable: true),
                    LastMessageAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ArchivedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Conversations", x => x.Id);
                    // NO ACTION with no cascade into Conversations. A compliance job that any
                    // conversation names cannot be deleted, and neither can the organization,
                    // financial year or compliance definition whose cascade would reach that job.
                    table.ForeignKey(
                        name: "FK_Conversations_compliance_jobs_ComplianceJobId",
                        column: x => x.ComplianceJobId,
                        principalTable: "compliance_jobs",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Conversations_organizations_ClientOrganizationId",
                        column: x => x.ClientOrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id");
                });

            // Transitions cascade from their job. StepId has no foreign key. The acting user is NO
            // ACTION.
            migrationBuilder.CreateTable(
                name: "WorkflowStateTransitions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    JobId = table.Column<Guid>(type: "uuid", nullable: false),
                    StepId = table.Column<Guid>(type: "uuid", nullable: true),
                    FromStatus = table.Column<string>(type: "text", nullable: true),
                    ToStatus = table.Column<string>(type: "text", nullable: false),
                    Remarks = table.Column<string>(type: "text", nullable: true),
                    TransitionedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    TransitionedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkflowStateTransitions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_WorkflowStateTransitions_compliance_jobs_JobId",
                        column: x => x.JobId,
                        principalTable: "compliance_jobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_WorkflowStateTransitions_users_TransitionedByUserId",
                        column: x => x.TransitionedByUserId,
                        principalTable: "users",
                        principalColumn: "Id");
                });

            // Requirements cascade from their template step, and so from the template and
            // definition above it.
            migrationBuilder.CreateTable(
                name: "TemplateEvidenceRequirements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TemplateStepId = table.Column<Guid>(type: "uuid", nullable: false),
                    EvidenceName = table.Column<string>(type: "text", nullable: false),
                    ExpectedClassification = table.Column<string>(type: "text", nullable: true),
                    IsMandatory = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TemplateEvidenceRequirements", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TemplateEvidenceRequirements_template_steps_TemplateStepId",
                        column: x => x.TemplateStepId,
                        principalTable: "template_steps",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Gross, TDS and net are three separate exact numerics with no constraint between
            // them. A gross of 1000 with 100 deducted gives 900 only if the writer stores 900.
            migrationBuilder.CreateTable(
                name: "CommissionTransactions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PartnerOrgId = table.Column<Guid>(type: "uuid", nullable: false),
                    PartnerOrderId = table.Column<Guid>(type: "uuid", nullable: true),
                    FinancialYearId = table.Column<Guid>(type: "uuid", nullable: true),
                    GrossCommissionInr = table.Column<decimal>(type: "numeric", nullable: false),
                    TdsDeductionInr = table.Column<decimal>(type: "numeric", nullable: false),
                    NetPayoutInr = table.Column<decimal>(type: "numeric", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    EarnedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    PaidAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CommissionTransactions", x => x.Id);
                    // NO ACTION, checked at the end of the statement. When an organization is
                    // deleted, its orders and commissions go in the same statement and the check
                    // passes. Deleting an order that still has commissions, on its own or via a
                    // plan, fails.
                    table.ForeignKey(
                        name: "FK_CommissionTransactions_PartnerOrders_PartnerOrderId",
                        column: x => x.PartnerOrderId,
                        principalTable: "PartnerOrders",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_CommissionTransactions_financial_years_FinancialYearId",
                        column: x => x.FinancialYearId,
                        principalTable: "financial_years",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_CommissionTransactions_organizations_PartnerOrgId",
                        column: x => x.PartnerOrgId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // As with PartnerOrders, PartnerOrgId must name an organization that has a
                    // partner profile. Deleting either row removes the commission.
                    table.ForeignKey(
                        name: "FK_CommissionTransactions_partner_profiles_PartnerOrgId",
                        column: x => x.PartnerOrgId,
                        principalTable: "partner_profiles",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Tasks cascade from their step. AssignedUserId and AssignedDepartmentId are NO
            // ACTION, so a user or department with assigned tasks cannot be deleted. The
            // department block comes in addition to the RESTRICT from user_department_roles.
            migrationBuilder.CreateTable(
                name: "compliance_tasks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    StepId = table.Column<Guid>(type: "uuid", nullable: false),
                    FinancialYearId = table.Column<Guid>(type: "uuid", nullable: true),
                    AssignedUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    AssignedDepartmentId = table.Column<Guid>(type: "uuid", nullable: true),
                    Title = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: false),
                    DueDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    TaskOrder = table.Column<int>(type: "integer", nullable: false),
                    VisibilityScope = table.Column<string>(type: "text", nullable: false),
                    StartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_compliance_tasks", x => x.Id);
                    table.ForeignKey(
                        name: "FK_compliance_tasks_compliance_steps_StepId",
                        column: x => x.StepId,
                        principalTable: "compliance_steps",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_compliance_tasks_departments_AssignedDepartmentId",
                        column: x => x.AssignedDepartmentId,
                        principalTable: "departments",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_compliance_tasks_users_AssignedUserId",
                        column: x => x.AssignedUserId,
                        principalTable: "users",
                        principalColumn: "Id");
                });

            // No unique index covers (ConversationId, UserId), so one user can be added to one
            // conversation more than once.
            migrationBuilder.CreateTable(
                name: "ConversationMembers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ConversationId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    JoinedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ConversationMembers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ConversationMembers_Conversations_ConversationId",
                        column: x => x.ConversationId,
                        principalTable: "Conversations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ConversationMembers_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Messages cascade from their conversation and from their sender. Deleting a user
            // removes every message they sent, along with those messages' attachments and reads.
            migrationBuilder.CreateTable(
                name: "Messages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ConversationId = table.Column<Guid>(type: "uuid", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uuid", nullable: false),
                    SenderUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Content = table.Column<string>(type: "text", nullable: false),
                    VisibilityScope = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Messages", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Messages_Conversations_ConversationId",
                        column: x => x.ConversationId,
                        principalTable: "Conversations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Messages_users_SenderUserId",
                        column: x => x.SenderUserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Every key here cascades. Deleting the grantor, a grantee, or whichever single target
            // the check below requires removes the grant. A target organization is reached by up
            // to four paths, which PostgreSQL allows.
            migrationBuilder.CreateTable(
                name: "resource_access_grants",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GrantorOrgId = table.Column<Guid>(type: "uuid", nullable: false),
                    GranteeOrgId = table.Column<Guid>(type: "uuid", nullable: true),
                    GranteeUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    TargetOrganizationId = table.Column<Guid>(type: "uuid", nullable: true),
                    TargetClientId = table.Column<Guid>(type: "uuid", nullable: true),
                    TargetComplianceJobId = table.Column<Guid>(type: "uuid", nullable: true),
                    TargetComplianceStepId = table.Column<Guid>(type: "uuid", nullable: true),
                    TargetComplianceTaskId = table.Column<Guid>(type: "uuid", nullable: true),
                    TargetDocumentId = table.Column<Guid>(type: "uuid", nullable: true),
                    CanRead = table.Column<bool>(type: "boolean", nullable: false),
                    CanComment = table.Column<bool>(type: "boolean", nullable: false),
                    CanEdit = table.Column<bool>(type: "boolean", nullable: false),
                    CanApprove = table.Column<bool>(type: "boolean", nullable: false),
                    IsExplicitDeny = table.Column<bool>(type: "boolean", nullable: false),
                    ValidFrom = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ValidTo = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    RevokedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_resource_access_grants", x => x.Id);
                    // Exactly one of the six target columns must be non-null. Each "(... IS NOT
                    // NULL)::int" term is 1 or 0, and the sum must equal 1. A grant with only
                    // TargetDocumentId set gives 0+0+0+0+0+1 = 1 and is accepted. One that sets
                    // both TargetComplianceJobId and TargetComplianceStepId gives 2 and is
                    // rejected, and one with no target gives 0 and is rejected too. The names are
                    // double-quoted because PostgreSQL folds unquoted identifiers to lower case,
                    // and these columns were created with mixed case. The expression is raw SQL,
                    // so renaming a target column or adding a seventh target means editing this
                    // string by hand. GranteeOrgId and GranteeUserId are not part of the sum.
                    table.CheckConstraint("chk_exactly_one_target", "(\"TargetOrganizationId\" IS NOT NULL)::int + (\"TargetClientId\" IS NOT NULL)::int + (\"TargetComplianceJobId\" IS NOT NULL)::int + (\"TargetComplianceStepId\" IS NOT NULL)::int + (\"TargetComplianceTaskId\" IS NOT NULL)::int + (\"TargetDocumentId\" IS NOT NULL)::int = 1");
                    table.ForeignKey(
                        name: "FK_resource_access_grants_compliance_jobs_TargetComplianceJobId",
                        column: x => x.TargetComplianceJobId,
                        principalTable: "compliance_jobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_resource_access_grants_compliance_steps_TargetComplianceSte~",
                        column: x => x.TargetComplianceStepId,
                        principalTable: "compliance_steps",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_resource_access_grants_compliance_tasks_TargetComplianceTas~",
                        column: x => x.TargetComplianceTaskId,
                        principalTable: "compliance_tasks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_resource_access_grants_document_metadata_TargetDocumentId",
                        column: x => x.TargetDocumentId,
                        principalTable: "document_metadata",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_resource_access_grants_organizations_GranteeOrgId",
                        column: x => x.GranteeOrgId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_resource_access_grants_organizations_GrantorOrgId",
                        column: x => x.GrantorOrgId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_resource_access_grants_organizations_TargetClientId",
                        column: x => x.TargetClientId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_resource_access_grants_organizations_TargetOrganizationId",
                        column: x => x.TargetOrganizationId,
                        principalTable: "organizations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_resource_access_grants_users_GranteeUserId",
                        column: x => x.GranteeUserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Evidence links cascade from both the task and the document, so deleting either
            // removes the link. The verifier is NO ACTION. No unique index stops the same document
            // being linked to one task twice.
            migrationBuilder.CreateTable(
                name: "task_evidence",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TaskId = table.Column<Guid>(type: "uuid", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsVerified = table.Column<bool>(type: "boolean", nullable: false),
                    VerifiedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    VerifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    VerificationRemarks = table.Column<string>(type: "text", nullable: true),
                    UploadedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_task_evidence", x => x.Id);
                    table.ForeignKey(
                        name: "FK_task_evidence_compliance_tasks_TaskId",
                        column: x => x.TaskId,
                        principalTable: "compliance_tasks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_task_evidence_document_metadata_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "document_metadata",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_task_evidence_users_VerifiedByUserId",
                        column: x => x.VerifiedByUserId,
                        principalTable: "users",
                        principalColumn: "Id");
                });

            // Only TaskId is bound, with cascade. The three user columns are plain uuids, so these
            // rows are not checked against users and survive user deletion.
            migrationBuilder.CreateTable(
                name: "TaskAssignmentHistories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TaskId = table.Column<Guid>(type: "uuid", nullable: false),
                    FromUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ToUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    AssignedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Reason = table.Column<string>(type: "text", nullable: true),
                    TransitionedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskAssignmentHistories", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TaskAssignmentHistories_compliance_tasks_TaskId",
                        column: x => x.TaskId,
                        principalTable: "compliance_tasks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Deleting a document removes its attachment rows but leaves the message. Deleting the
            // message removes them too.
            migrationBuilder.CreateTable(
                name: "MessageAttachments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    MessageId = table.Column<Guid>(type: "uuid", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MessageAttachments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_MessageAttachments_Messages_MessageId",
                        column: x => x.MessageId,
                        principalTable: "Messages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_MessageAttachments_document_metadata_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "document_metadata",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Read rows cascade from the message and the user. No unique index covers (MessageId,
            // UserId).
            migrationBuilder.CreateTable(
                name: "MessageReads",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    MessageId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ReadAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MessageReads", x => x.Id);
                    table.ForeignKey(
                        name: "FK_MessageReads_Messages_MessageId",
                        column: x => x.MessageId,
                        principalTable: "Messages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_MessageReads_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // All indexes are created after every table exists. PostgreSQL does not index
            // referencing columns on its own. Each single-column index here lets a delete of the
            // principal find its dependents for CASCADE or NO ACTION without scanning the whole
            // table, and it serves joins on that column.
            migrationBuilder.CreateIndex(
                name: "IX_Comments_AuthorUserId",
                table: "Comments",
                column: "AuthorUserId");

            migrationBuilder.CreateIndex(
                name: "IX_CommissionTransactions_FinancialYearId",
                table: "CommissionTransactions",
                column: "FinancialYearId");

            migrationBuilder.CreateIndex(
                name: "IX_CommissionTransactions_PartnerOrderId",
                table: "CommissionTransactions",
                column: "PartnerOrderId");

            migrationBuilder.CreateIndex(
                name: "IX_CommissionTransactions_PartnerOrgId",
                table: "CommissionTransactions",
                column: "PartnerOrgId");

            migrationBuilder.CreateIndex(
                name: "IX_compliance_definitions_CategoryId",
                table: "compliance_definitions",
                column: "CategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_compliance_jobs_ComplianceDefinitionId",
                table: "compliance_jobs",
                column: "ComplianceDefinitionId");

            migrationBuilder.CreateIndex(
                name: "IX_compliance_jobs_ControllingOrganizationId",
                table: "compliance_jobs",
                column: "ControllingOrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_compliance_jobs_FinancialYearId",
                table: "compliance_jobs",
                column: "FinancialYearId");

            migrationBuilder.CreateIndex(
                name: "IX_compliance_jobs_OwningOrganizationId",
                table: "compliance_jobs",
                column: "OwningOrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_compliance_jobs_PeriodId",
                table: "compliance_jobs",
                column: "PeriodId");

            migrationBuilder.CreateIndex(
                name: "IX_compliance_jobs_TemplateVersionId",
                table: "compliance_jobs",
                column: "TemplateVersionId");

            // FinancialYearId leads, so the foreign key to financial_years is covered without a
            // separate index. PeriodCode is unique within one financial year only.
            migrationBuilder.CreateIndex(
                name: "IX_compliance_periods_FinancialYearId_PeriodCode",
                table: "compliance_periods",
                columns: new[] { "FinancialYearId", "PeriodCode" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_compliance_steps_ApprovedByUserId",
                table: "compliance_steps",
                column: "ApprovedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_compliance_steps_JobId",
                table: "compliance_steps",
                column: "JobId");

            migrationBuilder.CreateIndex(
                name: "IX_compliance_tasks_AssignedDepartmentId",
                table: "compliance_tasks",
                column: "AssignedDepartmentId");

            migrationBuilder.CreateIndex(
                name: "IX_compliance_tasks_AssignedUserId",
                table: "compliance_tasks",
                column: "AssignedUserId");

            migrationBuilder.CreateIndex(
                name: "IX_compliance_tasks_StepId",
                table: "compliance_tasks",
                column: "StepId");

            migrationBuilder.CreateIndex(
                name: "IX_compliance_templates_ComplianceDefinitionId",
                table: "compliance_templates",
                column: "ComplianceDefinitionId");

            migrationBuilder.CreateIndex(
                name: "IX_ComplianceRules_ComplianceDefinitionId",
                table: "ComplianceRules",
                column: "ComplianceDefinitionId");

            migrationBuilder.CreateIndex(
                name: "IX_ComplianceSchedules_ComplianceDefinitionId",
                table: "ComplianceSchedules",
                column: "ComplianceDefinitionId");

            migrationBuilder.CreateIndex(
                name: "IX_ConversationMembers_ConversationId",
                table: "ConversationMembers",
                column: "ConversationId");

            migrationBuilder.CreateIndex(
                name: "IX_ConversationMembers_UserId",
                table: "ConversationMembers",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_Conversations_ClientOrganizationId",
                table: "Conversations",
                column: "ClientOrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_Conversations_ComplianceJobId",
                table: "Conversations",
                column: "ComplianceJobId");

            // Name is unique per organization and compared case-sensitively, so "Tax" and "tax"
            // are distinct. Code carries no uniqueness.
            migrationBuilder.CreateIndex(
                name: "IX_departments_OrganizationId_Name",
                table: "departments",
                columns: new[] { "OrganizationId", "Name" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_document_metadata_ClientOrganizationId",
                table: "document_metadata",
                column: "ClientOrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_document_metadata_FinancialYearId",
                table: "document_metadata",
                column: "FinancialYearId");

            migrationBuilder.CreateIndex(
                name: "IX_document_metadata_OwningOrganizationId",
                table: "document_metadata",
                column: "OwningOrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_document_metadata_StorageConfigId",
                table: "document_metadata",
                column: "StorageConfigId");

            migrationBuilder.CreateIndex(
                name: "IX_document_metadata_UploadedByUserId",
                table: "document_metadata",
                column: "UploadedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_DocumentAccessLogs_DocumentId",
                table: "DocumentAccessLogs",
                column: "DocumentId");

            migrationBuilder.CreateIndex(
                name: "IX_DocumentAccessLogs_UserId",
                table: "DocumentAccessLogs",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_DocumentShares_CreatedByUserId",
                table: "DocumentShares",
                column: "CreatedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_DocumentShares_DocumentId",
                table: "DocumentShares",
                column: "DocumentId");

            migrationBuilder.CreateIndex(
                name: "IX_DocumentShares_SharedWithOrgId",
                table: "DocumentShares",
                column: "SharedWithOrgId");

            migrationBuilder.CreateIndex(
                name: "IX_DocumentShares_SharedWithUserId",
                table: "DocumentShares",
                column: "SharedWithUserId");

            migrationBuilder.CreateIndex(
                name: "IX_DocumentVersions_CreatedByUserId",
                table: "DocumentVersions",
                column: "CreatedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_DocumentVersions_DocumentId",
                table: "DocumentVersions",
                column: "DocumentId");

            migrationBuilder.CreateIndex(
                name: "IX_EntityAuditLogs_OrganizationId",
                table: "EntityAuditLogs",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_EntityAuditLogs_UserId",
                table: "EntityAuditLogs",
                column: "UserId");

            // PostgreSQL treats NULLs as distinct in a unique index, and OrganizationId is
            // nullable. So two rows with OrganizationId null and the same Code, say "FY1" twice,
            // are both accepted. Code is unique per organization only for rows that carry an
            // organization.
            migrationBuilder.CreateIndex(
                name: "IX_financial_years_OrganizationId_Code",
                table: "financial_years",
                columns: new[] { "OrganizationId", "Code" },
                unique: true);

            // Two levels of one organization cannot share a RankOrder. The index is not
            // deferrable, so swapping ranks 1 and 2 with a single UPDATE can fail midway on the
            // duplicate. Moving one row to a free value first, for example 1 to 0, then 2 to 1,
            // then 0 to 2, avoids that.
            migrationBuilder.CreateIndex(
                name: "IX_hierarchy_levels_OrganizationId_RankOrder",
                table: "hierarchy_levels",
                columns: new[] { "OrganizationId", "RankOrder" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_InvoiceLines_InvoiceId",
                table: "InvoiceLines",
                column: "InvoiceId");

            migrationBuilder.CreateIndex(
                name: "IX_invoices_BilledToOrganizationId",
                table: "invoices",
                column: "BilledToOrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_invoices_BillingOrganizationId",
                table: "invoices",
                column: "BillingOrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_invoices_FinancialYearId",
                table: "invoices",
                column: "FinancialYearId");

            migrationBuilder.CreateIndex(
                name: "IX_LeadFollowUps_LeadId",
                table: "LeadFollowUps",
                column: "LeadId");

            migrationBuilder.CreateIndex(
                name: "IX_LeadFollowUps_UserId",
                table: "LeadFollowUps",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_Leads_AssignedSalesRepId",
                table: "Leads",
                column: "AssignedSalesRepId");

            migrationBuilder.CreateIndex(
                name: "IX_Leads_PartnerOrgId",
                table: "Leads",
                column: "PartnerOrgId");

            migrationBuilder.CreateIndex(
                name: "IX_LocalAiAuditLogs_OrganizationId",
                table: "LocalAiAuditLogs",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_LocalAiAuditLogs_UserId",
                table: "LocalAiAuditLogs",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_MessageAttachments_DocumentId",
                table: "MessageAttachments",
                column: "DocumentId");

            migrationBuilder.CreateIndex(
                name: "IX_MessageAttachments_MessageId",
                table: "MessageAttachments",
                column: "MessageId");

            migrationBuilder.CreateIndex(
                name: "IX_MessageReads_MessageId",
                table: "MessageReads",
                column: "MessageId");

            migrationBuilder.CreateIndex(
                name: "IX_MessageReads_UserId",
                table: "MessageReads",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_Messages_ConversationId",
                table: "Messages",
                column: "ConversationId");

            migrationBuilder.CreateIndex(
                name: "IX_Messages_SenderUserId",
                table: "Messages",
                column: "SenderUserId");

            migrationBuilder.CreateIndex(
                name: "IX_NotificationDeliveries_NotificationId",
                table: "NotificationDeliveries",
                column: "NotificationId");

            migrationBuilder.CreateIndex(
                name: "IX_Notifications_UserId",
                table: "Notifications",
                column: "UserId");

            // MembershipId leads, so membership lookups use this index, and RoleId gets its own
            // below. A role can be attached to a given membership only once.
            migrationBuilder.CreateIndex(
                name: "IX_organization_membership_roles_MembershipId_RoleId",
                table: "organization_membership_roles",
                columns: new[] { "MembershipId", "RoleId" },
                unique: true);

            // RoleId needs its own index because the composite above leads with MembershipId.
            migrationBuilder.CreateIndex(
                name: "IX_organization_membership_roles_RoleId",
                table: "organization_membership_roles",
                column: "RoleId");

            // OrganizationId leads, so it is covered here. UserId needs the separate index below.
            // A user can be a member of a given organization only once.
            migrationBuilder.CreateIndex(
                name: "IX_organization_memberships_OrganizationId_UserId",
                table: "organization_memberships",
                columns: new[] { "OrganizationId", "UserId" },
                unique: true);

            // UserId needs its own index because the composite above leads with OrganizationId.
            migrationBuilder.CreateIndex(
                name: "IX_organization_memberships_UserId",
                table: "organization_memberships",
                column: "UserId");

            // Direction and type are both part of the key. Org A to org B and org B to org A are
            // separate rows, and the same pair may appear once per RelationshipType. The name is
            // cut at 63 bytes, which is why it ends in "~".
            migrationBuilder.CreateIndex(
                name: "IX_organization_relationships_FromOrganizationId_ToOrganizatio~",
                table: "organization_relationships",
                columns: new[] { "FromOrganizationId", "ToOrganizationId", "RelationshipType" },
                unique: true);

            // ToOrganizationId needs its own index because the composite above leads with
            // FromOrganizationId.
            migrationBuilder.CreateIndex(
                name: "IX_organization_relationships_ToOrganizationId",
                table: "organization_relationships",
                column: "ToOrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationAddresses_OrganizationId",
                table: "OrganizationAddresses",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationBankDetails_OrganizationId",
                table: "OrganizationBankDetails",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationContacts_OrganizationId",
                table: "OrganizationContacts",
                column: "OrganizationId");

            // Gstin and PanNumber are indexed for lookup only; two organizations may hold the same
            // value, and NULLs are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_organizations_Gstin",
                table: "organizations",
                column: "Gstin");

            migrationBuilder.CreateIndex(
                name: "IX_organizations_OrgTypeCode",
                table: "organizations",
                column: "OrgTypeCode");

            migrationBuilder.CreateIndex(
                name: "IX_organizations_PanNumber",
                table: "organizations",
                column: "PanNumber");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationSubscriptions_OrganizationId",
                table: "OrganizationSubscriptions",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationSubscriptions_PlanId",
                table: "OrganizationSubscriptions",
                column: "PlanId");

            migrationBuilder.CreateIndex(
                name: "IX_partner_profiles_ParentDealerOrgId",
                table: "partner_profiles",
                column: "ParentDealerOrgId");

            migrationBuilder.CreateIndex(
                name: "IX_PartnerOrders_PartnerOrgId",
                table: "PartnerOrders",
                column: "PartnerOrgId");

            migrationBuilder.CreateIndex(
                name: "IX_PartnerOrders_PlanId",
                table: "PartnerOrders",
                column: "PlanId");

            migrationBuilder.CreateIndex(
                name: "IX_payments_InvoiceId",
                table: "payments",
                column: "InvoiceId");

            migrationBuilder.CreateIndex(
                name: "IX_payments_OrganizationId",
                table: "payments",
                column: "OrganizationId");

            // Code is unique across all permissions and compared case-sensitively.
            migrationBuilder.CreateIndex(
                name: "IX_permissions_Code",
                table: "permissions",
                column: "Code",
                unique: true);

            // This index backs the only foreign key on PlanFeatures; PlanId has none.
            migrationBuilder.CreateIndex(
                name: "IX_PlanFeatures_SubscriptionPlanId",
                table: "PlanFeatures",
                column: "SubscriptionPlanId");

            migrationBuilder.CreateIndex(
                name: "IX_resource_access_grants_GranteeOrgId",
                table: "resource_access_grants",
                column: "GranteeOrgId");

            migrationBuilder.CreateIndex(
                name: "IX_resource_access_grants_GranteeUserId",
                table: "resource_access_grants",
                column: "GranteeUserId");

            migrationBuilder.CreateIndex(
                name: "IX_resource_access_grants_GrantorOrgId",
                table: "resource_access_grants",
                column: "GrantorOrgId");

            migrationBuilder.CreateIndex(
                name: "IX_resource_access_grants_TargetClientId",
                table: "resource_access_grants",
                column: "TargetClientId");

            migrationBuilder.CreateIndex(
                name: "IX_resource_access_grants_TargetComplianceJobId",
                table: "resource_access_grants",
                column: "TargetComplianceJobId");

            migrationBuilder.CreateIndex(
                name: "IX_resource_access_grants_TargetComplianceStepId",
                table: "resource_access_grants",
                column: "TargetComplianceStepId");

            migrationBuilder.CreateIndex(
                name: "IX_resource_access_grants_TargetComplianceTaskId",
                table: "resource_access_grants",
                column: "TargetComplianceTaskId");

            migrationBuilder.CreateIndex(
                name: "IX_resource_access_grants_TargetDocumentId",
                table: "resource_access_grants",
                column: "TargetDocumentId");

            migrationBuilder.CreateIndex(
                name: "IX_resource_access_grants_TargetOrganizationId",
                table: "resource_access_grants",
                column: "TargetOrganizationId");

            // PermissionId needs its own index because the composite below leads with RoleId.
            migrationBuilder.CreateIndex(
                name: "IX_role_permissions_PermissionId",
                table: "role_permissions",
                column: "PermissionId");

            // RoleId leads this composite, so the index also serves lookups and FK checks by
            // RoleId alone. Reordering its columns would leave RoleId without an index of its own.
            // PermissionId has its own index just above for the same reason.
            migrationBuilder.CreateIndex(
                name: "IX_role_permissions_RoleId_PermissionId",
                table: "role_permissions",
                columns: new[] { "RoleId", "PermissionId" },
                unique: true);

            // Same NULL rule as financial_years. Two roles with OrganizationId null and the same
            // RoleCode are both accepted, because NULLs never collide in a PostgreSQL unique
            // index. The per-organization uniqueness of RoleCode holds only where OrganizationId
            // is set.
            migrationBuilder.CreateIndex(
                name: "IX_roles_OrganizationId_RoleCode",
                table: "roles",
                columns: new[] { "OrganizationId", "RoleCode" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_RuleCriteria_RuleId",
                table: "RuleCriteria",
                column: "RuleId");

            migrationBuilder.CreateIndex(
                name: "IX_SecurityEventLogs_UserId",
                table: "SecurityEventLogs",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_task_evidence_DocumentId",
                table: "task_evidence",
                column: "DocumentId");

            migrationBuilder.CreateIndex(
                name: "IX_task_evidence_TaskId",
                table: "task_evidence",
                column: "TaskId");

            migrationBuilder.CreateIndex(
                name: "IX_task_evidence_VerifiedByUserId",
                table: "task_evidence",
                column: "VerifiedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskAssignmentHistories_TaskId",
                table: "TaskAssignmentHistories",
                column: "TaskId");

            migrationBuilder.CreateIndex(
                name: "IX_template_steps_TemplateId",
                table: "template_steps",
                column: "TemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_TemplateEvidenceRequirements_TemplateStepId",
                table: "TemplateEvidenceRequirements",
                column: "TemplateStepId");

            migrationBuilder.CreateIndex(
                name: "IX_user_department_roles_DepartmentId",
                table: "user_department_roles",
                column: "DepartmentId");

            migrationBuilder.CreateIndex(
                name: "IX_user_department_roles_LevelId",
                table: "user_department_roles",
                column: "LevelId");

            migrationBuilder.CreateIndex(
                name: "IX_user_department_roles_RoleId",
                table: "user_department_roles",
                column: "RoleId");

            // The key spans user, organization, department and role, but not LevelId. A user can
            // hold a given role in a given department only once, whatever level is attached. The
            // index name is cut at 63 bytes, so the "~" form is the real name in the database.
            migrationBuilder.CreateIndex(
                name: "IX_user_department_roles_UserId_OrganizationId_DepartmentId_Ro~",
                table: "user_department_roles",
                columns: new[] { "UserId", "OrganizationId", "DepartmentId", "RoleId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_users_Email",
                table: "users",
                column: "Email",
                unique: true);

            // Not unique: several users may share a phone number.
            migrationBuilder.CreateIndex(
                name: "IX_users_PhoneNumber",
                table: "users",
                column: "PhoneNumber");

            migrationBuilder.CreateIndex(
                name: "IX_WorkflowStateTransitions_JobId",
                table: "WorkflowStateTransitions",
                column: "JobId");

            migrationBuilder.CreateIndex(
                name: "IX_WorkflowStateTransitions_TransitionedByUserId",
                table: "WorkflowStateTransitions",
                column: "TransitionedByUserId");
        }
    }
}
