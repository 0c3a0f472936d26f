using System.Net;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GARRORA.Services.Alerts;

/// <summary>
/// Sends email through the provider that GatewaySettings.EmailProvider names: SMTP
/// (System.Net.Mail), SENDGRID (v3 Web API at Gateways:SendGridBaseUrl) or MOCK (log only).
/// </summary>
public class ProductionEmailSender(
    IGatewayConfigService gatewayConfig,
    IHttpClientFactory httpClientFactory,
    IConfiguration configuration,
    ILogger<ProductionEmailSender> logger) : IEmailSender
{
    private static readonly Regex HtmlTag = new(@"</?[a-zA-Z][^>]*>", RegexOptions.Compiled);

    public async Task<bool> SendEmailAsync(string toEmail, string subject, string body)
    {
        try
        {
            var settings = await gatewayConfig.GetSettingsAsync();
            var isHtml = HtmlTag.IsMatch(body ?? "");
            switch (settings.EmailProvider?.ToUpperInvariant())
            {
                case "SMTP":
                    using (var message = new MailMessage(new MailAddress(settings.FromEmail, settings.FromDisplayName), new MailAddress(toEmail)))
                    using (var client = new SmtpClient(settings.SmtpHost, settings.SmtpPort) { EnableSsl = settings.SmtpEnableSsl })
                    {
                        message.Subject = subject;
                        message.Body = body;
                        message.IsBodyHtml = isHtml;
                        if (!string.IsNullOrWhiteSpace(settings.SmtpUsername))
                        {
                            client.Credentials = new NetworkCredential(settings.SmtpUsername, settings.SmtpPassword);
                        }
                        await client.SendMailAsync(message);
                    }
                    return true;

                case "SENDGRID":
                    var baseUrl = (configuration["Gateways:SendGridBaseUrl"] ?? "https://api.sendgrid.com").TrimEnd('/');
                    using (var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/v3/mail/send"))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.SendGridApiKey);
                        request.Content = Json(new
                        {
                            personalizations = new[] { new { to = new[] { new { email = toEmail } } } },
                            from = new { email = settings.FromEmail, name = settings.FromDisplayName },
                            subject,
                            content = new[] { new { type = isHtml ? "text/html" : "text/plain", value = body } }
                        });
                        using var response = await httpClientFactory.CreateClient().SendAsync(request);
                        if (!response.IsSuccessStatusCode)
                        {
                            logger.LogWarning("SendGrid answered {Status} for mail to {To}", (int)response.StatusCode, toEmail);
                        }
                        return response.IsSuccessStatusCode;
                    }

                case "MOCK":
                    logger.LogInformation("MOCK email to {To}: {Subject}\n{Body}", toEmail, subject, body);
                    return true;

                default:
                    logger.LogWarning("Unknown email provider {Provider}; mail to {To} not sent", settings.EmailProvider, toEmail);
                    return false;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Email to {To} failed", toEmail);
            return false;
        }
    }

    /// <summary>
    /// JSON with a Content-Length (JsonContent would send it chunked, which simple gateways reject).
    /// </summary>
    private static StringContent Json(object value) => new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");
}
