/*
 * Turns a template code plus named parameters into one outbound WhatsApp request for the provider
 * the stored gateway settings select. SendWhatsAppAsync first flattens the parameters into a text
 * body and reduces the phone to digits. It then builds the provider's request in a switch and
 * sends it through a factory client. Only the MSG91 branch passes a template name and the
 * parameters one by one; the BAILEYS and META_DIRECT branches send the flattened text. Unknown
 * providers, non-2xx answers and exceptions are logged and reported as false, and DESKTOP_INTENT
 * returns the fallback setting without sending anything.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace GARRORA.Services.Alerts;

/// <summary>
/// Sends WhatsApp messages through the provider that GatewaySettings.WhatsAppProvider names:
/// BAILEYS (local bridge, POST {base}/api/send), MSG91 (WhatsApp outbound template API at
/// Gateways:Msg91BaseUrl), META_DIRECT (Graph API at Gateways:MetaBaseUrl) or DESKTOP_INTENT
/// (nothing is sent; a wa.me link is logged).
/// </summary>
public class ProductionWhatsAppSender(
    IGatewayConfigService gatewayConfig,
    IHttpClientFactory httpClientFactory,
    IConfiguration configuration,
    ILogger<ProductionWhatsAppSender> logger) : IWhatsAppSender
{
    /// <summary>
    /// The bridge base URL, with a trailing /api/send or /api/whatsapp/send removed as
    /// BaileysQrPairingDialog does.
    /// </summary>
    public static string GetBaileysBaseUrl(string? configuredUrl)
    {
        var url = string.IsNullOrWhiteSpace(configuredUrl) ? "http://127.0.0.1:3000" : configuredUrl.Trim();
        if (url.EndsWith("/api/send")) url = url[..^"/api/send".Length];
        if (url.EndsWith("/api/whatsapp/send")) url = url[..^"/api/whatsapp/send".Length];
        return url.TrimEnd('/');
    }

    public async Task<bool> SendWhatsAppAsync(string toPhone, string templateCode, Dictionary<string, string> parameters)
    {
        try
        {
            var settings = await gatewayConfig.GetSettingsAsync();
            var digits = new string(toPhone.Where(char.IsDigit).ToArray());
            // Title and Body must both be present to be used as a pair. {Title:"Due", Body:"GST
            // filing"} gives "Due\nGST filing". Otherwise every value is joined with newlines in
            // the dictionary's enumeration order, and an empty dictionary gives "". Title without
            // Body falls to the joined form.
            var text = parameters.TryGetValue("Title", out var title) && parameters.TryGetValue("Body", out var body)
                ? $"{title}\n{body}"
                : string.Join("\n", parameters.Values);
            HttpRequestMessage request;

            switch (settings.WhatsAppProvider?.ToUpperInvariant())
            {
                case "BAILEYS":
                    // The suffix is added back after normalizing, so every accepted form of the
                    // setting ends at {base}/api/send.
                    request = new HttpRequestMessage(HttpMethod.Post, $"{GetBaileysBaseUrl(settings.BaileysApiUrl)}/api/send")
                    {
                        Content = Json(new { number = digits, message = text })
                    };
                    // When a key is set it is sent twice, as x-api-key and as a Bearer token. When
                    // the key is blank, neither header is added.
                    if (!string.IsNullOrWhiteSpace(settings.BaileysApiKey))
                    {
                        request.Headers.Add("x-api-key", settings.BaileysApiKey);
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.BaileysApiKey);
                    }
                    break;

                // Example: parameter values "A" then "B" become components
                // {"body_1":{"type":"text","value":"A"},"body_2":{"type":"text","value":"B"}}.
                // Position follows the dictionary's enumeration order, not the parameter names.
                case "MSG91":
                    // The approved template receives the parameter values in order as body_1, body_2, ...
                    var components = parameters.Values
                        .Select((value, i) => (Key: $"body_{i + 1}", Value: (object)new { type = "text", value }))
                        .ToDictionary(c => c.Key, c => c.Value);
                    var msg91Base = (configuration["Gateways:Msg91BaseUrl"] ?? "https://api.msg91.com").TrimEnd('/');
                    // The template name is the configured template id when one is set, otherwise
                    // templateCode lower-cased, so "TASK_DUE" becomes "task_due". The language is
                    // fixed to "en", and the single recipient is the digits-only number.
                    request = new HttpRequestMessage(HttpMethod.Post, $"{msg91Base}/api/v5/whatsapp/whatsapp-outbound-message/bulk/")
                    {
                        Content = Json(new
                        {
                            integrated_number = settings.Msg91IntegratedNumber,
                            content_type = "template",
                            payload = new
                            {
                                messaging_product = "whatsapp",
                                type = "template",
                                template = new
                                {
                                    name = string.IsNullOrWhiteSpace(settings.Msg91WhatsAppTemplateId) ? templateCode.ToLowerInvariant() : settings.Msg91WhatsAppTemplateId,
                                    language = new { code = "en", policy = "deterministic" },
                                    to_and_components = new[] { new { to = new[] { digits }, components } }
                                }
                            }
                        })
                    };
                    // This is the WhatsApp auth key, kept apart from the key the SMS sender uses.
                    request.Headers.Add("authkey", settings.Msg91WhatsAppAuthKey);
                    break;

                case "META_DIRECT":
                    var metaBase = (configuration["Gateways:MetaBaseUrl"] ?? "https://graph.facebook.com").TrimEnd('/');
                    // This branch sends a plain text message, not a template, so templateCode
                    // plays no part. It is authorized with the stored access token as a Bearer
                    // header.
                    request = new HttpRequestMessage(HttpMethod.Post, $"{metaBase}/v19.0/{settings.MetaPhoneNumberId}/messages")
                    {
                        Content = Json(new { messaging_product = "whatsapp", to = digits, type = "text", text = new { body = text } })
                    };
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.MetaAccessToken);
                    break;

                // EscapeDataString percent-encodes spaces and newlines, so "Due\nGST filing"
                // appears in the logged link as "Due%0AGST%20filing".
                case "DESKTOP_INTENT":
                    // Nothing can be sent from the server; the link is for a person to open. It
                    // counts as handed over only when the desktop fallback is allowed.
                    logger.LogInformation("WhatsApp desktop intent for {To}: https://wa.me/{Digits}?text={Text}",
                        toPhone, digits, Uri.EscapeDataString(text));
                    return settings.EnableDesktopFallback;

                default:
                    logger.LogWarning("Unknown WhatsApp provider {Provider}; message to {To} not sent", settings.WhatsAppProvider, toPhone);
                    return false;
            }

            // The request and the response are both disposed here. Success is judged from the
            // status code alone.
            using (request)
            using (var response = await httpClientFactory.CreateClient().SendAsync(request))
            {
                if (!response.IsSuccessStatusCode)
                {
                    logger.LogWarning("WhatsApp provider {Provider} answered {Status} for {To}", settings.WhatsAppProvider, (int)response.StatusCode, toPhone);
                }
                return response.IsSuccessStatusCode;
            }
        }
        catch (Exception ex)
        {
            // The template code is included in the log entry, so a failure can be traced to the
            // message that was attempted.
            logger.LogError(ex, "WhatsApp message {Template} to {To} failed", templateCode, toPhone);
            return false;
        }
    }

    /// <summary>
    /// JSON with a Content-Length (JsonContent would send it chunked, which simple gateways reject).
    /// </summary>
    private static StringContent Json(object value) => new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");
}
