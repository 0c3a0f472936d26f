/*
 * Reshapes the EntityAuditLogs table so an audit row can exist without a user, reuses the old
 * changes column, and adds columns for request context and per-field old and new values. Down
 * undoes each step. Both directions drop the foreign key from UserId to users before changing
 * UserId and add it back at the end, because the column's nullability changes in between.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GARRORA.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GarroraDbContext))]
    [Migration("20261008123056_Phase5I_AuditLogAndSettingsExtension")]
    public partial class Phase5I_AuditLogAndSettingsExtension : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Must run before the AlterColumn below; the constraint is recreated only after UserId
            // has become nullable.
            migrationBuilder.DropForeignKey(
                name: "FK_EntityAuditLogs_users_UserId",
                table: "EntityAuditLogs");

            // A rename rather than a drop and add, so values already stored under ChangesJson stay
            // in the table and are read as UserAgent afterwards.
            migrationBuilder.RenameColumn(
                name: "ChangesJson",
                table: "EntityAuditLogs",
                newName: "UserAgent");

            // Making UserId nullable lets audit rows be written with no associated user.
            migrationBuilder.AlterColumn<Guid>(
                name: "UserId",
                table: "EntityAuditLogs",
                type: "uuid",
                nullable: true,
                oldClrType: typeof(Guid),
                oldType: "uuid");

            // The new text columns are nullable, so existing rows need no backfill.
            migrationBuilder.AddColumn<string>(
                name: "ChangedFieldsJson",
                table: "EntityAuditLogs",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CorrelationId",
                table: "EntityAuditLogs",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "IpAddress",
                table: "EntityAuditLogs",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "NewValuesJson",
                table: "EntityAuditLogs",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "OldValuesJson",
                table: "EntityAuditLogs",
                type: "text",
                nullable: true);

            // SourceType is the only new non-nullable column; the default fills existing rows so
            // the NOT NULL constraint can be applied.
            migrationBuilder.AddColumn<string>(
                name: "SourceType",
                table: "EntityAuditLogs",
                type: "text",
                nullable: false,
                defaultValue: "");

            // No onDelete is given here, so deleting a user does not cascade to their audit rows
            // as it does under the key that Down restores.
            migrationBuilder.AddForeignKey(
                name: "FK_EntityAuditLogs_users_UserId",
                table: "EntityAuditLogs",
                column: "UserId",
                principalTable: "users",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down runs the steps of Up in reverse order, again freeing UserId from the constraint
            // before changing it.
            migrationBuilder.DropForeignKey(
                name: "FK_EntityAuditLogs_users_UserId",
                table: "EntityAuditLogs");

            migrationBuilder.DropColumn(
                name: "ChangedFieldsJson",
                table: "EntityAuditLogs");

            migrationBuilder.DropColumn(
                name: "CorrelationId",
                table: "EntityAuditLogs");

            migrationBuilder.DropColumn(
                name: "IpAddress",
                table: "EntityAuditLogs");

            migrationBuilder.DropColumn(
                name: "NewValuesJson",
                table: "EntityAuditLogs");

            migrationBuilder.DropColumn(
                name: "OldValuesJson",
                table: "EntityAuditLogs");

            migrationBuilder.DropColumn(
                name: "SourceType",
                table: "EntityAuditLogs");

            // Renaming back returns whatever UserAgent holds to the ChangesJson column.
            migrationBuilder.RenameColumn(
                name: "UserAgent",
                table: "EntityAuditLogs",
                newName: "ChangesJson");

            // Rows whose UserId is null receive the given default so the column can be made
            // non-nullable again.
            migrationBuilder.AlterColumn<Guid>(
                name: "UserId",
                table: "EntityAuditLogs",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(Guid),
                oldType: "uuid",
                oldNullable: true);

            migrationBuilder.AddForeignKey(
                name: "FK_EntityAuditLogs_users_UserId",
                table: "EntityAuditLogs",
                column: "UserId",
                principalTable: "users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
