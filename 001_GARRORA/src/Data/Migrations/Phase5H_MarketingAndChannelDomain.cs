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
        /// Reverses the Phase 5H schema change. Steps run in order, so each link is removed before
        /// the column it depends on, and each index before its column.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys go first; dropping ConvertedToOrganizationId while
            // FK_Leads_organizations_ConvertedToOrganizationId still referenced it would fail or
            // depend on provider cascade behaviour.
            migrationBuilder.DropForeignKey(
                name: "FK_Leads_organizations_ConvertedToOrganizationId",
                table: "Leads");

            migrationBuilder.DropForeignKey(
                name: "FK_PartnerOrders_organizations_CustomerOrgId",
                table: "PartnerOrders");

            migrationBuilder.DropForeignKey(
                name: "FK_PartnerOrders_users_DealerStaffUserId",
                table: "PartnerOrders");

            // Whole tables are dropped with their rows; data in them is lost and is not restored
            // by a later Up.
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

            // These indexes cover the columns dropped below, so they are removed before those
            // columns.
            migrationBuilder.DropIndex(
                name: "IX_PartnerOrders_CustomerOrgId",
                table: "PartnerOrders");

            migrationBuilder.DropIndex(
                name: "IX_PartnerOrders_DealerStaffUserId",
                table: "PartnerOrders");

            migrationBuilder.DropIndex(
                name: "IX_Leads_ConvertedToOrganizationId",
                table: "Leads");

            // Values in these added columns on PartnerOrders, partner_profiles, Leads and
            // LeadFollowUps are discarded.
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

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "LeadFollowUps");
        }
    }
}
