/*
 * Turns one SMS request into a single HTTP call for whichever provider the stored gateway settings
 * select, or into a log line for MOCK. SendSmsAsync loads the settings and reduces the phone
 * number to digits. It then builds a provider-specific HttpRequestMessage inside the switch and
 * sends it with a client from the factory. Success means a 2xx status. A missing custom URL, an
 * unknown provider, a non-success answer and any exception all end in a log entry and false, so
 * callers only ever see a bool.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace GARRORA.Services.Alerts;

/// <summary>
/// Sends SMS through the provider that GatewaySettings.SmsProvider names: MSG91 (Flow API),
/// TWILIO (Messages API), CUSTOM_HTTP (JSON POST to Gateways:CustomSmsUrl) or MOCK (log only).
/// Base URLs come from Gateways:Msg91BaseUrl and Gateways:TwilioBaseUrl; the Twilio sender
/// number from Gateways:TwilioFromNumber.
/// </summary>
public class ProductionSmsSender(
    IGatewayConfigService gatewayConfig,
    IHttpClientFactory httpClientFactory,
    IConfiguration configuration,
    ILogger<ProductionSmsSender> logger) : ISmsSender
{
    public async Task<bool> SendSmsAsync(string toPhone, string message, string? dltTemplateId = null)
    {
        try
        {
            var settings = await gatewayConfig.GetSettingsAsync();
            // Keeps only the digits, so "+91 98765-43210" becomes "919876543210". The MSG91 and
            // TWILIO branches send this form, while CUSTOM_HTTP receives the original toPhone
            // string unchanged.
            var digits = new string(toPhone.Where(char.IsDigit).ToArray());
            HttpRequestMessage request;

            // The ?. together with ToUpperInvariant makes the match case-insensitive, so "twilio"
            // also selects TWILIO. A null provider matches no case and ends in default.
            switch (settings.SmsProvider?.ToUpperInvariant())
            {
                case "MSG91":
                    // The flow template must carry the text in a variable named ##message##.
                    var msg91Base = (configuration["Gateways:Msg91BaseUrl"] ?? "https://api.msg91.com").TrimEnd('/');
                    // Trimming the trailing '/' from the base keeps the path from doubling its
                    // slash when the configured URL ends with one. DLT_TE_ID is written even when
                    // dltTemplateId is null, because dictionary entries are always serialized, so
                    // it goes out as JSON null.
                    request = new HttpRequestMessage(HttpMethod.Post, $"{msg91Base}/api/v5/flow/")
                    {
                        Content = Json(new Dictionary<string, object?>
                        {
                            ["template_id"] = settings.Msg91FlowId,
                            ["sender"] = settings.Msg91SenderId,
                            ["short_url"] = "0",
                            ["DLT_TE_ID"] = dltTemplateId,
                            ["recipients"] = new[] { new Dictionary<string, string> { ["mobiles"] = digits, ["message"] = message } }
                        })
                    };
                    // The auth key travels as a request header named authkey, not in the JSON
                    // body.
                    request.Headers.Add("authkey", settings.Msg91SmsAuthKey);
                    break;

                case "TWILIO":
                    var twilioBase = (configuration["Gateways:TwilioBaseUrl"] ?? "https://api.twilio.com").TrimEnd('/');
                    // The account SID appears twice, once in the path and once as the Basic user
                    // name. This branch posts form fields instead of JSON. To gets its '+' back,
                    // so "919876543210" is sent as "+919876543210", and From falls back to an
                    // empty string when no sender number is configured.
                    request = new HttpRequestMessage(HttpMethod.Post, $"{twilioBase}/2010-04-01/Accounts/{settings.TwilioAccountSid}/Messages.json")
                    {
                        Content = new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            ["To"] = "+" + digits,
                            ["From"] = configuration["Gateways:TwilioFromNumber"] ?? "",
                            ["Body"] = message
                        })
                    };
                    // Basic credentials are the base64 of "sid:token" in UTF-8.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes($"{settings.TwilioAccountSid}:{settings.TwilioAuthToken}")));
                    break;

                case "CUSTOM_HTTP":
                    var customUrl = configuration["Gateways:CustomSmsUrl"];
                    // A blank or whitespace-only URL counts as missing and ends the call before
                    // any request exists.
                    if (string.IsNullOrWhiteSpace(customUrl))
                    {
                        logger.LogWarning("CUSTOM_HTTP SMS route has no Gateways:CustomSmsUrl; SMS to {To} not sent", toPhone);
                        return false;
                    }
                    // The anonymous object is serialized with its property names as written (to,
                    // message, dltTemplateId), and the phone keeps its original formatting.
                    request = new HttpRequestMessage(HttpMethod.Post, customUrl)
                    {
                        Content = Json(new { to = toPhone, message, dltTemplateId })
                    };
                    break;

                case "MOCK":
                    logger.LogInformation("MOCK SMS to {To}: {Message}", toPhone, message);
                    // No HTTP call is made, yet MOCK reports true, so callers treat the message as
                    // delivered.
                    return true;

                default:
                    logger.LogWarning("Unknown SMS provider {Provider}; SMS to {To} not sent", settings.SmsProvider, toPhone);
                    return false;
            }

            // The request and the response are both disposed when the using blocks end. The
            // response body is never read; only its status is checked.
            using (request)
            using (var response = await httpClientFactory.CreateClient().SendAsync(request))
            {
                if (!response.IsSuccessStatusCode)
                {
                    // The status is logged as a number, for example 401, and the method returns
                    // false for it just below.
                    logger.LogWarning("SMS provider {Provider} answered {Status} for {To}", settings.SmsProvider, (int)response.StatusCode, toPhone);
                }
                return response.IsSuccessStatusCode;
            }
        }
        catch (Exception ex)
        {
            // Anything thrown while loading settings, building headers or sending is logged with
            // the exception and reported as false instead of being rethrown.
            logger.LogError(ex, "SMS to {To} failed", toPhone);
            return false;
        }
    }

    /// <summary>
    /// JSON with a Content-Length (JsonContent would send it chunked, which simple gateways reject).
    /// </summary>
    private static StringContent Json(object value) => new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");
}
