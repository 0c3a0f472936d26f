/*
 * Positional record carries staff member save data; IsActive defaults true and SkillIds null.
 */
namespace GARRORA.DTOs;
public record SaveStaffMemberRequest(Guid? UserId, string FullName, string Email, string PhoneNumber, Guid DepartmentId, Guid RoleId, Guid LevelId, Guid? ReportingManagerUserId, bool IsActive = true, List<Guid>? SkillIds = null);
