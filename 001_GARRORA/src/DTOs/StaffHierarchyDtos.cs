namespace GARRORA.DTOs;

// ── Staff member (a User who has a membership in a firm) ───────────────────

public record StaffMemberDto(
    Guid UserId,
    Guid MembershipId,
    string FullName,
    string Email,
    string? PhoneNumber,
    string? DepartmentName,
    Guid? DepartmentId,
    string? RoleName,
    Guid? RoleId,
    string? HierarchyTitle,
    int HierarchyRank,
    bool CanApproveFilings,
    bool CanSignDocuments,
    string? ReportingManagerName,
    Guid? ReportingManagerUserId,
    bool IsActive,
    int ActiveTaskCount,
    DateTime JoinedAt,
    List<StaffSkillDto> Skills
);

// ── Skills on a staff member ───────────────────────────────────────────────

public record StaffSkillDto(
    Guid SkillId,
    string SkillName,
    string SkillCode,
    int ProficiencyLevel
);

// ── Filter record for paginated staff list ─────────────────────────────────

public record StaffListFilterDto(
    int Page = 1,
    int PageSize = 10,
    string? Search = null,
    string SortBy = "Name",
    bool SortDescending = false,
    Guid? DepartmentId = null,
    Guid? RoleId = null,
    bool? IsActive = null
);
