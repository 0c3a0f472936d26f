using System;

namespace GARRORA.DTOs;

/// <summary>
/// Data Transfer Object representing a client organization for the client report.
/// </summary>
public record ClientReportItemDto(
    Guid ClientOrgId,
    string LegalName,
    string? TradeName,
    string? PanNumber,
    string? Gstin,
    string OrgTypeCode,
    bool IsActive,
    decimal? AnnualTurnoverInr,
    string? EmployeeCountBracket,
    int ActiveJobsCount,
    int OverdueJobsCount,
    int TotalDocumentsCount,
    DateTime JoinedAt);
