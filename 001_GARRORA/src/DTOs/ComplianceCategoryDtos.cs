/*
 * Record shapes for reading and saving compliance categories.
 */
namespace GARRORA.DTOs;

public record ComplianceCategoryDto(
    Guid Id,
    string Code,
    string Name,
    string? Description,
    int DefinitionCount,
    DateTime CreatedAt);

/// <summary>
/// Id is nullable, so this shape can also carry a category that has no identifier yet.
/// </summary>
public record SaveComplianceCategoryDto(Guid? Id, string Code, string Name, string? Description);
