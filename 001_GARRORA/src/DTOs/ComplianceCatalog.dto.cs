namespace GARRORA.DTOs;

/// <summary>
/// Filter criteria for searching compliance definitions in the catalog.
/// </summary>
public record ComplianceCatalogFilterDto(
    string? Search = null,
    Guid? CategoryId = null,
    string? Frequency = null,
    bool? IsStatutory = null,
    bool? IsActive = null,
    string? JurisdictionState = null,
    int Page = 1,
    int PageSize = 10,
    string? SortBy = null,
    bool SortDescending = false
);

/// <summary>
/// Summarised list item for a compliance definition catalog entry.
/// </summary>
public record ComplianceDefinitionListItemDto(
    Guid Id,
    Guid CategoryId,
    string CategoryCode,
    string CategoryName,
    string Code,
    string Title,
    string? SectionReference,
    string Frequency,
    string? JurisdictionState,
    bool IsStatutory,
    bool IsActive,
    DateTime? EffectiveFrom,
    DateTime? EffectiveTo,
    int ActiveTemplateCount,
    int ActiveRuleCount,
    int ScheduleCount,
    DateTime CreatedAt
);
