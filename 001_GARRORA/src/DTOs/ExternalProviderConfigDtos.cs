/*
 * Settings shapes for outgoing email, SMS and WhatsApp providers, each property initialised so a
 * freshly constructed instance already holds a complete configuration.
 */
namespace GARRORA.DTOs;

public class EmailProviderConfigDto
{
    public string ProviderName { get; set; } = "SMTP";
    public string Host { get; set; } = "smtp.office365.com";
    public int Port { get; set; } = 587;
    public string SenderName { get; set; } = "GARRORA Compliance";
    public string SenderEmail { get; set; } = "alerts@notify.example";
    /// <summary>
    /// Defaults to the same address as SenderEmail, but is a separate property so the login and the
    /// sender address can differ.
    /// </summary>
    public string Username { get; set; } = "alerts@notify.example";
    public bool EnableSsl { get; set; } = true;
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Reports only whether a secret is stored; no property here holds the secret itself.
    /// </summary>
    public bool HasConfiguredSecret { get; set; }
}

public class SmsProviderConfigDto
{
    public string ProviderName { get; set; } = "MSG91";
    public string SenderId { get; set; } = "GARRORA";
    public string DltEntityId { get; set; } = "YOUR_DLT_ENTITY_ID";
    public bool IsActive { get; set; } = true;
    public bool HasConfiguredSecret { get; set; }
}

public class WhatsAppProviderConfigDto
{
    public string ProviderName { get; set; } = "META_CLOUD_API";
    public string AccountPhoneNumber { get; set; } = "+910000000000";
    public string BusinessAccountId { get; set; } = "YOUR_WABA_ID";
    public bool IsActive { get; set; } = true;
    public bool HasConfiguredSecret { get; set; }
}
