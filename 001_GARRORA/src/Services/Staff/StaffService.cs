/*
 * Reads and writes an organization's staff, departments, hierarchy levels and role permissions,
 * plus a skill list that is not scoped by organization, through one EF Core context. Most list
 * methods follow the same pattern: clamp paging, filter by organization and an optional
 * lower-cased search term, count before paging, then project straight to DTOs. Staff lists instead
 * load memberships and pass them to BuildStaffDtosAsync, which batches the assignment, manager,
 * skill and open-task lookups. Every save and toggle method checks its input, loads or creates the
 * entity, copies the request fields and commits through SaveAsync, which reports a database
 * refusal as false.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Authentication;

namespace GARRORA.Services.Staff;

/// <summary>
/// Staff members are the users with a membership in the organization. Their department, role and
/// hierarchy level come from UserDepartmentRoles, their manager from StaffReportingHierarchies.
/// A firm may assign its own roles (OrganizationId = the firm) and the shared CA_* roles; the
/// shared roles are system roles whose permissions a firm cannot change.
/// </summary>
public class StaffService : IStaffService
{
    /// <summary>
    /// Entities that a save method loads or adds stay tracked on this context until SaveAsync
    /// commits them or clears them.
    /// </summary>
    private readonly GarroraDbContext _context;

    public StaffService(GarroraDbContext context)
    {
        _context = context;
    }

    // ── Staff ──────────────────────────────────────────────────────────────

    public async Task<PagedResult<StaffMemberDto>> GetStaffMembersAsync(Guid organizationId, StaffListFilterDto filter)
    {
        // Page 0 becomes 1 and a page size of 1000 becomes 500; see Clamp.
        var (page, pageSize) = Clamp(filter.Page, filter.PageSize);
        var query = _context.OrganizationMemberships.AsNoTracking()
            .Where(m => m.OrganizationId == organizationId);

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // The term and the name and email columns are all lower-cased, so "MIT" matches
            // "Smith". Phone numbers are compared as stored, without lower-casing.
            var term = filter.Search.Trim().ToLower();
            query = query.Where(m =>
                m.User.FullName.ToLower().Contains(term) ||
                m.User.Email.ToLower().Contains(term) ||
                (m.User.PhoneNumber != null && m.User.PhoneNumber.Contains(term)));
        }
        // Only assignments within this organization count, so a department a user holds elsewhere
        // does not match.
        if (filter.DepartmentId is Guid deptId)
            query = query.Where(m => m.User.DepartmentRoles.Any(d => d.OrganizationId == organizationId && d.DepartmentId == deptId));
        // A role can sit on the membership or on the department assignment, so a member matches if
        // either place holds the role.
        if (filter.RoleId is Guid roleId)
            query = query.Where(m => m.MembershipRoles.Any(r => r.RoleId == roleId) ||
                                     m.User.DepartmentRoles.Any(d => d.OrganizationId == organizationId && d.RoleId == roleId));
        if (filter.IsActive is bool isActive)
            query = query.Where(m => m.IsActive == isActive);

        // SortBy is upper-cased before matching, so ("email", true) sorts by email descending. A
        // null or unknown key sorts by full name, descending when requested.
        query = (filter.SortBy?.ToUpperInvariant(), filter.SortDescending) switch
        {
            ("EMAIL", false) => query.OrderBy(m => m.User.Email),
            ("EMAIL", true) => query.OrderByDescending(m => m.User.Email),
            ("JOINEDAT", false) => query.OrderBy(m => m.CreatedAt),
            ("JOINEDAT", true) => query.OrderByDescending(m => m.CreatedAt),
            (_, true) => query.OrderByDescending(m => m.User.FullName),
            _ => query.OrderBy(m => m.User.FullName)
        };

        // The count runs before Skip and Take, so total covers every page, not just the one
        // returned.
        var total = await query.CountAsync();
        // Example: page 3 with a page size of 20 skips 40 rows and takes the next 20.
        var memberships = await query
            .Include(m => m.User)
            .Include(m => m.MembershipRoles).ThenInclude(r => r.Role)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .ToListAsync();

        // DTOs are built only for this page's memberships, which keeps the follow-up queries
        // small.
        return new PagedResult<StaffMemberDto>(await BuildStaffDtosAsync(organizationId, memberships), total, page, pageSize);
    }

    public async Task<StaffMemberDto?> GetStaffMemberByIdAsync(Guid organizationId, Guid userId)
    {
        var membership = await _context.OrganizationMemberships.AsNoTracking()
            .Include(m => m.User)
            .Include(m => m.MembershipRoles).ThenInclude(r => r.Role)
            .FirstOrDefaultAsync(m => m.OrganizationId == organizationId && m.UserId == userId);
        if (membership == null) return null;
        // The one membership goes through the same builder as the list, so the single view and the
        // list view are filled the same way.
        return (await BuildStaffDtosAsync(organizationId, new List<OrganizationMembership> { membership })).FirstOrDefault();
    }

    /// <summary>
    /// A new member gets a user, a credential with a random password that must be reset (through
    /// the password-reset flow) and a primary membership. The role goes on the membership and on
    /// the department assignment; a department or level that is not the organization's leaves the
    /// current one in place. SkillIds null leaves the skills as they are.
    /// </summary>
    public async Task<bool> SaveStaffMemberAsync(Guid organizationId, SaveStaffMemberRequest request)
    {
        // Name and email are both required; if either is blank, nothing is changed.
        if (string.IsNullOrWhiteSpace(request.FullName) || string.IsNullOrWhiteSpace(request.Email)) return false;
        var email = request.Email.Trim();

        // The role must be one this organization may assign; otherwise the call fails before
        // anything is changed.
        var role = await AssignableRoles(organizationId).FirstOrDefaultAsync(r => r.Id == request.RoleId);
        if (role == null) return false;

        var emailLower = email.ToLower();
        // Email uniqueness is checked case-insensitively across all users, leaving out the user
        // being edited. For a new member (UserId null), any user with the same email blocks the
        // save.
        if (await _context.Users.AnyAsync(u => u.Email.ToLower() == emailLower && u.Id != request.UserId)) return false;

        User user;
        OrganizationMembership membership;
        if (request.UserId is Guid userId)
        {
            var existing = await _context.OrganizationMemberships
                .Include(m => m.User)
                .Include(m => m.MembershipRoles)
                .FirstOrDefaultAsync(m => m.OrganizationId == organizationId && m.UserId == userId);
            // An edit only works on a membership in this organization, so a user id from another
            // organization is refused.
            if (existing == null) return false;
            membership = existing;
            user = existing.User;
        }
        else
        {
            user = new User { CreatedAt = DateTime.UtcNow };
            // The random password comes from 24 bytes, which encode to 32 base64 characters. It is
            // hashed and never returned, and MustResetPassword forces the reset flow.
            user.Credential = new UserCredential
            {
                UserId = user.Id,
                PasswordHash = AuthService.HashPassword(Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))),
                MustResetPassword = true
            };
            _context.Users.Add(user);
            membership = new OrganizationMembership { OrganizationId = organizationId, UserId = user.Id, IsPrimaryOrganization = true };
            _context.OrganizationMemberships.Add(membership);
        }

        user.FullName = request.FullName.Trim();
        user.Email = email;
        user.PhoneNumber = string.IsNullOrWhiteSpace(request.PhoneNumber) ? null : request.PhoneNumber.Trim();
        user.UpdatedAt = DateTime.UtcNow;
        // Active status lives on the membership, so deactivating here does not touch the user's
        // other memberships.
        membership.IsActive = request.IsActive;

        // Department, role and level
        var assignment = await _context.UserDepartmentRoles
            .FirstOrDefaultAsync(d => d.UserId == user.Id && d.OrganizationId == organizationId);
        // The previous role is read before RoleId is overwritten below. It comes from the
        // assignment when one exists, otherwise from the first membership role. The
        // membership-role replacement below depends on this old value.
        var oldRoleId = assignment?.RoleId ?? membership.MembershipRoles.Select(r => (Guid?)r.RoleId).FirstOrDefault();

        // A department id that is missing or belongs to another organization leaves the current
        // department as it is, and no new assignment is created.
        if (await _context.Departments.AnyAsync(d => d.Id == request.DepartmentId && d.OrganizationId == organizationId))
        {
            if (assignment == null)
            {
                assignment = new UserDepartmentRole { UserId = user.Id, OrganizationId = organizationId };
                _context.UserDepartmentRoles.Add(assignment);
            }
            assignment.DepartmentId = request.DepartmentId;
        }
        // Role and level are stored only when an assignment exists. A member with no valid
        // department and no earlier assignment keeps the role on the membership alone.
        if (assignment != null)
        {
            assignment.RoleId = role.Id;
            // The level must also belong to this organization; otherwise the current level is
            // kept.
            if (await _context.HierarchyLevels.AnyAsync(l => l.Id == request.LevelId && l.OrganizationId == organizationId))
                assignment.LevelId = request.LevelId;
        }

        // Membership role: the role shown for the member is replaced by the chosen one.
        if (oldRoleId != role.Id)
        {
            // Only the membership role that matches the old role is removed, and any other
            // membership roles stay. Example: old X and new Y removes X and adds Y; old Y and new
            // Y changes nothing.
            var old = membership.MembershipRoles.FirstOrDefault(r => r.RoleId == oldRoleId);
            if (old != null) _context.OrganizationMembershipRoles.Remove(old);
        }
        // This check keeps the chosen role from being added a second time.
        if (!membership.MembershipRoles.Any(r => r.RoleId == role.Id))
            _context.OrganizationMembershipRoles.Add(new OrganizationMembershipRole { MembershipId = membership.Id, RoleId = role.Id });

        // Reporting manager: another member of the same organization, or none.
        var link = await _context.StaffReportingHierarchies
            .FirstOrDefaultAsync(h => h.OrganizationId == organizationId && h.UserId == user.Id);
        // A manager is accepted only if one is given, it is not the member themselves, and it is a
        // member of the same organization. Anything else becomes null, which removes an existing
        // link; for example, passing the member's own id clears the manager.
        var managerId = request.ReportingManagerUserId is Guid mid && mid != user.Id &&
                        await _context.OrganizationMemberships.AnyAsync(m => m.OrganizationId == organizationId && m.UserId == mid)
            ? mid : (Guid?)null;
        // The three branches cover all cases: no manager removes the link, a new manager adds a
        // link, and a changed manager updates the existing link.
        if (managerId == null)
        {
            if (link != null) _context.StaffReportingHierarchies.Remove(link);
        }
        else if (link == null)
        {
            _context.StaffReportingHierarchies.Add(new StaffReportingHierarchy { OrganizationId = organizationId, UserId = user.Id, ManagerUserId = managerId.Value });
        }
        else
        {
            link.ManagerUserId = managerId.Value;
        }

        // Skills
        if (request.SkillIds != null)
        {
            // An empty list removes all skills. Example: current {A, B} and request {B, C} removes
            // A, adds C at proficiency 1, and leaves B at its existing level.
            var current = await _context.UserSkills.Where(s => s.UserId == user.Id).ToListAsync();
            _context.UserSkills.RemoveRange(current.Where(s => !request.SkillIds.Contains(s.SkillId)));
            // Skill ids that match no skill are dropped without an error.
            var validIds = await _context.Skills.Where(s => request.SkillIds.Contains(s.Id)).Select(s => s.Id).ToListAsync();
            foreach (var skillId in validIds.Where(id => current.All(s => s.SkillId != id)))
                _context.UserSkills.Add(new UserSkill { UserId = user.Id, SkillId = skillId, ProficiencyLevel = 1 });
        }

        // Every change above is written in a single SaveAsync call, so a refusal leaves none of
        // them in place.
        return await SaveAsync();
    }

    public async Task<bool> ToggleStaffActiveAsync(Guid organizationId, Guid userId, bool isActive)
    {
        // Only the membership in this organization is changed.
        var membership = await _context.OrganizationMemberships
            .FirstOrDefaultAsync(m => m.OrganizationId == organizationId && m.UserId == userId);
        if (membership == null) return false;
        membership.IsActive = isActive;
        return await SaveAsync();
    }

    // ── Departments ────────────────────────────────────────────────────────

    public async Task<PagedResult<DepartmentDto>> GetDepartmentsAsync(Guid organizationId, PagedRequest request)
    {
        var (page, pageSize) = Clamp(request.Page, request.PageSize);
        var query = _context.Departments.AsNoTracking().Where(d => d.OrganizationId == organizationId);
        if (!string.IsNullOrWhiteSpace(request.SearchTerm))
        {
            var term = request.SearchTerm.Trim().ToLower();
            // The search looks at the department name and code; sorting is always by name.
            query = query.Where(d => d.Name.ToLower().Contains(term) || d.Code.ToLower().Contains(term));
        }
        var total = await query.CountAsync();
        var items = await (request.SortDescending ? query.OrderByDescending(d => d.Name) : query.OrderBy(d => d.Name))
            .Skip((page - 1) * pageSize).Take(pageSize)
            .Select(DepartmentProjection)
            .ToListAsync();
        return new PagedResult<DepartmentDto>(items, total, page, pageSize);
    }

    public async Task<List<DepartmentDto>> GetAllActiveDepartmentsAsync(Guid organizationId)
    {
        // Only active departments are returned, ordered by name, with no paging.
        return await _context.Departments.AsNoTracking()
            .Where(d => d.OrganizationId == organizationId && d.IsActive)
            .OrderBy(d => d.Name)
            .Select(DepartmentProjection)
            .ToListAsync();
    }

    public async Task<bool> SaveDepartmentAsync(Guid organizationId, SaveDepartmentRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name)) return false;
        Department? dept;
        if (request.Id is Guid id)
        {
            // An id that is not one of this organization's departments is refused; it is not
            // treated as a new department.
            dept = await _context.Departments.FirstOrDefaultAsync(d => d.Id == id && d.OrganizationId == organizationId);
            if (dept == null) return false;
        }
        else
        {
            dept = new Department { OrganizationId = organizationId };
            _context.Departments.Add(dept);
        }
        dept.Name = request.Name.Trim();
        // The code is trimmed and upper-cased, so " tax " is stored as "TAX", and a null code
        // becomes an empty string. Description is stored exactly as given.
        dept.Code = request.Code?.Trim().ToUpperInvariant() ?? string.Empty;
        dept.Description = request.Description;
        dept.IsActive = request.IsActive;
        return await SaveAsync();
    }

    public async Task<bool> ToggleDepartmentActiveAsync(Guid organizationId, Guid departmentId, bool isActive)
    {
        var dept = await _context.Departments.FirstOrDefaultAsync(d => d.Id == departmentId && d.OrganizationId == organizationId);
        if (dept == null) return false;
        dept.IsActive = isActive;
        return await SaveAsync();
    }

    // ── Roles and permissions ──────────────────────────────────────────────

    public async Task<PagedResult<RoleManagementDto>> GetRolesAsync(Guid organizationId, PagedRequest request)
    {
        var (page, pageSize) = Clamp(request.Page, request.PageSize);
        // The list holds only roles this organization may assign, meaning its own roles plus the
        // shared CA_ roles.
        var query = AssignableRoles(organizationId).AsNoTracking();
        if (!string.IsNullOrWhiteSpace(request.SearchTerm))
        {
            var term = request.SearchTerm.Trim().ToLower();
            query = query.Where(r => r.RoleName.ToLower().Contains(term) || r.RoleCode.ToLower().Contains(term));
        }
        var total = await query.CountAsync();
        // The projection receives the organization id so that member counts include only this
        // organization's memberships.
        var items = await (request.SortDescending ? query.OrderByDescending(r => r.RoleName) : query.OrderBy(r => r.RoleName))
            .Skip((page - 1) * pageSize).Take(pageSize)
            .Select(RoleProjection(organizationId))
            .ToListAsync();
        return new PagedResult<RoleManagementDto>(items, total, page, pageSize);
    }

    public async Task<List<RoleManagementDto>> GetAllRolesAsync(Guid organizationId)
    {
        return await AssignableRoles(organizationId).AsNoTracking()
            .OrderBy(r => r.RoleName)
            .Select(RoleProjection(organizationId))
            .ToListAsync();
    }

    public async Task<List<PermissionDto>> GetAllPermissionsAsync()
    {
        // A missing name falls back to the code, and a missing category falls back to "General".
        return await _context.Permissions.AsNoTracking()
            .OrderBy(p => p.Category).ThenBy(p => p.Code)
            .Select(p => new PermissionDto(p.Id, p.Code, p.Name ?? p.Code, p.Category ?? "General"))
            .ToListAsync();
    }

    public async Task<List<Guid>> GetRolePermissionIdsAsync(Guid roleId)
    {
        // The role id is the only filter here; no organization is involved.
        return await _context.RolePermissions.AsNoTracking()
            .Where(rp => rp.RoleId == roleId)
            .Select(rp => rp.PermissionId)
            .ToListAsync();
    }

    /// <summary>
    /// Replaces the role's permissions with the given set.
    /// </summary>
    public async Task<bool> SaveRolePermissionsAsync(Guid roleId, List<Guid> permissionIds)
    {
        // The role is looked up by id alone, whatever organization it belongs to.
        var role = await _context.Roles.FirstOrDefaultAsync(r => r.Id == roleId);
        if (role == null) return false;

        var current = await _context.RolePermissions.Where(rp => rp.RoleId == roleId).ToListAsync();
        // Same replace pattern as skills. Example: current {P1, P2} and requested {P2, P3} removes
        // P1 and adds P3, provided P3 exists; ids that are unknown or repeated produce no extra
        // rows.
        _context.RolePermissions.RemoveRange(current.Where(rp => !permissionIds.Contains(rp.PermissionId)));
        var validIds = await _context.Permissions.Where(p => permissionIds.Contains(p.Id)).Select(p => p.Id).ToListAsync();
        foreach (var permissionId in validIds.Where(id => current.All(rp => rp.PermissionId != id)))
            _context.RolePermissions.Add(new RolePermission { RoleId = roleId, PermissionId = permissionId });
        return await SaveAsync();
    }

    // ── Hierarchy levels ───────────────────────────────────────────────────

    public async Task<PagedResult<HierarchyLevelDto>> GetHierarchyLevelsAsync(Guid organizationId, PagedRequest request)
    {
        var (page, pageSize) = Clamp(request.Page, request.PageSize);
        var query = _context.HierarchyLevels.AsNoTracking().Where(l => l.OrganizationId == organizationId);
        if (!string.IsNullOrWhiteSpace(request.SearchTerm))
        {
            var term = request.SearchTerm.Trim().ToLower();
            query = query.Where(l => l.Title.ToLower().Contains(term));
        }
        var total = await query.CountAsync();
        // Levels are ordered by RankOrder, the only sort key.
        var items = await (request.SortDescending ? query.OrderByDescending(l => l.RankOrder) : query.OrderBy(l => l.RankOrder))
            .Skip((page - 1) * pageSize).Take(pageSize)
            .Select(LevelProjection)
            .ToListAsync();
        return new PagedResult<HierarchyLevelDto>(items, total, page, pageSize);
    }

    public async Task<List<HierarchyLevelDto>> GetAllHierarchyLevelsAsync(Guid organizationId)
    {
        return await _context.HierarchyLevels.AsNoTracking()
            .Where(l => l.OrganizationId == organizationId)
            .OrderBy(l => l.RankOrder)
            .Select(LevelProjection)
            .ToListAsync();
    }

    public async Task<bool> SaveHierarchyLevelAsync(Guid organizationId, SaveHierarchyLevelRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Title)) return false;
        HierarchyLevel? level;
        if (request.Id is Guid id)
        {
            level = await _context.HierarchyLevels.FirstOrDefaultAsync(l => l.Id == id && l.OrganizationId == organizationId);
            if (level == null) return false;
        }
        else
        {
            level = new HierarchyLevel { OrganizationId = organizationId };
            _context.HierarchyLevels.Add(level);
        }
        level.Title = request.Title.Trim();
        // RankOrder is stored as given, with no range check in this method.
        level.RankOrder = request.RankOrder;
        level.CanApproveFilings = request.CanApproveFilings;
        level.CanSignDocuments = request.CanSignDocuments;
        return await SaveAsync();
    }

    // ── Skills ─────────────────────────────────────────────────────────────

    public async Task<PagedResult<SkillDto>> GetSkillsAsync(PagedRequest request)
    {
        var (page, pageSize) = Clamp(request.Page, request.PageSize);
        // Skills are shared across organizations, so there is no organization filter.
        var query = _context.Skills.AsNoTracking().AsQueryable();
        if (!string.IsNullOrWhiteSpace(request.SearchTerm))
        {
            var term = request.SearchTerm.Trim().ToLower();
            // The category is checked for null before it is lower-cased, because it is optional.
            query = query.Where(s => s.Name.ToLower().Contains(term) || s.Code.ToLower().Contains(term) ||
                                     (s.Category != null && s.Category.ToLower().Contains(term)));
        }
        var total = await query.CountAsync();
        var ordered = request.SortDescending
            ? query.OrderByDescending(s => s.Category).ThenByDescending(s => s.Name)
            : query.OrderBy(s => s.Category).ThenBy(s => s.Name);
        // The user count is a correlated count over all users' skills, not limited to one
        // organization.
        var items = await ordered
            .Skip((page - 1) * pageSize).Take(pageSize)
            .Select(s => new SkillDto(s.Id, s.Code, s.Name, s.Category ?? string.Empty, _context.UserSkills.Count(us => us.SkillId == s.Id)))
            .ToListAsync();
        return new PagedResult<SkillDto>(items, total, page, pageSize);
    }

    public async Task<List<SkillDto>> GetAllSkillsAsync()
    {
        return await _context.Skills.AsNoTracking()
            .OrderBy(s => s.Category).ThenBy(s => s.Name)
            .Select(s => new SkillDto(s.Id, s.Code, s.Name, s.Category ?? string.Empty, _context.UserSkills.Count(us => us.SkillId == s.Id)))
            .ToListAsync();
    }

    public async Task<bool> SaveSkillAsync(SaveSkillRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Code) || string.IsNullOrWhiteSpace(request.Name)) return false;
        Skill? skill;
        if (request.Id is Guid id)
        {
            // The skill is looked up by id alone, since skills have no organization.
            skill = await _context.Skills.FirstOrDefaultAsync(s => s.Id == id);
            if (skill == null) return false;
        }
        else
        {
            skill = new Skill();
            _context.Skills.Add(skill);
        }
        // The code is trimmed and upper-cased and the name trimmed. A blank category is stored as
        // null.
        skill.Code = request.Code.Trim().ToUpperInvariant();
        skill.Name = request.Name.Trim();
        skill.Category = string.IsNullOrWhiteSpace(request.Category) ? null : request.Category.Trim();
        return await SaveAsync();
    }

    // ── Helpers ────────────────────────────────────────────────────────────

    /// <summary>The firm's own roles plus the shared CA_* roles (CA_PARTNER, CA_STAFF).</summary>
    private IQueryable<Role> AssignableRoles(Guid organizationId) =>
        _context.Roles.Where(r => r.OrganizationId == organizationId ||
                                  (r.OrganizationId == null && r.RoleCode.StartsWith("CA_")));

    /// <summary>
    /// Counting distinct users means a user with two assignment rows in one department counts once.
    /// </summary>
    private static readonly System.Linq.Expressions.Expression<Func<Department, DepartmentDto>> DepartmentProjection =
        d => new DepartmentDto(d.Id, d.Name, d.Code, d.Description ?? string.Empty, d.IsActive,
                               d.DepartmentRoles.Select(r => r.UserId).Distinct().Count(), d.CreatedAt);

    /// <summary>
    /// Uses the same distinct-user count as departments, here per level.
    /// </summary>
    private static readonly System.Linq.Expressions.Expression<Func<HierarchyLevel, HierarchyLevelDto>> LevelProjection =
        l => new HierarchyLevelDto(l.Id, l.Title, l.RankOrder, l.CanApproveFilings, l.CanSignDocuments,
                                   l.DepartmentRoles.Select(r => r.UserId).Distinct().Count(), l.CreatedAt);

    /// <summary>
    /// A role with no organization is flagged as a system role. Member counts include only
    /// memberships in the given organization, and permissions are listed by code.
    /// </summary>
    private static System.Linq.Expressions.Expression<Func<Role, RoleManagementDto>> RoleProjection(Guid organizationId) =>
        r => new RoleManagementDto(r.Id, r.RoleCode, r.RoleName, r.Description ?? string.Empty, r.OrganizationId == null,
                                   r.MembershipRoles.Count(mr => mr.Membership.OrganizationId == organizationId),
                                   r.RolePermissions.Select(rp => rp.Permission.Code).ToList());

    /// <summary>
    /// Example: (0, 0) becomes (1, 1), and (4, 9999) becomes (4, 500).
    /// </summary>
    private static (int Page, int PageSize) Clamp(int page, int pageSize) =>
        (Math.Max(1, page), Math.Clamp(pageSize, 1, 500));

    /// <summary>
    /// Saves, or on a database refusal (a duplicate name, rank or code) drops the pending changes so
    /// they are not retried by the next save on this context, and reports false.
    /// </summary>
    private async Task<bool> SaveAsync()
    {
        try
        {
            await _context.SaveChangesAsync();
            return true;
        }
        catch (DbUpdateException)
        {
            // Clear detaches every tracked entity on this context, not only the ones that failed.
            // Exceptions other than DbUpdateException still propagate.
            _context.ChangeTracker.Clear();
            return false;
        }
    }

    private async Task<List<StaffMemberDto>> BuildStaffDtosAsync(Guid organizationId, List<OrganizationMembership> memberships)
    {
        // Four batched queries follow, each covering every member on the page, and their results
        // are then matched to members in memory.
        var userIds = memberships.Select(m => m.UserId).ToList();

        var assignments = await _context.UserDepartmentRoles.AsNoTracking()
            .Include(d => d.Department).Include(d => d.Role).Include(d => d.HierarchyLevel)
            .Where(d => d.OrganizationId == organizationId && userIds.Contains(d.UserId))
            .ToListAsync();

        // The inner join supplies the manager's name; a link whose manager user does not exist
        // produces no row.
        var managers = await _context.StaffReportingHierarchies.AsNoTracking()
            .Where(h => h.OrganizationId == organizationId && userIds.Contains(h.UserId))
            .Join(_context.Users, h => h.ManagerUserId, u => u.Id, (h, u) => new { h.UserId, h.ManagerUserId, u.FullName })
            .ToListAsync();

        // Skills are not scoped by organization, so a user's whole skill list is returned.
        var skills = await _context.UserSkills.AsNoTracking()
            .Where(us => userIds.Contains(us.UserId))
            .Join(_context.Skills, us => us.SkillId, s => s.Id, (us, s) => new { us.UserId, Dto = new StaffSkillDto(s.Id, s.Name, s.Code, us.ProficiencyLevel) })
            .ToListAsync();

        // Open tasks are those not COMPLETED or CANCELLED on jobs this organization controls,
        // counted per assigned user.
        var taskCounts = await _context.ComplianceTasks.AsNoTracking()
            .Where(t => t.AssignedUserId != null && userIds.Contains(t.AssignedUserId.Value) &&
                        t.Status != "COMPLETED" && t.Status != "CANCELLED" &&
                        t.Step.Job.ControllingOrganizationId == organizationId)
            .GroupBy(t => t.AssignedUserId!.Value)
            .Select(g => new { UserId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.UserId, x => x.Count);

        return memberships.Select(m =>
        {
            // If a user has several assignment rows in this organization, only the first one found
            // is used.
            var a = assignments.FirstOrDefault(d => d.UserId == m.UserId);
            // The first membership role is the fallback when there is no assignment.
            var membershipRole = m.MembershipRoles.FirstOrDefault()?.Role;
            var manager = managers.FirstOrDefault(h => h.UserId == m.UserId);
            // The role comes from the assignment first, then from the membership. Without a level,
            // rank is 0 and both flags are false, and a member with no open tasks gets 0 from
            // GetValueOrDefault.
            return new StaffMemberDto(
                m.UserId,
                m.Id,
                m.User.FullName,
                m.User.Email,
                m.User.PhoneNumber,
                a?.Department.Name,
                a?.DepartmentId,
                a?.Role.RoleName ?? membershipRole?.RoleName,
                a?.RoleId ?? membershipRole?.Id,
                a?.HierarchyLevel?.Title,
                a?.HierarchyLevel?.RankOrder ?? 0,
                a?.HierarchyLevel?.CanApproveFilings ?? false,
                a?.HierarchyLevel?.CanSignDocuments ?? false,
                manager?.FullName,
                manager?.ManagerUserId,
                m.IsActive,
                taskCounts.GetValueOrDefault(m.UserId),
                m.CreatedAt,
                skills.Where(s => s.UserId == m.UserId).Select(s => s.Dto).ToList());
        }).ToList();
    }
}
