/*
 * Describes one document row for display. It covers file metadata, owning and client
 * organisations, financial year, provider, uploader, and counts of active shares and evidence
 * links.
 */
namespace GARRORA.DTOs;

/// <summary>
/// Client, financial year and provider fields are nullable, so a row can lack them.
/// </summary>
public record DocumentItemDto(
    Guid Id,
    string FileName,
    string? FileExtension,
    string? ContentType,
    long FileSizeBytes,
    string FormattedSize,
    string Classification,
    int CurrentVersionNumber,
    string? Sha256Hash,
    string StorageKey,
    Guid OwningOrgId,
    string OwningOrgName,
    Guid? ClientOrgId,
    string? ClientOrgName,
    Guid? FinancialYearId,
    string? FinancialYearCode,
    string? ProviderType,
    string? ProviderName,
    string UploadedByName,
    DateTime UploadedAt,
    bool IsArchived,
    int ActiveSharesCount,
    int EvidenceLinksCount
);
