/*
 * Runs an admin page, built by hand on the render tree, where users holding either of two roles
 * pick a compliance definition, browse that definition's workflow template versions and their
 * steps, and publish a new version from an editable draft. OnInitializedAsync loads the definition
 * list and can preselect a definition from the defId query value. OnDefinitionChangedAsync fetches
 * the definition detail and its templates, picks which template to show and hands it to
 * SelectTemplateAsync, which loads that template's steps. The render methods read only the fields
 * these loaders fill, so every view follows from _selectedDefinitionId, _templates,
 * _activeTemplate and _currentSteps. The create dialog works on a separate _draftSteps list, and
 * SaveNewVersionAsync maps it to DTOs, publishes it, then reruns OnDefinitionChangedAsync to
 * refresh the view.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using GARRORA.Components.Common;
using GARRORA.DTOs;
using GARRORA.Services.Organizations;
using GARRORA.Services.ComplianceCatalog;

namespace GARRORA.Components.Pages.Admin;

/// <summary>
/// Routable component with no markup file, so all output comes from BuildRenderTree and the Render*
/// helpers it passes as fragments. Sequence numbers in each builder method are fixed literals,
/// which lets Blazor's diff match frames between renders; each fragment lambda starts its own
/// numbering again from 0.
/// </summary>
[Route("/admin/compliance/templates")]
public class ComplianceTemplatesPage : ComponentBase
{
    /// <summary>
    /// Bound from the defId query string value and read only in OnInitializedAsync, where null or
    /// Guid.Empty is ignored and any other value preselects that definition.
    /// </summary>
    [SupplyParameterFromQuery(Name = "defId")] public Guid? DefIdQuery { get; set; }

    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IComplianceCatalogService CatalogService { get; set; } = default!;

    /// <summary>
    /// Set to true while OnDefinitionChangedAsync is fetching and cleared in its finally block;
    /// while it is set, the body shows a spinner in place of every other content state.
    /// </summary>
    private bool _isLoading;

    /// <summary>
    /// Filled once by LoadAllDefinitionsAsync and used only as the options of the definition
    /// select; it stays empty if that load fails.
    /// </summary>
    private List<ComplianceDefinitionListItemDto> _allDefinitions = new();
    /// <summary>
    /// Written by the select's ValueChanged callback and by the query preselection; null means no
    /// definition is chosen, which hides the New Template Version button and shows the info alert.
    /// </summary>
    private Guid? _selectedDefinitionId;
    /// <summary>
    /// Detail of the chosen definition, used for the summary chips, the bold code in the dialog
    /// text and the suggested version title; it is null until a load succeeds.
    /// </summary>
    private ComplianceDefinitionDetailDto? _selectedDefinition;

    /// <summary>
    /// Version list for the chosen definition as returned by the service; its order is the order
    /// shown in Version History, and its Count feeds the suggested next version number.
    /// </summary>
    private List<ComplianceTemplateSummaryDto> _templates = new();
    /// <summary>
    /// Entry of _templates shown in the right-hand card and highlighted in the list by Id
    /// comparison; null hides the right-hand card.
    /// </summary>
    private ComplianceTemplateSummaryDto? _activeTemplate;
    /// <summary>
    /// Steps of _activeTemplate, replaced as a whole by each successful SelectTemplateAsync call
    /// and shown as timeline items in list order.
    /// </summary>
    private List<TemplateStepDetailDto> _currentSteps = new();

    // Creation modal
    private bool _isCreateModalOpen = false;
    /// <summary>
    /// Placeholder title; OpenCreateVersionModal overwrites it each time the dialog is opened, and
    /// the dialog's text field writes edits back here.
    /// </summary>
    private string _newVersionTitle = "Standard Filing Template";
    /// <summary>
    /// Draft of the version being authored. The dialog's field callbacks change the DraftStepItem
    /// objects in place, so the list order alone fixes the step sequence that gets saved.
    /// </summary>
    private List<DraftStepItem> _draftSteps = new();
    /// <summary>
    /// Single options instance passed to the dialog on every render: extra-large, full width, with
    /// a close button.
    /// </summary>
    private readonly DialogOptions _dialogOptions = new() { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true, CloseButton = true };

    /// <summary>
    /// Turns a plain string into a fragment that writes one text frame, so any string can be passed
    /// where a component expects ChildContent.
    /// </summary>
    private static RenderFragment TextContent(string text) => b => b.AddContent(0, text);

    /// <summary>
    /// Renders in a fixed order: page title, role gate, header, definition selector, one content
    /// state, then the dialog. The dialog is always present in the tree so that its Visible
    /// parameter alone opens and closes it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", TextContent("Workflow Templates & Versioning | GARRORA Admin"));
        builder.CloseComponent();

        // Users holding neither role see only the page title and this error alert. The early
        // return skips the header, the selector and the dialog, so none of their buttons can be
        // reached.
        if (!OrgContext.HasRole("PLATFORM_ADMIN") && !OrgContext.HasRole("CA_PARTNER"))
        {
            builder.OpenComponent<MudAlert>(2);
            builder.AddComponentParameter(3, "Severity", Severity.Error);
            builder.AddComponentParameter(4, "Class", "my-8");
            builder.AddAttribute(5, "ChildContent", TextContent("Access Denied. You do not have permissions to manage Compliance Workflow Templates."));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageHeader>(6);
        builder.AddComponentParameter(7, "Title", "Compliance Workflow Templates & Versioning");
        builder.AddComponentParameter(8, "Subtitle", "Immutable workflow definitions with ordered steps, maker-checker approvals and evidence requirements.");
        builder.AddComponentParameter(9, "Icon", Icons.Material.Filled.AccountTree);
        builder.AddComponentParameter(10, "BadgeText", "IMMUTABLE VERSIONING");
        builder.AddAttribute(11, "ActionContent", (RenderFragment)RenderHeaderActions);
        builder.CloseComponent();

        builder.OpenComponent<MudCard>(12);
        builder.AddComponentParameter(13, "Elevation", 1);
        builder.AddComponentParameter(14, "Class", "mb-4 pa-4 rounded-lg border border-solid");
        builder.AddComponentParameter(15, "Style", "border-color: #E2E8F0;");
        builder.AddAttribute(16, "ChildContent", (RenderFragment)RenderDefinitionSelector);
        builder.CloseComponent();

        // The content states are checked in order: loading beats everything, then no selection,
        // then an empty version list, then the grid. For example, a selected definition with zero
        // templates and no load running shows the "No Workflow Templates Found" card.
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
        }
        else if (!_selectedDefinitionId.HasValue)
        {
            builder.OpenComponent<MudAlert>(23);
            builder.AddComponentParameter(24, "Severity", Severity.Info);
            builder.AddComponentParameter(25, "Class", "my-6");
            builder.AddAttribute(26, "ChildContent", TextContent("Please select a compliance definition above to view its workflow template versions."));
            builder.CloseComponent();
        }
        else if (!_templates.Any())
        {
            builder.OpenComponent<MudCard>(27);
            builder.AddComponentParameter(28, "Elevation", 1);
            builder.AddComponentParameter(29, "Class", "pa-8 text-center rounded-lg border border-solid");
            builder.AddComponentParameter(30, "Style", "border-color: #E2E8F0;");
            builder.AddAttribute(31, "ChildContent", (RenderFragment)RenderNoTemplates);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudGrid>(32);
            builder.AddComponentParameter(33, "Spacing", 3);
            builder.AddAttribute(34, "ChildContent", (RenderFragment)RenderTemplatesGrid);
            builder.CloseComponent();
        }

        // Visible comes from _isCreateModalOpen, and VisibleChanged writes back to it, so closing
        // through the dialog's own close button keeps the field in step with the screen.
        builder.OpenComponent<MudDialog>(35);
        builder.AddComponentParameter(36, "Options", _dialogOptions);
        builder.AddComponentParameter(37, "Visible", _isCreateModalOpen);
        builder.AddComponentParameter(38, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _isCreateModalOpen = value; }));
        builder.AddAttribute(39, "TitleContent", (RenderFragment)RenderDialogTitle);
        builder.AddAttribute(40, "DialogContent", (RenderFragment)RenderDialogContent);
        builder.AddAttribute(41, "DialogActions", (RenderFragment)RenderDialogActions);
        builder.CloseComponent();
    }

    /// <summary>
    /// The Back to Catalog link is always rendered. The New Template Version button appears only
    /// once a definition is selected, because OpenCreateVersionModal builds its suggestion from
    /// that selection.
    /// </summary>
    private void RenderHeaderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "Color", Color.Secondary);
        builder.AddComponentParameter(3, "StartIcon", Icons.Material.Filled.ArrowBack);
        builder.AddComponentParameter(4, "Href", "/admin/compliance");
        builder.AddComponentParameter(5, "Size", Size.Small);
        builder.AddAttribute(6, "ChildContent", TextContent("Back to Catalog"));
        builder.CloseComponent();

        if (_selectedDefinitionId.HasValue)
        {
            builder.OpenComponent<MudButton>(7);
            builder.AddComponentParameter(8, "Variant", Variant.Filled);
            builder.AddComponentParameter(9, "Color", Color.Primary);
            builder.AddComponentParameter(10, "StartIcon", Icons.Material.Filled.Add);
            builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateVersionModal));
            builder.AddComponentParameter(12, "Size", Size.Small);
            builder.AddAttribute(13, "ChildContent", TextContent("New Template Version"));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Two-column row, side by side from the md breakpoint up and stacked below it: the select on
    /// the left and a summary of the chosen definition on the right.
    /// </summary>
    private void RenderDefinitionSelector(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "Spacing", 2);
        builder.AddComponentParameter(2, "Class", "align-center");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(0);
            grid.AddComponentParameter(1, "xs", 12);
            grid.AddComponentParameter(2, "md", 6);
            grid.AddAttribute(3, "ChildContent", (RenderFragment)RenderDefinitionSelect);
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(4);
            grid.AddComponentParameter(5, "xs", 12);
            grid.AddComponentParameter(6, "md", 6);
            grid.AddAttribute(7, "ChildContent", (RenderFragment)RenderSelectedDefinitionSummary);
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wires two callbacks on the select. ValueChanged stores the new id, and SelectedValuesChanged
    /// ignores its argument and calls OnDefinitionChangedAsync, which reads _selectedDefinitionId,
    /// so the reload depends on that id already being stored.
    /// </summary>
    private void RenderDefinitionSelect(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelect<Guid?>>(0);
        builder.AddComponentParameter(1, "Label", "Select Compliance Definition");
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Margin", Margin.Dense);
        builder.AddComponentParameter(4, "SelectedValuesChanged", EventCallback.Factory.Create<IEnumerable<Guid?>>(this, _ => OnDefinitionChangedAsync()));
        builder.AddComponentParameter(5, "Value", _selectedDefinitionId);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => { _selectedDefinitionId = value; }));
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(options =>
        {
            foreach (var def in _allDefinitions)
            {
                options.OpenComponent<MudSelectItem<Guid?>>(0);
                options.AddComponentParameter(1, "Value", (Guid?)def.Id);
                // Each option is labelled as code, title and category, in the form "Code - Title
                // (CategoryName)", and carries the definition Id as a nullable Guid to match the
                // select's type.
                options.AddAttribute(2, "ChildContent", TextContent($"{def.Code} - {def.Title} ({def.CategoryName})"));
                options.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private void RenderSelectedDefinitionSummary(RenderTreeBuilder builder)
    {
        // Renders nothing until the definition detail has loaded, for example right after a
        // selection while the fetch is still running.
        if (_selectedDefinition == null)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center gap-2");

        builder.OpenComponent<MudChip<string>>(2);
        builder.AddComponentParameter(3, "Color", Color.Primary);
        builder.AddComponentParameter(4, "Size", Size.Small);
        builder.AddAttribute(5, "ChildContent", TextContent(_selectedDefinition.Code));
        builder.CloseComponent();

        builder.OpenComponent<MudChip<string>>(6);
        builder.AddComponentParameter(7, "Color", Color.Info);
        builder.AddComponentParameter(8, "Size", Size.Small);
        builder.AddAttribute(9, "ChildContent", TextContent(_selectedDefinition.Frequency));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(10);
        builder.AddComponentParameter(11, "Typo", Typo.body2);
        builder.AddComponentParameter(12, "Class", "font-weight-medium");
        builder.AddAttribute(13, "ChildContent", TextContent(_selectedDefinition.Title));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderNoTemplates(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudIcon>(0);
        builder.AddComponentParameter(1, "Icon", Icons.Material.Filled.AccountTree);
        builder.AddComponentParameter(2, "Size", Size.Large);
        builder.AddComponentParameter(3, "Color", Color.Secondary);
        builder.AddComponentParameter(4, "Class", "mb-2");
        builder.CloseComponent();

        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.h6);
        builder.AddComponentParameter(7, "Class", "font-weight-bold");
        builder.AddAttribute(8, "ChildContent", TextContent("No Workflow Templates Found"));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(9);
        builder.AddComponentParameter(10, "Typo", Typo.body2);
        builder.AddComponentParameter(11, "Color", Color.Secondary);
        builder.AddComponentParameter(12, "Class", "mb-4");
        builder.AddAttribute(13, "ChildContent", TextContent("This compliance definition currently has no published workflow templates."));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(14);
        builder.AddComponentParameter(15, "Variant", Variant.Filled);
        builder.AddComponentParameter(16, "Color", Color.Primary);
        builder.AddComponentParameter(17, "StartIcon", Icons.Material.Filled.Add);
        builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateVersionModal));
        builder.AddAttribute(19, "ChildContent", TextContent("Create Initial Version (v1)"));
        builder.CloseComponent();
    }

    /// <summary>
    /// Left item, four of twelve columns on md and up, holds the version history. Right item, eight
    /// columns, holds the active template and stays empty while _activeTemplate is null.
    /// </summary>
    private void RenderTemplatesGrid(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "md", 4);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudCard>(0);
            item.AddComponentParameter(1, "Elevation", 1);
            item.AddComponentParameter(2, "Class", "rounded-lg border border-solid");
            item.AddComponentParameter(3, "Style", "border-color: #E2E8F0;");
            item.AddAttribute(4, "ChildContent", (RenderFragment)RenderVersionHistory);
            item.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudItem>(4);
        builder.AddComponentParameter(5, "xs", 12);
        builder.AddComponentParameter(6, "md", 8);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(item =>
        {
            // Guard that makes the null-forgiving read in RenderActiveTemplateHeader hold, since
            // that header is only reached through this card.
            if (_activeTemplate == null)
            {
                return;
            }

            item.OpenComponent<MudCard>(0);
            item.AddComponentParameter(1, "Elevation", 1);
            item.AddComponentParameter(2, "Class", "rounded-lg border border-solid mb-4");
            item.AddComponentParameter(3, "Style", "border-color: #E2E8F0;");
            item.AddAttribute(4, "ChildContent", (RenderFragment)RenderActiveTemplate);
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderVersionHistory(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCardHeader>(0);
        builder.AddAttribute(1, "CardHeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(0);
            header.AddComponentParameter(1, "Typo", Typo.subtitle1);
            header.AddComponentParameter(2, "Class", "font-weight-bold");
            header.AddAttribute(3, "ChildContent", TextContent("Version History"));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(2);
        builder.CloseComponent();

        // Lists every entry of _templates as a clickable row followed by a divider; the row whose
        // Id matches _activeTemplate gets the primary theme class.
        builder.OpenComponent<MudList<ComplianceTemplateSummaryDto>>(3);
        builder.AddComponentParameter(4, "Dense", true);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(list =>
        {
            foreach (var t in _templates)
            {
                list.OpenComponent<MudListItem<ComplianceTemplateSummaryDto>>(0);
                // Clicking a row runs SelectTemplateAsync for that row's template. The foreach
                // variable is fresh on each pass, so every lambda keeps its own t.
                list.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTemplateAsync(t)));
                list.AddComponentParameter(2, "Class", _activeTemplate?.Id == t.Id ? "mud-theme-primary" : "");
                list.AddAttribute(3, "ChildContent", (RenderFragment)(b => RenderVersionListItem(b, t)));
                list.CloseComponent();

                list.OpenComponent<MudDivider>(4);
                list.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static because it only reads the given DTO. It shows the version number with a "Current"
    /// chip for the current version or an "Immutable" chip for any other, a caption with
    /// EffectiveFrom in the "dd MMM yyyy" pattern and the step count, and on the right a chip with
    /// the number of instantiated jobs.
    /// </summary>
    private static void RenderVersionListItem(RenderTreeBuilder builder, ComplianceTemplateSummaryDto t)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-space-between align-center py-1");
        builder.OpenElement(2, "div");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "d-flex align-center gap-2");

        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.body2);
        builder.AddComponentParameter(7, "Class", "font-weight-bold");
        builder.AddAttribute(8, "ChildContent", TextContent($"Version {t.VersionNumber}"));
        builder.CloseComponent();

        if (t.IsCurrentVersion)
        {
            builder.OpenComponent<MudChip<string>>(9);
            builder.AddComponentParameter(10, "Size", Size.Small);
            builder.AddComponentParameter(11, "Color", Color.Success);
            builder.AddComponentParameter(12, "Variant", Variant.Filled);
            builder.AddAttribute(13, "ChildContent", TextContent("Current"));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudChip<string>>(14);
            builder.AddComponentParameter(15, "Size", Size.Small);
            builder.AddComponentParameter(16, "Color", Color.Default);
            builder.AddComponentParameter(17, "Variant", Variant.Outlined);
            builder.AddAttribute(18, "ChildContent", TextContent("Immutable"));
            builder.CloseComponent();
        }

        builder.CloseElement();

        builder.OpenComponent<MudText>(19);
        builder.AddComponentParameter(20, "Typo", Typo.caption);
        builder.AddComponentParameter(21, "Color", Color.Secondary);
        builder.AddAttribute(22, "ChildContent", TextContent($"Effective: {t.EffectiveFrom.ToString("dd MMM yyyy")} | {t.StepCount} steps"));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenComponent<MudChip<string>>(23);
        builder.AddComponentParameter(24, "Size", Size.Small);
        builder.AddComponentParameter(25, "Color", Color.Info);
        builder.AddComponentParameter(26, "Variant", Variant.Text);
        builder.AddAttribute(27, "ChildContent", TextContent($"{t.InstantiatedJobCount} jobs"));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Active template card: the header with title and status, then the content with the
    /// immutability notice and the step timeline.
    /// </summary>
    private void RenderActiveTemplate(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCardHeader>(0);
        builder.AddAttribute(1, "CardHeaderContent", (RenderFragment)RenderActiveTemplateHeader);
        builder.CloseComponent();

        builder.OpenComponent<MudCardContent>(2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderActiveTemplateSteps);
        builder.CloseComponent();
    }

    private void RenderActiveTemplateHeader(RenderTreeBuilder builder)
    {
        // Non-null here because the grid renders this header only after checking _activeTemplate.
        var template = _activeTemplate!;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-space-between align-center");
        builder.OpenElement(2, "div");

        builder.OpenComponent<MudText>(3);
        builder.AddComponentParameter(4, "Typo", Typo.h6);
        builder.AddComponentParameter(5, "Class", "font-weight-bold");
        builder.AddAttribute(6, "ChildContent", TextContent($"{template.Title} (v{template.VersionNumber})"));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(7);
        builder.AddComponentParameter(8, "Typo", Typo.caption);
        builder.AddComponentParameter(9, "Color", Color.Secondary);
        // CreatedAt is formatted as stored, with a "UTC" label appended after it.
        builder.AddAttribute(10, "ChildContent", TextContent($"Created: {template.CreatedAt.ToString("dd MMM yyyy HH:mm")} UTC"));
        builder.CloseComponent();

        builder.CloseElement();

        // Only the version flagged current gets the "Active for New Job Instantiation" chip; older
        // versions show the header with no chip.
        if (template.IsCurrentVersion)
        {
            builder.OpenComponent<MudChip<string>>(11);
            builder.AddComponentParameter(12, "Color", Color.Success);
            builder.AddComponentParameter(13, "Variant", Variant.Filled);
            builder.AddComponentParameter(14, "Size", Size.Small);
            builder.AddAttribute(15, "ChildContent", TextContent("Active for New Job Instantiation"));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Always shows the immutability notice first. An empty step list then shows a short message
    /// and returns before any timeline is built.
    /// </summary>
    private void RenderActiveTemplateSteps(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Severity", Severity.Info);
        builder.AddComponentParameter(2, "Dense", true);
        builder.AddComponentParameter(3, "Class", "mb-4");
        builder.AddAttribute(4, "ChildContent", TextContent("Template definitions are strictly immutable. Modifying workflow sequences creates a new version number without affecting existing compliance jobs."));
        builder.CloseComponent();

        if (!_currentSteps.Any())
        {
            builder.OpenComponent<MudText>(5);
            builder.AddComponentParameter(6, "Typo", Typo.body2);
            builder.AddComponentParameter(7, "Color", Color.Secondary);
            builder.AddAttribute(8, "ChildContent", TextContent("No steps defined for this version."));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudTimeline>(9);
        builder.AddComponentParameter(10, "TimelinePosition", TimelinePosition.Right);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(timeline =>
        {
            foreach (var s in _currentSteps)
            {
                timeline.OpenComponent<MudTimelineItem>(0);
                // Steps that need approval get a warning-coloured timeline dot, matching the
                // warning chip that RenderStepCard adds for them.
                timeline.AddComponentParameter(1, "Color", s.RequiresApproval ? Color.Warning : Color.Primary);
                timeline.AddComponentParameter(2, "Size", Size.Small);
                timeline.AddAttribute(3, "ItemContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudCard>(0);
                    item.AddComponentParameter(1, "Elevation", 0);
                    item.AddComponentParameter(2, "Class", "pa-3 mb-2 rounded-lg border border-solid");
                    item.AddComponentParameter(3, "Style", "border-color: #E2E8F0; background-color: #F8FAFC;");
                    item.AddAttribute(4, "ChildContent", (RenderFragment)(b => RenderStepCard(b, s)));
                    item.CloseComponent();
                }));
                timeline.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static renderer for one step. It shows "Step {sequence}: {title}", the description only when
    /// it is not blank, an approval chip when required, and the evidence block only when the step
    /// lists at least one evidence item, with one chip per item in the form "Name
    /// (Classification)".
    /// </summary>
    private static void RenderStepCard(RenderTreeBuilder builder, TemplateStepDetailDto s)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-space-between align-start");
        builder.OpenElement(2, "div");

        builder.OpenComponent<MudText>(3);
        builder.AddComponentParameter(4, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(5, "Class", "font-weight-bold");
        builder.AddAttribute(6, "ChildContent", TextContent($"Step {s.StepSequence}: {s.Title}"));
        builder.CloseComponent();

        if (!string.IsNullOrWhiteSpace(s.Description))
        {
            builder.OpenComponent<MudText>(7);
            builder.AddComponentParameter(8, "Typo", Typo.body2);
            builder.AddComponentParameter(9, "Color", Color.Secondary);
            builder.AddComponentParameter(10, "Class", "mt-1");
            builder.AddAttribute(11, "ChildContent", TextContent(s.Description));
            builder.CloseComponent();
        }

        builder.CloseElement();

        if (s.RequiresApproval)
        {
            builder.OpenComponent<MudChip<string>>(12);
            builder.AddComponentParameter(13, "Size", Size.Small);
            builder.AddComponentParameter(14, "Color", Color.Warning);
            builder.AddComponentParameter(15, "Variant", Variant.Filled);
            builder.AddComponentParameter(16, "Icon", Icons.Material.Filled.VerifiedUser);
            builder.AddAttribute(17, "ChildContent", TextContent("Partner Approval Required"));
            builder.CloseComponent();
        }

        builder.CloseElement();

        if (s.EvidenceRequirements.Any())
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "mt-3");

            builder.OpenComponent<MudText>(20);
            builder.AddComponentParameter(21, "Typo", Typo.caption);
            builder.AddComponentParameter(22, "Class", "font-weight-bold");
            builder.AddComponentParameter(23, "Color", Color.Primary);
            builder.AddAttribute(24, "ChildContent", TextContent("Mandatory Evidence & Artifacts:"));
            builder.CloseComponent();

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "d-flex flex-wrap gap-2 mt-1");
            foreach (var ev in s.EvidenceRequirements)
            {
                builder.OpenComponent<MudChip<string>>(27);
                builder.AddComponentParameter(28, "Size", Size.Small);
                builder.AddComponentParameter(29, "Color", Color.Default);
                builder.AddComponentParameter(30, "Variant", Variant.Outlined);
                builder.AddComponentParameter(31, "Icon", Icons.Material.Filled.AttachFile);
                builder.AddAttribute(32, "ChildContent", TextContent($"{ev.EvidenceName} ({ev.ExpectedClassification})"));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
    }

    /// <summary>
    /// Dialog title row: an icon followed by the heading text.
    /// </summary>
    private void RenderDialogTitle(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center");

        builder.OpenComponent<MudIcon>(2);
        builder.AddComponentParameter(3, "Icon", Icons.Material.Filled.AddRoad);
        builder.AddComponentParameter(4, "Color", Color.Primary);
        builder.AddComponentParameter(5, "Class", "mr-2");
        builder.CloseComponent();

        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Typo", Typo.h6);
        builder.AddAttribute(8, "ChildContent", TextContent("Publish New Template Version"));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Dialog body: intro text with the definition code in bold, the version title field, an Add
    /// Step button, then one card per draft step in list order.
    /// </summary>
    private void RenderDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.body2);
        builder.AddComponentParameter(2, "Color", Color.Secondary);
        builder.AddComponentParameter(3, "Class", "mb-3");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(0, "Author a new immutable version for ");
            text.OpenElement(1, "strong");
            // Before the detail has loaded the code is null, and the strong element is then left
            // empty.
            text.AddContent(2, _selectedDefinition?.Code);
            text.CloseElement();
            text.AddContent(3, ". Existing instantiated jobs will continue adhering to their historic version.");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(5);
        builder.AddComponentParameter(6, "Label", "Template Version Title");
        builder.AddComponentParameter(7, "Required", true);
        builder.AddComponentParameter(8, "Variant", Variant.Outlined);
        builder.AddComponentParameter(9, "Margin", Margin.Dense);
        builder.AddComponentParameter(10, "Class", "mb-4");
        builder.AddComponentParameter(11, "Value", _newVersionTitle);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _newVersionTitle = value; }));
        builder.CloseComponent();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "d-flex justify-space-between align-center mb-2");

        builder.OpenComponent<MudText>(15);
        builder.AddComponentParameter(16, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(17, "Class", "font-weight-bold");
        builder.AddAttribute(18, "ChildContent", TextContent("Workflow Sequence Steps"));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(19);
        builder.AddComponentParameter(20, "Variant", Variant.Outlined);
        builder.AddComponentParameter(21, "Color", Color.Primary);
        builder.AddComponentParameter(22, "Size", Size.Small);
        builder.AddComponentParameter(23, "StartIcon", Icons.Material.Filled.Add);
        builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNewStepToDraft));
        builder.AddAttribute(25, "ChildContent", TextContent("Add Step"));
        builder.CloseComponent();

        builder.CloseElement();

        for (int i = 0; i < _draftSteps.Count; i++)
        {
            // Copies the loop index so each card's lambda captures its own value. If the lambdas
            // captured i, they would all see its final value: with three steps, every card would
            // read "Step 4" and try to delete index 3, which RemoveDraftStep ignores as out of
            // range.
            var idx = i;
            var step = _draftSteps[idx];

            builder.OpenComponent<MudCard>(26);
            builder.AddComponentParameter(27, "Elevation", 0);
            builder.AddComponentParameter(28, "Class", "pa-3 mb-3 rounded-lg border border-solid");
            builder.AddComponentParameter(29, "Style", "border-color: #CBD5E1; background-color: #F8FAFC;");
            builder.AddAttribute(30, "ChildContent", (RenderFragment)(b => RenderDraftStep(b, step, idx)));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Edits one draft step. The callbacks write straight into the captured DraftStepItem, so edits
    /// survive re-renders without any index lookup. The label shows idx + 1, so numbering always
    /// follows the current list order.
    /// </summary>
    private void RenderDraftStep(RenderTreeBuilder builder, DraftStepItem step, int idx)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-space-between align-center mb-2");

        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", Typo.caption);
        builder.AddComponentParameter(4, "Class", "font-weight-bold");
        builder.AddAttribute(5, "ChildContent", TextContent($"Step {idx + 1}"));
        builder.CloseComponent();

        // The delete button is shown only while more than one step exists, so the dialog cannot
        // remove the last remaining step.
        if (_draftSteps.Count > 1)
        {
            builder.OpenComponent<MudIconButton>(6);
            builder.AddComponentParameter(7, "Icon", Icons.Material.Filled.Delete);
            builder.AddComponentParameter(8, "Color", Color.Error);
            builder.AddComponentParameter(9, "Size", Size.Small);
            builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveDraftStep(idx)));
            builder.CloseComponent();
        }

        builder.CloseElement();

        builder.OpenComponent<MudTextField<string>>(11);
        builder.AddComponentParameter(12, "Label", "Step Title");
        builder.AddComponentParameter(13, "Required", true);
        builder.AddComponentParameter(14, "Variant", Variant.Outlined);
        builder.AddComponentParameter(15, "Margin", Margin.Dense);
        builder.AddComponentParameter(16, "Class", "mb-2");
        builder.AddComponentParameter(17, "Value", step.Title);
        builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { step.Title = value; }));
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(19);
        builder.AddComponentParameter(20, "Label", "Step Instructions");
        builder.AddComponentParameter(21, "Variant", Variant.Outlined);
        builder.AddComponentParameter(22, "Margin", Margin.Dense);
        builder.AddComponentParameter(23, "Lines", 2);
        builder.AddComponentParameter(24, "Class", "mb-2");
        builder.AddComponentParameter(25, "Value", step.Description);
        builder.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { step.Description = value; }));
        builder.CloseComponent();

        builder.OpenComponent<MudSwitch<bool>>(27);
        builder.AddComponentParameter(28, "Label", "Requires Partner Verification & Sign-off");
        builder.AddComponentParameter(29, "Color", Color.Warning);
        builder.AddComponentParameter(30, "Value", step.RequiresApproval);
        builder.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { step.RequiresApproval = value; }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Cancel only closes the dialog and leaves the draft as it is. Reopening through
    /// OpenCreateVersionModal rebuilds the draft anyway, and Publish runs SaveNewVersionAsync.
    /// </summary>
    private void RenderDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isCreateModalOpen = false; }));
        builder.AddComponentParameter(2, "Variant", Variant.Text);
        builder.AddAttribute(3, "ChildContent", TextContent("Cancel"));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(4);
        builder.AddComponentParameter(5, "Color", Color.Primary);
        builder.AddComponentParameter(6, "Variant", Variant.Filled);
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveNewVersionAsync));
        builder.AddAttribute(8, "ChildContent", TextContent("Publish Version"));
        builder.CloseComponent();
    }

    /// <summary>
    /// Loads the definitions before any preselection so the select already has its options when the
    /// id from the query is applied; an empty Guid is treated the same as no query value.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAllDefinitionsAsync();

        if (DefIdQuery.HasValue && DefIdQuery.Value != Guid.Empty)
        {
            _selectedDefinitionId = DefIdQuery.Value;
            await OnDefinitionChangedAsync();
        }
    }

    private async Task LoadAllDefinitionsAsync()
    {
        try
        {
            // Requests definitions with PageSize 100 and keeps only the items, dropping the
            // tuple's second element. On an exception the previous list stays in place and the
            // error text is shown in a snackbar.
            var (items, _) = await CatalogService.GetDefinitionsAsync(new ComplianceCatalogFilterDto(PageSize: 100));
            _allDefinitions = items;
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading definitions: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Reloads everything that depends on the selected definition. With no id it clears the detail,
    /// templates, active template and steps, and returns without showing the spinner. Otherwise it
    /// fetches the detail and the templates one after the other, then picks which version to show.
    /// </summary>
    private async Task OnDefinitionChangedAsync()
    {
        if (!_selectedDefinitionId.HasValue)
        {
            _selectedDefinition = null;
            _templates.Clear();
            _activeTemplate = null;
            _currentSteps.Clear();
            return;
        }

        _isLoading = true;
        try
        {
            _selectedDefinition = await CatalogService.GetDefinitionDetailAsync(_selectedDefinitionId.Value);
            _templates = await CatalogService.GetTemplatesForDefinitionAsync(_selectedDefinitionId.Value);

            // Prefers the version flagged current and falls back to the first in list order. For
            // example, with v1 not current and v2 current, v2 is shown; if no version is flagged,
            // the first entry is shown.
            var active = _templates.FirstOrDefault(t => t.IsCurrentVersion) ?? _templates.FirstOrDefault();
            // When the list is empty, the active template and steps are cleared, so the page falls
            // through to the no-templates card.
            if (active != null)
            {
                await SelectTemplateAsync(active);
            }
            else
            {
                _activeTemplate = null;
                _currentSteps.Clear();
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading templates: {ex.Message}", Severity.Error);
        }
        finally { _isLoading = false; }
    }

    /// <summary>
    /// Sets _activeTemplate before fetching, so the highlight and header switch at once.
    /// _currentSteps is replaced only when the fetch succeeds, and a failure is reported in a
    /// snackbar.
    /// </summary>
    private async Task SelectTemplateAsync(ComplianceTemplateSummaryDto template)
    {
        _activeTemplate = template;
        try
        {
            _currentSteps = await CatalogService.GetTemplateStepsAsync(template.Id);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading steps: {ex.Message}", Severity.Error);
        }
    }

    // --- DRAFTING NEW VERSION ---
    private void OpenCreateVersionModal()
    {
        // Suggests a title from the definition code and the next number after the current version
        // count. With two listed templates the suggestion ends in "v3"; before the detail loads,
        // the code part is empty.
        _newVersionTitle = $"{_selectedDefinition?.Code} Workflow Template v{_templates.Count + 1}";
        // Replaces any previous draft with three starter steps, of which only the last needs
        // approval, then opens the dialog.
        _draftSteps = new List<DraftStepItem>
        {
            new() { Title = "Data Collection & Document Ingestion", Description = "Gather accounting statements and source records", RequiresApproval = false },
            new() { Title = "Computation & Reconciliation", Description = "Draft liability and input credit computations", RequiresApproval = false },
            new() { Title = "Partner Review & Sign-Off", Description = "Statutory verification and formal approval", RequiresApproval = true }
        };
        _isCreateModalOpen = true;
    }

    private void AddNewStepToDraft()
    {
        // Appends a step whose title number is the new list length; with three steps the new one
        // is "Task Step 4".
        _draftSteps.Add(new DraftStepItem
        {
            Title = $"Task Step {_draftSteps.Count + 1}",
            Description = "Describe step execution activities",
            RequiresApproval = false
        });
    }

    private void RemoveDraftStep(int index)
    {
        // Ignores indexes outside the list, so a stale or repeated delete click cannot throw.
        if (index >= 0 && index < _draftSteps.Count)
        {
            _draftSteps.RemoveAt(index);
        }
    }

    private async Task SaveNewVersionAsync()
    {
        // Stops before calling the service when no definition is selected or the version title is
        // blank, showing the same warning in both cases.
        if (!_selectedDefinitionId.HasValue || string.IsNullOrWhiteSpace(_newVersionTitle))
        {
            Snackbar.Add("Title is required.", Severity.Warning);
            return;
        }

        try
        {
            // Step sequence numbers come from list position starting at 1, so a draft of A, B and
            // C saves as 1, 2 and 3 whatever their titles say. The sixth argument is 1 only for
            // steps with approval switched on, and each step is sent with an empty evidence list.
            var stepsDto = _draftSteps.Select((s, idx) => new SaveTemplateStepDto(
                null, idx + 1, s.Title, s.Description, s.RequiresApproval, s.RequiresApproval ? 1 : null, new List<SaveTemplateEvidenceDto>()
            )).ToList();

            // The new version's effective time is the moment of publishing, in UTC.
            var payload = new CreateNewTemplateVersionDto(
                _selectedDefinitionId.Value, _newVersionTitle, DateTime.UtcNow, stepsDto
            );

            // After a successful publish the dialog closes and OnDefinitionChangedAsync reloads
            // the versions, which selects the current version again. On failure the dialog stays
            // open with the draft unchanged so it can be resubmitted.
            await CatalogService.CreateNewTemplateVersionAsync(payload);
            Snackbar.Add("New template version published successfully.", Severity.Success);
            _isCreateModalOpen = false;
            await OnDefinitionChangedAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to create template version: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Mutable reference type so that the dialog's field callbacks can change a step in place
    /// through the captured object. Title starts empty; Description may be null.
    /// </summary>
    private class DraftStepItem
    {
        public string Title { get; set; } = string.Empty;
        public string? Description { get; set; }
        public bool RequiresApproval { get; set; }
    }
}
