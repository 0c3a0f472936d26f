/*
 * Carries a partner type's code, name, active flag and its default level, margin and sub-dealer
 * settings.
 */
namespace GARRORA.DTOs;

public record PartnerTypeDefinitionDto(
    Guid Id,
    string TypeCode,
    string TypeName,
    int DefaultHierarchyLevel,
    decimal DefaultMarginPercent,
    bool AllowsSubDealers,
    bool IsActive
);
