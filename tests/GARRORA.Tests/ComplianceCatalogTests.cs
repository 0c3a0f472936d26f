/*
 * Tests the compliance catalog: categories and definitions, applicability rules, batch job
 * generation, template versions and per-firm financial years. Helpers create a uniquely coded
 * category and definition, and a firm with clients whose GSTIN and turnover feed rule evaluation.
 * Tests take the active financial year's id from the catalog and pass it to evaluation and job
 * generation. The financial-year test restores the active flags it changed in a finally block,
 * since the database is shared with the rest of the collection.
 */
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services;
using GARRORA.Services.ComplianceCatalog;
using GARRORA.Services.Financial;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GARRORA.Tests;

[Collection("app")]
public class ComplianceCatalogTests(AppFixture app)
{
    /// <summary>A new category and definition with a unique code; effectiveFrom comes as a date picker gives it (no UTC kind).</summary>
    private static async Task<(Guid CategoryId, Guid DefinitionId)> AddDefinitionAsync(IComplianceCatalogService catalog, bool withTemplate = false)
    {
        // "T" plus nine hex digits of a new Guid gives a ten-character code that is unique per
        // call and serves as both the category code and the definition code.
        var code = $"T{Guid.NewGuid():N}"[..10];
        var category = await catalog.SaveCategoryAsync(new SaveComplianceCategoryDto(null, code, "Test GST", null));
        // The effective-from date is built with unspecified kind, so the save path must cope with
        // a non-UTC value.
        var definition = await catalog.SaveDefinitionAsync(new SaveComplianceDefinitionDto(null, category!.Id, null, code, "GSTR-1 return", "Sec 37", "MONTHLY", "", true, true, new DateTime(2020, 4, 1), null));
        if (withTemplate)
            await catalog.CreateNewTemplateVersionAsync(new CreateNewTemplateVersionDto(definition!.Id, "v1", DateTime.UtcNow, new() { new(null, 1, "Collect data", null, false, null, new()) }));
        return (category.Id, definition!.Id);
    }

    /// <summary>
    /// Each tuple becomes one client of a new firm, with its GSTIN and annual turnover set in the
    /// client DTO.
    /// </summary>
    private static async Task<(Organization Firm, List<Guid> Clients)> AddFirmWithClientsAsync(IServiceProvider sp, params (string? Gstin, decimal Turnover)[] clients)
    {
        var db = sp.GetRequiredService<GarroraDbContext>();
        var firm = new Organization { LegalName = $"Firm {Guid.NewGuid():N}", OrgTypeCode = "CA_FIRM" };
        await TestData.AddUserAsync(db, TestData.NewEmail(), "Partner#123", "CA_PARTNER", firm);
        var ids = new List<Guid>();
        foreach (var (gstin, turnover) in clients)
            ids.Add(await sp.GetRequiredService<IClientService>().CreateClientAsync(firm.Id, new CreateClientDto($"Client {Guid.NewGuid():N}", null, "AAAPA1234A", gstin, null, null,
                "CORPORATE_CLIENT", null, null, turnover, false, false, false, false, null, null, "Karnataka", null, null, null, null)));
        return (firm, ids);
    }

    [Fact]
    public async Task DefinitionWithRule_AppliesToAClientMeetingTheCriteria_AndNotToOneThatDoesNot()
    {
        await using var scope = app.CreateScope();
        var sp = scope.ServiceProvider;
        var catalog = sp.GetRequiredService<IComplianceCatalogService>();
        var (_, defId) = await AddDefinitionAsync(catalog);
        // A rule with two conditions, GST registration and turnover of at least 5000000. The test
        // expects a client to qualify only when both hold.
        await catalog.SaveRuleAsync(new SaveComplianceRuleDto(null, defId, null, "GST_TURNOVER", "GST and turnover of 50 lakh", true, null, null, new()
        {
            new(null, "HasGstRegistration", "EQUALS", "true"),
            new(null, "AnnualTurnoverInr", "GREATER_OR_EQUAL", "5000000")
        }));
        // Both clients have a turnover of 6000000, which passes the threshold, and they differ
        // only in GSTIN, so the second fails only the registration condition.
        var (_, clients) = await AddFirmWithClientsAsync(sp, ("29ABCDE1234F1Z5", 6_000_000m), (null, 6_000_000m));
        var fyId = (await catalog.GetFinancialYearsAsync()).First(f => f.IsActive).Id;

        var meets = await catalog.EvaluateApplicabilityAsync(new EvaluateApplicabilityRequestDto(clients[0], fyId));
        var fails = await catalog.EvaluateApplicabilityAsync(new EvaluateApplicabilityRequestDto(clients[1], fyId));

        Assert.True(meets.Results.Single(r => r.DefinitionId == defId).IsApplicable);
        var notMet = fails.Results.Single(r => r.DefinitionId == defId);
        Assert.False(notMet.IsApplicable);
        // The reason summary names the condition that failed.
        Assert.Contains("HasGstRegistration", notMet.ReasonSummary);
    }

    [Fact]
    public async Task BatchGeneration_CreatesOneJobPerClientAndPeriod_UnderTheManagingFirm_AndNoneTwice()
    {
        await using var scope = app.CreateScope();
        var sp = scope.ServiceProvider;
        var catalog = sp.GetRequiredService<IComplianceCatalogService>();
        var db = sp.GetRequiredService<GarroraDbContext>();
        var (_, defId) = await AddDefinitionAsync(catalog, withTemplate: true);
        var (firm, clients) = await AddFirmWithClientsAsync(sp, ("29ABCDE1234F1Z5", 1m), (null, 1m));
        var fyId = (await catalog.GetFinancialYearsAsync()).First(f => f.IsActive).Id;

        // The CA partner sends its firm; the platform admin sends Guid.Empty.
        var first = new[] { firm.Id, Guid.Empty }.Select((controller, i) => new BatchGenerateComplianceJobsRequestDto(controller, clients[i], fyId, new() { defId })).ToList();
        foreach (var request in first)
            Assert.Equal(1, (await catalog.BatchGenerateJobsAsync(request)).JobsCreated);
        // Repeating the firm's request creates nothing new and reports the existing job as
        // skipped.
        var again = await catalog.BatchGenerateJobsAsync(first[0]);

        Assert.Equal((0, 1), (again.JobsCreated, again.JobsSkippedAlreadyExisting));
        var jobs = await db.ComplianceJobs.Where(j => j.ComplianceDefinitionId == defId).ToListAsync();
        Assert.Equal(2, jobs.Count);
        // Jobs are owned by the clients, not by the firm, and both fall in the same period.
        Assert.Equal(clients.OrderBy(c => c), jobs.Select(j => j.OwningOrganizationId).OrderBy(c => c));
        Assert.Single(jobs.Select(j => j.PeriodId).Distinct());
        // The firm's registry lists both jobs, including the one generated with Guid.Empty as
        // controller.
        var listed = await sp.GetRequiredService<IComplianceService>().GetComplianceRegistryAsync(firm.Id, false, new ComplianceRegistryFilterDto(null, "ALL", "ALL", "ALL", null, null, 1, 10));
        Assert.Equal(2, listed.Items.Count);
    }

    [Fact]
    public async Task NewTemplateVersion_BecomesCurrent_AndTheOldOneStays()
    {
        await using var scope = app.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<IComplianceCatalogService>();
        var (_, defId) = await AddDefinitionAsync(catalog, withTemplate: true);

        // The steps are given out of order, with order numbers 5 and 2.
        var v2 = await catalog.CreateNewTemplateVersionAsync(new CreateNewTemplateVersionDto(defId, "v2", DateTime.UtcNow, new()
        {
            new(null, 5, "Review", null, true, 1, new()),
            new(null, 2, "Prepare", null, false, null, new())
        }));

        var templates = await catalog.GetTemplatesForDefinitionAsync(defId);
        // Templates come newest first, and only the new version is current.
        Assert.Equal(new[] { (2, true), (1, false) }, templates.Select(t => (t.VersionNumber, t.IsCurrentVersion)));
        // Steps are returned sorted by order number, so "Prepare" (2) comes before "Review" (5).
        Assert.Equal(new[] { "Prepare", "Review" }, (await catalog.GetTemplateStepsAsync(v2!.Id)).Select(s => s.Title));
        // The old version still has its single original step.
        Assert.Single(await catalog.GetTemplateStepsAsync(templates[1].Id));
    }

    [Fact]
    public async Task DeletingACategoryInUse_IsRefused()
    {
        await using var scope = app.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<IComplianceCatalogService>();
        var (categoryId, _) = await AddDefinitionAsync(catalog);

        // The category holds one definition, so deletion throws and the category remains with its
        // count unchanged.
        await Assert.ThrowsAsync<InvalidOperationException>(() => catalog.DeleteCategoryAsync(categoryId));

        Assert.Contains(await catalog.GetCategoriesAsync(), c => c.Id == categoryId && c.DefinitionCount == 1);
    }

    [Fact]
    public async Task SwitchingAFirmsOwnYear_LeavesTheSharedYearActiveForOtherFirms_AndTheFirmGetsItsOwn()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var years = scope.ServiceProvider.GetRequiredService<IFinancialYearService>();
        var firm = new Organization { LegalName = $"FY Firm {Guid.NewGuid():N}", OrgTypeCode = "CA_FIRM" };
        var other = new Organization { LegalName = $"FY Other {Guid.NewGuid():N}", OrgTypeCode = "CA_FIRM" };
        db.Organizations.AddRange(firm, other);
        await db.SaveChangesAsync();
        // The year currently active for the other firm. It must stay active after this firm
        // switches.
        var shared = (await years.GetActiveFinancialYearAsync(other.Id))!;
        var own = await years.CreateFinancialYearAsync(firm.Id, 2031, customCode: "FY OWN");
        try
        {
            Assert.True(await years.SwitchActiveFinancialYearAsync(own.Id, firm.Id));

            Assert.Equal(own.Id, (await years.GetActiveFinancialYearAsync(firm.Id))!.Id);
            Assert.Equal(shared.Id, (await years.GetActiveFinancialYearAsync(other.Id))!.Id);
        }
        finally
        {
            // Makes the shared year active again and the firm's own year inactive, so later tests
            // see the original state.
            await db.FinancialYears.Where(f => f.Id == own.Id || f.Id == shared.Id).ExecuteUpdateAsync(s => s.SetProperty(f => f.IsActive, f => f.Id == shared.Id));
        }
    }
}
