/*
 * Mutable carrier for the fields of a compliance definition being saved, without the category name
 * or the template, rule and schedule lists of the detail record. It can be filled through its
 * settable properties or through one constructor that takes every value.
 */
namespace GARRORA.DTOs;

public class SaveComplianceDefinitionDto
{
    public Guid? Id { get; set; }
    public Guid CategoryId { get; set; }
    public Guid? OrganizationId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? SectionReference { get; set; }
    /// <summary>
    /// Frequency defaults to "MONTHLY" and both flags default to true unless a caller sets them.
    /// </summary>
    public string Frequency { get; set; } = "MONTHLY";
    public string JurisdictionState { get; set; }
    public bool IsStatutory { get; set; } = true;
    public bool IsActive { get; set; } = true;
    public DateTime? EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }

    /// <summary>
    /// Leaves every property at its initializer, so object-initializer callers inherit the defaults
    /// above.
    /// </summary>
    public SaveComplianceDefinitionDto()
    {
    }

    /// <summary>
    /// Assigns all twelve properties from its arguments, so none of the property defaults apply on
    /// this path.
    /// </summary>
    public SaveComplianceDefinitionDto(
        Guid? id,
        Guid categoryId,
        Guid? organizationId,
        string code,
        string title,
        string? sectionReference,
        string frequency,
        string jurisdictionState,
        bool isStatutory,
        bool isActive,
        DateTime? effectiveFrom,
        DateTime? effectiveTo)
    {
        Id = id;
        CategoryId = categoryId;
        OrganizationId = organizationId;
        Code = code;
        Title = title;
        SectionReference = sectionReference;
        Frequency = frequency;
        JurisdictionState = jurisdictionState;
        IsStatutory = isStatutory;
        IsActive = isActive;
        EffectiveFrom = effectiveFrom;
        EffectiveTo = effectiveTo;
    }
}
