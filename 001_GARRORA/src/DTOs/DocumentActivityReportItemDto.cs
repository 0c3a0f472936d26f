using System;

namespace GARRORA.DTOs;

/// <summary>
/// Data Transfer Object representing individual document upload activity.
/// </summary>
public record DocumentActivityReportItemDto(
    Guid DocumentId,
    string FileName,
    string FileExtension,
    long FileSizeBytes,
    string Classification,
    string StorageProvider,
    string UploadedByName,
    string ClientLegalName,
    DateTime CreatedAt);
