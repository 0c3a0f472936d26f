/*
 * Renders a MudBlazor dialog where the user picks a client, compliance definition, financial year,
 * return period and due date, then creates a compliance job and closes with its id. On
 * initialization it loads clients, one page of up to 100 definitions, all financial years and all
 * periods. It preselects the first entry of each list, or the active year when one is flagged. It
 * narrows periods to the chosen year and checks for an existing job. Every select change re-runs
 * that duplicate check, and a year or period change also resets the due date to the period's
 * statutory cutoff. The UI is built by hand in BuildRenderTree rather than Razor markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services;
using GARRORA.Services.ComplianceCatalog;
using GARRORA.Services.Organizations;

namespace GARRORA.Components.Common;

public class CreateFilingJobDialog : ComponentBase
{
    private const string HeaderIconSvg = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g/><g><path d=\"M17,19.22H5V7h7V5H5C3.9,5,3,5.9,3,7v12c0,1.1,0.9,2,2,2h12c1.1,0,2-0.9,2-2v-7h-2V19.22z\"/><path d=\"M19,2h-2v3h-3c0.01,0.01,0,2,0,2h3v2.99c0.01,0.01,2,0,2,0V7h3V5h-3V2z\"/><rect height=\"2\" width=\"8\" x=\"7\" y=\"9\"/><polygon points=\"7,12 7,14 15,14 15,12 12,12\"/><rect height=\"2\" width=\"8\" x=\"7\" y=\"15\"/></g></g>";
    private const string CloseIconSvg = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";

    /// <summary>
    /// Cascaded dialog instance. Cancel and a successful SubmitAsync use it to end the dialog, and
    /// only the success path returns a result.
    /// </summary>
    [CascadingParameter] public IMudDialogInstance MudDialog { get; set; } = default!;
    /// <summary>
    /// Optional owning organization. When left as Guid.Empty, both loading and saving fall back to
    /// the organization in OrgContext, and to Guid.Empty if that context is missing too.
    /// </summary>
    [Parameter] public Guid ControllingOrgId { get; set; }

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private GarroraDbContext Db { get; set; } = default!;
    [Inject] private IComplianceCatalogService CatalogService { get; set; } = default!;
    [Inject] private IClientService ClientService { get; set; } = default!;
    [Inject] private IComplianceService ComplianceService { get; set; } = default!;

    /// <summary>
    /// Assigned by the component reference capture in RenderDialogContent once the form first
    /// renders. It stays null while the loading spinner is shown, which is why the submit button is
    /// disabled during loading.
    /// </summary>
    private MudForm _form = null!;
    private bool _isValid;
    private bool _isSaving;
    /// <summary>
    /// Starts true so the first render, which happens before OnInitializedAsync finishes its
    /// awaits, shows the spinner instead of empty selects.
    /// </summary>
    private bool _isLoadingInitialData = true;

    private List<ClientSummaryDto> _clients = new();
    private List<ComplianceDefinitionListItemDto> _definitions = new();
    private List<FinancialYear> _financialYears = new();
    /// <summary>
    /// Every period, kept so OnPeriodChanged can look up a selection regardless of the current
    /// filter. _filteredPeriods is the subset actually offered in the period select.
    /// </summary>
    private List<CompliancePeriod> _allPeriods = new();
    private List<CompliancePeriod> _filteredPeriods = new();

    private Guid _selectedClientId;
    private Guid _selectedDefinitionId;
    private Guid _selectedFyId;
    private Guid _selectedPeriodId;
    /// <summary>
    /// Default of today plus 15 days in UTC, so opening on day 1 gives day 16. FilterPeriods
    /// overwrites it whenever any period exists, so the default survives only when no periods were
    /// loaded.
    /// </summary>
    private DateTime? _dueDate = DateTime.UtcNow.AddDays(15);

    /// <summary>
    /// Set only by CheckDuplicateJobAsync. It shows the warning alert and disables the submit
    /// button.
    /// </summary>
    private bool _isJobAlreadyScheduled;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The dialog is built directly from three RenderFragment methods for title, content and
        // actions. Each fragment gets its own builder, so each restarts its sequence numbers at 0.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "Options", new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true });
        builder.AddAttribute(2, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddAttribute(3, "DialogContent", (RenderFragment)RenderDialogContent);
        builder.AddAttribute(4, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center justify-space-between w-100");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex align-center gap-2");

        builder.OpenComponent<MudIcon>(4);
        builder.AddComponentParameter(5, "Icon", HeaderIconSvg);
        builder.AddComponentParameter(6, "Color", Color.Primary);
        builder.CloseComponent();

        builder.OpenComponent<MudText>(7);
        builder.AddComponentParameter(8, "Typo", Typo.h6);
        builder.AddComponentParameter(9, "Class", "font-weight-bold");
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Schedule New Statutory Filing Job")));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenComponent<MudIconButton>(11);
        builder.AddComponentParameter(12, "Icon", CloseIconSvg);
        builder.AddComponentParameter(13, "Size", Size.Small);
        builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(15, "aria-label", "Close");
        // Closing is blocked during a save so the dialog cannot be cancelled while
        // CreateComplianceJobAsync is still running.
        builder.AddComponentParameter(16, "Disabled", _isSaving);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderDialogContent(RenderTreeBuilder builder)
    {
        // The loading branch uses sequences 0–10 and the form branch 20–24. Because the ranges
        // never overlap, the diff treats the spinner and the form as different content when
        // loading ends.
        if (_isLoadingInitialData)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-column align-center justify-center pa-8");

            builder.OpenComponent<MudProgressCircular>(2);
            builder.AddComponentParameter(3, "Indeterminate", true);
            builder.AddComponentParameter(4, "Color", Color.Primary);
            builder.AddComponentParameter(5, "Size", Size.Medium);
            builder.AddComponentParameter(6, "Class", "mb-2");
            builder.CloseComponent();

            builder.OpenComponent<MudText>(7);
            builder.AddComponentParameter(8, "Typo", Typo.body2);
            builder.AddComponentParameter(9, "Color", Color.Secondary);
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Loading clients, statutory definitions & periods...")));
            builder.CloseComponent();

            builder.CloseElement();
            return;
        }

        builder.OpenComponent<MudForm>(20);
        // Two-way binding: MudForm pushes its validity into _isValid through IsValidChanged.
        // SubmitAsync still calls Validate itself before trusting it.
        builder.AddComponentParameter(21, "IsValid", _isValid);
        builder.AddComponentParameter(22, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => _isValid = value));
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(formBuilder =>
        {
            formBuilder.OpenComponent<MudGrid>(0);
            formBuilder.AddComponentParameter(1, "Spacing", 2);
            formBuilder.AddAttribute(2, "ChildContent", (RenderFragment)RenderFormFields);
            formBuilder.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(24, reference => _form = (MudForm)reference);
        builder.CloseComponent();
    }

    private void RenderFormFields(RenderTreeBuilder builder)
    {
        // Each grid item claims a block of 10 sequence numbers (0, 10, 20, …) because
        // RenderGridItem uses sequence through sequence+3 on the shared builder.
        RenderGridItem(builder, 0, 6, item => RenderGuidSelect(item, "Client Organization", "Client selection is required",
            _selectedClientId, value => _selectedClientId = value, OnClientChanged, ClientToString,
            _clients, c => c.Id, c => $"{c.TradeName ?? c.LegalName} ({c.PanNumber})"));

        RenderGridItem(builder, 10, 6, item => RenderGuidSelect(item, "Statutory Compliance / Act", "Compliance definition is required",
            _selectedDefinitionId, value => _selectedDefinitionId = value, OnDefinitionChanged, DefinitionToString,
            _definitions, d => d.Id, d => $"{d.Code} — {d.Title}"));

        RenderGridItem(builder, 20, 6, item => RenderGuidSelect(item, "Financial Year", null,
            _selectedFyId, value => _selectedFyId = value, OnFinancialYearChanged, FyToString,
            _financialYears, fy => fy.Id, fy => fy.DisplayName));

        RenderGridItem(builder, 30, 6, item => RenderGuidSelect(item, "Statutory Return Period", null,
            _selectedPeriodId, value => _selectedPeriodId = value, OnPeriodChanged, PeriodToString,
            _filteredPeriods, p => p.Id, p => $"{p.PeriodName} ({p.PeriodCode})"));

        // The date picker only writes _dueDate. It triggers no duplicate check because the due
        // date is not part of the client/definition/period key.
        RenderGridItem(builder, 40, 6, item =>
        {
            item.OpenComponent<MudDatePicker>(0);
            item.AddComponentParameter(1, "Label", "Statutory Due Date");
            item.AddComponentParameter(2, "Editable", true);
            item.AddComponentParameter(3, "Margin", Margin.Dense);
            item.AddComponentParameter(4, "Variant", Variant.Outlined);
            item.AddComponentParameter(5, "Required", true);
            item.AddComponentParameter(6, "DateFormat", "dd/MM/yyyy");
            item.AddComponentParameter(7, "Date", _dueDate);
            item.AddComponentParameter(8, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => _dueDate = value));
            item.CloseComponent();
        });

        // The warning item is rendered only when a matching job exists. Its fixed sequence 50
        // keeps the following info alert at 60 stable whether or not the warning appears.
        if (_isJobAlreadyScheduled)
        {
            RenderGridItem(builder, 50, null, item =>
            {
                item.OpenComponent<MudAlert>(0);
                item.AddComponentParameter(1, "Severity", Severity.Warning);
                item.AddComponentParameter(2, "Dense", true);
                item.AddComponentParameter(3, "Class", "mt-1");
                item.AddAttribute(4, "ChildContent", (RenderFragment)(alert => alert.AddMarkupContent(0,
                    "A statutory filing job for this client and return period is <strong>already scheduled</strong>. Please select another return period or review the existing job.")));
                item.CloseComponent();
            });
        }

        RenderGridItem(builder, 60, null, item =>
        {
            item.OpenComponent<MudAlert>(0);
            item.AddComponentParameter(1, "Severity", Severity.Info);
            item.AddComponentParameter(2, "Variant", Variant.Outlined);
            item.AddComponentParameter(3, "Class", "mt-2 py-1");
            item.AddAttribute(4, "ChildContent", (RenderFragment)(alert => alert.AddMarkupContent(0,
                "<strong>Multi-Stage Workflow:</strong> The job will automatically initialize statutory stages (Document Collection &rarr; Reconciliation &rarr; Partner Sign-off). You can add custom stages and assign tasks to different staff members immediately or in the Job Details view.")));
            item.CloseComponent();
        });
    }

    private static void RenderGridItem(RenderTreeBuilder builder, int sequence, int? sm, RenderFragment content)
    {
        // Every item is full width (12 columns) on extra-small screens. With sm = 6, two items
        // share a row from small screens up, and a null sm keeps the alerts full width at every
        // size.
        builder.OpenComponent<MudItem>(sequence);
        builder.AddComponentParameter(sequence + 1, "xs", 12);
        if (sm.HasValue)
        {
            // Sequence+2 is skipped when sm is null. Sequence+3 stays the same for ChildContent,
            // so frames keep matching across renders.
            builder.AddComponentParameter(sequence + 2, "sm", sm.Value);
        }
        builder.AddAttribute(sequence + 3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Generic select over Guid ids. Value/ValueChanged keep the backing field in sync through
    /// setValue, while SelectedValuesChanged runs onChanged. The change handlers read those fields,
    /// so they depend on setValue having already stored the new id.
    /// </summary>
    private void RenderGuidSelect<TItem>(RenderTreeBuilder builder, string label, string? requiredError,
        Guid value, Action<Guid> setValue, Func<Task> onChanged, Func<Guid, string> toStringFunc,
        IEnumerable<TItem> items, Func<TItem, Guid> idOf, Func<TItem, string> textOf)
    {
        builder.OpenComponent<MudSelect<Guid>>(0);
        builder.AddComponentParameter(1, "SelectedValuesChanged", EventCallback.Factory.Create<IEnumerable<Guid>>(this, onChanged));
        // ToStringFunc turns the selected id into the closed-select text. Guid.Empty or an id
        // missing from the list shows the placeholder instead.
        builder.AddComponentParameter(2, "ToStringFunc", toStringFunc);
        builder.AddComponentParameter(3, "Label", label);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Margin", Margin.Dense);
        builder.AddComponentParameter(6, "Required", true);
        if (requiredError is not null)
        {
            builder.AddComponentParameter(7, "RequiredError", requiredError);
        }
        builder.AddComponentParameter(8, "Value", value);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<Guid>(this, setValue));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(options =>
        {
            // Items are enumerated at render time. When FilterPeriods replaces _filteredPeriods,
            // the next render shows the new options without any extra wiring.
            foreach (var entry in items)
            {
                options.OpenComponent<MudSelectItem<Guid>>(0);
                options.AddComponentParameter(1, "Value", idOf(entry));
                options.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, textOf(entry))));
                options.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(2, "Variant", Variant.Text);
        builder.AddComponentParameter(3, "Color", Color.Secondary);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Cancel")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(5);
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
        builder.AddComponentParameter(7, "Variant", Variant.Filled);
        builder.AddComponentParameter(8, "Color", Color.Primary);
        // Submission is blocked while loading or saving and while a job with the same client,
        // definition and period already exists; SubmitAsync validates the form (MudForm reports a
        // form with required fields invalid until one is touched, even when all are preselected).
        builder.AddComponentParameter(9, "Disabled", _isSaving || _isLoadingInitialData || _isJobAlreadyScheduled);
        builder.AddComponentParameter(10, "Class", "font-weight-bold");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
        {
            // While saving, the button shows a small spinner with "Scheduling..." and returns
            // early. The normal label uses a separate sequence (5) so the two states never share
            // frames.
            if (_isSaving)
            {
                content.OpenComponent<MudProgressCircular>(0);
                content.AddComponentParameter(1, "Class", "ms-n1");
                content.AddComponentParameter(2, "Size", Size.Small);
                content.AddComponentParameter(3, "Indeterminate", true);
                content.CloseComponent();
                content.AddMarkupContent(4, "<span class=\"ms-2\">Scheduling...</span>");
                return;
            }
            content.AddMarkupContent(5, "<span>Schedule Filing Job</span>");
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        _isLoadingInitialData = true;
        try
        {
            // The same fallback is repeated in SubmitAsync: the parameter wins, then the current
            // context, then Guid.Empty.
            var orgId = ControllingOrgId != Guid.Empty ? ControllingOrgId : OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;

            // 1. Load clients mapped to this organization
            _clients = await ClientService.GetClientsAsync(controllingOrgId: orgId);
            if (_clients.Any())
            {
                // Preselects the first client, so an empty client list leaves _selectedClientId at
                // Guid.Empty. That blocks the duplicate check and fails the empty-id guard in
                // SubmitAsync.
                _selectedClientId = _clients.First().Id;
            }

            // 2. Load compliance definitions
            var (list, _) = await CatalogService.GetDefinitionsAsync(new ComplianceCatalogFilterDto(
                Search: null, CategoryId: null, JurisdictionState: null,
                IsActive: null, IsStatutory: null, Page: 1, PageSize: 100));
            _definitions = list;
            if (_definitions.Any())
            {
                _selectedDefinitionId = _definitions.First().Id;
            }

            // 3. Load financial years and compliance periods
            _financialYears = await Db.FinancialYears
                .AsNoTracking()
                .OrderByDescending(fy => fy.StartDate)
                .ToListAsync();

            if (_financialYears.Any())
            {
                // Years are ordered newest start date first. The first year flagged active is
                // preferred; otherwise the newest year is used.
                var defaultFy = _financialYears.FirstOrDefault(fy => fy.IsActive) ?? _financialYears.First();
                _selectedFyId = defaultFy.Id;
            }

            _allPeriods = await Db.CompliancePeriods
                .AsNoTracking()
                .OrderByDescending(p => p.StartDate)
                .ToListAsync();

            // FilterPeriods must run before the duplicate check because it sets _selectedPeriodId,
            // which the check needs to be non-empty.
            FilterPeriods();
            await CheckDuplicateJobAsync();
        }
        catch (Exception ex)
        {
            // On any load failure the error is shown and the finally block still ends loading. The
            // form then renders with whatever lists were filled before the exception.
            Snackbar.Add($"Error loading options: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isLoadingInitialData = false;
        }
    }

    private async Task OnClientChanged()
    {
        await CheckDuplicateJobAsync();
    }

    private async Task OnFinancialYearChanged()
    {
        // A year change rebuilds the period list and auto-selects its first period. The check
        // therefore runs against the new period, not the one chosen before.
        FilterPeriods();
        await CheckDuplicateJobAsync();
    }

    private async Task OnDefinitionChanged()
    {
        await CheckDuplicateJobAsync();
    }

    private async Task OnPeriodChanged()
    {
        // Looks up in _allPeriods rather than _filteredPeriods. The due date is replaced only when
        // the id matches a loaded period, so an unmatched id keeps the current date.
        var period = _allPeriods.FirstOrDefault(p => p.Id == _selectedPeriodId);
        if (period is not null)
        {
            _dueDate = period.StatutoryCutoffDate;
        }
        await CheckDuplicateJobAsync();
    }

    private void FilterPeriods()
    {
        // Keeps the periods of the selected year. If none match, it falls back to the first 12 of
        // all periods. Since _allPeriods is ordered by StartDate descending, those are the 12 most
        // recent: with 30 periods and none in the year, 12 are offered.
        _filteredPeriods = _allPeriods.Where(p => p.FinancialYearId == _selectedFyId).ToList();
        if (!_filteredPeriods.Any())
        {
            _filteredPeriods = _allPeriods.Take(12).ToList();
        }

        // Always reselects the first offered period and takes its statutory cutoff as the due
        // date. This discards any period or date the user had picked before the year changed.
        if (_filteredPeriods.Any())
        {
            _selectedPeriodId = _filteredPeriods.First().Id;
            _dueDate = _filteredPeriods.First().StatutoryCutoffDate;
        }
    }

    private async Task CheckDuplicateJobAsync()
    {
        // A query runs only when client, definition and period are all chosen; otherwise the flag
        // is cleared. The financial year is not part of the key.
        if (_selectedClientId != Guid.Empty && _selectedDefinitionId != Guid.Empty && _selectedPeriodId != Guid.Empty)
        {
            // The selected client id is matched against the job's OwningOrganizationId.
            var exists = await Db.ComplianceJobs
                .AsNoTracking()
                .AnyAsync(j => j.OwningOrganizationId == _selectedClientId
                            && j.ComplianceDefinitionId == _selectedDefinitionId
                            && j.PeriodId == _selectedPeriodId);
            _isJobAlreadyScheduled = exists;
        }
        else
        {
            _isJobAlreadyScheduled = false;
        }
        // Requests a re-render so the warning alert and the submit button's disabled state reflect
        // the result.
        StateHasChanged();
    }

    private string ClientToString(Guid id)
    {
        // Builds the same "trade name or legal name (PAN)" text used for the option items, so the
        // closed select matches the list.
        var client = _clients.FirstOrDefault(x => x.Id == id);
        return client is not null ? $"{client.TradeName ?? client.LegalName} ({client.PanNumber})" : "Select Client Organization";
    }

    private string DefinitionToString(Guid id)
    {
        var def = _definitions.FirstOrDefault(x => x.Id == id);
        return def is not null ? $"{def.Code} — {def.Title}" : "Select Compliance Definition";
    }

    private string FyToString(Guid id)
    {
        var fy = _financialYears.FirstOrDefault(x => x.Id == id);
        return fy is not null ? fy.DisplayName : "Select Financial Year";
    }

    private string PeriodToString(Guid id)
    {
        // Searches only the filtered list, so a period outside the current year's filter displays
        // as the placeholder.
        var period = _filteredPeriods.FirstOrDefault(x => x.Id == id);
        return period is not null ? $"{period.PeriodName} ({period.PeriodCode})" : "Select Return Period";
    }

    private void Cancel()
    {
        MudDialog.Cancel();
    }

    private async Task SubmitAsync()
    {
        // Forces validation of every required field first. MudForm's stored validity can be stale
        // until fields are touched.
        await _form.Validate();
        if (!_form.IsValid)
        {
            return;
        }

        // Separate guard for ids still at Guid.Empty, for example when a list loaded empty. The
        // form check alone is not relied on here.
        if (_selectedClientId == Guid.Empty || _selectedDefinitionId == Guid.Empty
            || _selectedFyId == Guid.Empty || _selectedPeriodId == Guid.Empty)
        {
            Snackbar.Add("Please complete all required fields.", Severity.Warning);
            return;
        }

        // Setting _isSaving disables both action buttons and the close icon. The finally block
        // clears it on success and on failure.
        _isSaving = true;
        try
        {
            var orgId = ControllingOrgId != Guid.Empty ? ControllingOrgId : OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
            // A missing context yields Guid.Empty as the user id, which is passed through to
            // CreateComplianceJobAsync unchanged.
            var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;

            // TemplateVersionId and Steps are passed as null. A cleared date picker falls back to
            // 15 days from now in UTC.
            var dto = new CreateComplianceJobDto(
                ClientOrganizationId: _selectedClientId,
                ComplianceDefinitionId: _selectedDefinitionId,
                TemplateVersionId: null,
                FinancialYearId: _selectedFyId,
                PeriodId: _selectedPeriodId,
                DueDate: _dueDate ?? DateTime.UtcNow.AddDays(15),
                Steps: null);

            var jobId = await ComplianceService.CreateComplianceJobAsync(orgId, userId, dto);

            Snackbar.Add("Statutory filing job scheduled successfully!", Severity.Success);
            // Closes with DialogResult.Ok carrying the new job id, so the caller that opened the
            // dialog can act on the created job.
            MudDialog.Close(DialogResult.Ok(jobId));
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open with all selections intact, so the user can retry.
            Snackbar.Add($"Failed to schedule job: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isSaving = false;
        }
    }
}
