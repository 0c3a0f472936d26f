using System.Text.Json;

namespace GARRORA.Services.Alerts;

/// <summary>
/// Keeps GatewaySettings in a JSON file (setting Gateways:SettingsFile, default
/// App_Data/gateway-settings.json; a relative path is taken from AppContext.BaseDirectory).
/// Without the file, the settings are the class defaults overlaid with the configuration
/// section Gateways. Callers always get a copy, so unsaved edits on a page never reach the
/// senders.
/// </summary>
public class GatewayConfigService(IConfiguration configuration, ILogger<GatewayConfigService> logger) : IGatewayConfigService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _filePath = Path.GetFullPath(
        configuration["Gateways:SettingsFile"] ?? Path.Combine("App_Data", "gateway-settings.json"),
        AppContext.BaseDirectory);
    private readonly SemaphoreSlim _lock = new(1, 1);
    private GatewaySettings? _current;

    public async Task<GatewaySettings> GetSettingsAsync()
    {
        await _lock.WaitAsync();
        try
        {
            _current ??= await LoadAsync();
            return Copy(_current);
        }
        finally { _lock.Release(); }
    }

    public async Task SaveSettingsAsync(GatewaySettings settings)
    {
        await _lock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            var tempPath = _filePath + ".tmp";
            await File.WriteAllTextAsync(tempPath, JsonSerializer.Serialize(settings, JsonOptions));
            File.Move(tempPath, _filePath, overwrite: true);
            _current = Copy(settings);
        }
        finally { _lock.Release(); }
    }

    private async Task<GatewaySettings> LoadAsync()
    {
        if (File.Exists(_filePath))
        {
            try
            {
                var stored = JsonSerializer.Deserialize<GatewaySettings>(await File.ReadAllTextAsync(_filePath));
                if (stored != null) return stored;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Gateway settings file {Path} could not be read; using defaults", _filePath);
            }
        }

        var defaults = new GatewaySettings();
        configuration.GetSection("Gateways").Bind(defaults);
        return defaults;
    }

    private static GatewaySettings Copy(GatewaySettings settings) =>
        JsonSerializer.Deserialize<GatewaySettings>(JsonSerializer.Serialize(settings))!;
}
