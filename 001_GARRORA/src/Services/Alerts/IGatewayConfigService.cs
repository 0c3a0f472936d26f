/*
 * Loads and saves the GatewaySettings used by alerting code.
 */
namespace GARRORA.Services.Alerts;

public interface IGatewayConfigService
{
    Task<GatewaySettings> GetSettingsAsync();
    Task SaveSettingsAsync(GatewaySettings settings);
}
