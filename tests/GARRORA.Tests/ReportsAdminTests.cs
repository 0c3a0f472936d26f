/*
 * Tests the reporting and platform admin services against the shared application fixture. Each
 * test opens its own DI scope and seeds a new firm, client and jobs through AddFirmWithJobsAsync.
 * It then checks both the report DTOs and the CSV exports, which CsvRows splits into rows. The
 * client name, category name and definition title hold commas and double quotes, so every export
 * check also tests CSV escaping. Admin tests call SignInAdminAsync first, because the organization
 * context must be set in the scope before the admin service or admin page uses it. One test
 * renders AdminReportsPage with bUnit and reads the exported CSV out of the script passed to JS
 * interop.
 */
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Admin;
using GARRORA.Services.Authentication;
using GARRORA.Services.Organizations;
using GARRORA.Services.Reporting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Text;
using Bunit;
using GARRORA.Components.Pages.Admin;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor.Services;

namespace GARRORA.Tests;

/// <summary>
/// Every class in the "app" collection shares one AppFixture and one database. Firm-scoped
/// assertions stay exact because each test adds its own GUID-named firm, while platform-wide checks
/// use deltas or lower bounds.
/// </summary>
[Collection("app")]
public class ReportsAdminTests(AppFixture app)
{
    /// <summary>
    /// The client name holds a comma and quotes so CSV exports must escape it.
    /// </summary>
    private const string ClientName = "Acme, \"Quoted\" Ltd";
    /// <summary>
    /// This is ClientName as one CSV field: the whole value is wrapped in quotes and each inner
    /// quote is doubled, so Acme, "Quoted" Ltd becomes "Acme, ""Quoted"" Ltd".
    /// </summary>
    private const string ClientCsv = "\"Acme, \"\"Quoted\"\" Ltd\"";

    /// <summary>A new CA firm managing one client whose jobs have the given statuses and due dates (days from now).</summary>
    private static async Task<(Organization Firm, Organization Client, List<ComplianceJob> Jobs)> AddFirmWithJobsAsync(GarroraDbContext db, params (string Status, int DueInDays)[] jobs)
    {
        // The GUID suffix gives every call its own firm, so reports asked for firm.Id see only the
        // jobs added by this call.
        var firm = new Organization { LegalName = $"Firm {Guid.NewGuid():N}", OrgTypeCode = "CA_FIRM" };
        var client = new Organization { LegalName = ClientName, PanNumber = "AAACA1234A", OrgTypeCode = "CORPORATE_CLIENT" };
        // The firm is tied to the client both by this CA_MANAGES_CLIENT relationship and by
        // ControllingOrganization on each job.
        db.OrganizationRelationships.Add(new OrganizationRelationship { FromOrganization = firm, ToOrganization = client, RelationshipType = "CA_MANAGES_CLIENT", StartDate = DateTime.UtcNow });
        // "GST" plus the GUID is cut to 12 characters by the range, leaving 9 hex digits to keep
        // the code distinct per call; the name holds a comma and quotes for the CSV checks.
        var category = new ComplianceCategory { Code = $"GST{Guid.NewGuid():N}"[..12], Name = "Goods, \"Services\" Tax" };
        var definition = new ComplianceDefinition { Category = category, Code = "GSTR-3B", Name = "GSTR-3B", Title = "Summary, \"3B\" return" };
        // An active financial year must already exist in the database, or FirstAsync throws.
        var fyId = (await db.FinancialYears.FirstAsync(f => f.IsActive)).Id;
        // DueDate is relative to now, so a negative DueInDays, such as -2, makes a job already
        // past due. The client owns the job and the firm controls it.
        var list = jobs.Select(j => new ComplianceJob { OwningOrganization = client, ControllingOrganization = firm, ComplianceDefinition = definition, FinancialYearId = fyId, Status = j.Status, DueDate = DateTime.UtcNow.AddDays(j.DueInDays) }).ToList();
        db.ComplianceJobs.AddRange(list);
        // A single save persists the whole graph reached through navigations: firm, client,
        // relationship, category, definition and jobs. After it, their Ids are usable.
        await db.SaveChangesAsync();
        return (firm, client, list);
    }

    /// <summary>The CSV's lines after the header, checking the header first.</summary>
    private static string[] CsvRows(byte[] csv, string headerStart)
    {
        // Splitting on '\n', dropping empty entries and trimming '\r' accepts both LF and CRLF
        // endings and a trailing newline.
        var lines = Encoding.UTF8.GetString(csv).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
        // An export with no lines makes lines[0] throw, which also fails the test.
        Assert.StartsWith(headerStart, lines[0]);
        // A CSV that holds only its header yields an empty array.
        return lines[1..];
    }

    private static async Task<IPlatformAdminService> SignInAdminAsync(IServiceProvider sp)
    {
        // The seeded admin signs in, and the returned context is set on this scope's context
        // service before the admin service is resolved. Calls made through that service or through
        // this scope then run as this admin.
        var (_, _, context) = await sp.GetRequiredService<IAuthService>().LoginAsync("admin@garrora.local", "Admin@12345");
        sp.GetRequiredService<IOrganizationContextService>().SetContext(context!);
        return sp.GetRequiredService<IPlatformAdminService>();
    }

    [Fact]
    public async Task ComplianceSummary_CountsTheJobsByStatus_ForCategoryAndClient()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var reports = scope.ServiceProvider.GetRequiredService<IReportService>();
        // Seven jobs, one per status, with past due dates on IN_PROGRESS, COMPLETED, FILED, CLOSED
        // and CANCELLED.
        var (firm, client, _) = await AddFirmWithJobsAsync(db, ("PENDING", 5), ("IN_PROGRESS", -2), ("UNDER_REVIEW", 3), ("COMPLETED", -1), ("FILED", -10), ("CLOSED", -20), ("CANCELLED", -4));

        var summary = await reports.GetComplianceStatusSummaryAsync(firm.Id, new ReportFilterDto());
        // The new firm has one category and one client, so each breakdown must hold exactly one
        // row.
        var category = Assert.Single(await reports.GetCategoryComplianceSummaryAsync(firm.Id, new ReportFilterDto()));
        var perClient = Assert.Single(await reports.GetClientComplianceSummaryAsync(firm.Id, new ReportFilterDto()));

        // Worked counts: completed is 3 (COMPLETED, FILED, CLOSED), in progress is 2 (IN_PROGRESS,
        // UNDER_REVIEW), and pending is 1. Overdue is 1, since only IN_PROGRESS is both open and
        // past due, while CANCELLED at -4 is not counted. The total of 7 still includes the
        // cancelled job.
        Assert.Equal((7, 3, 2, 1, 1, 1), (summary.TotalJobs, summary.CompletedJobs, summary.InProgressJobs, summary.PendingJobs, summary.OverdueJobs, summary.CancelledJobs));
        Assert.Equal((7, 3, 2, 1), (category.TotalJobs, category.CompletedJobs, category.InProgressJobs, category.OverdueJobs));
        Assert.Equal((client.Id, 7, 3, 1, 1), (perClient.ClientOrgId, perClient.TotalJobs, perClient.CompletedJobs, perClient.PendingJobs, perClient.OverdueJobs));
    }

    [Fact]
    public async Task DueOverdueReport_FlagsOnlyOpenJobsPastDue_AndItsCsvHasOneEscapedLinePerRow()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var reports = scope.ServiceProvider.GetRequiredService<IReportService>();
        // Three of these jobs are past due, but FILED and CANCELLED are closed. Only jobs[2], the
        // IN_PROGRESS one at -2, should be flagged.
        var (firm, _, jobs) = await AddFirmWithJobsAsync(db, ("FILED", -10), ("CANCELLED", -4), ("IN_PROGRESS", -2), ("PENDING", 5));

        var report = await reports.GetDueOverdueReportAsync(firm.Id, new ReportFilterDto());
        var rows = CsvRows(await reports.GenerateReportCsvExportAsync(firm.Id, new RequestReportExportDto("COMP_OVERDUE", "CSV")), "Sl No,Client Legal Name,Compliance Code");

        // The report lists all four jobs, with only one of them flagged overdue.
        Assert.Equal(4, report.TotalCount);
        Assert.Equal(jobs[2].Id, Assert.Single(report.Items, i => i.IsOverdue).JobId);
        Assert.Equal(4, rows.Length);
        // Each row holds the escaped client, code, title and category as consecutive quoted
        // fields, in that order.
        Assert.All(rows, r => Assert.Contains($",{ClientCsv},\"GSTR-3B\",\"Summary, \"\"3B\"\" return\",\"Goods, \"\"Services\"\" Tax\",", r));
    }

    [Fact]
    public async Task ClientDirectoryReport_CountsOpenJobsAndTheClientsVaultDocuments_AndItsCsvHasALinePerClient()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var reports = scope.ServiceProvider.GetRequiredService<IReportService>();
        // IN_PROGRESS and PENDING are open, giving 2 active jobs, and only IN_PROGRESS is past
        // due, giving 1 overdue. FILED is closed.
        var (firm, client, _) = await AddFirmWithJobsAsync(db, ("IN_PROGRESS", -2), ("PENDING", 5), ("FILED", -3));
        var otherFirm = new Organization { LegalName = "Other Firm", OrgTypeCode = "CA_FIRM" };
        // All three documents name the client. The first is owned by the firm, the second by the
        // client and the third by an unrelated firm, which is saved through its navigation.
        db.DocumentMetadata.AddRange(
            new DocumentMetadata { OwningOrganizationId = firm.Id, ClientOrganizationId = client.Id, FileName = "a.pdf" },
            new DocumentMetadata { OwningOrganizationId = client.Id, ClientOrganizationId = client.Id, FileName = "b.pdf" },
            new DocumentMetadata { OwningOrganization = otherFirm, ClientOrganizationId = client.Id, FileName = "c.pdf" });
        await db.SaveChangesAsync();

        var row = Assert.Single((await reports.GetClientDirectoryReportAsync(firm.Id, new ReportFilterDto())).Items);
        var csv = CsvRows(await reports.GenerateReportCsvExportAsync(firm.Id, new RequestReportExportDto("CLIENT_COMP", "CSV")), "Sl No,Client Legal Name,PAN");

        // TotalDocumentsCount is 2, so the document owned by the other firm is left out of this
        // firm's count.
        Assert.Equal((ClientName, 2, 1, 2), (row.LegalName, row.ActiveJobsCount, row.OverdueJobsCount, row.TotalDocumentsCount));
        // The single row starts with serial 1, then the escaped client name, then the quoted PAN.
        Assert.StartsWith($"1,{ClientCsv},\"AAACA1234A\",\"N/A\",3,1,1,1,1,", Assert.Single(csv));
    }

    [Fact]
    public async Task TaskWorkloadReport_SearchesTitles_AndItsCsvHasALinePerTask()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var reports = scope.ServiceProvider.GetRequiredService<IReportService>();
        var (firm, _, jobs) = await AddFirmWithJobsAsync(db, ("IN_PROGRESS", 3));
        // The step belongs to the seeded job, and its two tasks are saved through the step's Tasks
        // collection. One task is a day past due and the other has a comma and quotes in its
        // title.
        var step = new ComplianceStep { JobId = jobs[0].Id, Title = "Prepare", StepOrder = 1 };
        step.Tasks.Add(new ComplianceTask { Title = "Gather invoices", DueDate = DateTime.UtcNow.AddDays(-1) });
        step.Tasks.Add(new ComplianceTask { Title = "File return, \"final\"", DueDate = DateTime.UtcNow.AddDays(2) });
        db.ComplianceSteps.Add(step);
        await db.SaveChangesAsync();

        var all = await reports.GetTaskWorkloadReportAsync(firm.Id, new ReportFilterDto());
        // An upper-case "FINAL" must still find the lower-case title, so the search ignores case.
        var found = await reports.GetTaskWorkloadReportAsync(firm.Id, new ReportFilterDto(Search: "FINAL"));
        var csv = CsvRows(await reports.GenerateReportCsvExportAsync(firm.Id, new RequestReportExportDto("TASK_WORKLOAD", "CSV")), "Sl No,Task Title,Client Legal Name");

        Assert.Equal(2, all.TotalCount);
        Assert.True(Assert.Single(all.Items, t => t.TaskTitle == "Gather invoices").IsOverdue);
        Assert.Equal("File return, \"final\"", Assert.Single(found.Items).TaskTitle);
        Assert.Equal(2, csv.Length);
        // Rows are numbered from 1, and the quoted task title is expected as row 2 with its inner
        // quotes doubled.
        Assert.Contains(csv, l => l.StartsWith($"2,\"File return, \"\"final\"\"\",{ClientCsv},"));
    }

    [Fact]
    public async Task DocumentReports_CountByClassification_NameTheClient_AndTheCsvHasALinePerDocument()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var reports = scope.ServiceProvider.GetRequiredService<IReportService>();
        // With no job tuples the helper still creates the firm and client the documents refer to.
        var (firm, client, _) = await AddFirmWithJobsAsync(db);
        db.DocumentMetadata.AddRange(
            new DocumentMetadata { OwningOrganizationId = firm.Id, ClientOrganizationId = client.Id, FileName = "bank, \"march\".pdf", FileExtension = ".pdf", FileSizeBytes = 2048, Classification = "CONFIDENTIAL_FINANCIAL" },
            new DocumentMetadata { OwningOrganizationId = firm.Id, ClientOrganizationId = client.Id, FileName = "workings.xlsx", FileExtension = ".xlsx", FileSizeBytes = 1024, Classification = "STANDARD" });
        await db.SaveChangesAsync();

        var summary = await reports.GetDocumentSummaryReportAsync(firm.Id);
        var activity = await reports.GetDocumentActivityReportAsync(firm.Id, new ReportFilterDto(Search: "BANK"));
        var csv = CsvRows(await reports.GenerateReportCsvExportAsync(firm.Id, new RequestReportExportDto("DOC_ACTIVITY", "CSV")), "Sl No,File Name,Extension");

        // Worked summary: 2048 + 1024 = 3072 bytes over 2 documents, one STANDARD and one
        // CONFIDENTIAL_FINANCIAL.
        Assert.Equal((2, 3072L, 1, 1), (summary.TotalDocuments, summary.TotalStorageBytes, summary.StandardCount, summary.ConfidentialFinancialCount));
        Assert.Equal(ClientName, Assert.Single(activity.Items).ClientLegalName);
        Assert.Equal(2, csv.Length);
        // The column after the extension reads 2 for the 2048-byte file, followed by the quoted
        // classification.
        Assert.Contains(csv, l => l.Contains($"\"bank, \"\"march\"\".pdf\",\".pdf\",2,\"CONFIDENTIAL_FINANCIAL\"") && l.Contains(ClientCsv));
    }

    [Fact]
    public async Task PlatformTelemetry_FollowsNewOrganizationsAndUsers_AndEveryCatalogueReportExports()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var reports = scope.ServiceProvider.GetRequiredService<IReportService>();
        // The telemetry counts are platform-wide, so the test compares deltas. They hold only if
        // nothing else adds organizations or users between the two reads.
        var before = await reports.GetPlatformTelemetryReportAsync();
        await TestData.AddUserAsync(db, TestData.NewEmail(), "Pass#1234", "CA_STAFF");
        var (firm, _, _) = await AddFirmWithJobsAsync(db, ("COMPLETED", -1), ("PENDING", 4));

        var after = await reports.GetPlatformTelemetryReportAsync();
        var status = CsvRows(await reports.GenerateReportCsvExportAsync(firm.Id, new RequestReportExportDto("COMP_STATUS", "CSV")), "Total Jobs,Completed");

        // Worked deltas: AddUserAsync adds one organization and one user, and AddFirmWithJobsAsync
        // adds a firm and a client, for 3 organizations in all.
        Assert.Equal((before.TotalOrganizations + 3, before.TotalUsers + 1, before.ActiveUsers + 1), (after.TotalOrganizations, after.TotalUsers, after.ActiveUsers));
        // Two jobs with one completed gives the 50.0% at the end of the row.
        Assert.StartsWith("2,1,0,1,0,0,50.0%", Assert.Single(status));
        // Each report code listed in the catalogue must have an export, rather than the "Report
        // Code Not Found" output.
        foreach (var report in await reports.GetReportCatalogAsync())
        {
            var csv = Encoding.UTF8.GetString(await reports.GenerateReportCsvExportAsync(firm.Id, new RequestReportExportDto(report.ReportCode, "CSV")));
            Assert.DoesNotContain("Report Code Not Found", csv);
        }
    }

    [Fact]
    public async Task AdminReportsPage_ExportsPlatformWide_CountingAFirmsJobsAndClients()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var (_, client, _) = await AddFirmWithJobsAsync(db, ("COMPLETED", -1), ("PENDING", 4));
        // With Guid.Empty the summary is read platform-wide. It becomes the expected first columns
        // of the admin page's COMP_STATUS export.
        var all = await scope.ServiceProvider.GetRequiredService<IReportService>().GetComplianceStatusSummaryAsync(Guid.Empty, new ReportFilterDto());
        // The sign-in must come before rendering, so the page runs in this scope with the admin's
        // context.
        await SignInAdminAsync(scope.ServiceProvider);
        await using var ctx = new BunitContext();
        // Loose mode returns default results for JS calls that were not set up, instead of
        // throwing.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        // Services not registered in the bUnit context come from the test scope, so the page
        // shares the scope that holds the admin sign-in.
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        var page = ctx.Render<AdminReportsPage>();
        // The catalogue loads asynchronously, so the test waits up to 20 seconds for the
        // CLIENT_COMP row to appear.
        page.WaitForState(() => page.FindAll("tr").Any(r => r.TextContent.Contains("CLIENT_COMP")), TimeSpan.FromSeconds(20));

        async Task<string[]> Export(string code)
        {
            // The click runs through InvokeAsync, on the renderer's dispatcher, and presses the
            // first button in the matching row.
            await page.InvokeAsync(() => page.FindAll("tr").First(r => r.TextContent.Contains(code)).QuerySelector("button")!.ClickAsync(new MouseEventArgs()));
            // The download goes through an "eval" call. The CSV is the base64 text after "base64,"
            // up to the next single quote in the script.
            var script = ctx.JSInterop.Invocations["eval"].Last().Arguments[0]!.ToString()!;
            // COMP_STATUS is the only export here whose header starts with "Total Jobs".
            return CsvRows(Convert.FromBase64String(script.Split("base64,")[1].Split('\'')[0]), code == "COMP_STATUS" ? "Total Jobs" : "Sl No");
        }

        // Other tests share the database, so only this test's two jobs give a firm lower bound.
        Assert.True(all.TotalJobs >= 2);
        Assert.StartsWith($"{all.TotalJobs},{all.CompletedJobs},", Assert.Single(await Export("COMP_STATUS")));
        Assert.Contains(await Export("CLIENT_COMP"), r => r.Contains(ClientCsv) && r.Contains(client.PanNumber!));
    }

    [Fact]
    public async Task DeactivatedUser_CannotSignIn_AndCanAgainOnceActivated()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var auth = scope.ServiceProvider.GetRequiredService<IAuthService>();
        var email = TestData.NewEmail();
        var user = await TestData.AddUserAsync(db, email, "Right#Pass1", "CA_STAFF");
        var admin = await SignInAdminAsync(scope.ServiceProvider);

        // The user is deactivated, then must fail to sign in with a message containing
        // "deactivated".
        Assert.True(await admin.ToggleUserStatusAsync(user.Id, false));
        var (blocked, message, _) = await auth.LoginAsync(email, "Right#Pass1");
        // The IsActive: false filter must list the deactivated user.
        var listed = Assert.Single((await admin.GetUsersPagedAsync(new AdminUserFilterDto(Search: email, IsActive: false))).Items);
        // Reactivating lets the same password sign in again.
        Assert.True(await admin.ToggleUserStatusAsync(user.Id, true));
        var (allowed, _, _) = await auth.LoginAsync(email, "Right#Pass1");

        Assert.False(blocked);
        Assert.Contains("deactivated", message);
        Assert.Equal(user.Id, listed.Id);
        Assert.True(allowed);
    }

    [Fact]
    public async Task LockedUser_SignsInAfterTheAdminUnlocksTheAccount()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var auth = scope.ServiceProvider.GetRequiredService<IAuthService>();
        var email = TestData.NewEmail();
        var user = await TestData.AddUserAsync(db, email, "Right#Pass1", "CA_STAFF");
        var admin = await SignInAdminAsync(scope.ServiceProvider);
        // Five wrong passwords in a row are expected to be enough to lock the account.
        for (var i = 0; i < 5; i++) await auth.LoginAsync(email, "wrong");

        // The account is locked before the unlock; the test later asserts IsLockedOut on this row.
        var locked = Assert.Single((await admin.GetUsersPagedAsync(new AdminUserFilterDto(Search: email))).Items);
        Assert.True(await admin.UnlockUserAccountAsync(user.Id));
        var (success, _, _) = await auth.LoginAsync(email, "Right#Pass1");

        Assert.True(locked.IsLockedOut);
        Assert.True(success);
    }

    [Fact]
    public async Task SecurityEventLog_ListsFailedAndBlockedSignIns_ByTypeAndText()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var auth = scope.ServiceProvider.GetRequiredService<IAuthService>();
        var email = TestData.NewEmail();
        var user = await TestData.AddUserAsync(db, email, "Right#Pass1", "CA_STAFF");
        var admin = await SignInAdminAsync(scope.ServiceProvider);
        // The "nobody-" prefix makes an address no user has, so the sign-in records an
        // unknown-user failure that can be found by its text.
        await auth.LoginAsync("nobody-" + email, "x");
        await admin.ToggleUserStatusAsync(user.Id, false);
        // The right password for a deactivated user records a LOGIN_BLOCKED_INACTIVE event tied to
        // that user.
        await auth.LoginAsync(email, "Right#Pass1");

        var unknown = await admin.GetSecurityEventsPagedAsync(new SecurityEventFilterDto(Search: "nobody-" + email));
        var blocked = await admin.GetSecurityEventsPagedAsync(new SecurityEventFilterDto(EventType: "LOGIN_BLOCKED_INACTIVE", UserId: user.Id));

        Assert.Equal("LOGIN_FAILED_UNKNOWN_USER", Assert.Single(unknown.Items).EventType);
        Assert.Equal(email, Assert.Single(blocked.Items).UserEmail);
    }

    [Fact]
    public async Task AuditLog_ShowsAChangeMadeThroughAService_WithItsOldAndNewValuesAndActor()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var admin = await SignInAdminAsync(scope.ServiceProvider);
        var org = new Organization { LegalName = "Before Rename Ltd", OrgTypeCode = "CORPORATE_CLIENT" };
        db.Organizations.Add(org);
        await db.SaveChangesAsync();

        // Passing the existing Id makes this an update rather than a create. Only the name
        // changes, with empty strings for the other text fields.
        await admin.SaveOrganizationAsync(new SaveOrganizationRequest(org.Id, "After Rename Ltd", "", "CORPORATE_CLIENT", "", "", "", true));
        // Searching by the organization's Id text with ActionType "UPDATE" must match exactly the
        // one audit row for the rename.
        var logs = await admin.GetAuditLogsPagedAsync(new AuditFilterDto(Search: org.Id.ToString(), ActionType: "UPDATE"));

        var entry = Assert.Single(logs.Items);
        Assert.Contains("Before Rename Ltd", entry.OldValuesJson);
        Assert.Contains("After Rename Ltd", entry.NewValuesJson);
        // The actor is the signed-in seeded admin.
        Assert.Equal("Platform Administrator", entry.UserName);
    }
}
