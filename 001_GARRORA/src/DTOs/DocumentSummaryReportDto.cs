using System;

namespace GARRORA.DTOs;

/// <summary>
/// Data Transfer Object representing the overall document summary metrics.
/// </summary>
public record DocumentSummaryReportDto(
    int TotalDocuments,
    long TotalStorageBytes,
    int StandardCount,
    int ConfidentialFinancialCount,
    int RestrictedLegalCount,
    int ActiveVersionsCount,
    int AssociatedJobsCount);
