using System;

namespace GARRORA.DTOs;

/// <summary>
/// Catalog entry describing a model available for local deployment.
/// </summary>
public record AiModelManifestDto(
    string ModelId,
    string DisplayName,
    string FileName,
    long FileSizeBytes,
    string ExpectedSha256,
    string ParameterSize,
    string Description,
    bool IsDefault,
    bool IsInstalled,
    bool IsVerified,
    string InstallationPath
);

/// <summary>
/// Status snapshot of the local inference engine.
/// </summary>
public record AiModelStatusDto(
    string ActiveModelId,
    string ActiveModelName,
    bool IsEngineReady,
    string EngineState,
    string? LastError,
    DateTime? LastStartedAt,
    int ActivePort,
    long TotalInferencesRun
);

/// <summary>
/// Progress of a model file download.
/// </summary>
public record AiModelDownloadProgress(
    long BytesReceived,
    long TotalBytes,
    double Percent,
    double SpeedMegaBytesPerSec,
    string StatusMessage
);

/// <summary>
/// Immutable payload for a local inference request.
/// </summary>
public record LocalAiInferenceRequest(
    string SystemPrompt,
    string UserPrompt,
    string FeatureTag,
    Guid? TargetEntityId = null,
    int? MaxTokens = null,
    float? Temperature = null
);
