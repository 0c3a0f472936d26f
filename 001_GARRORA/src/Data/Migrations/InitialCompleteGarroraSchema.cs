/*
 * Reverts a schema migration by dropping each listed table with one DropTable call per table.
 * Entity Framework Core runs Down when the database is rolled back past this migration. Each call
 * becomes a DROP TABLE operation, and the operations run in the order written. That order is the
 * one rule the code carries: tables whose names build on others come first, and the base tables
 * organizations and organization_types come last.
 */
using Microsoft.EntityFrameworkCore.Metadata;
#nullable disable

namespace GARRORA.Data.Migrations
{
    public partial class InitialCompleteGarroraSchema : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// Called by the migrations tooling, not by application code. The builder only records
        /// operations, which are then turned into SQL for the configured provider and applied. No
        /// rows are copied or kept, so running this destroys all data held in these tables.
        /// </summary>
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Tables are dropped before any table they might point to. Relational databases
            // usually refuse to drop a table that another table's foreign key still references.
            // Moving a call earlier than the tables that reference its table would make the
            // rollback fail partway through.
            migrationBuilder.DropTable(name: "ArchiveJobs");
            migrationBuilder.DropTable(name: "AssignmentPolicies");
            migrationBuilder.DropTable(name: "ClientAssignmentScopes");
            migrationBuilder.DropTable(name: "ClientProfileHistories");
            migrationBuilder.DropTable(name: "Comments");
            migrationBuilder.DropTable(name: "CommissionTransactions");
            migrationBuilder.DropTable(name: "ComplianceSchedules");
            migrationBuilder.DropTable(name: "ConversationMembers");
            migrationBuilder.DropTable(name: "DashboardMetricSnapshots");
            migrationBuilder.DropTable(name: "DocumentAccessLogs");
            migrationBuilder.DropTable(name: "DocumentShares");
            migrationBuilder.DropTable(name: "DocumentVersions");
            migrationBuilder.DropTable(name: "EntityAuditLogs");
            migrationBuilder.DropTable(name: "FinancialYearClosures");
            migrationBuilder.DropTable(name: "InvoiceLines");
            migrationBuilder.DropTable(name: "LeadFollowUps");
            migrationBuilder.DropTable(name: "LocalAiAuditLogs");
            migrationBuilder.DropTable(name: "MessageAttachments");
            migrationBuilder.DropTable(name: "MessageReads");
            migrationBuilder.DropTable(name: "NotificationDeliveries");
            migrationBuilder.DropTable(name: "NotificationPreferences");
            migrationBuilder.DropTable(name: "NotificationTemplates");
            // Each name is passed verbatim as the database table name. The mix of snake_case and
            // PascalCase names must match the created tables exactly, or the statement targets a
            // table that does not exist and fails.
            migrationBuilder.DropTable(name: "organization_membership_roles");
            migrationBuilder.DropTable(name: "organization_settings");
            migrationBuilder.DropTable(name: "OrganizationAddresses");
            migrationBuilder.DropTable(name: "OrganizationBankDetails");
            migrationBuilder.DropTable(name: "OrganizationContacts");
            migrationBuilder.DropTable(name: "OrganizationQuotaUsages");
            migrationBuilder.DropTable(name: "OrganizationSubscriptions");
            migrationBuilder.DropTable(name: "PartnerTiers");
            migrationBuilder.DropTable(name: "payments");
            migrationBuilder.DropTable(name: "PlanFeatures");
            migrationBuilder.DropTable(name: "ReportDefinitions");
            migrationBuilder.DropTable(name: "ReportExportJobs");
            migrationBuilder.DropTable(name: "resource_access_grants");
            migrationBuilder.DropTable(name: "RetentionPolicies");
            migrationBuilder.DropTable(name: "role_permissions");
            migrationBuilder.DropTable(name: "RuleCriteria");
            migrationBuilder.DropTable(name: "RuleEvaluationLogs");
            migrationBuilder.DropTable(name: "SecurityEventLogs");
            migrationBuilder.DropTable(name: "StaffReportingHierarchies");
            migrationBuilder.DropTable(name: "task_dependencies");
            migrationBuilder.DropTable(name: "task_evidence");
            migrationBuilder.DropTable(name: "TaskAssignmentHistories");
            migrationBuilder.DropTable(name: "TaskAuditLogs");
            migrationBuilder.DropTable(name: "TemplateEvidenceRequirements");
            migrationBuilder.DropTable(name: "user_credentials");
            migrationBuilder.DropTable(name: "user_department_roles");
            migrationBuilder.DropTable(name: "UserRefreshTokens");
            migrationBuilder.DropTable(name: "UserSkills");
            migrationBuilder.DropTable(name: "WorkflowStateTransitions");
            // From here the list turns to tables that earlier drops may have pointed at. For
            // example, organization_relationships and client_profiles are removed here, well
            // before organizations near the end.
            migrationBuilder.DropTable(name: "organization_relationships");
            migrationBuilder.DropTable(name: "client_profiles");
            migrationBuilder.DropTable(name: "PartnerOrders");
            migrationBuilder.DropTable(name: "Leads");
            migrationBuilder.DropTable(name: "Messages");
            migrationBuilder.DropTable(name: "Notifications");
            migrationBuilder.DropTable(name: "organization_memberships");
            migrationBuilder.DropTable(name: "invoices");
            migrationBuilder.DropTable(name: "permissions");
            migrationBuilder.DropTable(name: "ComplianceRules");
            migrationBuilder.DropTable(name: "document_metadata");
            migrationBuilder.DropTable(name: "compliance_tasks");
            migrationBuilder.DropTable(name: "Skills");
            migrationBuilder.DropTable(name: "SubscriptionPlans");
            migrationBuilder.DropTable(name: "partner_profiles");
            migrationBuilder.DropTable(name: "Conversations");
            migrationBuilder.DropTable(name: "StorageProviderConfigs");
            migrationBuilder.DropTable(name: "compliance_steps");
            migrationBuilder.DropTable(name: "departments");
            migrationBuilder.DropTable(name: "hierarchy_levels");
            migrationBuilder.DropTable(name: "roles");
            migrationBuilder.DropTable(name: "compliance_jobs");
            migrationBuilder.DropTable(name: "template_steps");
            // users is dropped only after user_credentials, user_department_roles,
            // UserRefreshTokens and UserSkills, keeping the same dependents-first pattern.
            migrationBuilder.DropTable(name: "users");
            migrationBuilder.DropTable(name: "compliance_periods");
            migrationBuilder.DropTable(name: "compliance_templates");
            migrationBuilder.DropTable(name: "financial_years");
            migrationBuilder.DropTable(name: "compliance_definitions");
            migrationBuilder.DropTable(name: "compliance_categories");
            // organizations and organization_types close the sequence. Once organization_types
            // goes, none of the tables listed in this method remain.
            migrationBuilder.DropTable(name: "organizations");
            migrationBuilder.DropTable(name: "organization_types");
        }
    }
}
