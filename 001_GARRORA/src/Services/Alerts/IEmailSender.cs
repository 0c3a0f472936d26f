/*
 * Sends one email and reports success as a boolean.
 */
namespace GARRORA.Services.Alerts;

public interface IEmailSender
{
    Task<bool> SendEmailAsync(string toEmail, string subject, string body);
}
