namespace GARRORA.DTOs;

/// <summary>Lightweight DTO for a skill row.</summary>
public record SkillDto(
    Guid   Id,
    string Code,
    string Name,
    string Category,
    int    UserCount);

/// <summary>Request body for saving a skill.</summary>
public record SaveSkillRequest(
    Guid ?  Id,
    string Code,
    string Name,
    string Category);
