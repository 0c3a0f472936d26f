namespace GARRORA.DTOs;

/// <summary>
/// الفلاتر المدخلة صراحةً من الفورم قبل تطبيق حدود الصلاحية.
/// </summary>
public record AuditFilterDto(
    string? Search = null,
    string? EntityName = null,
    string? ActionType = null,
    Guid? OrganizationId = null,
    Guid? UserId = null,
    string? SourceType = null,
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    int Page = 1,
    int PageSize = 10,
    string? SortBy = "CreatedAt",
    bool SortDescending = true);

/// <summary>
/// عنصر واحد في نتائج فلترة سجل التدقيق.
/// </summary>
public record AuditLogListItemDto(
    Guid Id,
    Guid OrganizationId,
    string OrganizationName,
    Guid? UserId,
    string? UserName,
    string? UserEmail,
    string EntityName,
    string EntityId,
    string ActionType,
    string? ChangedFieldsJson,
    string? OldValuesJson,
    string? NewValuesJson,
    string? SourceType,
    string? IpAddress,
    string? CorrelationId,
    DateTime CreatedAt);
