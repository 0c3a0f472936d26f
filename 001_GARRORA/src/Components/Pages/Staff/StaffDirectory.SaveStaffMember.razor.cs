using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

using GARRORA.Data;
using GARRORA.DTOs;

using System.Security.Claims;

namespace GARRORA.Components.Pages.Staff;

public partial class StaffDirectory : ComponentBase
{
    /// <summary>
    /// Builds and saves one staff record for the current organization. The modal closes and the
    /// list reloads only on success; a failed save shows an error and keeps the modal open.
    /// </summary>
    private async Task SaveStaffMemberAsync()
    {
        // With no current context the save goes out under Guid.Empty.
        Guid orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

        // Ensure robust Guids for IDs
        var resolvedDeptId = (_staffDeptId.HasValue && _staffDeptId.Value != Guid.Empty)
            ? _staffDeptId.Value : _departmentList.FirstOrDefault(d => d.Id != Guid.Empty)?.Id ?? Guid.NewGuid();

        // Same fallback as the department: a set, non-empty choice wins, else the first non-empty
        // option, else a fresh Guid that matches no listed option.
        var resolvedRoleId = (_staffRoleId.HasValue && _staffRoleId.Value != Guid.Empty)
            ? _staffRoleId.Value : _roleList.FirstOrDefault(r => r.Id != Guid.Empty)?.Id ?? Guid.NewGuid();

        var resolvedHierId = (_staffLevelId.HasValue && _staffLevelId.Value != Guid.Empty)
            ? _staffLevelId.Value : _levelList.FirstOrDefault(l => l.Id != Guid.Empty)?.Id ?? Guid.NewGuid();

        var request = new SaveStaffMemberRequest(
            _editingStaffUserId,
            _staffFullName,
            _staffEmail,
            _staffPhone,
            resolvedDeptId,
            resolvedRoleId,
            resolvedHierId,
            _staffManagerId,
            _staffIsActive
        );

        bool success = await StaffService.SaveStaffMemberAsync(orgId, request);
        // On failure the modal stays open so the entered data is kept.
        if (!success)
        {
            Snackbar.Add("The professional record could not be saved.", Severity.Error);
            return;
        }
        _showStaffModal = false;
        Snackbar.Add("Professional record saved successfully!", Severity.Success);
        await LoadStaffAsync();
    }
}
