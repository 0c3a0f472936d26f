using System.Diagnostics;

namespace GARRORA.Services.Alerts;

/// <summary>
/// Starts and stops the local WhatsApp bridge from its service folder (setting
/// Gateways:BaileysServiceFolder, default whatsapp-service beside the app): `node index.js` when
/// index.js is there, else `npm start` when package.json is. Running means GET {base}/api/status
/// answers 2xx, the base being GatewaySettings.BaileysApiUrl.
/// </summary>
public class BaileysManager(
    IGatewayConfigService gatewayConfig,
    IHttpClientFactory httpClientFactory,
    IConfiguration configuration,
    ILogger<BaileysManager> logger) : IBaileysManager, IDisposable
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private Process? _process;

    public string GetLocalServiceFolder() => Path.GetFullPath(
        configuration["Gateways:BaileysServiceFolder"] ?? "whatsapp-service", AppContext.BaseDirectory);

    public async Task<bool> IsRunningAsync()
    {
        try
        {
            var settings = await gatewayConfig.GetSettingsAsync();
            var client = httpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(3);
            using var response = await client.GetAsync($"{ProductionWhatsAppSender.GetBaileysBaseUrl(settings.BaileysApiUrl)}/api/status");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> StartAsync()
    {
        await _lock.WaitAsync();
        try
        {
            if (await IsRunningAsync()) return true;

            var folder = GetLocalServiceFolder();
            ProcessStartInfo startInfo;
            if (File.Exists(Path.Combine(folder, "index.js")))
                startInfo = new ProcessStartInfo("node", "index.js");
            else if (File.Exists(Path.Combine(folder, "package.json")))
                startInfo = new ProcessStartInfo(OperatingSystem.IsWindows() ? "npm.cmd" : "npm", "start");
            else
            {
                logger.LogWarning("No WhatsApp bridge (index.js or package.json) in {Folder}", folder);
                return false;
            }
            startInfo.WorkingDirectory = folder;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            _process = Process.Start(startInfo);
            logger.LogInformation("Started WhatsApp bridge {File} {Args} in {Folder}", startInfo.FileName, startInfo.Arguments, folder);

            // The bridge needs a moment to open its port; wait up to 15 seconds for it to answer.
            for (var i = 0; i < 30; i++)
            {
                if (_process == null || _process.HasExited) return false;
                if (await IsRunningAsync()) return true;
                await Task.Delay(500);
            }
            return false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Could not start the WhatsApp bridge");
            return false;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Only a bridge this manager started can be stopped; returns whether none answers afterwards.
    /// </summary>
    public async Task<bool> StopAsync()
    {
        await _lock.WaitAsync();
        try
        {
            if (_process != null && !_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
                await _process.WaitForExitAsync();
            }
            _process?.Dispose();
            _process = null;
            return !await IsRunningAsync();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Could not stop the WhatsApp bridge");
            return false;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// A process this service started is ended with the app (the container disposes singletons).
    /// </summary>
    public void Dispose()
    {
        try { if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true); } catch { }
        _process?.Dispose();
    }
}
