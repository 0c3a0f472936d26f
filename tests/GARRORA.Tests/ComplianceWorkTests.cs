/*
 * Tests for the compliance workflow. Each test builds its own CA firm through AddFirmAsync and
 * creates jobs through CreateJobAsync, then checks what the compliance, vault, client and calendar
 * services report back. AddFirmAsync links new client organisations to the firm and adds a catalog
 * category and definition. It then adds a template version with two steps, the second needing
 * level-1 approval. Jobs are tied to the active financial year and one of its periods. Names and
 * codes carry fresh GUIDs, so one firm's data never matches another's in the shared database.
 */
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services;
using GARRORA.Services.Calendar;
using GARRORA.Services.Storage;
using GARRORA.Services.ComplianceCatalog;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GARRORA.Tests;

/// <summary>
/// The "app" collection gives every class in it the same AppFixture and database. xUnit runs tests
/// in one collection one at a time, not in parallel.
/// </summary>
[Collection("app")]
public class ComplianceWorkTests(AppFixture app)
{
    /// <summary>A new CA firm with a partner, clients, and a definition whose template has a plain step and a level-1 approval step.</summary>
    private sealed record Firm(Organization Org, User Partner, List<Organization> Clients, Guid DefinitionId, Guid FyId, List<Guid> PeriodIds);

    /// <summary>
    /// Builds the firm in two saves. The first save stores the organisations, the partner and the
    /// client links. The second part goes through the catalog service, so the definition and
    /// template exist exactly as the service creates them.
    /// </summary>
    private static async Task<Firm> AddFirmAsync(IServiceProvider sp, int clients = 1)
    {
        var db = sp.GetRequiredService<GarroraDbContext>();
        var catalog = sp.GetRequiredService<IComplianceCatalogService>();
        var org = new Organization { LegalName = $"Firm {Guid.NewGuid():N}", OrgTypeCode = "CA_FIRM" };
        var partner = await TestData.AddUserAsync(db, TestData.NewEmail(), "Partner#123", "CA_PARTNER", org);
        var clientOrgs = Enumerable.Range(0, clients).Select(i => new Organization { LegalName = $"Client {i} {Guid.NewGuid():N}", PanNumber = "AAACA1234A", OrgTypeCode = "CORPORATE_CLIENT" }).ToList();
        // Only the relationships are added, but each one points at a client and at the firm. EF
        // Core adds those reachable entities too, so one SaveChangesAsync inserts the clients
        // along with their links.
        db.OrganizationRelationships.AddRange(clientOrgs.Select(c => new OrganizationRelationship { FromOrganization = org, ToOrganization = c, RelationshipType = "CA_MANAGES_CLIENT", StartDate = DateTime.UtcNow }));
        await db.SaveChangesAsync();

        // A 32-hex GUID behind a "G" is cut to 10 characters ("G" plus 9 hex digits). This gives a
        // code unique enough to reuse as both the category and the definition code.
        var code = $"G{Guid.NewGuid():N}"[..10];
        var category = await catalog.SaveCategoryAsync(new SaveComplianceCategoryDto(null, code, "GST", null));
        var definition = await catalog.SaveDefinitionAsync(new SaveComplianceDefinitionDto(null, category!.Id, null, code, "GSTR-3B return", "Sec 39", "MONTHLY", "ALL", true, true, null, null));
        // The first step needs no approval. The second needs approval at rank 1. The detail and
        // approval tests rely on that pair.
        await catalog.CreateNewTemplateVersionAsync(new CreateNewTemplateVersionDto(definition!.Id, "GSTR-3B v1", DateTime.UtcNow, new()
        {
            new(null, 1, "Collect data", null, false, null, new()),
            new(null, 2, "Partner review", null, true, 1, new())
        }));

        // FirstAsync throws when no financial year is active, so the seeded data must include one.
        var fy = await db.FinancialYears.FirstAsync(f => f.IsActive);
        // Periods are ordered by start date, so the period argument of CreateJobAsync picks them
        // earliest first. Index 0 is the first period of the year.
        var periods = await db.CompliancePeriods.Where(p => p.FinancialYearId == fy.Id).OrderBy(p => p.StartDate).Select(p => p.Id).ToListAsync();
        return new Firm(org, partner, clientOrgs, definition.Id, fy.Id, periods);
    }

    /// <summary>
    /// Creates the job as the firm's partner for the given client, due date and period, and returns
    /// the new job's id.
    /// </summary>
    private static Task<Guid> CreateJobAsync(IServiceProvider sp, Firm f, Organization client, DateTime dueDate, int period = 0) =>
        sp.GetRequiredService<IComplianceService>().CreateComplianceJobAsync(f.Org.Id, f.Partner.Id,
            new CreateComplianceJobDto(client.Id, f.DefinitionId, null, f.FyId, f.PeriodIds[period], dueDate));

    [Fact]
    public async Task CreateComplianceJob_FromTemplate_HasItsSteps_AndIsListed()
    {
        await using var scope = app.CreateScope();
        var sp = scope.ServiceProvider;
        var compliance = sp.GetRequiredService<IComplianceService>();
        var f = await AddFirmAsync(sp);

        var jobId = await CreateJobAsync(sp, f, f.Clients[0], DateTime.UtcNow.AddDays(20));

        var job = await compliance.GetComplianceJobDetailAsync(jobId, f.Org.Id, false);
        Assert.Equal(new[] { "Collect data", "Partner review" }, job!.Steps.Select(s => s.Title));
        Assert.Equal(new int?[] { null, 1 }, job.Steps.Select(s => s.RequiredApprovalLevelRank));
        // The template steps carry no tasks of their own, yet each step of the new job has exactly
        // one.
        Assert.All(job.Steps, s => Assert.Single(s.Tasks));
        // The firm is brand new, so the registry filtered to it with "ALL" values holds only this
        // job. The page is page 1, size 10.
        var listed = await compliance.GetComplianceRegistryAsync(f.Org.Id, false, new ComplianceRegistryFilterDto(null, "ALL", "ALL", "ALL", null, null, 1, 10));
        Assert.Equal(jobId, Assert.Single(listed.Items).Id);
        Assert.Equal("PENDING", listed.Items[0].Status);
        // The client's details list the job for its firm and for the platform admin.
        var clients = sp.GetRequiredService<IClientService>();
        Assert.Equal(jobId, Assert.Single((await clients.GetClientDetailsAsync(f.Clients[0].Id, f.Org.Id))!.RecentJobs).Id);
        Assert.Equal(jobId, Assert.Single((await clients.GetClientDetailsAsync(f.Clients[0].Id, Guid.Empty))!.RecentJobs).Id);
    }

    [Fact]
    public async Task StepApproval_MovesTheJobOn_AndRefusesAnotherFirmOrAStepWithoutApproval()
    {
        await using var scope = app.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<GarroraDbContext>();
        var compliance = sp.GetRequiredService<IComplianceService>();
        var f = await AddFirmAsync(sp);
        var other = await AddFirmAsync(sp);
        var staff = await TestData.AddUserAsync(db, TestData.NewEmail(), "Staff#123", "CA_STAFF", f.Org);
        var jobId = await CreateJobAsync(sp, f, f.Clients[0], DateTime.UtcNow.AddDays(20));
        var steps = (await compliance.GetComplianceJobDetailAsync(jobId, f.Org.Id, false))!.Steps;
        // The plain first step is completed by a staff member before any approval is tried.
        Assert.True(await compliance.UpdateTaskStatusAsync(steps[0].Tasks[0].Id, "COMPLETED", staff.Id, f.Org.Id));

        // A partner from another firm is refused even though the step needs approval.
        Assert.False(await compliance.ProcessStepApprovalAsync(steps[1].Id, true, other.Partner.Id, other.Org.Id, "ok"));
        // Step 0 has no approval rank, so approving it fails even for the right partner.
        Assert.False(await compliance.ProcessStepApprovalAsync(steps[0].Id, true, f.Partner.Id, f.Org.Id, "ok"));
        // Approving the last step moves the whole job to APPROVED. It records the approver on the
        // step and writes a history entry.
        Assert.True(await compliance.ProcessStepApprovalAsync(steps[1].Id, true, f.Partner.Id, f.Org.Id, "ok"));

        var job = (await compliance.GetComplianceJobDetailAsync(jobId, f.Org.Id, false))!;
        Assert.Equal("APPROVED", job.Status);
        Assert.Equal(("APPROVED", f.Partner.Id), (job.Steps[1].Status, job.Steps[1].ApprovedByUserId!.Value));
        Assert.Contains(job.History, h => h.ToStatus == "APPROVED");
    }

    [Fact]
    public async Task TaskEvidence_IsVerifiedByTheJobsFirm_AndNotByItsClient()
    {
        await using var scope = app.CreateScope();
        var sp = scope.ServiceProvider;
        var vault = sp.GetRequiredService<IDocumentVaultService>();
        var f = await AddFirmAsync(sp);
        var jobId = await CreateJobAsync(sp, f, f.Clients[0], DateTime.UtcNow.AddDays(20));
        var taskId = (await sp.GetRequiredService<IComplianceService>().GetComplianceJobDetailAsync(jobId, f.Org.Id, false))!.Steps[0].Tasks[0].Id;
        // Passing TaskId links the upload to the task as evidence. The declared size of 3 matches
        // the 3-byte stream.
        var docId = await vault.UploadDocumentAsync(f.Partner.Id, f.Org.Id, new UploadDocumentRequest("challan.pdf", "application/pdf", 3, f.Clients[0].Id, null, "STANDARD", TaskId: taskId), new MemoryStream(new byte[3]));
        // The evidence record is read back through the document details, where Single confirms
        // exactly one link.
        var evidenceId = (await vault.GetDocumentDetailsAsync(docId, f.Partner.Id, f.Org.Id, false))!.LinkedEvidence.Single().EvidenceId;

        // The client's organisation id is given as the caller's organisation, and verification is
        // refused. Only the job's own firm may verify.
        Assert.False(await vault.VerifyEvidenceAsync(evidenceId, f.Partner.Id, f.Clients[0].Id, true, null));
        Assert.True(await vault.VerifyEvidenceAsync(evidenceId, f.Partner.Id, f.Org.Id, true, "Challan matches"));
        Assert.True((await vault.GetDocumentDetailsAsync(docId, f.Partner.Id, f.Org.Id, false))!.LinkedEvidence.Single().IsVerified);
    }

    [Fact]
    public async Task ReassigningATask_RecordsItsHistory()
    {
        await using var scope = app.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<GarroraDbContext>();
        var compliance = sp.GetRequiredService<IComplianceService>();
        var f = await AddFirmAsync(sp);
        var staff = await TestData.AddUserAsync(db, TestData.NewEmail(), "Staff#123", "CA_STAFF", f.Org);
        var jobId = await CreateJobAsync(sp, f, f.Clients[0], DateTime.UtcNow.AddDays(20));
        var taskId = (await compliance.GetComplianceJobDetailAsync(jobId, f.Org.Id, false))!.Steps[0].Tasks[0].Id;

        // The task starts unassigned, so the first history row has no FromUserId.
        Assert.True(await compliance.AssignTaskAsync(taskId, staff.Id, f.Partner.Id, f.Org.Id, "Workload"));
        Assert.True(await compliance.AssignTaskAsync(taskId, f.Partner.Id, f.Partner.Id, f.Org.Id, "Back to me"));

        // Rows are ordered by TransitionedAt so they compare in the order the assignments were
        // made.
        var history = await db.TaskAssignmentHistories.Where(h => h.TaskId == taskId).OrderBy(h => h.TransitionedAt).ToListAsync();
        Assert.Equal(new (Guid?, Guid?, string?)[] { (null, staff.Id, "Workload"), (staff.Id, f.Partner.Id, "Back to me") },
            history.Select(h => (h.FromUserId, h.ToUserId, h.Reason)));
        // AsNoTracking reads the stored row instead of an entity the context may already hold with
        // older values.
        var task = await db.ComplianceTasks.AsNoTracking().SingleAsync(t => t.Id == taskId);
        Assert.Equal((f.Partner.Id, "ASSIGNED"), (task.AssignedUserId!.Value, task.Status));
    }

    [Fact]
    public async Task Calendar_ListsAJobOnItsDueDate()
    {
        await using var scope = app.CreateScope();
        var sp = scope.ServiceProvider;
        var f = await AddFirmAsync(sp);
        // A fixed date years ahead puts the job in one known month. August of the same year must
        // then come back empty.
        var due = new DateTime(2031, 5, 17, 0, 0, 0, DateTimeKind.Utc);
        var jobId = await CreateJobAsync(sp, f, f.Clients[0], due);

        var month = await sp.GetRequiredService<IComplianceCalendarService>().GetCalendarMonthViewAsync(f.Org.Id, false, 2031, 5);

        var item = Assert.Single(month.Items);
        Assert.Equal((jobId, due), (item.Id, item.DueDate));
        Assert.Empty((await sp.GetRequiredService<IComplianceCalendarService>().GetCalendarMonthViewAsync(f.Org.Id, false, 2031, 8)).Items);
    }

    [Fact]
    public async Task ReminderScan_RaisesOneAlertPerDueJob_AndNotTwice()
    {
        await using var scope = app.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<GarroraDbContext>();
        var calendar = sp.GetRequiredService<IComplianceCalendarService>();
        // The template is added only when missing, since the database outlives each test. Its
        // title and body use placeholders that the reminder scan fills in.
        if (!await db.NotificationTemplates.AnyAsync(t => t.TemplateCode == "COMPLIANCE_DUE_SOON"))
        {
            db.NotificationTemplates.Add(new NotificationTemplate { TemplateCode = "COMPLIANCE_DUE_SOON", Category = "REMINDER", TitleTemplate = "{{ComplianceName}} for {{ClientName}} due {{DueDate}}", BodyTemplate = "Due in {{DaysRemaining}} days." });
            await db.SaveChangesAsync();
        }
        // The four jobs cover two due in 2 days, one due in 30 days and one already overdue.
        var f = await AddFirmAsync(sp, clients: 4);
        await CreateJobAsync(sp, f, f.Clients[0], DateTime.UtcNow.AddDays(2));
        await CreateJobAsync(sp, f, f.Clients[1], DateTime.UtcNow.AddDays(2));
        await CreateJobAsync(sp, f, f.Clients[2], DateTime.UtcNow.AddDays(30));
        // A job due yesterday is escalated.
        await CreateJobAsync(sp, f, f.Clients[3], DateTime.UtcNow.AddDays(-1));

        // The count of 3 covers the two jobs due soon and the overdue one. The 30-day job raises
        // nothing. Running again must add no alerts, which the count of 3 at the end checks.
        Assert.Equal(3, await calendar.RunPendingRemindersCheckAsync(f.Org.Id));
        await calendar.RunPendingRemindersCheckAsync(f.Org.Id);

        // Only the partner's notifications are read, so other tests' alerts don't count.
        var titles = await db.Notifications.Where(n => n.UserId == f.Partner.Id).Select(n => n.Title).ToListAsync();
        Assert.Equal(3, titles.Count);
        Assert.Contains(titles, t => t.Contains(f.Clients[0].LegalName));
        Assert.Contains(titles, t => t.Contains(f.Clients[1].LegalName));
        Assert.Contains(titles, t => t.StartsWith("Overdue:") && t.Contains(f.Clients[3].LegalName));
    }

    [Fact]
    public async Task DashboardSummary_CountsTheOrganizationsJobs()
    {
        await using var scope = app.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<GarroraDbContext>();
        var f = await AddFirmAsync(sp, clients: 2);
        var overdue = await CreateJobAsync(sp, f, f.Clients[0], DateTime.UtcNow.AddDays(-3));
        var upcoming = await CreateJobAsync(sp, f, f.Clients[1], DateTime.UtcNow.AddDays(10));
        // The filed job uses period 1, not period 0 as the upcoming job for the same client does.
        // Its status is then set to FILED directly in the database.
        var filed = await CreateJobAsync(sp, f, f.Clients[1], DateTime.UtcNow.AddDays(-30), period: 1);
        (await db.ComplianceJobs.SingleAsync(j => j.Id == filed)).Status = "FILED";
        await db.SaveChangesAsync();

        var summary = await sp.GetRequiredService<IComplianceService>().GetCaDashboardSummaryAsync(f.Org.Id);

        // Expected numbers traced from the jobs: 2 clients; 2 pending (the overdue and the
        // upcoming job); 1 overdue; 1 filed counted as completed this month.
        Assert.Equal((2, 2, 1, 1), (summary.TotalClients, summary.PendingComplianceCount, summary.OverdueCount, summary.CompletedThisMonthCount));
        // Upcoming deadlines leave out the filed job and list the rest by due date, overdue first.
        Assert.Equal(new[] { overdue, upcoming }, summary.UpcomingDeadlines.Select(j => j.Id));
    }
}
