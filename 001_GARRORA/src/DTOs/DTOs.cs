/*
 * Immutable positional records carry the data for uploading a document or a new version, sharing a
 * document, and describing a storage configuration. They hold no logic, so any validation happens
 * where they are consumed.
 */
using System.Text.Json.Serialization;

namespace GARRORA.DTOs;

public record UploadDocumentRequest(
    string FileName,
    string ContentType,
    long FileSizeBytes,
    Guid? ClientOrgId,
    Guid? FinancialYearId,
    string Classification,
    Guid? StorageConfigId = null,
    Guid? TaskId = null,
    string? InitialRemarks = null
);

public record UploadNewVersionRequest(
    string FileName,
    string ContentType,
    long FileSizeBytes,
    string? ChangeSummary
);

public record CreateDocumentShareRequest(
    Guid? SharedWithUserId,
    Guid? SharedWithOrgId,
    bool CanDownload,
    int MaxDownloadCount,
    DateTime? ExpiresAt
);

/// <summary>
/// Reports only whether credentials exist, as a boolean, and carries no credential values.
/// </summary>
public record StorageConfigDto(
    Guid Id,
    Guid? OrganizationId,
    string ProviderType,
    string BucketOrBasePath,
    string? EndpointUrl,
    bool HasCredentials,
    bool IsActive,
    DateTime CreatedAt,
    DateTime? UpdatedAt
);
