/*
 * Starts, stops and checks a local service and reports its folder.
 */
namespace GARRORA.Services.Alerts;

public interface IBaileysManager
{
    Task<bool> IsRunningAsync();
    Task<bool> StartAsync();
    Task<bool> StopAsync();
    string GetLocalServiceFolder();
}
