/*
 * Code-behind for a five-tab Blazor staff administration page covering staff, departments, roles
 * with their permissions, hierarchy levels and skills. On first load it sends unauthenticated
 * users to /login and returns. Otherwise it fills the dropdown lists for the current organization
 * and loads the first staff page. Changing tabs stores the new index, and LoadActiveTabAsync then
 * runs that tab's loader. Each section follows the same steps: a Load method sets a loading flag,
 * queries IStaffService, shows failures in a Snackbar and clears the flag in finally; an Open
 * method fills the form fields from a DTO or from defaults and shows the modal; a Save method
 * builds a request from those fields, hides the modal and reloads on success. The organization id
 * is read from OrgContext on every call and becomes Guid.Empty when there is no current context.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using GARRORA.DTOs;
using GARRORA.Services.Organizations;
using GARRORA.Services.Staff;

namespace GARRORA.Components.Pages.Staff
{
    public partial class StaffDirectory : ComponentBase
    {
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private NavigationManager Nav { get; set; } = null!;
        [Inject] private IOrganizationContextService OrgContext { get; set; } = null!;
        [Inject] private IStaffService StaffService { get; set; } = null!;

        /// <summary>
        /// Starts as true so the staff list shows as loading until the first LoadStaffAsync, run
        /// from OnInitializedAsync, finishes.
        /// </summary>
        private bool _isStaffLoading = true;

        // Staff list filters & pagination
        private string _staffSearch = "";
        /// <summary>
        /// This 1-based page number goes straight into StaffListFilterDto, and
        /// ResetStaffFiltersAsync sets it back to 1.
        /// </summary>
        private int _staffPage = 1;
        private int _staffPageSize = 10;

        // Staff Edit Modal state
        private string _staffFullName = "";
        private string _staffEmail = "";
        /// <summary>
        /// Both the getter and the setter turn Guid.Empty into null, so bound selects and the Open
        /// methods never hold an empty Guid; for example, assigning Guid.Empty and reading the
        /// property back gives null. The role, level and manager properties below work the same
        /// way.
        /// </summary>
        private Guid? _staffDeptId
        {
            get => _staffDeptIdBacking is not null && _staffDeptIdBacking != Guid.Empty ? _staffDeptIdBacking : (Guid?)null;
            set => _staffDeptIdBacking = value is not null && value != Guid.Empty ? value : (Guid?)null;
        }

        private Guid? _staffRoleId
        {
            get => _staffRoleIdBacking is not null && _staffRoleIdBacking != Guid.Empty ? _staffRoleIdBacking : (Guid?)null;
            set => _staffRoleIdBacking = value is not null && value != Guid.Empty ? value : (Guid?)null;
        }

        private Guid? _staffLevelId
        {
            get => _staffLevelIdBacking is not null && _staffLevelIdBacking != Guid.Empty ? _staffLevelIdBacking : (Guid?)null;
            set => _staffLevelIdBacking = value is not null && value != Guid.Empty ? value : (Guid?)null;
        }

        /// <summary>
        /// Null here means no reporting manager, which matches the fallback text in GetManagerName.
        /// </summary>
        private Guid? _staffManagerId
        {
            get => _staffManagerIdBacking is not null && _staffManagerIdBacking != Guid.Empty ? _staffManagerIdBacking : (Guid?)null;
            set => _staffManagerIdBacking = value is not null && value != Guid.Empty ? value : (Guid?)null;
        }

        private bool _staffIsActive = true;

        /// <summary>
        /// Clears the editing id as well as hiding the modal, because IsSelectableManager compares
        /// candidates against _editingStaffUserId. StateHasChanged asks for a re-render so the
        /// modal goes away.
        /// </summary>
        private void CloseStaffModal()
        {
            _showStaffModal = false;
            _editingStaffUserId = null;
            StateHasChanged();
        }
        private void CloseDeptModal()
        {
            _showDeptModal = false;
            _editingDeptId = null;
            StateHasChanged();
        }
        private void ClosePermissionModal()
        {
            _showPermissionModal = false;
            _selectedRoleForPerms = null;
            StateHasChanged();
        }
        private void CloseLevelModal()
        {
            _showLevelModal = false;
            _editingLevelId = null;
            StateHasChanged();
        }
        private void CloseSkillModal()
        {
            _showSkillModal = false;
            _editingSkillId = null;
            StateHasChanged();
        }

        // Access permissions modal state
        private bool _userPermCompliance = true;
        private bool _userPermVault = true;
        private bool _userPermInvoicing = true;
        private bool _userPermClients = true;
        private bool _userPermReports = true;

        // Departments state
        private int _deptPage = 1;
        private int _deptPageSize = 10;
        private string _deptName = "";
        private bool _deptIsActive = true;

        // Roles state
        private HashSet<Guid> _selectedPermIds = new HashSet<Guid>();

        // Hierarchies state
        private string _levelTitle = "";
        /// <summary>
        /// Only a starting value: OpenAddLevelModal overwrites it with the next rank, and
        /// OpenEditLevelModal with the level's own rank.
        /// </summary>
        private int _levelRankOrder = 1;

        // Skills state
        private string _skillCode = "";
        private string _skillName = "";

        // Dropdown data lists
        private List<DepartmentDto> _departmentList = new();
        private List<RoleManagementDto> _roleList = new();
        private List<HierarchyLevelDto> _levelList = new();
        private List<SkillDto> _skillList = new();
        private List<PermissionDto> _allPermissions = new();

        /// <summary>
        /// The authentication check comes before any service call, and the return after NavigateTo
        /// stops the loads from running for a signed-out user. The four list fetches run one after
        /// another, before the staff page load.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            if (!OrgContext.IsAuthenticated) { Nav.NavigateTo("/login"); return; }
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

            _departmentList = await StaffService.GetAllActiveDepartmentsAsync(orgId);
            _roleList = await StaffService.GetAllRolesAsync(orgId);
            _levelList = await StaffService.GetAllHierarchyLevelsAsync(orgId);
            _allPermissions = await StaffService.GetAllPermissionsAsync();

            await LoadStaffAsync();
        }

        /// <summary>
        /// The index must be stored first, because LoadActiveTabAsync picks its loader from
        /// _currentTabIndex.
        /// </summary>
        private async Task OnTabChanged(int index)
        {
            _currentTabIndex = index;
            await LoadActiveTabAsync();
        }
        private async Task LoadActiveTabAsync()
        {
            // Any index outside 0 to 4 matches no case and loads nothing.
            switch (_currentTabIndex)
            {
                case 0: await LoadStaffAsync(); break;
                case 1: await LoadDepartmentsAsync(); break;
                case 2: await LoadRolesAsync(); break;
                case 3: await LoadHierarchyLevelsAsync(); break;
                case 4: await LoadSkillsAsync(); break;
            }
        }

        #region 1. Staff Directory Implementations

        /// <summary>
        /// Whitespace-only search text is sent as null so it doesn't filter results, and the sort
        /// key is fixed to "Name". If the call throws, the previous _staffResult stays on screen
        /// and only an error snackbar appears.
        /// </summary>
        private async Task LoadStaffAsync()
        {
            _isStaffLoading = true;
            try
            {
                var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
                var filter = new StaffListFilterDto(
                    _staffPage,
                    _staffPageSize,
                    string.IsNullOrWhiteSpace(_staffSearch) ? null : _staffSearch,
                    "Name",
                    false,
                    _selectedDeptFilter,
                    _selectedRoleFilter,
                    null);

                _staffResult = await StaffService.GetStaffMembersAsync(orgId, filter);
            }
            catch (Exception ex) { Snackbar.Add($"Error loading staff: {ex.Message}", Severity.Error); }
            finally { _isStaffLoading = false; }
        }

        /// <summary>
        /// The page goes back to 1 because the result set shrinks or grows once the filters are
        /// cleared.
        /// </summary>
        private async Task ResetStaffFiltersAsync()
        {
            _staffSearch = "";
            _selectedDeptFilter = null;
            _selectedRoleFilter = null;
            _staffPage = 1;
            await LoadStaffAsync();
        }

        /// <summary>
        /// Each default is the first list entry with a non-empty Id, or null when no such entry
        /// exists. The manager starts empty and the member starts active.
        /// </summary>
        private void OpenAddStaffModal()
        {
            _editingStaffUserId = null;
            _staffFullName = "";
            _staffEmail = "";
            _staffPhone = "";
            _staffDeptId = _departmentList.FirstOrDefault(d => d.Id != Guid.Empty)?.Id;
            _staffRoleId = _roleList.FirstOrDefault(r => r.Id != Guid.Empty)?.Id;
            _staffLevelId = _levelList.FirstOrDefault(l => l.Id != Guid.Empty)?.Id;
            _staffManagerId = null;
            _staffIsActive = true;
            _showStaffModal = true;
        }

        /// <summary>
        /// Department and role fall back to the first non-empty list entry when the staff member
        /// has none. The staff DTO carries a HierarchyRank rather than a level id, so the level is
        /// found by matching RankOrder: with HierarchyRank 3 the level whose RankOrder is 3 is
        /// chosen, and otherwise the first non-empty level.
        /// </summary>
        private void OpenEditStaffModal(StaffMemberDto staff)
        {
            _editingStaffUserId = staff.UserId;
            _staffFullName = staff.FullName;
            _staffEmail = staff.Email;
            _staffPhone = staff.PhoneNumber;
            _staffDeptId = staff.DepartmentId is not null && staff.DepartmentId != Guid.Empty ? staff.DepartmentId.Value : _departmentList.FirstOrDefault(d => d.Id != Guid.Empty)?.Id;
            _staffRoleId = staff.RoleId is not null && staff.RoleId != Guid.Empty ? staff.RoleId.Value : _roleList.FirstOrDefault(r => r.Id != Guid.Empty)?.Id;

            var matchingLevel = _levelList.FirstOrDefault(l => l.RankOrder == staff.HierarchyRank && l.Id != Guid.Empty);
            _staffLevelId = matchingLevel is not null ? matchingLevel.Id : _levelList.FirstOrDefault(l => l.Id != Guid.Empty)?.Id;

            _staffManagerId = staff.ReportingManagerUserId is not null && staff.ReportingManagerUserId != Guid.Empty ? staff.ReportingManagerUserId.Value : (Guid?)null;
            _staffIsActive = staff.IsActive;
            _showStaffModal = true;
        }

        // User Access granular permissions modal
        private void OpenUserPermissionsModal(StaffMemberDto staff)
        {
            // A null RoleId falls back to the first role in _roleList without the empty-Id check
            // used elsewhere, and gives null when the list is empty.
            _selectedStaffForPerm = staff;
            _userPermRoleId = staff.RoleId ?? _roleList.FirstOrDefault()?.Id;
            _showUserPermModal = true;
        }

        /// <summary>
        /// Builds a full SaveStaffMemberRequest from the selected DTO and changes only the role. A
        /// missing department is sent as Guid.Empty, and the level id is found by rank, giving
        /// Guid.Empty when no level matches. With no role id the service call is skipped, while the
        /// modal still closes and the staff list reloads.
        /// </summary>
        private async Task SaveUserPermissionsAsync()
        {
            if (_selectedStaffForPerm is null) return;

            try
            {
                var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

                if (_userPermRoleId.HasValue)
                {
                    var staffReq = new SaveStaffMemberRequest(
                        _selectedStaffForPerm.UserId,
                        _selectedStaffForPerm.FullName,
                        _selectedStaffForPerm.Email,
                        _selectedStaffForPerm.PhoneNumber,
                        _selectedStaffForPerm.DepartmentId ?? Guid.Empty,
                        _userPermRoleId.Value,
                        _levelList.FirstOrDefault(l => l.RankOrder == _selectedStaffForPerm.HierarchyRank)?.Id ?? Guid.Empty,
                        _selectedStaffForPerm.ReportingManagerUserId,
                        _selectedStaffForPerm.IsActive,
                        null);

                    await StaffService.SaveStaffMemberAsync(orgId, staffReq);
                }

                _showUserPermModal = false;
                Snackbar.Add($"Access permissions updated for {_selectedStaffForPerm.FullName}!", Severity.Success);
                await LoadStaffAsync();
            }
            catch (Exception ex) { Snackbar.Add($"Error updating access: {ex.Message}", Severity.Error); }
        }

        /// <summary>
        /// The name is looked up only in the currently loaded staff page, so a manager who isn't on
        /// that page shows the same fallback text as no manager.
        /// </summary>
        private string GetManagerName(Guid? id)
        {
            if (id is null || id == Guid.Empty) return "None (Direct to Senior Partner)";
            return _staffResult?.Items.FirstOrDefault(m => m.UserId == id.Value)?.FullName ?? "None (Direct to Senior Partner)";
        }

        /// <summary>
        /// Leaves out the member being edited, so no one can be picked as their own manager, and
        /// any empty id. When adding a member, _editingStaffUserId is null, so only empty ids are
        /// excluded.
        /// </summary>
        private bool IsSelectableManager(StaffMemberDto s)
        {
            return s.UserId != _editingStaffUserId && s.UserId != Guid.Empty;
        }

        #endregion

        #region 2. Departments Management

        /// <summary>
        /// Uses the department tab's own page and page size, with the search and sort arguments
        /// left null.
        /// </summary>
        private async Task LoadDepartmentsAsync()
        {
            _isDeptLoading = true;
            try
            {
                var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
                var request = new PagedRequest(_deptPage, _deptPageSize, null, null, false);
                _deptResult = await StaffService.GetDepartmentsAsync(orgId, request);
            }
            catch (Exception ex) { Snackbar.Add($"Error loading departments: {ex.Message}", Severity.Error); }
            finally { _isDeptLoading = false; }
        }

        private void OpenAddDepartmentModal()
        {
            _editingDeptId = null;
            _deptName = "";
            _deptCode = "";
            _deptDescription = "";
            _deptIsActive = true;
            _showDeptModal = true;
        }

        private void OpenEditDepartmentModal(DepartmentDto dept)
        {
            _editingDeptId = dept.Id;
            _deptName = dept.Name;
            _deptCode = dept.Code;
            _deptDescription = dept.Description;
            _deptIsActive = dept.IsActive;
            _showDeptModal = true;
        }

        /// <summary>
        /// The modal closes whatever the result. On success, both the active-department dropdown
        /// list and the paged table are reloaded, so the staff modal offers the saved department.
        /// When the service returns false, nothing is shown.
        /// </summary>
        private async Task SaveDepartmentAsync()
        {
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            var request = new SaveDepartmentRequest(_editingDeptId, _deptName, _deptCode, _deptDescription, _deptIsActive);
            var success = await StaffService.SaveDepartmentAsync(orgId, request);
            _showDeptModal = false;
            if (success)
            {
                Snackbar.Add("Department saved successfully!", Severity.Success);
                _departmentList = await StaffService.GetAllActiveDepartmentsAsync(orgId);
                await LoadDepartmentsAsync();
            }
        }

        #endregion

        #region 3. Roles & Permissions

        /// <summary>
        /// Always asks for the first page of 25 roles; no paging state is kept for this tab.
        /// </summary>
        private async Task LoadRolesAsync()
        {
            _isRoleLoading = true;
            try
            {
                var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
                var request = new PagedRequest(1, 25, null, null, false);
                _roleResult = await StaffService.GetRolesAsync(orgId, request);
            }
            catch (Exception ex) { Snackbar.Add($"Error loading roles: {ex.Message}", Severity.Error); }
            finally { _isRoleLoading = false; }
        }

        /// <summary>
        /// The role's assigned ids are copied into a new set before the modal opens, so toggling
        /// changes that set and not the service's data until SavePermissionsAsync runs. ToHashSet
        /// drops any duplicate ids.
        /// </summary>
        private async Task OpenPermissionModal(RoleManagementDto role)
        {
            _selectedRoleForPerms = role;
            var assignedIds = await StaffService.GetRolePermissionIdsAsync(role.Id);
            _selectedPermIds = assignedIds.ToHashSet();
            _showPermissionModal = true;
        }

        /// <summary>
        /// Both set operations can be repeated without effect: adding an id that is already there,
        /// or removing one that is absent, changes nothing.
        /// </summary>
        private void TogglePerm(Guid permId, bool enabled)
        {
            if (enabled) _selectedPermIds.Add(permId);
            else _selectedPermIds.Remove(permId);
        }

        /// <summary>
        /// Sends the whole current selection as a list, not just the changes, and reloads the roles
        /// table only when the service reports success.
        /// </summary>
        private async Task SavePermissionsAsync()
        {
            if (_selectedRoleForPerms is null) return;
            var success = await StaffService.SaveRolePermissionsAsync(_selectedRoleForPerms.Id, _selectedPermIds.ToList());
            _showPermissionModal = false;
            if (success)
            {
                Snackbar.Add("Role permissions updated successfully!", Severity.Success);
                await LoadRolesAsync();
            }
        }

        #endregion

        #region 4. Hierarchy Levels

        /// <summary>
        /// Always asks for the first 20 levels, with no paging state.
        /// </summary>
        private async Task LoadHierarchyLevelsAsync()
        {
            _isLevelLoading = true;
            try
            {
                var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
                var request = new PagedRequest(1, 20, null, null, false);
                _levelResult = await StaffService.GetHierarchyLevelsAsync(orgId, request);
            }
            catch (Exception ex) { Snackbar.Add($"Error loading hierarchy levels: {ex.Message}", Severity.Error); }
            finally { _isLevelLoading = false; }
        }

        private void OpenAddLevelModal()
        {
            _editingLevelId = null;
            _levelTitle = "";
            // The suggested rank is one more than the number of loaded levels: with 4 loaded it is
            // 5, and with no result yet it is 1. Only the loaded page is counted, which holds at
            // most 20.
            _levelRankOrder = (_levelResult?.Items.Count ?? 0) + 1;
            _levelCanApprove = false;
            _levelCanSign = false;
            _showLevelModal = true;
        }

        private void OpenEditLevelModal(HierarchyLevelDto level)
        {
            _editingLevelId = level.Id;
            _levelTitle = level.Title;
            _levelRankOrder = level.RankOrder;
            _levelCanApprove = level.CanApproveFilings;
            _levelCanSign = level.CanSignDocuments;
            _showLevelModal = true;
        }

        /// <summary>
        /// _levelList is fetched again as well as the table, because OpenEditStaffModal and
        /// SaveUserPermissionsAsync match levels by RankOrder against that list.
        /// </summary>
        private async Task SaveHierarchyLevelAsync()
        {
            var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            var request = new SaveHierarchyLevelRequest(_editingLevelId, _levelTitle, _levelRankOrder, _levelCanApprove, _levelCanSign);
            var success = await StaffService.SaveHierarchyLevelAsync(orgId, request);
            _showLevelModal = false;
            if (success)
            {
                Snackbar.Add("Hierarchy level saved successfully!", Severity.Success);
                _levelList = await StaffService.GetAllHierarchyLevelsAsync(orgId);
                await LoadHierarchyLevelsAsync();
            }
        }

        #endregion

        #region 5. Skills Matrix

        /// <summary>
        /// Unlike the other loaders, this one passes no organization id, so the skill list is the
        /// same for every organization.
        /// </summary>
        private async Task LoadSkillsAsync()
        {
            _isSkillLoading = true;
            try
            {
                var request = new PagedRequest(1, 25, null, null, false);
                _skillResult = await StaffService.GetSkillsAsync(request);
            }
            catch (Exception ex) { Snackbar.Add($"Error loading skills: {ex.Message}", Severity.Error); }
            finally { _isSkillLoading = false; }
        }

        private void OpenAddSkillModal()
        {
            _editingSkillId = null;
            _skillCode = "";
            _skillName = "";
            _skillCategory = "";
            _showSkillModal = true;
        }

        private void OpenEditSkillModal(SkillDto skill)
        {
            _editingSkillId = skill.Id;
            _skillCode = skill.Code;
            _skillName = skill.Name;
            _skillCategory = skill.Category;
            _showSkillModal = true;
        }

        /// <summary>
        /// Like the other Save methods, it closes the modal before checking the result and reloads
        /// the skills table only on success.
        /// </summary>
        private async Task SaveSkillAsync()
        {
            var request = new SaveSkillRequest(_editingSkillId, _skillCode, _skillName, _skillCategory);
            var success = await StaffService.SaveSkillAsync(request);
            _showSkillModal = false;
            if (success)
            {
                Snackbar.Add("Skill saved successfully!", Severity.Success);
                await LoadSkillsAsync();
            }
        }

        #endregion
    }
}
