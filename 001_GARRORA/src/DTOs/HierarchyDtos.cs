namespace GARRORA.DTOs;

/// <summary>
/// Lightweight DTO for a hierarchy responsibility level (position rank).
/// </summary>
public record HierarchyLevelDto(
    Guid     Id,
    string   Title,
    int      RankOrder,
    bool     CanApproveFilings,
    bool     CanSignDocuments,
    int      StaffCount,
    DateTime CreatedAt);

/// <summary>Request body for saving a hierarchy level.</summary>
public record SaveHierarchyLevelRequest(
    Guid ?  Id,
    string Title,
    int    RankOrder,
    bool   CanApproveFilings,
    bool   CanSignDocuments);
