namespace GARRORA.Services.Alerts;

/// <summary>
/// Message gateway settings edited on /admin/alerts and read by the senders on every send.
/// Provider codes: WhatsApp BAILEYS, MSG91, META_DIRECT, DESKTOP_INTENT; email SMTP, SENDGRID,
/// MOCK; SMS MSG91, TWILIO, CUSTOM_HTTP, MOCK.
/// </summary>
public class GatewaySettings
{
    // WhatsApp
    public string WhatsAppProvider { get; set; } = "BAILEYS";
    public bool EnableDesktopFallback { get; set; }
    public string BaileysApiUrl { get; set; } = "http://127.0.0.1:3000";
    public string BaileysSessionName { get; set; } = "garrora-bot";
    public string BaileysApiKey { get; set; } = "";
    public string Msg91WhatsAppAuthKey { get; set; } = "";
    public string Msg91IntegratedNumber { get; set; } = "";
    public string Msg91WhatsAppTemplateId { get; set; } = "";
    public string MetaAccessToken { get; set; } = "";
    public string MetaPhoneNumberId { get; set; } = "";
    public string MetaWabaId { get; set; } = "";

    // Email
    public string EmailProvider { get; set; } = "SMTP";
    public string FromDisplayName { get; set; } = "GARRORA Notifications";
    public string FromEmail { get; set; } = "alerts@notify.example";
    public string SmtpHost { get; set; } = "localhost";
    public int SmtpPort { get; set; } = 25;
    public bool SmtpEnableSsl { get; set; }
    public string SmtpUsername { get; set; } = "";
    public string SmtpPassword { get; set; } = "";
    public string SendGridApiKey { get; set; } = "";

    // SMS
    public string SmsProvider { get; set; } = "MSG91";
    public string Msg91SmsAuthKey { get; set; } = "";
    public string Msg91SenderId { get; set; } = "";
    public string Msg91FlowId { get; set; } = "";
    public string DltEntityId { get; set; } = "";
    public string TwilioAccountSid { get; set; } = "";
    public string TwilioAuthToken { get; set; } = "";

    // Dispatch: true lets NotificationBackgroundWorker send queued deliveries on its own.
    public bool AutoBackgroundDispatch { get; set; } = true;
}
