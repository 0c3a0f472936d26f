/*
 * Sends a WhatsApp template by code with named parameters, reporting success.
 */
namespace GARRORA.Services.Alerts;

public interface IWhatsAppSender
{
    Task<bool> SendWhatsAppAsync(string toPhone, string templateCode, Dictionary<string, string> parameters);
}
