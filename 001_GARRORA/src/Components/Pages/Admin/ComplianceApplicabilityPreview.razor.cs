/*
 * Renders an admin page where a user picks a client and a financial year, asks the catalog service
 * which statutory compliance definitions apply, shows a summary and a per-definition results
 * table, and sends a chosen subset back to the service to create jobs. The whole UI is built by
 * hand in BuildRenderTree, which hands off to the selection-grid, summary, results, header and row
 * helpers, with AddText and AddChip producing the repeated MudText and MudChip pieces.
 * OnInitializedAsync fills the dropdown lists once, RunEvaluationAsync replaces _evaluationSummary
 * and seeds the selection set, the checkbox handlers edit that set, and
 * BatchGenerateComplianceJobsAsync posts it and then reruns the evaluation. All of these share the
 * component's private fields. Each event callback is created with this component as receiver, so
 * the page redraws after the handler runs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using GARRORA.Components.Common;
using GARRORA.DTOs;
using GARRORA.Services.ComplianceCatalog;
using GARRORA.Services.Organizations;

namespace GARRORA.Components.Pages.Admin;

/// <summary>
/// The markup is written with RenderTreeBuilder rather than Razor, so every sequence number passed
/// to an Open or Add call must stay a fixed literal tied to its place in the code, letting the diff
/// match frames between renders. Numbers restart at 0 inside each nested RenderFragment lambda
/// because each lambda gets its own builder.
/// </summary>
[Route("/admin/compliance/preview")]
public class ComplianceApplicabilityPreviewPage : ComponentBase
{
    /// <summary>
    /// SVG path markup passed as strings to MudBlazor Icon and StartIcon parameters; each constant
    /// holds complete path elements.
    /// </summary>
    private const string AssessmentIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zM9 17H7v-7h2v7zm4 0h-2V7h2v10zm4 0h-2v-4h2v4z\"/>";
    private const string ArrowBackIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";
    private const string PlayArrowIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>";
    private const string LibraryAddCheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 2H8c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm-7.53 12L9 10.5l1.4-1.41 2.07 2.08L17.6 6 19 7.41 12.47 14zM4 6H2v14c0 1.1.9 2 2 2h14v-2H4V6z\"/>";
    private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";
    private const string CloseIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";
    /// <summary>
    /// Inline style shared by all three cards so their border colors match.
    /// </summary>
    private const string BorderStyle = "border-color: #E2E8F0;";

    /// <summary>
    /// The framework fills injected properties before OnInitializedAsync runs, which is why null!
    /// is enough to satisfy nullable checks here.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = null!;
    [Inject] private IComplianceCatalogService CatalogService { get; set; } = null!;

    /// <summary>
    /// True while an evaluation request is in flight; it hides the result cards behind a spinner
    /// and disables the Run Evaluation button.
    /// </summary>
    private bool _isLoading;
    
    private List<ClientLookupItemDto> _clients = new();
    private List<FinancialYearDto> _financialYears = new();
    
    /// <summary>
    /// Bound to the two dropdowns; both must be non-null before RunEvaluationAsync will call the
    /// service.
    /// </summary>
    private Guid? _selectedClientId;
    private Guid? _selectedFyId;
    
    /// <summary>
    /// Latest evaluation result; it is null until the first successful run, and while it is null no
    /// summary or results card is drawn.
    /// </summary>
    private ApplicabilityEvaluationSummaryDto? _evaluationSummary;
    
    /// <summary>
    /// Definition ids to send to BatchGenerateJobsAsync; being a set, checking the same row twice
    /// cannot add a duplicate id.
    /// </summary>
    private HashSet<Guid> _selectedDefinitionsToGenerate = new();
    /// <summary>
    /// Bound to the header checkbox; the selection handlers recompute it rather than deriving it at
    /// render time.
    /// </summary>
    private bool _selectAll = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The page title is emitted before the role check, so denied users see it too.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Deterministic Applicability Engine Preview & Generator | GARRORA Admin")));
        builder.CloseComponent();

        // A user holding neither role gets only the title and an error alert; the return stops
        // every later frame from being built.
        if (!OrgContext.HasRole("PLATFORM_ADMIN") && !OrgContext.HasRole("CA_PARTNER"))
        {
            builder.OpenComponent<MudAlert>(2);
            builder.AddComponentParameter(3, "Severity", Severity.Error);
            builder.AddComponentParameter(4, "Class", "my-8");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Access Denied. You do not have permissions to access the Compliance Applicability Engine.")));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageHeader>(6);
        builder.AddComponentParameter(7, "Title", "Compliance Applicability Evaluation & Job Generation Preview");
        builder.AddComponentParameter(8, "Subtitle", "Deterministic factual matching of corporate profile attributes against statutory rules with full reasoning and batch job generator.");
        builder.AddComponentParameter(9, "Icon", AssessmentIcon);
        builder.AddComponentParameter(10, "BadgeText", "RULE EVALUATION ENGINE");
        builder.AddAttribute(11, "ActionContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(0);
            b.AddComponentParameter(1, "Variant", Variant.Outlined);
            b.AddComponentParameter(2, "Color", Color.Secondary);
            b.AddComponentParameter(3, "StartIcon", ArrowBackIcon);
            b.AddComponentParameter(4, "Href", "/admin/compliance");
            b.AddComponentParameter(5, "Size", Size.Small);
            b.AddAttribute(6, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Back to Catalog")));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudCard>(12);
        builder.AddComponentParameter(13, "Elevation", 1);
        builder.AddComponentParameter(14, "Class", "mb-4 pa-4 rounded-lg border border-solid");
        builder.AddComponentParameter(15, "Style", BorderStyle);
        // The selection grid comes before the loading check, so the dropdowns stay visible while
        // an evaluation runs.
        builder.AddAttribute(16, "ChildContent", (RenderFragment)RenderSelectionGrid);
        builder.CloseComponent();

        // This early return hides any earlier results while loading. The spinner shows because
        // ComponentBase renders once when an async handler first yields, before its task finishes.
        if (_isLoading)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "d-flex justify-center my-12");
            builder.OpenComponent<MudProgressCircular>(19);
            builder.AddComponentParameter(20, "Color", Color.Primary);
            builder.AddComponentParameter(21, "Indeterminate", true);
            builder.AddComponentParameter(22, "Size", Size.Large);
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        if (_evaluationSummary != null)
        {
            // Copying to a local gives the lambdas a non-null value to capture, instead of
            // rereading the field when the child content is rendered later.
            var summary = _evaluationSummary;

            builder.OpenComponent<MudCard>(23);
            builder.AddComponentParameter(24, "Elevation", 1);
            builder.AddComponentParameter(25, "Class", "mb-4 rounded-lg border border-solid");
            builder.AddComponentParameter(26, "Style", BorderStyle);
            builder.AddAttribute(27, "ChildContent", (RenderFragment)(b => RenderSummaryCard(b, summary)));
            builder.CloseComponent();

            builder.OpenComponent<MudCard>(28);
            builder.AddComponentParameter(29, "Elevation", 1);
            builder.AddComponentParameter(30, "Class", "rounded-lg border border-solid mb-6");
            builder.AddComponentParameter(31, "Style", BorderStyle);
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(b => RenderResultsCard(b, summary)));
            builder.CloseComponent();
        }
    }

    private void RenderSelectionGrid(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "Spacing", 2);
        builder.AddComponentParameter(2, "Class", "align-center");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(0);
            grid.AddComponentParameter(1, "xs", 12);
            grid.AddComponentParameter(2, "md", 5);
            grid.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudSelect<Guid?>>(0);
                item.AddComponentParameter(1, "Label", "Client Corporate Entity");
                item.AddComponentParameter(2, "Variant", Variant.Outlined);
                item.AddComponentParameter(3, "Margin", Margin.Dense);
                item.AddComponentParameter(4, "Value", _selectedClientId);
                // The callback only stores the new id; nothing is evaluated until the button is
                // pressed.
                item.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, (Guid? value) => _selectedClientId = value));
                item.AddAttribute(6, "ChildContent", (RenderFragment)(options =>
                {
                    // Each option reuses sequence numbers 0 to 2 on every pass, which is allowed
                    // because they mark one place in the code. The foreach variable is fresh per
                    // iteration, so each label lambda keeps its own client.
                    foreach (var c in _clients)
                    {
                        options.OpenComponent<MudSelectItem<Guid?>>(0);
                        options.AddComponentParameter(1, "Value", (Guid?)c.Id);
                        options.AddAttribute(2, "ChildContent", (RenderFragment)(t => t.AddContent(0, $"{c.LegalName} (PAN: {c.Pan})")));
                        options.CloseComponent();
                    }
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(4);
            grid.AddComponentParameter(5, "xs", 12);
            grid.AddComponentParameter(6, "md", 4);
            grid.AddAttribute(7, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudSelect<Guid?>>(0);
                item.AddComponentParameter(1, "Label", "Financial Year");
                item.AddComponentParameter(2, "Variant", Variant.Outlined);
                item.AddComponentParameter(3, "Margin", Margin.Dense);
                item.AddComponentParameter(4, "Value", _selectedFyId);
                item.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, (Guid? value) => _selectedFyId = value));
                item.AddAttribute(6, "ChildContent", (RenderFragment)(options =>
                {
                    foreach (var fy in _financialYears)
                    {
                        options.OpenComponent<MudSelectItem<Guid?>>(0);
                        options.AddComponentParameter(1, "Value", (Guid?)fy.Id);
                        options.AddAttribute(2, "ChildContent", (RenderFragment)(t => t.AddContent(0, $"{fy.DisplayName} ({fy.Code})")));
                        options.CloseComponent();
                    }
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(8);
            grid.AddComponentParameter(9, "xs", 12);
            grid.AddComponentParameter(10, "md", 3);
            grid.AddComponentParameter(11, "Class", "d-flex align-center");
            grid.AddAttribute(12, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudButton>(0);
                item.AddComponentParameter(1, "Variant", Variant.Filled);
                item.AddComponentParameter(2, "Color", Color.Primary);
                item.AddComponentParameter(3, "StartIcon", PlayArrowIcon);
                // The parameterless RunEvaluationAsync method group serves as the MouseEventArgs
                // callback; the event arguments are dropped.
                item.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunEvaluationAsync));
                item.AddComponentParameter(5, "Disabled", _isLoading);
                item.AddComponentParameter(6, "FullWidth", true);
                item.AddAttribute(7, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Run Evaluation")));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderSummaryCard(RenderTreeBuilder builder, ApplicabilityEvaluationSummaryDto summary)
    {
        builder.OpenComponent<MudCardHeader>(0);
        builder.AddAttribute(1, "CardHeaderContent", (RenderFragment)(header =>
        {
            header.OpenElement(0, "div");
            header.AddAttribute(1, "class", "d-flex justify-space-between align-center");

            header.OpenElement(2, "div");
            AddText(header, Typo.h6, "font-weight-bold", summary.ClientLegalName);
            // A null GSTIN or state falls back to placeholder text instead of leaving a gap in the
            // caption.
            AddText(header, Typo.caption, null,
                $"Entity: {summary.ClientEntityTypeName} | PAN: {summary.ClientPan} | GSTIN: {summary.ClientGstin ?? "Not Registered"} | State: {summary.State ?? "Unspecified"}",
                Color.Secondary);
            header.CloseElement();

            header.OpenElement(3, "div");
            header.AddAttribute(4, "class", "d-flex gap-2");
            AddChip(header, Color.Success, Variant.Filled, $"{summary.ApplicableCount} Applicable");
            AddChip(header, Color.Default, Variant.Filled, $"{summary.InapplicableCount} Excluded");
            header.CloseElement();

            header.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(2);
        builder.CloseComponent();

        builder.OpenComponent<MudCardContent>(3);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
        {
            AddText(content, Typo.subtitle2, "font-weight-bold mb-2", "Evaluated Client Profile Facts");

            content.OpenElement(0, "div");
            content.AddAttribute(1, "class", "d-flex flex-wrap gap-2");
            // A missing turnover shows as ₹0 through GetValueOrDefault. N0 groups digits with no
            // decimals in the current culture, so 12500000.4 reads 12,500,000 under en-US.
            AddChip(content, Color.Primary, Variant.Outlined, $"Annual Turnover: ₹{summary.AnnualTurnoverInr.GetValueOrDefault().ToString("N0")}", Size.Small);
            // Each flag sets both the chip color and the YES/NO text: true gives a colored YES
            // chip and false a default-colored NO chip. Composition scheme uses the warning color
            // where the others use success.
            AddChip(content, summary.HasGst ? Color.Success : Color.Default, Variant.Outlined, $"GST Registered: {(summary.HasGst ? "YES" : "NO")}", Size.Small);
            AddChip(content, summary.IsCompositionScheme ? Color.Warning : Color.Default, Variant.Outlined, $"Composition Scheme: {(summary.IsCompositionScheme ? "YES" : "NO")}", Size.Small);
            AddChip(content, summary.HasPf ? Color.Success : Color.Default, Variant.Outlined, $"EPF Registered: {(summary.HasPf ? "YES" : "NO")}", Size.Small);
            AddChip(content, summary.HasEsi ? Color.Success : Color.Default, Variant.Outlined, $"ESI Registered: {(summary.HasEsi ? "YES" : "NO")}", Size.Small);
            AddChip(content, summary.HasTds ? Color.Success : Color.Default, Variant.Outlined, $"TDS Applicable: {(summary.HasTds ? "YES" : "NO")}", Size.Small);
            AddChip(content, summary.HasPt ? Color.Success : Color.Default, Variant.Outlined, $"Prof Tax (PT): {(summary.HasPt ? "YES" : "NO")}", Size.Small);
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderResultsCard(RenderTreeBuilder builder, ApplicabilityEvaluationSummaryDto summary)
    {
        builder.OpenComponent<MudCardHeader>(0);
        builder.AddAttribute(1, "CardHeaderContent", (RenderFragment)(header =>
        {
            header.OpenElement(0, "div");
            header.AddAttribute(1, "class", "d-flex justify-space-between align-center");

            AddText(header, Typo.subtitle1, "font-weight-bold", $"Evaluated Statutory Compliances ({summary.Results.Count})");

            header.OpenComponent<MudButton>(2);
            header.AddComponentParameter(3, "Variant", Variant.Filled);
            header.AddComponentParameter(4, "Color", Color.Success);
            header.AddComponentParameter(5, "StartIcon", LibraryAddCheckIcon);
            header.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BatchGenerateComplianceJobsAsync));
            // Disabled while the selection set is empty; the count label is rebuilt on each
            // render, so it follows every checkbox change.
            header.AddComponentParameter(7, "Disabled", !_selectedDefinitionsToGenerate.Any());
            header.AddComponentParameter(8, "Size", Size.Small);
            header.AddAttribute(9, "ChildContent", (RenderFragment)(t => t.AddContent(0, $"Generate Selected Jobs ({_selectedDefinitionsToGenerate.Count})")));
            header.CloseComponent();

            header.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTable<RuleEvaluationResultItemDto>>(2);
        builder.AddComponentParameter(3, "Items", summary.Results);
        builder.AddComponentParameter(4, "Hover", true);
        builder.AddComponentParameter(5, "Dense", true);
        builder.AddComponentParameter(6, "Striped", true);
        builder.AddComponentParameter(7, "HeaderContent", (RenderFragment)RenderTableHeader);
        // The outer lambda takes one result item and returns the builder callback that MudTable
        // invokes to draw that row.
        builder.AddComponentParameter(8, "RowTemplate", (RenderFragment<RuleEvaluationResultItemDto>)(context => row => RenderTableRow(row, context)));
        builder.CloseComponent();
    }

    private void RenderTableHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTh>(0);
        builder.AddComponentParameter(1, "Style", "width: 40px;");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudCheckBox<bool>>(0);
            cell.AddComponentParameter(1, "Value", _selectAll);
            // The explicit Action<bool> cast selects the synchronous overload of
            // EventCallback.Factory.Create for this method group.
            cell.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, (Action<bool>)OnSelectAllChanged));
            cell.AddComponentParameter(3, "Color", Color.Primary);
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        // Seven text headers follow the checkbox column, and their order must match the seven
        // cells after the checkbox in RenderTableRow. Each loop pass captures its own title.
        foreach (var title in new[] { "Code", "Statutory Title", "Category", "Frequency", "Applicability", "Evaluation Explanation", "Workflow Template" })
        {
            builder.OpenComponent<MudTh>(3);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, title)));
            builder.CloseComponent();
        }
    }

    private void RenderTableRow(RenderTreeBuilder builder, RuleEvaluationResultItemDto context)
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudCheckBox<bool>>(0);
            // The checked state is read from the set on every render, so changes from select-all
            // or a fresh evaluation appear without any per-row state.
            cell.AddComponentParameter(1, "Value", _selectedDefinitionsToGenerate.Contains(context.DefinitionId));
            cell.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool val) => OnJobSelectionChanged(context.DefinitionId, val)));
            // Only inapplicable rows are disabled. An applicable row without a template can still
            // be checked by hand, although select-all and the automatic selection leave it out.
            cell.AddComponentParameter(3, "Disabled", !context.IsApplicable);
            cell.AddComponentParameter(4, "Color", Color.Primary);
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(cell =>
            AddChip(cell, Color.Primary, Variant.Filled, context.DefinitionCode, Size.Small, cssClass: "font-weight-bold")));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(4);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(cell =>
            AddText(cell, Typo.body2, "font-weight-bold", context.DefinitionTitle)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(6);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(cell =>
            AddChip(cell, Color.Info, Variant.Outlined, context.CategoryCode, Size.Small)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(8);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(cell =>
            AddText(cell, Typo.caption, null, context.Frequency)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(10);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(cell =>
        {
            if (context.IsApplicable)
                AddChip(cell, Color.Success, Variant.Filled, "Applicable", Size.Small, CheckIcon);
            else
                AddChip(cell, Color.Default, Variant.Filled, "Not Applicable", Size.Small, CloseIcon);
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(12);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(cell =>
            AddText(cell, Typo.caption, "font-italic", context.ReasonSummary)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(14);
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(cell =>
        {
            // A row with a template shows its version, so version 3 shows as v3; a row without one
            // is marked in the error color.
            if (context.MatchingTemplateId.HasValue)
                AddChip(cell, Color.Secondary, Variant.Text, $"v{context.TemplateVersionNumber}", Size.Small);
            else
                AddChip(cell, Color.Error, Variant.Text, "Missing Template", Size.Small);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Class and color are added only when given, leaving MudText defaults otherwise. Skipping a
    /// sequence number is fine because numbers need only rise within one builder. A null text
    /// renders as empty content.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, Typo typo, string? cssClass, string? text, Color? color = null)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        if (cssClass != null)
            builder.AddComponentParameter(2, "Class", cssClass);
        if (color.HasValue)
            builder.AddComponentParameter(3, "Color", color.Value);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(t => t.AddContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// The chip's generic string value is not set here, so it serves only as a label. As in
    /// AddText, size, icon and class are set only when supplied.
    /// </summary>
    private static void AddChip(RenderTreeBuilder builder, Color color, Variant variant, string? text, Size? size = null, string? icon = null, string? cssClass = null)
    {
        builder.OpenComponent<MudChip<string>>(0);
        if (size.HasValue)
            builder.AddComponentParameter(1, "Size", size.Value);
        builder.AddComponentParameter(2, "Color", color);
        builder.AddComponentParameter(3, "Variant", variant);
        if (icon != null)
            builder.AddComponentParameter(4, "Icon", icon);
        if (cssClass != null)
            builder.AddComponentParameter(5, "Class", cssClass);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(t => t.AddContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Loads the dropdown data once, when the component is first initialized.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadMetadataAsync();
    }

    private async Task LoadMetadataAsync()
    {
        try
        {
            // With no current organization context, null is passed through to GetClientsAsync. A
            // platform admin manages no clients itself, so it is shown every client too.
            var currentOrgId = OrgContext.HasRole("PLATFORM_ADMIN") ? null : OrgContext.CurrentContext?.OrganizationId;
            // The two awaits run one after the other. If the second throws, the client list has
            // already been replaced but no default selection is made.
            _clients = await CatalogService.GetClientsAsync(currentOrgId);
            _financialYears = await CatalogService.GetFinancialYearsAsync();
            
            // Defaults to the first client, and to the first active financial year or else the
            // first year. With empty lists both stay null, and RunEvaluationAsync then shows its
            // warning.
            _selectedClientId = _clients.FirstOrDefault()?.Id;
            _selectedFyId = _financialYears.FirstOrDefault(f => f.IsActive)?.Id ?? _financialYears.FirstOrDefault()?.Id;
        }
        catch (Exception ex)
        {
            // Failures only raise a snackbar, so the page still renders with whatever lists it
            // had, which are empty at first.
            Snackbar.Add($"Error loading initialization metadata: {ex.Message}", Severity.Error);
        }
    }

    private async Task RunEvaluationAsync()
    {
        if (_selectedClientId == null || _selectedFyId == null)
        {
            Snackbar.Add("Please select both a client entity and financial year.", Severity.Warning);
            return;
        }

        // Clearing the selection before the call means a failed evaluation keeps no ids from the
        // earlier result. The old summary stays until the service returns a new one.
        _isLoading = true;
        _selectedDefinitionsToGenerate.Clear();
        _selectAll = false;
        
        try
        {
            // The third argument is the current UTC time, taken when the request is built.
            var request = new EvaluateApplicabilityRequestDto(
                _selectedClientId.Value,
                _selectedFyId.Value,
                DateTime.UtcNow
            );
            
            _evaluationSummary = await CatalogService.EvaluateApplicabilityAsync(request);
            
            // Auto-select all applicable items having templates
            foreach (var res in _evaluationSummary.Results.Where(r => r.IsApplicable && r.MatchingTemplateId != null))
            {
                _selectedDefinitionsToGenerate.Add(res.DefinitionId);
            }
            
            // This compares against all applicable rows, with or without a template. With 5
            // applicable rows of which 4 have templates, 4 ids are selected and the header box
            // starts unchecked; if all 5 have templates it starts checked.
            _selectAll = _selectedDefinitionsToGenerate.Count == _evaluationSummary.Results.Count(r => r.IsApplicable);
            Snackbar.Add($"Evaluation complete: {_evaluationSummary.ApplicableCount} statutory compliances applicable.", Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Applicability evaluation failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            // The finally block clears the flag after success and failure alike, so the spinner
            // never stays up after an exception.
            _isLoading = false;
        }
    }

    /// <summary>
    /// Unchecking clears every id, including rows picked by hand. Checking replaces the set with
    /// exactly the applicable rows that have a template.
    /// </summary>
    private void OnSelectAllChanged(bool val)
    {
        _selectAll = val;
        _selectedDefinitionsToGenerate.Clear();
        if (val && _evaluationSummary != null)
        {
            foreach (var res in _evaluationSummary.Results.Where(r => r.IsApplicable && r.MatchingTemplateId != null))
            {
                _selectedDefinitionsToGenerate.Add(res.DefinitionId);
            }
        }
    }

    /// <summary>
    /// Add and Remove on the set ignore ids already present or absent, so repeated events leave it
    /// unchanged.
    /// </summary>
    private void OnJobSelectionChanged(Guid defId, bool isSelected)
    {
        if (isSelected)
            _selectedDefinitionsToGenerate.Add(defId);
        else
            _selectedDefinitionsToGenerate.Remove(defId);
            
        if (_evaluationSummary != null)
        {
            // Here the count is compared against applicable rows that have templates. With 4 such
            // rows, 4 selected ids mark the header box checked; picking a templateless applicable
            // row as well raises the count to 5, so the box shows unchecked.
            _selectAll = _selectedDefinitionsToGenerate.Count == _evaluationSummary.Results.Count(r => r.IsApplicable && r.MatchingTemplateId != null);
        }
    }

    private async Task BatchGenerateComplianceJobsAsync()
    {
        // Guards against a call with nothing to send, even though the button is disabled in that
        // state.
        if (_evaluationSummary == null || !_selectedDefinitionsToGenerate.Any())
        {
            Snackbar.Add("No compliances selected for generation.", Severity.Warning);
            return;
        }

        // Without an organization context, or for a platform admin, Guid.Empty is sent as the
        // partner id and the service gives the jobs to the firm that manages the client.
        var partnerId = OrgContext.HasRole("PLATFORM_ADMIN") ? Guid.Empty : OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
        
        try
        {
            // Client and year come from the stored summary, so the request matches the evaluation
            // on screen even if the dropdowns have changed since. ToList copies the selected ids
            // into a new list.
            var request = new BatchGenerateComplianceJobsRequestDto(
                partnerId,
                _evaluationSummary.ClientOrganizationId,
                _evaluationSummary.FinancialYearId,
                _selectedDefinitionsToGenerate.ToList()
            );
            
            var result = await CatalogService.BatchGenerateJobsAsync(request);
            
            // The message reports both counts the service returns, for example 6 created and 2
            // skipped. The refresh after it uses the current dropdown values rather than this
            // request's ids, and it clears and re-seeds the selection.
            Snackbar.Add($"Generated {result.JobsCreated} compliance jobs ({result.JobsSkippedAlreadyExisting} skipped as existing).", Severity.Success);
            
            // Refresh evaluation view
            await RunEvaluationAsync();
        }
        catch (Exception ex)
        {
            // RunEvaluationAsync catches its own errors, so this handler sees only failures from
            // building the request or from BatchGenerateJobsAsync.
            Snackbar.Add($"Failed to generate jobs: {ex.Message}", Severity.Error);
        }
    }
}
