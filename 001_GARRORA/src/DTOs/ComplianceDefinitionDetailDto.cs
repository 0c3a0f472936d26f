/*
 * Immutable positional record holding one compliance definition with its category's code and name
 * and its templates, rules and schedules; record equality compares the three lists by reference,
 * not by contents.
 */
namespace GARRORA.DTOs;

public record ComplianceDefinitionDetailDto(
    Guid Id,
    Guid CategoryId,
    string CategoryCode,
    string CategoryName,
    Guid? OrganizationId,
    string Code,
    string Title,
    string? SectionReference,
    string Frequency,
    string JurisdictionState,
    bool IsStatutory,
    bool IsActive,
    DateTime? EffectiveFrom,
    DateTime? EffectiveTo,
    DateTime CreatedAt,
    DateTime? UpdatedAt,
    List<ComplianceTemplateSummaryDto> Templates,
    List<ComplianceRuleSummaryDto> Rules,
    List<ComplianceScheduleSummaryDto> Schedules);
