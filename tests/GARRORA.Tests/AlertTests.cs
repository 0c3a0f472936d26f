/*
 * Runs the program's alert pipeline end to end and checks three kinds of result: mail files
 * written by the SMTP sink, messages recorded by the bridge at the Baileys URL, and
 * NotificationDelivery rows in the database. Each test creates its own user, and where needed its
 * own template, with random phone digits, GUID template codes and GUID-bearing subjects, so
 * results left by earlier tests or runs in the shared database and mail folder are unlikely to
 * match. Raising an alert queues one delivery per channel that the user's preferences allow.
 * DispatchPendingDeliveriesAsync then sends the queued deliveries and records each outcome.
 * Gateway settings are shared by every test in the collection, so tests that change them restore
 * the saved copy in a finally block.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Admin;
using GARRORA.Services.Alerts;
using GARRORA.Services.Authentication;
using GARRORA.Services.Organizations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GARRORA.Tests;

/// <summary>
/// Alerts through the program's wiring and the stand-ins (stubs/): the SMTP sink's mail folder
/// (STUB_MAIL_DIR, else stubs/data/mail) and the messaging stand-in at the configured Baileys URL.
/// Tests that change the gateway settings put the old ones back.
/// </summary>
[Collection("app")]
public class AlertTests(AppFixture app)
{
    /// <summary>
    /// One HttpClient serves every test and only calls the bridge's HTTP API, never the program
    /// under test.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// The folder is STUB_MAIL_DIR if set, else a mail folder under STUB_DATA_DIR, else
    /// stubs/data/mail at the repository root. It must be the folder the SMTP sink writes to, or
    /// MailArrived never finds a message.
    /// </summary>
    private static string MailDir => Environment.GetEnvironmentVariable("STUB_MAIL_DIR")
        ?? Path.Combine(Environment.GetEnvironmentVariable("STUB_DATA_DIR") ?? Path.Combine(RepoRoot(), "stubs", "data"), "mail");

    /// <summary>
    /// Climbs parent folders from the test binaries' folder until one contains a stubs folder, so
    /// the tests must run from a build output that lies beneath the repository.
    /// </summary>
    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>
    /// Reads every .eml file and matches by substring, so callers pass text unique to their test,
    /// such as a subject holding a fresh GUID. A missing folder makes Directory.GetFiles throw.
    /// </summary>
    private static bool MailArrived(string text) =>
        Directory.GetFiles(MailDir, "*.eml").Any(f => File.ReadAllText(f).Contains(text));

    /// <summary>
    /// Reads the saved Baileys URL and passes it through the production sender's own helper, so the
    /// test queries the same base address the sender posts to.
    /// </summary>
    private static async Task<string> StandInUrlAsync(IServiceProvider sp) =>
        ProductionWhatsAppSender.GetBaileysBaseUrl((await sp.GetRequiredService<IGatewayConfigService>().GetSettingsAsync()).BaileysApiUrl);

    /// <summary>A new user with email and a phone number whose digits are returned.</summary>
    private static async Task<(User User, string Digits)> AddUserWithPhoneAsync(GarroraDbContext db)
    {
        // The manual alert test reads back the organization membership that exists for this user
        // once this call returns.
        var user = await TestData.AddUserAsync(db, TestData.NewEmail(), "Alert#123", "CA_PARTNER");
        // NextInt64 excludes its upper bound, so the suffix always has nine digits and the number
        // twelve, e.g. 919123456789. The bridge is later queried by these digits without the plus
        // sign.
        var digits = "919" + Random.Shared.NextInt64(100_000_000, 999_999_999);
        user.PhoneNumber = "+" + digits;
        await db.SaveChangesAsync();
        return (user, digits);
    }

    private static async Task<string> AddTemplateAsync(GarroraDbContext db, string category, string title, string body)
    {
        // Keeps the first 20 characters, "TEST_" plus 15 hex digits of a new GUID, uppercased, so
        // each test's template code is distinct.
        var code = $"TEST_{Guid.NewGuid():N}"[..20].ToUpperInvariant();
        db.NotificationTemplates.Add(new NotificationTemplate { TemplateCode = code, Category = category, TitleTemplate = title, BodyTemplate = body });
        await db.SaveChangesAsync();
        return code;
    }

    /// <summary>
    /// Reaches each delivery's user through its notification and sorts by channel name, so
    /// assertions compare against alphabetical lists such as EMAIL, SMS, WHATSAPP.
    /// </summary>
    private static Task<List<NotificationDelivery>> DeliveriesAsync(GarroraDbContext db, Guid userId) =>
        db.NotificationDeliveries.AsNoTracking().Where(d => d.Notification.UserId == userId).OrderBy(d => d.Channel).ToListAsync();

    [Fact]
    public async Task ManualAlert_ReachesTheSmtpSink_AndTheSmsAndWhatsAppStandIn()
    {
        await using var scope = app.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<GarroraDbContext>();
        var (user, digits) = await AddUserWithPhoneAsync(db);
        // The manual alert request needs the user's organization, and FirstAsync throws if the
        // user has no membership.
        var orgId = (await db.OrganizationMemberships.FirstAsync(m => m.UserId == user.Id)).OrganizationId;
        var url = await StandInUrlAsync(sp);
        // Pair the WhatsApp bridge stand-in if it is not: issue a QR code, then "scan" it.
        if (!(await Http.GetFromJsonAsync<JsonElement>($"{url}/api/status")).GetProperty("connected").GetBoolean())
        {
            await Http.GetAsync($"{url}/api/qr");
            await Http.PostAsync($"{url}/api/pair", null);
        }
        // A GUID in the subject marks both the mail file and the bridge messages as this test's
        // own.
        var subject = $"Manual alert {Guid.NewGuid():N}";

        var ok = await sp.GetRequiredService<IAlertService>().SendManualAlertAsync(new ManualAlertRequestDto(
            orgId, user.Id, user.FullName, user.Email, user.PhoneNumber, subject, "File GSTR-3B by Friday",
            SendInApp: true, SendEmail: true, SendSms: true, SendWhatsApp: true));

        Assert.True(ok);
        Assert.True(MailArrived(subject));
        // The bridge lists the messages sent to the number. Route tells the WhatsApp send apart
        // from the other channel, and the text shows how each channel joins subject and body.
        var texts = (await Http.GetFromJsonAsync<JsonElement[]>($"{url}/api/messages?to={digits}"))!
            .Select(m => (Route: m.GetProperty("route").GetString()!, Text: m.GetProperty("text").GetString()))
            .ToList();
        // WhatsApp puts subject and body on separate lines, "subject\nbody". The other route joins
        // them on one line as "subject: body".
        Assert.Contains(texts, m => m.Route == "baileys.send" && m.Text == $"{subject}\nFile GSTR-3B by Friday");
        Assert.Contains(texts, m => m.Route != "baileys.send" && m.Text == $"{subject}: File GSTR-3B by Friday");
        // Four channels were requested but only three rows are expected, so in-app sending creates
        // no NotificationDelivery row.
        Assert.Equal(["EMAIL", "SMS", "WHATSAPP"], (await DeliveriesAsync(db, user.Id)).Select(d => d.Channel));
    }

    [Fact]
    public async Task RaisedAlert_RendersItsTemplate_AndQueuesOneDeliveryPerAllowedChannel()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var alerts = scope.ServiceProvider.GetRequiredService<IAlertService>();
        var (user, _) = await AddUserWithPhoneAsync(db);
        // Title and body are both templates. The dictionary below fills them, e.g.
        // "{{ComplianceName}} due {{DueDate}}" becomes "GSTR-3B due 20 Jan 2027".
        var code = await AddTemplateAsync(db, "REMINDER", "{{ComplianceName}} due {{DueDate}}", "{{ClientName}}: file {{ComplianceName}} by {{DueDate}}");
        // With these four flags for REMINDER, the raised alert must queue EMAIL, SMS and WHATSAPP
        // deliveries, as the last assertion expects.
        await alerts.SaveUserPreferenceAsync(user.Id, "REMINDER", true, true, false, true);

        await alerts.RaiseAlertAsync(code, null, user.Id, new() { ["ComplianceName"] = "GSTR-3B", ["ClientName"] = "Acme Ltd", ["DueDate"] = "20 Jan 2027" });

        // SingleAsync also proves that exactly one notification was created for this user.
        var notification = await db.Notifications.AsNoTracking().SingleAsync(n => n.UserId == user.Id);
        Assert.Equal("GSTR-3B due 20 Jan 2027", notification.Title);
        Assert.Equal("Acme Ltd: file GSTR-3B by 20 Jan 2027", notification.Body);
        Assert.Equal(["EMAIL", "SMS", "WHATSAPP"], (await DeliveriesAsync(db, user.Id)).Select(d => d.Channel));
    }

    [Fact]
    public async Task PreferencesThatRefuseAChannel_QueueNoDeliveryForIt()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var alerts = scope.ServiceProvider.GetRequiredService<IAlertService>();
        var (user, _) = await AddUserWithPhoneAsync(db);
        var code = await AddTemplateAsync(db, "WORKFLOW", "Task {{TaskName}} assigned", "Please start {{TaskName}}");
        // For WORKFLOW with these flags, only the WhatsApp delivery may be queued.
        await alerts.SaveUserPreferenceAsync(user.Id, "WORKFLOW", true, false, false, true);

        await alerts.RaiseAlertAsync(code, null, user.Id, new() { ["TaskName"] = "Audit" });

        Assert.Equal(["WHATSAPP"], (await DeliveriesAsync(db, user.Id)).Select(d => d.Channel));

        // With in-app refused, the email is still queued.
        var (mailOnly, _) = await AddUserWithPhoneAsync(db);
        // A second user isolates one case: with only the second flag on, a single EMAIL delivery
        // is queued, so email does not depend on the in-app choice.
        await alerts.SaveUserPreferenceAsync(mailOnly.Id, "WORKFLOW", false, true, false, false);
        await alerts.RaiseAlertAsync(code, null, mailOnly.Id, new() { ["TaskName"] = "Audit" });
        Assert.Equal(["EMAIL"], (await DeliveriesAsync(db, mailOnly.Id)).Select(d => d.Channel));
    }

    [Fact]
    public async Task Dispatch_MarksDeliveriesDelivered_OrFailedWhenTheGatewayRefuses()
    {
        await using var scope = app.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
        var alerts = scope.ServiceProvider.GetRequiredService<IAlertService>();
        var gateways = scope.ServiceProvider.GetRequiredService<IGatewayConfigService>();
        // Kept for the finally block. The collection shares one database, so later tests would
        // otherwise inherit the refusing Twilio setup.
        var original = await gateways.GetSettingsAsync();
        try
        {
            // Twilio refuses a request without an auth token.
            var refusing = await gateways.GetSettingsAsync();
            refusing.SmsProvider = "TWILIO";
            refusing.TwilioAccountSid = "ACtest";
            refusing.TwilioAuthToken = "";
            await gateways.SaveSettingsAsync(refusing);
            var (user, _) = await AddUserWithPhoneAsync(db);
            // No preference is saved for this user, so the expected channels, EMAIL and SMS, are
            // what the service queues for REMINDER by default.
            var code = await AddTemplateAsync(db, "REMINDER", "Due soon {{Id}}", "File it");
            // The id goes into the title and so into the mail subject, letting MailArrived find
            // this run's message.
            var id = Guid.NewGuid().ToString("N");
            await alerts.RaiseAlertAsync(code, null, user.Id, new() { ["Id"] = id });

            // The same call the background worker makes, until nothing is pending.
            for (var i = 0; i < 20 && await alerts.DispatchPendingDeliveriesAsync(); i++) { }

            // The loop above stops once a pass reports nothing dispatched, or after 20 passes, so
            // a delivery stuck pending cannot hang the test. After the channel sort, index 0 is
            // EMAIL and index 1 is SMS.
            var deliveries = await DeliveriesAsync(db, user.Id);
            Assert.Equal(["EMAIL", "SMS"], deliveries.Select(d => d.Channel));
            Assert.Equal("DELIVERED", deliveries[0].Status);
            Assert.NotNull(deliveries[0].DeliveredAt);
            // The refused SMS ends as FAILED with the gateway's refusal text in GatewayResponse,
            // rather than staying pending.
            Assert.Equal(("FAILED", "Gateway returned false"), (deliveries[1].Status, deliveries[1].GatewayResponse));
            Assert.True(MailArrived($"Due soon {id}"));
        }
        finally
        {
            await gateways.SaveSettingsAsync(original);
        }
    }

    [Fact]
    public async Task TemplateEngine_ReplacesKnownTokens_AndLeavesUnknownOnesAsWritten()
    {
        await using var scope = app.CreateScope();
        var engine = scope.ServiceProvider.GetRequiredService<INotificationTemplateEngine>();
        var values = new Dictionary<string, string> { ["ClientName"] = "Acme", ["DueDate"] = "20 Jan" };

        // Tokens match with spaces inside the braces, so "{{ DueDate }}" fills like "{{DueDate}}".
        // A token missing from the dictionary stays as written, and single braces are plain text.
        Assert.Equal("Acme due 20 Jan, {{Amount}} {Single}", engine.Render("{{ClientName}} due {{ DueDate }}, {{Amount}} {Single}", values));
        Assert.Equal("", engine.Render("", values));
    }

    [Fact]
    public async Task GatewaySettings_SavedOnOnePage_AreReadOnTheOther()
    {
        await using var scope = app.CreateScope();
        var sp = scope.ServiceProvider;
        // The admin login yields an organization context. It is set on this scope before the
        // platform admin service is resolved and used.
        var (_, _, context) = await sp.GetRequiredService<IAuthService>().LoginAsync("admin@garrora.local", "Admin@12345");
        sp.GetRequiredService<IOrganizationContextService>().SetContext(context!);
        var admin = sp.GetRequiredService<IPlatformAdminService>();
        var gateways = sp.GetRequiredService<IGatewayConfigService>();
        var original = await gateways.GetSettingsAsync();
        try
        {
            // /admin/notifications saves, the settings /admin/alerts and the senders read have it.
            await admin.SaveSmsProviderConfigAsync(new SmsProviderConfigDto { ProviderName = "TWILIO", SenderId = "GARRTS", DltEntityId = "1201" }, "tw-token");
            // The DTO's SenderId is stored in Msg91SenderId even for Twilio, and the secret passed
            // beside the DTO becomes TwilioAuthToken.
            var saved = await gateways.GetSettingsAsync();
            Assert.Equal(("TWILIO", "GARRTS", "1201", "tw-token"), (saved.SmsProvider, saved.Msg91SenderId, saved.DltEntityId, saved.TwilioAuthToken));

            // /admin/alerts saves, /admin/notifications reads it.
            saved.SmtpHost = "mail.example.test";
            // The stored value META_DIRECT is reported by the admin page as META_CLOUD_API, so the
            // two pages use different names for one provider.
            saved.WhatsAppProvider = "META_DIRECT";
            await gateways.SaveSettingsAsync(saved);
            Assert.Equal("mail.example.test", (await admin.GetEmailProviderConfigAsync()).Host);
            Assert.Equal("META_CLOUD_API", (await admin.GetWhatsAppProviderConfigAsync()).ProviderName);
            // HasConfiguredSecret is true because the Twilio token saved above is still in these
            // settings.
            Assert.True((await admin.GetSmsProviderConfigAsync()).HasConfiguredSecret);
        }
        finally
        {
            await gateways.SaveSettingsAsync(original);
        }
    }
}
