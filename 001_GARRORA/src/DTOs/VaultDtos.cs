/*
 * Immutable record types that describe a stored document in one object, with its versions, shares,
 * linked evidence and recent access logs held as nested lists.
 */
namespace GARRORA.DTOs;

/// <summary>
/// File size is given both as a raw byte count and as a preformatted string. The client
/// organisation and financial year IDs are nullable, but their name and code fields are not.
/// </summary>
public record DocumentDetailsDto(
    Guid Id,
    string FileName,
    string FileExtension,
    string ContentType,
    long FileSizeBytes,
    string FormattedSize,
    string Classification,
    int CurrentVersionNumber,
    string Sha256Hash,
    string StorageKey,
    Guid OwningOrgId,
    string OwningOrgName,
    Guid? ClientOrgId,
    string ClientOrgName,
    Guid? FinancialYearId,
    string FinancialYearCode,
    string ProviderType,
    string ProviderBucketOrBasePath,
    string UploadedByName,
    DateTime UploadedAt,
    bool IsArchived,
    List<DocumentVersionDto> Versions,
    List<DocumentShareDto> Shares,
    List<DocumentEvidenceLinkDto> LinkedEvidence,
    List<DocumentAccessLogDto> RecentAccessLogs
);

/// <summary>
/// Describes one version of a document. ChangeSummary is its only nullable field.
/// </summary>
public record DocumentVersionDto(
    Guid Id,
    int VersionNumber,
    long FileSizeBytes,
    string FormattedSize,
    string Sha256Hash,
    string? ChangeSummary,
    string CreatedByName,
    DateTime CreatedAt
);
