/*
 * Entity classes for an organization's internal structure: departments, hierarchy levels with
 * approval and signing flags, a user's placement in a department with a role and an optional
 * level, skills and per-user proficiency, user-to-manager reporting rows, access grants, and the
 * clients a user is scoped to. ResourceAccessGrant names a grantor organization, a grantee that
 * may be an organization or a user, and optional targets ranging from an organization down to a
 * single document. It carries separate read, comment, edit and approve flags plus an explicit-deny
 * flag.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace GARRORA.Data.Entities;

public class Department
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public ICollection<UserDepartmentRole> DepartmentRoles { get; set; } = new List<UserDepartmentRole>();
}

public class HierarchyLevel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public string Title { get; set; } = string.Empty;
    public int RankOrder { get; set; }
    /// <summary>
    /// Both permission flags default to false, so a new level grants neither until it is set.
    /// </summary>
    public bool CanApproveFilings { get; set; }
    public bool CanSignDocuments { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public ICollection<UserDepartmentRole> DepartmentRoles { get; set; } = new List<UserDepartmentRole>();
}

public class UserDepartmentRole
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid DepartmentId { get; set; }
    public Guid RoleId { get; set; }
    /// <summary>
    /// LevelId and its HierarchyLevel navigation are nullable, so a user can hold a department role
    /// without a level.
    /// </summary>
    public Guid? LevelId { get; set; }
    public User User { get; set; } = null!;
    public Department Department { get; set; } = null!;
    public Role Role { get; set; } = null!;
    public HierarchyLevel? HierarchyLevel { get; set; }
}

[Table("Skills")]
public class Skill
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Category { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

[Table("UserSkills")]
public class UserSkill
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public Guid SkillId { get; set; }
    /// <summary>
    /// ProficiencyLevel is an int with no range stated in this class, and new rows hold 0.
    /// </summary>
    public int ProficiencyLevel { get; set; }
}

[Table("StaffReportingHierarchies")]
public class StaffReportingHierarchy
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
    /// <summary>
    /// Each row records one user-to-manager link within an organization, stored as bare Guids
    /// without navigation properties.
    /// </summary>
    public Guid ManagerUserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class ResourceAccessGrant
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid GrantorOrgId { get; set; }
    /// <summary>
    /// Both grantee fields are nullable, and this class does not require either one to be set.
    /// </summary>
    public Guid? GranteeOrgId { get; set; }
    public Guid? GranteeUserId { get; set; }
    public Guid? TargetOrganizationId { get; set; }
    public Guid? TargetClientId { get; set; }
    public Guid? TargetComplianceJobId { get; set; }
    public Guid? TargetComplianceStepId { get; set; }
    public Guid? TargetComplianceTaskId { get; set; }
    public Guid? TargetDocumentId { get; set; }
    public bool CanRead { get; set; }
    public bool CanComment { get; set; }
    public bool CanEdit { get; set; }
    public bool CanApprove { get; set; }
    /// <summary>
    /// IsExplicitDeny is a separate bool next to the allow flags. How it combines with them is
    /// decided by the code that reads the grant.
    /// </summary>
    public bool IsExplicitDeny { get; set; }
    public DateTime ValidFrom { get; set; }
    /// <summary>
    /// A grant without ValidTo has no end date. RevokedAt records a withdrawal separately from the
    /// ValidFrom to ValidTo window.
    /// </summary>
    public DateTime? ValidTo { get; set; }
    public DateTime? RevokedAt { get; set; }
    public Organization GrantorOrganization { get; set; } = null!;
    public Organization? GranteeOrganization { get; set; }
    public User? GranteeUser { get; set; }
    public Organization? TargetOrganization { get; set; }
    public Organization? TargetClient { get; set; }
    public ComplianceJob? TargetComplianceJob { get; set; }
    public ComplianceStep? TargetComplianceStep { get; set; }
    public ComplianceTask? TargetComplianceTask { get; set; }
    public DocumentMetadata? TargetDocument { get; set; }
}

[Table("ClientAssignmentScopes")]
public class ClientAssignmentScope
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
    public Guid ClientOrganizationId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
