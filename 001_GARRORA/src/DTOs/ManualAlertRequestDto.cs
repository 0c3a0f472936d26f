namespace GARRORA.DTOs;

/// <summary>
/// A message sent by hand to one recipient over the channels that are switched on.
/// </summary>
public record ManualAlertRequestDto(
    Guid OrganizationId,
    Guid? RecipientUserId,
    string? RecipientName,
    string? RecipientEmail,
    string? RecipientPhone,
    string Subject,
    string MessageBody,
    bool SendInApp = true,
    bool SendEmail = false,
    bool SendSms = false,
    bool SendWhatsApp = false);
