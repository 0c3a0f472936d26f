/*
 * Holds the state of a staff directory page that answers at two routes. The fields fall into
 * groups for staff members, departments, roles, hierarchy levels and skills, and most groups pair
 * a paged result with flags for loading or showing an edit modal.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services;
using Npgsql;
using System.Text.Json;

namespace GARRORA.Components.Pages.Staff;

[Route("/staff")]
[Route("/ca/staff")]
public partial class StaffDirectory : ComponentBase
{


    /// <summary>
    /// Zero selects the first tab when the page first renders.
    /// </summary>
    private int _currentTabIndex = 0;


    private Guid? _selectedDeptFilter;
    private Guid? _selectedRoleFilter;
    /// <summary>
    /// Each paged result starts as an empty instance rather than null, so it can be read before any
    /// data arrives.
    /// </summary>
    private PagedResult<StaffMemberDto> _staffResult = new();


    private bool _showStaffModal;
    private Guid? _editingStaffUserId;
    private string? _staffPhone;
    private Guid? _staffDeptIdBacking;
    private Guid? _staffRoleIdBacking;
    private Guid? _staffLevelIdBacking;
    private Guid? _staffManagerIdBacking;
    
    /// <summary>
    /// Permissions have two modals: this one for a single staff member, and a separate one below
    /// for a whole role.
    /// </summary>
    private bool _showUserPermModal;
    private StaffMemberDto? _selectedStaffForPerm;
    private Guid? _userPermRoleId;


    private bool _isDeptLoading;
    private PagedResult<DepartmentDto> _deptResult = new();
    private bool _showDeptModal;
    private Guid? _editingDeptId;

    private string? _deptCode;
    private string? _deptDescription;

    private bool _isRoleLoading;
    private PagedResult<RoleManagementDto> _roleResult = new();
    
    private bool _showPermissionModal;
    private RoleManagementDto? _selectedRoleForPerms;

    private bool _isLevelLoading;
    private PagedResult<HierarchyLevelDto> _levelResult = new();
    private bool _showLevelModal;
    private Guid? _editingLevelId;
    private bool _levelCanApprove;
    private bool _levelCanSign;

    private bool _isSkillLoading;
    private PagedResult<SkillDto> _skillResult = new();
    private bool _showSkillModal;
    private Guid? _editingSkillId;
    private string? _skillCategory;
}
