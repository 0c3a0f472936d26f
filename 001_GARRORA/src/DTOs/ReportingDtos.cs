namespace GARRORA.DTOs;

/// <summary>
/// Sanitized signal matrix representing aggregate global platform operations.
/// </summary>
public record PlatformTelemetryReportDto(
    int TotalOrganizations,
    int ActiveOrganizations,
    int TotalUsers,
    int ActiveUsers,
    int TotalActiveSubscriptions,
    decimal TotalSystemRevenueInr,
    int TotalAuditEventsLogged,
    int TotalSecurityEventsLogged,
    int TotalNotificationsSent);

/// <summary>
/// Catalog listing representing a verified, system-pinned structural report layout.
/// </summary>
public record ReportCatalogItemDto(
    Guid Id,
    string ReportCode,
    string ReportName,
    string Category,
    string Description,
    string RequiredPermission,
    bool IsSystemStandard);

/// <summary>
/// Requirements payload mapping an asynchronous report export job initialization request.
/// </summary>
public record RequestReportExportDto(
    string ReportCode,
    string ExportFormat,
    Guid? FinancialYearId = null,
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    Guid? ClientOrgId = null,
    string? Status = null);

/// <summary>
/// Representation of an exported report processing execution state.
/// </summary>
public record ReportExportJobDto(
    Guid Id,
    string ReportCode,
    string ExportFormat,
    string Status,
    DateTime RequestedAt,
    DateTime? CompletedAt,
    string? DownloadStorageKey);
