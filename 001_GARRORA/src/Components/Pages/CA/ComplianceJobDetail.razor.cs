/*
 * Loads the job each time parameters are set, passing IsClientUser so the service can shape what a
 * client sees. For non-client users it also loads the staff who can be assigned tasks. Every
 * change goes through RunAsync, which sets _busy, shows any exception in a snackbar and then
 * reloads the job, success or failure. Dialog flags and form fields hold the input between opening
 * a dialog and submitting it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using MudBlazor;
using GARRORA.DTOs;
using GARRORA.Services;
using GARRORA.Services.Organizations;

namespace GARRORA.Components.Pages.CA;

/// <summary>
/// One filing job: its stages, tasks, evidence, comments and history, with stage approval and
/// adding stages, tasks, comments and evidence, all through IComplianceService.
/// </summary>
public partial class ComplianceJobDetail : ComponentBase
{
    [Parameter] public Guid Id { get; set; }

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IComplianceService ComplianceService { get; set; } = default!;

    /// <summary>
    /// 15 MiB, which is 15,728,640 bytes. A larger file makes the read fail with an exception,
    /// which RunAsync reports.
    /// </summary>
    private const long MaxEvidenceBytes = 15L * 1024 * 1024;
    private readonly DialogOptions _dialogOptions = new() { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Small, FullWidth = true };

    private bool _isLoading = true;
    private bool _busy;
    private ComplianceJobDetailDto? _job;
    private List<UserDto> _staff = new();

    private bool _showApproval, _approve;
    private ComplianceStepDetailDto? _approvalStep;
    private string? _approvalRemarks;

    private bool _showAddStep, _stepRequiresApproval;
    private string? _stepTitle;

    private bool _showAddTask;
    /// <summary>
    /// The stage the add-task form targets. LoadAsync sets it to the first stage only while it is
    /// still empty.
    /// </summary>
    private Guid _taskStepId;
    private string? _taskTitle, _taskDescription;
    private Guid? _taskAssigneeId;
    private DateTime? _taskDueDate;
    /// <summary>
    /// New tasks and comments start as internal unless the user picks another visibility.
    /// </summary>
    private string _taskVisibility = "INTERNAL_ONLY";

    private string? _commentBody;
    private string _commentVisibility = "INTERNAL_ONLY";

    /// <summary>
    /// Only CLIENT_ADMIN counts as a client here. The flag decides what the service returns and
    /// forces the visibility of client comments.
    /// </summary>
    private bool IsClientUser => OrgContext.HasRole("CLIENT_ADMIN");
    private Guid UserId => OrgContext.CurrentContext?.UserId ?? Guid.Empty;
    private Guid OrgId => OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

    /// <summary>
    /// Runs again whenever Id changes, so moving to another job reloads without recreating the
    /// component.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (!OrgContext.IsAuthenticated)
        {
            Nav.NavigateTo("/login");
            return;
        }
        await LoadAsync();
        // The staff list is loaded only for firm users, since only they assign tasks.
        if (!IsClientUser)
        {
            _staff = await ComplianceService.GetAssignableStaffAsync(OrgId);
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            _job = await ComplianceService.GetComplianceJobDetailAsync(Id, OrgId, IsClientUser);
            // A stage chosen earlier survives reloads after each action, because it is replaced
            // only while still empty.
            if (_job != null && _taskStepId == Guid.Empty)
            {
                _taskStepId = _job.Steps.FirstOrDefault()?.Id ?? Guid.Empty;
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading the filing job: {ex.Message}", Severity.Error);
        }
        finally
        {
            // The flag is never set back to true here, so reloads after actions keep the page on
            // screen instead of showing the loading state.
            _isLoading = false;
        }
    }

    private void OpenApproval(ComplianceStepDetailDto step, bool approve)
    {
        _approvalStep = step;
        _approve = approve;
        _approvalRemarks = null;
        _showApproval = true;
    }

    private async Task ProcessApprovalAsync()
    {
        if (_approvalStep == null) return;
        await RunAsync(async () =>
        {
            // Missing remarks are sent as an empty string.
            var ok = await ComplianceService.ProcessStepApprovalAsync(_approvalStep.Id, _approve, UserId, OrgId, _approvalRemarks ?? "");
            // A false result means the service declined the approval. It is shown as a warning and
            // the dialog still closes.
            Snackbar.Add(ok ? $"Stage {(_approve ? "approved" : "sent back")}." : "The stage could not be approved: you may lack the approval level it requires.", ok ? Severity.Success : Severity.Warning);
            _showApproval = false;
        });
    }

    private async Task AddStepAsync()
    {
        await RunAsync(async () =>
        {
            // Stage order is sent as 0.
            await ComplianceService.AddComplianceStepAsync(Id, OrgId, UserId, new CreateComplianceStepDto(_stepTitle!, 0, _stepRequiresApproval));
            Snackbar.Add($"Stage '{_stepTitle}' added.", Severity.Success);
            _stepTitle = null;
            _stepRequiresApproval = false;
            _showAddStep = false;
        });
    }

    private async Task AddTaskAsync()
    {
        await RunAsync(async () =>
        {
            // The task goes under _taskStepId, with its order sent as 0.
            await ComplianceService.AddComplianceTaskAsync(_taskStepId, OrgId, UserId,
                new CreateComplianceTaskDto(_taskTitle!, _taskDescription ?? "", 0, _taskDueDate, _taskVisibility, _taskAssigneeId));
            Snackbar.Add($"Task '{_taskTitle}' added.", Severity.Success);
            _taskTitle = _taskDescription = null;
            _taskAssigneeId = null;
            _taskDueDate = null;
            _showAddTask = false;
        });
    }

    private async Task AddCommentAsync()
    {
        await RunAsync(async () =>
        {
            // Client users always post CLIENT_VISIBLE comments, whatever visibility is selected in
            // the form.
            var ok = await ComplianceService.AddCommentAsync(Id, null, _commentBody!, IsClientUser ? "CLIENT_VISIBLE" : _commentVisibility, UserId, OrgId);
            Snackbar.Add(ok ? "Comment posted." : "The comment could not be posted.", ok ? Severity.Success : Severity.Warning);
            // The draft is cleared only when the post succeeded, so a rejected comment can be sent
            // again.
            if (ok) _commentBody = null;
        });
    }

    private async Task AttachEvidenceAsync(Guid taskId, IBrowserFile file)
    {
        await RunAsync(async () =>
        {
            // The whole file is buffered in memory, up to MaxEvidenceBytes, because the service
            // takes the content as a byte array.
            using var buffer = new MemoryStream();
            // The browser stream is closed before the copy is turned into an array.
            await using (var stream = file.OpenReadStream(MaxEvidenceBytes))
            {
                await stream.CopyToAsync(buffer);
            }
            var ok = await ComplianceService.AttachTaskEvidenceAsync(new AttachEvidenceRequest(taskId, file.Name, file.ContentType, buffer.ToArray()), UserId, OrgId);
            Snackbar.Add(ok ? $"Evidence '{file.Name}' attached." : "The evidence could not be attached.", ok ? Severity.Success : Severity.Warning);
        });
    }

    /// <summary>
    /// Runs one action with the busy flag set, reports an error in the snackbar and reloads the job.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        _busy = true;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _busy = false;
        }
        // Runs after finally, so the job is reloaded even when the action threw, and the page
        // shows whatever was saved.
        await LoadAsync();
    }
}
