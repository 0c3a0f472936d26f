/*
 * Tests for staff management, firm settings, backups and sync. Staff tests save departments,
 * hierarchy levels, role permissions and members through the staff service, then sign the member
 * in. The settings test drives the real FirmSettingsPage in bUnit, saving edits in one render and
 * reading them back in a fresh scope and render. The backup test writes gzip dumps into a
 * temporary folder and restores the first one into a separate database with psql. It then checks
 * pruning and deletion. The sync test checks one unreachable address and the program's own health
 * endpoint.
 */
using System.Diagnostics;
using System.IO.Compression;
using AngleSharp.Dom;
using Bunit;
using GARRORA.Components.Pages.Settings;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Authentication;
using GARRORA.Services.Backup;
using GARRORA.Services.Organizations;
using GARRORA.Services.Staff;
using GARRORA.Services.Sync;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;
using Npgsql;

namespace GARRORA.Tests;

[Collection("app")]
public class StaffSettingsTests(AppFixture app)
{
    /// <summary>
    /// Creates a bare CA firm with its settings row attached, saved in one SaveChangesAsync.
    /// </summary>
    private static async Task<Organization> AddFirmAsync(GarroraDbContext db)
    {
        var org = new Organization { LegalName = $"Staff Firm {Guid.NewGuid():N}", OrgTypeCode = "CA_FIRM" };
        org.Setting = new OrganizationSetting { OrganizationId = org.Id };
        db.Organizations.Add(org);
        await db.SaveChangesAsync();
        return org;
    }

    [Fact]
    public async Task StaffService_SavesMemberWithDepartmentAndRole_ListsIt_SavesRolePermissions_AndTheMemberSignsInWithThem()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var staff = scope.ServiceProvider.GetRequiredService<IStaffService>();
        var auth = scope.ServiceProvider.GetRequiredService<IAuthService>();
        var org = await AddFirmAsync(db);
        // The role belongs to this firm. Permission codes carry a GUID so they can't clash with
        // seeded codes or other tests' codes.
        var role = new Role { OrganizationId = org.Id, RoleCode = "FIRM_REVIEWER", RoleName = "Reviewer" };
        var view = new Permission { Code = $"VIEW_{Guid.NewGuid():N}" };
        var approve = new Permission { Code = $"APPROVE_{Guid.NewGuid():N}" };
        db.AddRange(role, view, approve);
        await db.SaveChangesAsync();

        Assert.True(await staff.SaveDepartmentAsync(org.Id, new SaveDepartmentRequest(null, "Audit", "aud", null, true)));
        Assert.True(await staff.SaveHierarchyLevelAsync(org.Id, new SaveHierarchyLevelRequest(null, "Manager", 2, true, false)));
        var dept = Assert.Single(await staff.GetAllActiveDepartmentsAsync(org.Id));
        var level = Assert.Single(await staff.GetAllHierarchyLevelsAsync(org.Id));
        // The second save holds only one permission. The read-back proves a save replaces the
        // role's set instead of adding to it.
        Assert.True(await staff.SaveRolePermissionsAsync(role.Id, [view.Id, approve.Id]));
        Assert.True(await staff.SaveRolePermissionsAsync(role.Id, [view.Id]));
        Assert.Equal([view.Id], await staff.GetRolePermissionIdsAsync(role.Id));

        var email = TestData.NewEmail();
        // The member gets the department, role and level read back above. The email is new, so a
        // new user is created.
        Assert.True(await staff.SaveStaffMemberAsync(org.Id, new SaveStaffMemberRequest(null, "Riya Sharma", email, "+919800000001", dept.Id, role.Id, level.Id, null)));
        var member = Assert.Single((await staff.GetStaffMembersAsync(org.Id, new StaffListFilterDto(DepartmentId: dept.Id))).Items);
        Assert.Equal(("Riya Sharma", "Audit", "Reviewer", "Manager"), (member.FullName, member.DepartmentName, member.RoleName, member.HierarchyTitle));

        // A new member has only a random password: the reset flow sets one, then the member signs in.
        var (_, _, token) = await auth.GeneratePasswordResetTokenAsync(email);
        // The token from the reset request is needed here. The password set with it is what the
        // member signs in with.
        Assert.True((await auth.ResetPasswordAsync(email, token!, "Riya#Pass123")).Success);
        var (ok, message, context) = await auth.LoginAsync(email, "Riya#Pass123");
        Assert.True(ok, message);
        Assert.Equal(org.Id, context!.OrganizationId);
        Assert.Contains("FIRM_REVIEWER", context.Roles);
        // The sign-in context lists only the one permission that remained after the replacement.
        Assert.Equal([view.Code], context.Permissions);
    }

    [Fact]
    public async Task StaffService_OffersTheSeededModulePermissions_AndSavesThemForTheCaStaffRole()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var staff = scope.ServiceProvider.GetRequiredService<IStaffService>();
        var org = await AddFirmAsync(db);
        // Picks the seeded module permissions by code. The count check below shows both exist.
        var modules = (await staff.GetAllPermissionsAsync()).Where(p => p.Code is "COMPLIANCE" or "DOCUMENTS").Select(p => p.Id).ToList();
        // The CA_STAFF role is looked up among the roles the service returns for this firm.
        var caStaff = (await staff.GetAllRolesAsync(org.Id)).Single(r => r.RoleCode == "CA_STAFF");

        Assert.Equal(2, modules.Count);
        Assert.True(await staff.SaveRolePermissionsAsync(caStaff.Id, modules));
        // Codes are sorted before comparing, so the order they are stored in doesn't matter.
        Assert.Equal(["COMPLIANCE", "DOCUMENTS"], (await staff.GetAllRolesAsync(org.Id)).Single(r => r.Id == caStaff.Id).PermissionCodes.Order());
        // Saving an empty list clears the role's permissions again after the check.
        Assert.True(await staff.SaveRolePermissionsAsync(caStaff.Id, []));
    }

    [Fact]
    public async Task FirmSettingsPage_ReadsBackTheSettingsItSaved()
    {
        // The firm's id is kept from the first scope so the stored row can be checked in a later,
        // separate scope.
        Guid orgId;
        string email = TestData.NewEmail();
        await using (var scope = app.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
            // The user is added without a firm, and the membership lookup finds the organisation
            // created for them. SingleAsync requires exactly one membership.
            var user = await TestData.AddUserAsync(db, email, "Partner#Pass1", "CA_PARTNER");
            orgId = (await db.OrganizationMemberships.SingleAsync(m => m.UserId == user.Id)).OrganizationId;
        }
        // Each edit names the tab, the exact field label and the value to type. The Input helper
        // matches labels after trimming.
        var edits = new (string Tab, string Label, string Value)[]
        {
            ("Workflow", "Internal due date (days before statutory due date)", "6"),
            ("Storage", "Backups kept", "4"),
            ("Organisation", "Time Zone", "Asia/Singapore"),
            ("Organisation", "Active Working FY", "FY 2030-31"),
            ("Contacts", "Contact Person", "Anil Mehta"),
            ("Invoice Defaults", "Default SAC Code", "998222"),
            ("Invoice Defaults", "Payment Terms", "Fees payable within 7 days."),
        };

        await RenderSettingsAsync(email, async page =>
        {
            foreach (var (tab, label, value) in edits)
            {
                await OpenTabAsync(page, tab);
                Input(page, label).Change(value);
            }
            // The click runs through InvokeAsync so the save happens on the renderer's dispatcher.
            await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Save All Settings")).ClickAsync(new()));
        });
        // A second render in a new scope and a new bUnit context can only show these values if
        // they were loaded from the database.
        await RenderSettingsAsync(email, async page =>
        {
            foreach (var (tab, label, value) in edits)
            {
                await OpenTabAsync(page, tab);
                Assert.Equal(value, Input(page, label).GetAttribute("value"));
            }
        });
        await using (var scope = app.CreateScope())
        {
            var saved = await scope.ServiceProvider.GetRequiredService<GarroraDbContext>().OrganizationSettings.SingleAsync(s => s.OrganizationId == orgId);
            // Three of the edited fields are checked straight against their columns.
            Assert.Equal((6, 4, "Anil Mehta"), (saved.DefaultDueDayOffset, saved.MaxBackupsRetained, saved.PrimaryContactPerson));
        }
    }

    /// <summary>
    /// Signs in as the partner and sets that organisation context on the scope. It then renders the
    /// page with MudBlazor services, falling back to the scope's services for app ones. Loose JS
    /// interop lets unplanned JavaScript calls return defaults instead of throwing. The popover
    /// provider is rendered first for MudBlazor components that use popovers. The wait gives
    /// loading up to 20 seconds to finish before act runs.
    /// </summary>
    private async Task RenderSettingsAsync(string email, Func<IRenderedComponent<FirmSettingsPage>, Task> act)
    {
        await using var scope = app.CreateScope();
        var (_, _, context) = await scope.ServiceProvider.GetRequiredService<IAuthService>().LoginAsync(email, "Partner#Pass1");
        scope.ServiceProvider.GetRequiredService<IOrganizationContextService>().SetContext(context!);
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        ctx.Render<MudBlazor.MudPopoverProvider>();
        var page = ctx.Render<FirmSettingsPage>();
        page.WaitForState(() => !page.Markup.Contains("Loading firm settings"), TimeSpan.FromSeconds(20));
        await act(page);
    }

    /// <summary>
    /// Clicks the first tab whose text contains the given name.
    /// </summary>
    private static async Task OpenTabAsync(IRenderedComponent<FirmSettingsPage> page, string tab) =>
        await page.InvokeAsync(() => page.FindAll(".mud-tab").First(t => t.TextContent.Contains(tab)).Click());

    /// <summary>
    /// Finds the first input control whose label text equals the label after trimming, then returns
    /// its input or textarea.
    /// </summary>
    private static IElement Input(IRenderedComponent<FirmSettingsPage> page, string label) =>
        page.FindAll(".mud-input-control").First(c => c.QuerySelector("label")?.TextContent.Trim() == label).QuerySelector("input, textarea")!;

    [Fact]
    public async Task Backup_WritesARestorableDump_AndPruningKeepsTheNewest()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var backups = scope.ServiceProvider.GetRequiredService<IBackupService>();
        var org = await AddFirmAsync(db);
        // Each run uses a new temporary folder, and the finally block deletes it with everything
        // inside.
        var dir = Directory.CreateTempSubdirectory("garrora-backup-").FullName;
        try
        {
            var results = new List<BackupResult>();
            for (var i = 0; i < 3; i++)
            {
                // Three backups a little over a second apart give three distinct file names.
                if (i > 0) await Task.Delay(1100); // backup names carry the time to the second
                results.Add(await backups.CreateBackupAsync(dir));
                Assert.True(results[^1].Success, results[^1].Message);
            }

            // Restore the first dump into an empty database and find the firm made before it.
            var target = new NpgsqlConnectionStringBuilder(AppFixture.ConnectionString) { Database = new NpgsqlConnectionStringBuilder(AppFixture.ConnectionString).Database + "_restore" };
            // The admin connection goes to the "postgres" database. The target database can't be
            // dropped while connected to it. WITH (FORCE) disconnects any sessions still open on
            // it.
            await using (var admin = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(target.ConnectionString) { Database = "postgres" }.ConnectionString))
            {
                await admin.OpenAsync();
                await new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{target.Database}\" WITH (FORCE)", admin).ExecuteNonQueryAsync();
                await new NpgsqlCommand($"CREATE DATABASE \"{target.Database}\"", admin).ExecuteNonQueryAsync();
            }
            var sqlPath = Path.Combine(dir, "restore.sql");
            // The dump is gzip-compressed, so it is expanded to a plain SQL file for psql.
            await using (var gz = new GZipStream(File.OpenRead(results[0].FilePath!), CompressionMode.Decompress))
            await using (var sql = File.Create(sqlPath))
                await gz.CopyToAsync(sql);
            // ON_ERROR_STOP makes psql exit non-zero on the first failing statement. The password
            // goes in PGPASSWORD because the argument list doesn't carry it.
            var psql = new ProcessStartInfo("psql", ["-v", "ON_ERROR_STOP=1", "-q", "-h", target.Host!, "-p", target.Port.ToString(), "-U", target.Username!, "-d", target.Database!, "-f", sqlPath]) { RedirectStandardError = true, RedirectStandardOutput = true };
            psql.Environment["PGPASSWORD"] = target.Password;
            using (var process = Process.Start(psql)!)
            {
                // Standard output is drained in the background while standard error is read. A
                // full output pipe can't then stall psql before it exits.
                _ = process.StandardOutput.ReadToEndAsync();
                var error = await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                Assert.True(process.ExitCode == 0, error);
            }
            await using (var restored = new NpgsqlConnection(target.ConnectionString))
            {
                await restored.OpenAsync();
                var find = new NpgsqlCommand("SELECT count(*) FROM organizations WHERE \"LegalName\" = @name", restored);
                find.Parameters.AddWithValue("name", org.LegalName);
                // count(*) returns a PostgreSQL bigint, which arrives as a long, hence 1L.
                Assert.Equal(1L, await find.ExecuteScalarAsync());
            }

            // The expanded SQL file is removed so only the backup files remain in the folder.
            File.Delete(sqlPath);
            // Keeping 2 of the 3 backups leaves results[1] and results[2]. History lists newest
            // first, so the expected order is the reverse of Skip(1).
            await backups.PruneOldBackupsAsync(2, dir);
            Assert.Equal(results.Skip(1).Select(r => r.FilePath).Reverse(), (await backups.GetBackupHistoryAsync(dir)).Select(b => b.FullPath));
            // Deleting the newest of the two leaves results[1] alone in the history.
            Assert.True(await backups.DeleteBackupAsync(results[2].FilePath!));
            Assert.Equal([results[1].FilePath], (await backups.GetBackupHistoryAsync(dir)).Select(b => b.FullPath));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task Sync_RecordsLastSyncWhenTheHealthCheckAnswers_AndReportsOfflineWhenItDoesNot()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var org = await AddFirmAsync(db);

        // Offline: nothing listens on port 1; nothing is recorded.
        var offline = await scope.ServiceProvider.GetRequiredService<ISyncService>().TriggerSyncAsync(org.Id, "http://127.0.0.1:1");
        Assert.False(offline.Success);
        Assert.Contains("unreachable", offline.Message);
        // A failed sync leaves no last-sync time for the firm.
        Assert.Null(await scope.ServiceProvider.GetRequiredService<ISyncService>().GetLastSyncTimeAsync(org.Id));

        // Online: the program's own /api/health, reached through the test server's client.
        var client = app.Factory.CreateClient();
        // The test server's HttpClient is passed in explicitly. Any other constructor arguments
        // come from the scope.
        var sync = ActivatorUtilities.CreateInstance<SyncService>(scope.ServiceProvider, client);
        // The time before the call bounds the recorded sync time from below. The time after the
        // call bounds it from above.
        var before = DateTime.UtcNow;
        var online = await sync.TriggerSyncAsync(org.Id, client.BaseAddress!.ToString());
        Assert.True(online.Success, online.Message);
        Assert.InRange((await sync.GetLastSyncTimeAsync(org.Id))!.Value, before, DateTime.UtcNow);
    }
}
