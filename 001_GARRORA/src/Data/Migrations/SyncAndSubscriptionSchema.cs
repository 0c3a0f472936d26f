/*
 * Adds nine backup, sync and device-identity settings columns to the organization_settings table
 * as an Entity Framework Core migration. Up adds each column and gives every non-nullable one a
 * default, so rows already in the table can take the new column. Down drops the same nine columns,
 * which discards any values stored in them.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GARRORA.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GarroraDbContext))]
    [Migration("20261113054838_SyncAndSubscriptionSchema")]
    public partial class SyncAndSubscriptionSchema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A non-nullable column needs a default for existing rows, so a settings row written
            // before Up reads false here, 0 in both integer columns and empty text in the three
            // non-nullable string columns.
            migrationBuilder.AddColumn<bool>(
                name: "AutoBackupOnExit",
                table: "organization_settings",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "BackupDestinationPath",
                table: "organization_settings",
                type: "text",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "CloudApiUrl",
                table: "organization_settings",
                type: "text",
                nullable: false,
                defaultValue: "");

            // This column is nullable with no default, so rows that existed before this migration
            // hold null here until a value is written.
            migrationBuilder.AddColumn<string>(
                name: "DeviceHardwareId",
                table: "organization_settings",
                type: "text",
                nullable: true);

            // This is a nullable PostgreSQL timestamp with time zone, so an existing row holds
            // null rather than a placeholder time.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastSyncUtc",
                table: "organization_settings",
                type: "timestamp with time zone",
                nullable: true);

            // Existing rows start at 0 here and in SyncIntervalMinutes, because the default
            // applies to every row present when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "MaxBackupsRetained",
                table: "organization_settings",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<bool>(
                name: "PromptBackupOnExit",
                table: "organization_settings",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "SyncIntervalMinutes",
                table: "organization_settings",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "SyncMode",
                table: "organization_settings",
                type: "text",
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Columns are dropped in the order Up added them, but no drop depends on another.
            migrationBuilder.DropColumn(
                name: "AutoBackupOnExit",
                table: "organization_settings");

            migrationBuilder.DropColumn(
                name: "BackupDestinationPath",
                table: "organization_settings");

            migrationBuilder.DropColumn(
                name: "CloudApiUrl",
                table: "organization_settings");

            migrationBuilder.DropColumn(
                name: "DeviceHardwareId",
                table: "organization_settings");

            migrationBuilder.DropColumn(
                name: "LastSyncUtc",
                table: "organization_settings");

            migrationBuilder.DropColumn(
                name: "MaxBackupsRetained",
                table: "organization_settings");

            migrationBuilder.DropColumn(
                name: "PromptBackupOnExit",
                table: "organization_settings");

            migrationBuilder.DropColumn(
                name: "SyncIntervalMinutes",
                table: "organization_settings");

            // After this last drop the table has the shape it had before Up, without the data that
            // was held in the nine dropped columns.
            migrationBuilder.DropColumn(
                name: "SyncMode",
                table: "organization_settings");
        }
    }
}
