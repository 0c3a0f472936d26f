/*
 * Tests client onboarding and the document vault against the shared fixture. Each test builds a
 * fresh CA firm with a partner user, and onboards clients through IClientService, which also
 * creates each client's admin user. Documents go through IDocumentVaultService: uploads wrap a
 * byte array in a stream, downloads copy the returned stream back into bytes, and every call
 * carries the acting user and organization that access is checked against. Ids are read from the
 * values the services return and from the memberships and users tables.
 */
using System.Security.Cryptography;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services;
using GARRORA.Services.Authentication;
using GARRORA.Services.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GARRORA.Tests;

/// <summary>
/// Client onboarding and the document vault, through the program's own services.
/// </summary>
[Collection("app")]
public class ClientVaultTests(AppFixture app)
{
    /// <summary>
    /// The organization is passed to AddUserAsync so the new partner joins it, and firm.Id is read
    /// afterwards as the firm's id.
    /// </summary>
    private static async Task<Guid> NewFirmAsync(IServiceProvider sp)
    {
        var firm = new Organization { LegalName = $"Vault Firm {Guid.NewGuid():N}", OrgTypeCode = "CA_FIRM" };
        await TestData.AddUserAsync(sp.GetRequiredService<GarroraDbContext>(), TestData.NewEmail(), "Firm#Pass1", "CA_PARTNER", firm);
        return firm.Id;
    }

    private static async Task<(Guid ClientId, User Admin)> OnboardAsync(IServiceProvider sp, Guid firmId, string name)
    {
        var email = TestData.NewEmail();
        // The contact email passed here is later used to find the client admin that onboarding
        // creates.
        var clientId = await sp.GetRequiredService<IClientService>().CreateClientAsync(firmId, new CreateClientDto(
            name, null, "AAAPL1234C", null, null, null, "CORPORATE_CLIENT", null, null, null, true, false, false, false,
            null, "Pune", "Maharashtra", null, "Client Admin", email, null));
        // The email is freshly generated, so SingleAsync locates exactly the admin user created by
        // onboarding.
        var admin = await sp.GetRequiredService<GarroraDbContext>().Users.SingleAsync(u => u.Email == email);
        return (clientId, admin);
    }

    private static byte[] RandomBytes(int n) => RandomNumberGenerator.GetBytes(n);

    /// <summary>
    /// Returns null when the vault refuses or finds nothing. Otherwise it copies the whole content
    /// stream into memory and returns the bytes.
    /// </summary>
    private static async Task<byte[]?> DownloadAsync(IDocumentVaultService vault, Guid docId, int? version, Guid userId, Guid orgId)
    {
        var result = await vault.DownloadDocumentAsync(docId, version, userId, orgId);
        if (result == null) return null;
        using var ms = new MemoryStream();
        await result.ContentStream.CopyToAsync(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// The declared size is the array length and the content type is always PDF. A null clientId
    /// uploads the document as the organization's own.
    /// </summary>
    private static Task<Guid> UploadAsync(IDocumentVaultService vault, Guid userId, Guid orgId, Guid? clientId, string name, byte[] bytes) =>
        vault.UploadDocumentAsync(userId, orgId, new UploadDocumentRequest(name, "application/pdf", bytes.Length, clientId, null, "STANDARD"), new MemoryStream(bytes));

    [Fact]
    public async Task Onboarding_CreatesTheClientItsCaRelationshipAndAClientAdminWhoCanSignIn()
    {
        await using var scope = app.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<GarroraDbContext>();
        var auth = sp.GetRequiredService<IAuthService>();
        var firmId = await NewFirmAsync(sp);
        var name = $"Onboarded {Guid.NewGuid():N}";

        var (clientId, admin) = await OnboardAsync(sp, firmId, name);

        Assert.True(await db.ClientProfiles.AnyAsync(p => p.OrganizationId == clientId));
        // The relationship runs from the firm to the client and must be ACTIVE.
        Assert.True(await db.OrganizationRelationships.AnyAsync(r => r.FromOrganizationId == firmId && r.ToOrganizationId == clientId && r.RelationshipType == "CA_MANAGES_CLIENT" && r.Status == "ACTIVE"));
        // Searching by the unique name must return the new client among the firm's clients.
        Assert.Contains(await sp.GetRequiredService<IClientService>().GetClientsAsync(firmId, name), c => c.Id == clientId);
        // A firm that does not manage the client neither lists it nor opens its details.
        var otherFirmId = await NewFirmAsync(sp);
        // A freshly created firm manages no clients, so its list is empty.
        Assert.Empty(await sp.GetRequiredService<IClientService>().GetClientsAsync(otherFirmId));
        Assert.Null(await sp.GetRequiredService<IClientService>().GetClientDetailsAsync(clientId, otherFirmId));

        // The admin sets a password through the reset flow and signs in to the client organization.
        var (_, _, token) = await auth.GeneratePasswordResetTokenAsync(admin.Email);
        Assert.True((await auth.ResetPasswordAsync(admin.Email, token!, "Client#Pass1")).Success);
        var (success, _, context) = await auth.LoginAsync(admin.Email, "Client#Pass1");

        Assert.True(success);
        // Sign-in lands in the client organization rather than the firm that onboarded it.
        Assert.Equal(clientId, context!.OrganizationId);
        Assert.Contains("CLIENT_ADMIN", context.Roles);
    }

    [Fact]
    public async Task UploadedDocument_RoundTripsThroughTheProviderWithItsSha256_AndANewVersionIncrements()
    {
        await using var scope = app.CreateScope();
        var sp = scope.ServiceProvider;
        var vault = sp.GetRequiredService<IDocumentVaultService>();
        var firmId = await NewFirmAsync(sp);
        var userId = (await sp.GetRequiredService<GarroraDbContext>().OrganizationMemberships.FirstAsync(m => m.OrganizationId == firmId)).UserId;
        // Makes a local storage agent the firm's active storage, with no credentials JSON.
        await sp.GetRequiredService<IStorageConfigService>().SaveConfigAsync(firmId,
            new SaveStorageConfigRequest(null, "LOCAL_AGENT", "ClientVault", "http://127.0.0.1:5050", null!, true));
        // Random contents of different sizes, so the two versions cannot be mistaken for each
        // other.
        var v1 = RandomBytes(40_000);
        var v2 = RandomBytes(1_000);

        var docId = await UploadAsync(vault, userId, firmId, null, "return.pdf", v1);
        var details = await vault.GetDocumentDetailsAsync(docId, userId, firmId, false);

        // The stored hash is the lowercase hex form of the SHA-256 of the uploaded bytes.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(v1)).ToLowerInvariant(), details!.Sha256Hash);
        Assert.Equal(v1, await DownloadAsync(vault, docId, null, userId, firmId));
        // The bytes are in the storage agent (the stand-in), not only in the app's fallback buffer.
        using var http = new HttpClient();
        // Fetches the object straight from the agent by the document's storage key, bypassing the
        // vault.
        Assert.Equal(v1, await http.GetByteArrayAsync($"http://127.0.0.1:5050/api/agent/download?key={Uri.EscapeDataString(details.StorageKey)}"));

        // Returns the new version number, 2 after one original upload.
        var number = await vault.UploadNewVersionAsync(docId, userId, firmId, new UploadNewVersionRequest("return-v2.pdf", "application/pdf", v2.Length, "revised"), new MemoryStream(v2));

        Assert.Equal(2, number);
        Assert.Equal(2, (await vault.GetDocumentDetailsAsync(docId, userId, firmId, false))!.Versions.Count);
        // A null version downloads the latest content, while version 1 still returns the original
        // bytes.
        Assert.Equal(v2, await DownloadAsync(vault, docId, null, userId, firmId));
        Assert.Equal(v1, await DownloadAsync(vault, docId, 1, userId, firmId));
    }

    [Fact]
    public async Task ShareToAnotherOrganization_LetsItsUserDownload_AndARevokedShareDoesNot()
    {
        await using var scope = app.CreateScope();
        var sp = scope.ServiceProvider;
        var vault = sp.GetRequiredService<IDocumentVaultService>();
        var firmId = await NewFirmAsync(sp);
        var partnerId = (await sp.GetRequiredService<GarroraDbContext>().OrganizationMemberships.FirstAsync(m => m.OrganizationId == firmId)).UserId;
        var (clientA, _) = await OnboardAsync(sp, firmId, $"Share A {Guid.NewGuid():N}");
        var (clientB, userB) = await OnboardAsync(sp, firmId, $"Share B {Guid.NewGuid():N}");
        var bytes = RandomBytes(2_000);
        // The partner uploads the document in the firm's organization under client A.
        var docId = await UploadAsync(vault, partnerId, firmId, clientA, "ledger.pdf", bytes);

        // Client B's admin gets nothing before any share exists, even though both clients belong
        // to the same firm.
        Assert.Null(await DownloadAsync(vault, docId, null, userB.Id, clientB));

        // Shares the document with client B's organization rather than with a single user.
        Assert.True(await vault.ShareDocumentAsync(docId, partnerId, firmId, new CreateDocumentShareRequest(null, clientB, true, 0, null)));
        Assert.Equal(bytes, await DownloadAsync(vault, docId, null, userB.Id, clientB));

        var shareId = (await vault.GetDocumentDetailsAsync(docId, partnerId, firmId, false))!.Shares.Single().Id;
        Assert.True(await vault.RevokeShareAsync(shareId, partnerId, firmId));
        // Revoking removes B's access again, so the download returns null.
        Assert.Null(await DownloadAsync(vault, docId, null, userB.Id, clientB));
    }

    [Fact]
    public async Task AnotherOrganization_CannotChangeADocumentOrUseTheFirmsStorage_AndAnExpiredShareShowsNothing()
    {
        await using var scope = app.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<GarroraDbContext>();
        var vault = sp.GetRequiredService<IDocumentVaultService>();
        var configs = sp.GetRequiredService<IStorageConfigService>();
        var firmId = await NewFirmAsync(sp);
        var partnerId = (await db.OrganizationMemberships.FirstAsync(m => m.OrganizationId == firmId)).UserId;
        var outsiderId = await NewFirmAsync(sp);
        var outsiderUserId = (await db.OrganizationMemberships.FirstAsync(m => m.OrganizationId == outsiderId)).UserId;
        var (clientA, _) = await OnboardAsync(sp, firmId, $"Rights A {Guid.NewGuid():N}");
        var (clientB, userB) = await OnboardAsync(sp, firmId, $"Rights B {Guid.NewGuid():N}");
        // Saves credentials JSON so the test can check below that the stored form differs from
        // what was typed.
        await configs.SaveConfigAsync(firmId, new SaveStorageConfigRequest(null, "LOCAL_AGENT", "ClientVault", "http://127.0.0.1:5050", "{\"token\":\"agent-secret\"}", true));
        var config = (await configs.GetActiveConfigAsync(firmId))!;
        var docId = await UploadAsync(vault, partnerId, firmId, clientA, "deed.pdf", RandomBytes(300));
        // The share's expiry is yesterday, so it is already expired when created, yet it still
        // counts as a share.
        Assert.True(await vault.ShareDocumentAsync(docId, partnerId, firmId, new CreateDocumentShareRequest(null, clientB, true, 0, DateTime.UtcNow.AddDays(-1))));
        var shareId = (await vault.GetDocumentDetailsAsync(docId, partnerId, firmId, false))!.Shares.Single().Id;

        // The storage credentials are not kept as typed.
        Assert.DoesNotContain("agent-secret", config.EncryptedCredentialsJson);
        // An organization that neither owns nor manages the document cannot share, replace, archive or revoke.
        Assert.False(await vault.ShareDocumentAsync(docId, outsiderUserId, outsiderId, new CreateDocumentShareRequest(outsiderUserId, null, true, 0, null)));
        // Uploading a new version reports refusal by throwing, where the other operations return
        // false.
        await Assert.ThrowsAsync<InvalidOperationException>(() => vault.UploadNewVersionAsync(docId, outsiderUserId, outsiderId, new UploadNewVersionRequest("x.pdf", "application/pdf", 3, null), new MemoryStream(new byte[3])));
        Assert.False(await vault.ArchiveDocumentAsync(docId, outsiderUserId, outsiderId));
        Assert.False(await vault.RevokeShareAsync(shareId, outsiderUserId, outsiderId));
        var details = (await vault.GetDocumentDetailsAsync(docId, partnerId, firmId, false))!;
        // Version, archive state and share count are unchanged after the outsider's four attempts.
        Assert.Equal((1, false, 1), (details.CurrentVersionNumber, details.IsArchived, details.Shares.Count));
        // Naming the firm's storage config, an upload still goes to the uploader's own storage.
        var outsiderDocId = await vault.UploadDocumentAsync(outsiderUserId, outsiderId, new UploadDocumentRequest("o.pdf", "application/pdf", 3, null, null, "STANDARD", config.Id), new MemoryStream(new byte[3]));
        // The document is stored under some other config, so naming another organization's config
        // has no effect.
        Assert.NotEqual(config.Id, (await db.DocumentMetadata.AsNoTracking().SingleAsync(d => d.Id == outsiderDocId)).StorageConfigId);
        // The share to B has expired: B neither lists nor opens the document.
        Assert.DoesNotContain((await vault.GetDocumentsAsync(userB.Id, clientB, true, new DocumentFilterDto())).Items, d => d.Id == docId);
        Assert.Null(await vault.GetDocumentDetailsAsync(docId, userB.Id, clientB, true));
    }

    [Fact]
    public async Task Client_CannotListAnotherClientsDocuments_WhileTheirFirmListsThem()
    {
        await using var scope = app.CreateScope();
        var sp = scope.ServiceProvider;
        var vault = sp.GetRequiredService<IDocumentVaultService>();
        var firmId = await NewFirmAsync(sp);
        var partnerId = (await sp.GetRequiredService<GarroraDbContext>().OrganizationMemberships.FirstAsync(m => m.OrganizationId == firmId)).UserId;
        var (clientA, userA) = await OnboardAsync(sp, firmId, $"List A {Guid.NewGuid():N}");
        var (clientB, userB) = await OnboardAsync(sp, firmId, $"List B {Guid.NewGuid():N}");
        // Client A's admin uploads in client A's own organization, filed under client A.
        var docId = await UploadAsync(vault, userA.Id, clientA, clientA, "a-only.pdf", RandomBytes(500));

        var own = await vault.GetDocumentsAsync(userA.Id, clientA, true, new DocumentFilterDto());
        // Filtering explicitly by client A still gives B nothing.
        var other = await vault.GetDocumentsAsync(userB.Id, clientB, true, new DocumentFilterDto(ClientId: clientA));
        // The managing firm sees client A's document when it filters by that client.
        var firm = await vault.GetDocumentsAsync(partnerId, firmId, false, new DocumentFilterDto(ClientId: clientA));

        Assert.Contains(own.Items, d => d.Id == docId);
        Assert.DoesNotContain(other.Items, d => d.Id == docId);
        Assert.Contains(firm.Items, d => d.Id == docId);
    }
}
