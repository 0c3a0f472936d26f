/*
 * Controls a local inference engine: starting and stopping it, reporting status and running
 * requests. It also manages models (listing them, downloading them with progress reports, checking
 * their SHA-256 and choosing the active one) and reads and saves its settings.
 */
using GARRORA.DTOs;

namespace GARRORA.Services.AI;

public interface ILocalAiEngine
{
    bool IsAvailable { get; }
    AiModelStatusDto GetStatus();
    Task<bool> EnsureEngineStartedAsync(CancellationToken cancellationToken = default);
    Task StopEngineAsync();
    Task<LocalAiInferenceResponse> ExecuteInferenceAsync(LocalAiInferenceRequest request, CancellationToken cancellationToken = default);
    Task<List<AiModelManifestDto>> GetAvailableModelsAsync();
    Task<bool> VerifyModelSha256Async(string modelId);
    Task<bool> SetActiveModelAsync(string modelId);
    Task<bool> DownloadModelAsync(string modelId, IProgress<AiModelDownloadProgress>? progress = null, CancellationToken cancellationToken = default);
    LocalAiSettingsDto GetSettings();
    Task SaveSettingsAsync(LocalAiSettingsDto settings);
}
