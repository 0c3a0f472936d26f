/*
 * Integration tests that call the API in process through an HTTP client from the shared fixture's
 * factory and seed or inspect data through a scoped GarroraDbContext. Each test first writes rows
 * it needs inside a disposable scope, then calls the endpoint, and then checks the JSON response
 * or reads the database again in a fresh scope. Names and codes carry new Guids so tests that
 * share one database do not collide.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GARRORA.Data;
using GARRORA.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GARRORA.Tests;

/// <summary>
/// Tests in the "app" collection share one AppFixture instance, and xUnit does not run them in
/// parallel with each other.
/// </summary>
[Collection("app")]
public class ApiTests(AppFixture app)
{
    private readonly HttpClient _client = app.Factory.CreateClient();

    private async Task<Organization> NewOrganizationAsync()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var org = new Organization { LegalName = $"Sync Firm {Guid.NewGuid():N}", OrgTypeCode = "CA_FIRM" };
        // The settings row is created with the organization because the push test reads it back
        // with SingleAsync, which throws if no row exists.
        org.Setting = new OrganizationSetting { OrganizationId = org.Id };
        db.Organizations.Add(org);
        await db.SaveChangesAsync();
        return org;
    }

    [Fact]
    public async Task Health_AndPairingInfo_AnswerWithTheirShape()
    {
        var health = await _client.GetFromJsonAsync<JsonElement>("/api/health");
        Assert.Equal("ONLINE", health.GetProperty("status").GetString());
        Assert.False(string.IsNullOrEmpty(health.GetProperty("version").GetString()));

        var pairing = await _client.GetFromJsonAsync<JsonElement>("/api/mobile/pairing-info");
        Assert.Equal(5149, pairing.GetProperty("port").GetInt32());
        Assert.StartsWith("http://", pairing.GetProperty("url").GetString());
        Assert.False(string.IsNullOrEmpty(pairing.GetProperty("ip").GetString()));
    }

    [Fact]
    public async Task Push_RecordsTheLastSyncAndDevice_AndAnUnknownOrganizationIsAnsweredAsTheCodeDecides()
    {
        var org = await NewOrganizationAsync();
        var change = new { EntityName = "ComplianceJob", EntityId = Guid.NewGuid(), Operation = "Update", JsonPayload = "{}", TimestampUtc = DateTime.UtcNow };

        var response = await _client.PostAsJsonAsync("/api/sync/push", new { OrganizationId = org.Id, DeviceId = "DEVICE-1", Changes = new[] { change } });
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(1, body.GetProperty("appliedCount").GetInt32());
        await using (var scope = app.CreateScope())
        {
            var setting = await scope.ServiceProvider.GetRequiredService<GarroraDbContext>().OrganizationSettings.SingleAsync(s => s.OrganizationId == org.Id);
            Assert.NotNull(setting.LastSyncUtc);
            Assert.Equal("DEVICE-1", setting.DeviceHardwareId);
        }

        // An organization id that matches no row still gets 200, while Guid.Empty gets 400; this
        // pins the endpoint's current split between the two cases.
        var unknown = await _client.PostAsJsonAsync("/api/sync/push", new { OrganizationId = Guid.NewGuid(), DeviceId = "D", Changes = Array.Empty<object>() });
        Assert.Equal(HttpStatusCode.OK, unknown.StatusCode);
        var empty = await _client.PostAsJsonAsync("/api/sync/push", new { OrganizationId = Guid.Empty, DeviceId = "D", Changes = Array.Empty<object>() });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
    }

    [Fact]
    public async Task Pull_ReturnsOnlyThatOrganizationsJobsChangedSince()
    {
        var mine = await NewOrganizationAsync();
        var other = await NewOrganizationAsync();
        Guid myJobId;
        await using (var scope = app.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
            // The range [..12] keeps the prefix letter plus the first 11 hex digits of the Guid,
            // so codes stay short but differ between runs.
            var category = new ComplianceCategory { Code = $"C{Guid.NewGuid():N}"[..12], Name = "Sync" };
            var definition = new ComplianceDefinition { Category = category, Code = $"D{Guid.NewGuid():N}"[..12], Name = "Sync", Title = "Sync" };
            // FirstAsync throws unless at least one financial year already exists in the database.
            var fy = await db.FinancialYears.FirstAsync();
            ComplianceJob Job(Guid orgId) => new() { OwningOrganizationId = orgId, ControllingOrganizationId = orgId, ComplianceDefinition = definition, FinancialYearId = fy.Id, DueDate = DateTime.UtcNow.AddDays(10) };
            var myJob = Job(mine.Id);
            var staleJob = Job(mine.Id);
            // With a 1-day window, the job created 10 days ago falls outside it and the other
            // organization's job is filtered out, so exactly one update is expected: 3 jobs
            // seeded, 1 returned.
            staleJob.CreatedAt = DateTime.UtcNow.AddDays(-10);
            db.ComplianceJobs.AddRange(myJob, Job(other.Id), staleJob);
            await db.SaveChangesAsync();
            myJobId = myJob.Id;
        }

        // The "O" format sends a round-trip ISO 8601 UTC timestamp in the query string.
        var body = await _client.GetFromJsonAsync<JsonElement>($"/api/sync/pull?organizationId={mine.Id}&sinceUtc={DateTime.UtcNow.AddDays(-1):O}");

        Assert.Equal(1, body.GetProperty("updatesCount").GetInt32());
        Assert.Equal(myJobId, body.GetProperty("updates")[0].GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task BackupUpload_LandsInTheOrganizationsFolder()
    {
        // This id is never saved as an organization, so the upload is expected to succeed without
        // a matching row.
        var orgId = Guid.NewGuid();
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent("backup-bytes"u8.ToArray()), "file", "garrora.backup.gz" },
            { new StringContent(orgId.ToString()), "organizationId" }
        };

        var response = await _client.PostAsync("/api/sync/backup-upload", form);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The file is expected under the app base directory in CloudBackups, then a folder named
        // by the organization id, keeping the uploaded file name.
        var stored = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloudBackups", orgId.ToString(), "garrora.backup.gz");
        Assert.Equal("backup-bytes", await File.ReadAllTextAsync(stored));
    }
}
