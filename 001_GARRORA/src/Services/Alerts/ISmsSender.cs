/*
 * Sends one SMS, optionally tagged with a DLT template id, reporting success.
 */
namespace GARRORA.Services.Alerts;

public interface ISmsSender
{
    Task<bool> SendSmsAsync(string toPhone, string message, string? dltTemplateId = null);
}
