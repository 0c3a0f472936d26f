/*
 * Admin page that lets a user pick a compliance definition, see its applicability rules, and
 * create, edit or delete them through IComplianceCatalogService. On start it loads the definition
 * list. When the defId query value holds a usable Guid, it also selects that definition and loads
 * its detail and rules. The rule dialog works on page fields (_editingRuleId, _ruleCode,
 * _ruleDescription, _ruleIsActive, _criteriaRows): the two open methods fill them and
 * SaveRuleAsync turns them into a SaveComplianceRuleDto. A successful save or delete reloads the
 * rules through OnDefinitionChangedAsync. BuildRenderTree and its helpers build the markup by hand
 * and pick a spinner, a prompt, a baseline card or a rules table from the loading, selection and
 * rule state.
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
/// Dedicated UI administration editor for overriding statutory compliance applicability criteria.
/// </summary>
[Route("/admin/compliance/rules")]
public class ComplianceRulesPage : ComponentBase
{
    [Inject]
    private IDialogService DialogService { get; set; } = null!;
    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;
    [Inject]
    private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// Used only for the role check at the top of BuildRenderTree, which decides whether the editor
    /// renders at all.
    /// </summary>
    [Inject]
    private IOrganizationContextService OrgContext { get; set; } = null!;
    /// <summary>
    /// The page's only data source: definitions, definition detail, rules, saving and deleting all
    /// go through this service.
    /// </summary>
    [Inject]
    private IComplianceCatalogService CatalogService { get; set; } = null!;

    /// <summary>
    /// Blazor fills this from the defId query string value. The page reads it only in
    /// OnInitializedAsync, to preselect a definition on first load.
    /// </summary>
    [SupplyParameterFromQuery(Name = "defId")]
    public Guid? DefIdQuery { get; set; }

    /// <summary>
    /// True while OnDefinitionChangedAsync awaits the service. While it is set, BuildRenderTree
    /// shows a spinner in place of the prompt, baseline card or table.
    /// </summary>
    private bool _isLoading;

    /// <summary>
    /// Options for the definition picker, filled once by LoadAllDefinitionsAsync. It stays empty if
    /// that load fails.
    /// </summary>
    private List<ComplianceDefinitionListItemDto> _allDefinitions = [];
    /// <summary>
    /// The picker's current value and the key for every detail load, rule load and save. Null means
    /// nothing is chosen, and the page then shows the selection prompt.
    /// </summary>
    private Guid? _selectedDefinitionId;
    /// <summary>
    /// Detail of the chosen definition. It feeds the chips beside the picker and the default rule
    /// code in OpenCreateRuleDialog.
    /// </summary>
    private ComplianceDefinitionDetailDto? _selectedDefinition;
    /// <summary>
    /// Rules of the chosen definition as last loaded. An empty list selects the baseline card, and
    /// the table's serial numbers come from positions in this list.
    /// </summary>
    private List<ComplianceRuleSummaryDto> _rules = [];

    // Create/Edit Dialog model
    private bool _isRuleDialogOpen;
    /// <summary>
    /// Null while creating and the rule's id while editing. It picks the dialog title and icon and
    /// becomes the Id on the saved DTO.
    /// </summary>
    private Guid? _editingRuleId;
    /// <summary>
    /// Bound both ways to the dialog's code field. SaveRuleAsync refuses to save when it is empty
    /// or whitespace, and the same holds for _ruleDescription.
    /// </summary>
    private string _ruleCode = string.Empty;
    private string _ruleDescription = string.Empty;
    private bool _ruleIsActive = true;

    // Dynamic list of Criteria rows
    private class CriteriaItemModel
    {
        /// <summary>
        /// Mutable properties let the dialog's selects and text field write each change straight
        /// into the row object their callbacks captured. The defaults describe a single
        /// HasGstRegistration EQUALS "true" check.
        /// </summary>
        public string FieldName { get; set; } = "HasGstRegistration";
        public string Operator { get; set; } = "EQUALS";
        public string TargetValue { get; set; } = "true";
    }

    /// <summary>
    /// Rows shown in the dialog. Each one becomes one SaveRuleCriteriaDto, in list order. Both open
    /// methods leave at least one row here.
    /// </summary>
    private List<CriteriaItemModel> _criteriaRows = [];

    /// <summary>
    /// One readonly instance, so every render passes the same options object to the dialog.
    /// </summary>
    private readonly DialogOptions _dialogOptions = new()
    {
        MaxWidth = MaxWidth.ExtraLarge,
        FullWidth = true,
        CloseButton = true
    };

    /// <summary>
    /// Inline SVG markup, passed as the Icon or StartIcon value of the header, buttons and icons
    /// below.
    /// </summary>
    private const string HeaderIconSvg = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M16.54,11L13,7.46l1.41-1.41l2.12,2.12l4.24-4.24l1.41,1.41L16.54,11z M11,7H2v2h9V7z M21,13.41L19.59,12L17,14.59 L14.41,12L13,13.41L15.59,16L13,18.59L14.41,20L17,17.41L19.59,20L21,18.59L18.41,16L21,13.41z M11,15H2v2h9V15z\"/></g>";
    private const string BackIconSvg = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";
    private const string PreviewIconSvg = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zM9 17H7v-7h2v7zm4 0h-2V7h2v10zm4 0h-2v-4h2v4z\"/>";
    private const string AddIconSvg = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";
    private const string BaselineIconSvg = "<path d=\"M0 0h24v24H0V0zm0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16.59 7.58L10 14.17l-3.59-3.58L5 12l5 5 8-8zM12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/>";
    private const string EditIconSvg = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
    private const string DeleteIconSvg = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";
    private const string AddCircleIconSvg = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm5 11h-4v4h-2v-4H7v-2h4V7h2v4h4v2z\"/>";

    /// <summary>
    /// Value is what gets stored as a criterion's FieldName, and Text is only the label in the
    /// select. The target value is still typed and saved as free text whatever type hint the label
    /// shows.
    /// </summary>
    private static readonly (string Value, string Text)[] AttributeOptions =
    [
        ("HasGstRegistration", "Has GST Registration (bool)"),
        ("AnnualTurnoverInr", "Annual Turnover INR (decimal)"),
        ("IsCompositionScheme", "Is Composition Scheme (bool)"),
        ("HasPfRegistration", "Has PF Registration (bool)"),
        ("HasEsiRegistration", "Has ESI Registration (bool)"),
        ("HasTdsApplicability", "Has TDS Applicability (bool)"),
        ("HasProfessionalTax", "Has Professional Tax (bool)"),
        ("State", "State / Jurisdiction (text)"),
        ("OrgTypeCode", "Organization Type (text)"),
        ("EmployeeCount", "Employee Count (text)")
    ];

    /// <summary>
    /// Each Value is stored as the criterion's Operator exactly as listed. This page only collects
    /// and shows these strings and does not evaluate them.
    /// </summary>
    private static readonly (string Value, string Text)[] OperatorOptions =
    [
        ("EQUALS", "EQUALS (=)"),
        ("NOT_EQUALS", "NOT EQUALS (!=)"),
        ("GREATER_THAN", "GREATER THAN (>)"),
        ("LESS_THAN", "LESS THAN (<)"),
        ("GREATER_OR_EQUAL", "GREATER OR EQUAL (>=)"),
        ("LESS_OR_EQUAL", "LESS OR EQUAL (<=)"),
        ("IN", "IN (CSV)")
    ];

    /// <summary>
    /// The definition list loads before the preselection, so the picker options are filled by the
    /// time the preselected definition's rules are fetched.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAllDefinitionsAsync();

        // A query value equal to Guid.Empty is ignored in the same way as a missing one, and the
        // page then opens with nothing selected.
        if (DefIdQuery.HasValue && DefIdQuery.Value != Guid.Empty)
        {
            // The field must be set before the call, because OnDefinitionChangedAsync reads
            // _selectedDefinitionId and takes no parameter.
            _selectedDefinitionId = DefIdQuery.Value;
            await OnDefinitionChangedAsync();
        }
    }

    private async Task LoadAllDefinitionsAsync()
    {
        try
        {
            // Only the first element of the returned tuple is kept, as the picker list, and the
            // second is discarded. The filter is built from fixed values, so the picker shows
            // exactly what this one call returns.
            var (items, _) = await CatalogService.GetDefinitionsAsync(new ComplianceCatalogFilterDto(null, null, null, null, null, null, 1, 100, null, false));
            _allDefinitions = items;
        }
        catch (Exception ex)
        {
            // On failure the list keeps its previous content, which is empty on first load. The
            // page still renders, and the message appears in a snackbar.
            Snackbar.Add($"Error loading definitions: {ex.Message}", Severity.Error);
        }
    }

    private async Task OnDefinitionChangedAsync()
    {
        // With no selection, the detail and rules are cleared without calling the service. Clear
        // empties the existing list in place, and BuildRenderTree then shows the prompt because it
        // checks the selection before the rule count.
        if (_selectedDefinitionId == null)
        {
            _selectedDefinition = null;
            _rules.Clear();
            return;
        }

        // Blazor renders after the first await of a lifecycle or event handler, so the spinner is
        // visible while the service calls run. The finally block resets the flag even when a call
        // throws.
        _isLoading = true;
        try
        {
            // Detail and rules load one after the other. If the rules call throws, the detail
            // already assigned stays and _rules keeps its previous content.
            _selectedDefinition = await CatalogService.GetDefinitionDetailAsync(_selectedDefinitionId.Value);
            _rules = await CatalogService.GetRulesForDefinitionAsync(_selectedDefinitionId.Value);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading rules: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isLoading = false;
        }
    }

    private void OpenCreateRuleDialog()
    {
        // Every dialog field is reset, so values left from an earlier edit do not carry into a new
        // rule.
        _editingRuleId = null;
        // The default code is the definition code plus "_APPLICABLE_1": for a code "ABC" that
        // gives "ABC_APPLICABLE_1". If _selectedDefinition is null, concatenating null gives just
        // "_APPLICABLE_1". The suffix is always 1, whatever number of rules already exists.
        _ruleCode = _selectedDefinition?.Code + "_APPLICABLE_1";
        _ruleDescription = "Mandatory filing for entities meeting business thresholds.";
        _ruleIsActive = true;
        // A new rule starts with one criterion row, so the dialog never opens with an empty
        // criteria list.
        _criteriaRows =
        [
            new CriteriaItemModel { FieldName = "HasGstRegistration", Operator = "EQUALS", TargetValue = "true" }
        ];
        _isRuleDialogOpen = true;
    }

    private void OpenEditRuleDialog(ComplianceRuleSummaryDto rule)
    {
        // Keeping the id makes SaveRuleAsync send an edit rather than a create.
        _editingRuleId = rule.Id;
        _ruleCode = rule.RuleCode;
        _ruleDescription = rule.Description;
        _ruleIsActive = rule.IsActive;
        // Each criterion is copied into a new CriteriaItemModel, so dialog edits change only these
        // copies. The rule held in _rules and the table stay as they were until a save reloads
        // them, which means Cancel leaves nothing half changed.
        _criteriaRows = rule.Criteria.Select(c => new CriteriaItemModel
        {
            FieldName = c.FieldName,
            Operator = c.Operator,
            TargetValue = c.TargetValue
        }).ToList();

        // A rule with no criteria gets one default row. The remove button is hidden while only one
        // row exists, so saving this dialog stores that criterion or an edited form of it.
        if (!_criteriaRows.Any())
        {
            _criteriaRows.Add(new CriteriaItemModel { FieldName = "HasGstRegistration", Operator = "EQUALS", TargetValue = "true" });
        }
        _isRuleDialogOpen = true;
    }

    private void AddCriterionRow()
    {
        // Each added row starts as AnnualTurnoverInr GREATER_THAN "2000000". The number is kept as
        // a string, like every target value.
        _criteriaRows.Add(new CriteriaItemModel { FieldName = "AnnualTurnoverInr", Operator = "GREATER_THAN", TargetValue = "2000000" });
    }

    private void RemoveCriterionRow(int index)
    {
        // An index outside 0 to Count - 1 does nothing here, instead of letting RemoveAt throw
        // ArgumentOutOfRangeException.
        if (index >= 0 && index < _criteriaRows.Count)
        {
            _criteriaRows.RemoveAt(index);
        }
    }

    private async Task SaveRuleAsync()
    {
        // Only the selection, the code and the description are checked. Criteria rows are sent as
        // they stand, including empty target values. The early return keeps the dialog open with
        // the user's entries.
        if (_selectedDefinitionId == null || string.IsNullOrWhiteSpace(_ruleCode) || string.IsNullOrWhiteSpace(_ruleDescription))
        {
            Snackbar.Add("Code and Description are required.", Severity.Warning);
            return;
        }

        try
        {
            // A null Id marks a create and a set one marks an edit, taken from _editingRuleId
            // set by the open methods. The organisation and the effective dates are always sent
            // as null from this page.
            var saveDto = new SaveComplianceRuleDto(
                Id: _editingRuleId,
                ComplianceDefinitionId: _selectedDefinitionId.Value,
                OrganizationId: null,
                RuleCode: _ruleCode,
                Description: _ruleDescription,
                IsActive: _ruleIsActive,
                EffectiveFrom: null,
                EffectiveTo: null,
                Criteria: _criteriaRows.Select(c => new SaveRuleCriteriaDto(
                    Id: null,
                    FieldName: c.FieldName,
                    Operator: c.Operator,
                    TargetValue: c.TargetValue
                )).ToList()
            );

            // Each criterion is sent with a null Id, also when editing. The success message,
            // dialog close and reload run only when this call returns without throwing. On an
            // exception the dialog stays open with its entries, so the user can change them and
            // save again.
            await CatalogService.SaveRuleAsync(saveDto);
            Snackbar.Add("Applicability rule saved successfully.", Severity.Success);
            _isRuleDialogOpen = false;
            // The dialog is closed before the reload, and OnDefinitionChangedAsync then fetches
            // the rules again, so the table shows the new or changed rule.
            await OnDefinitionChangedAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to save rule: {ex.Message}", Severity.Error);
        }
    }

    private async Task DeleteRuleAsync(Guid ruleId)
    {
        try
        {
            // Only a true result counts as a removal: it shows the success message and reloads. A
            // false result leaves the table as it was and shows nothing.
            if (await CatalogService.DeleteRuleAsync(ruleId))
            {
                Snackbar.Add("Rule removed.", Severity.Success);
                await OnDefinitionChangedAsync();
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to delete rule: {ex.Message}", Severity.Error);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title is set before the role check, so it appears for every user, including
        // those who are refused.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Applicability Rules & Criteria Engine | GARRORA Admin")));
        builder.CloseComponent();

        // A user holding neither role gets only the title and this alert. The return skips the
        // header, picker, rules and dialog, so none of their buttons or handlers render for that
        // user.
        if (!OrgContext.HasRole("PLATFORM_ADMIN") && !OrgContext.HasRole("CA_PARTNER"))
        {
            builder.OpenComponent<MudAlert>(3);
            builder.AddComponentParameter(4, "Severity", Severity.Error);
            builder.AddComponentParameter(5, "Class", "my-8");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(b => b.AddContent(7, "Access Denied. You do not have permissions to manage Compliance Applicability Rules.")));
            builder.CloseComponent();
            return;
        }

        // Each helper runs inside its own region. Blazor compares sequence numbers only within a
        // region, so every helper can start counting at 0 without clashing with the numbers used
        // here.
        builder.OpenRegion(8);
        BuildPageHeader(builder);
        builder.CloseRegion();

        builder.OpenRegion(9);
        BuildDefinitionPicker(builder);
        builder.CloseRegion();

        // The order of the checks sets the priority: loading first, then a missing selection, then
        // an empty rule list. During the reload after a save or delete, the table gives way to the
        // spinner.
        if (_isLoading)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "d-flex justify-center my-12");
            builder.OpenComponent<MudProgressCircular>(12);
            builder.AddComponentParameter(13, "Color", Color.Primary);
            builder.AddComponentParameter(14, "Indeterminate", true);
            builder.AddComponentParameter(15, "Size", Size.Large);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (!_selectedDefinitionId.HasValue)
        {
            builder.OpenComponent<MudAlert>(16);
            builder.AddComponentParameter(17, "Severity", Severity.Info);
            builder.AddComponentParameter(18, "Class", "my-6");
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(b => b.AddContent(20, "Please select a compliance definition above to view and configure its applicability criteria.")));
            builder.CloseComponent();
        }
        else if (!_rules.Any())
        {
            // A selected definition without rules gets the baseline card. The card's text presents
            // the definition as applying to every organization and offers the same create action
            // as the header button.
            builder.OpenRegion(21);
            BuildBaselineCard(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(22);
            BuildRulesTable(builder);
            builder.CloseRegion();
        }

        // The dialog is built on every render for allowed users. Whether it shows depends only on
        // _isRuleDialogOpen, passed through its Visible parameter.
        builder.OpenRegion(23);
        BuildRuleDialog(builder);
        builder.CloseRegion();
    }

    private void BuildPageHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageHeader>(0);
        builder.AddComponentParameter(1, "Title", "Statutory Applicability Rules & Criteria Engine");
        builder.AddComponentParameter(2, "Subtitle", "Deterministic business logic evaluating entity type, turnover thresholds, registrations and jurisdictions.");
        builder.AddComponentParameter(3, "Icon", HeaderIconSvg);
        builder.AddComponentParameter(4, "BadgeText", "DETERMINISTIC ENGINE");
        // ActionContent is a fragment the PageHeader renders in its action area. Its sequence
        // numbers continue after the header's own parameters.
        builder.AddAttribute(5, "ActionContent", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(6);
            actions.AddComponentParameter(7, "Variant", Variant.Outlined);
            actions.AddComponentParameter(8, "Color", Color.Secondary);
            actions.AddComponentParameter(9, "StartIcon", BackIconSvg);
            actions.AddComponentParameter(10, "Href", "/admin/compliance");
            actions.AddComponentParameter(11, "Size", Size.Small);
            actions.AddAttribute(12, "ChildContent", (RenderFragment)(b => b.AddContent(13, "Back to Catalog")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(14);
            actions.AddComponentParameter(15, "Variant", Variant.Outlined);
            actions.AddComponentParameter(16, "Color", Color.Warning);
            actions.AddComponentParameter(17, "StartIcon", PreviewIconSvg);
            actions.AddComponentParameter(18, "Href", "/admin/compliance/preview");
            actions.AddComponentParameter(19, "Size", Size.Small);
            actions.AddAttribute(20, "ChildContent", (RenderFragment)(b => b.AddContent(21, "Test Applicability")));
            actions.CloseComponent();

            // The create button appears only once a definition is chosen. SaveRuleAsync still
            // checks the selection itself.
            if (_selectedDefinitionId.HasValue)
            {
                actions.OpenComponent<MudButton>(22);
                actions.AddComponentParameter(23, "Variant", Variant.Filled);
                actions.AddComponentParameter(24, "Color", Color.Primary);
                actions.AddComponentParameter(25, "StartIcon", AddIconSvg);
                // Creating the callback with this as receiver makes Blazor render the page again
                // after the handler, so the dialog opens without an explicit StateHasChanged call.
                actions.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateRuleDialog));
                actions.AddComponentParameter(27, "Size", Size.Small);
                actions.AddAttribute(28, "ChildContent", (RenderFragment)(b => b.AddContent(29, "New Applicability Rule")));
                actions.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private void BuildDefinitionPicker(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(0);
        builder.AddComponentParameter(1, "Elevation", 1);
        builder.AddComponentParameter(2, "Class", "mb-4 pa-4 rounded-lg border border-solid");
        builder.AddComponentParameter(3, "Style", "border-color: #E2E8F0;");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudGrid>(5);
            card.AddComponentParameter(6, "Spacing", 2);
            card.AddComponentParameter(7, "Class", "align-center");
            card.AddAttribute(8, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(9);
                grid.AddComponentParameter(10, "xs", 12);
                grid.AddComponentParameter(11, "md", 6);
                grid.AddAttribute(12, "ChildContent", (RenderFragment)(item =>
                {
                    // The generic type is Guid?, so the picker can hold no value, which matches a
                    // null _selectedDefinitionId.
                    item.OpenComponent<MudSelect<Guid?>>(13);
                    item.AddComponentParameter(14, "Label", "Select Compliance Definition");
                    item.AddComponentParameter(15, "Variant", Variant.Outlined);
                    item.AddComponentParameter(16, "Margin", Margin.Dense);
                    // This callback ignores its argument and calls OnDefinitionChangedAsync, which
                    // reads _selectedDefinitionId. It relies on the ValueChanged callback below
                    // having stored the new id by then.
                    item.AddComponentParameter(17, "SelectedValuesChanged", EventCallback.Factory.Create<IEnumerable<Guid?>>(this, _ => OnDefinitionChangedAsync()));
                    item.AddComponentParameter(18, "Value", _selectedDefinitionId);
                    item.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => { _selectedDefinitionId = value; }));
                    item.AddAttribute(20, "ChildContent", (RenderFragment)(options =>
                    {
                        foreach (var def in _allDefinitions)
                        {
                            options.OpenComponent<MudSelectItem<Guid?>>(21);
                            // The cast makes each item's value a Guid?, matching the
                            // MudSelect<Guid?> it sits in.
                            options.AddComponentParameter(22, "Value", (Guid?)def.Id);
                            options.AddAttribute(23, "ChildContent", (RenderFragment)(b =>
                            {
                                // Each option reads code, dash, title, then the category in
                                // brackets. For example, code "ABC", title "Returns" and category
                                // "Tax" give "ABC - Returns (Tax)".
                                b.AddContent(24, def.Code);
                                b.AddContent(25, " - ");
                                b.AddContent(26, def.Title);
                                b.AddContent(27, " (");
                                b.AddContent(28, def.CategoryName);
                                b.AddContent(29, ")");
                            }));
                            options.CloseComponent();
                        }
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(30);
                grid.AddComponentParameter(31, "xs", 12);
                grid.AddComponentParameter(32, "md", 6);
                grid.AddAttribute(33, "ChildContent", (RenderFragment)(item =>
                {
                    // While _selectedDefinition is null this column renders nothing. Once the
                    // detail loads, it shows the code and frequency chips and the title.
                    if (_selectedDefinition != null)
                    {
                        item.OpenElement(34, "div");
                        item.AddAttribute(35, "class", "d-flex align-center gap-2");

                        item.OpenComponent<MudChip<string>>(36);
                        item.AddComponentParameter(37, "Color", Color.Primary);
                        item.AddComponentParameter(38, "Size", Size.Small);
                        item.AddAttribute(39, "ChildContent", (RenderFragment)(b => b.AddContent(40, _selectedDefinition.Code)));
                        item.CloseComponent();

                        item.OpenComponent<MudChip<string>>(41);
                        item.AddComponentParameter(42, "Color", Color.Info);
                        item.AddComponentParameter(43, "Size", Size.Small);
                        item.AddAttribute(44, "ChildContent", (RenderFragment)(b => b.AddContent(45, _selectedDefinition.Frequency)));
                        item.CloseComponent();

                        item.OpenComponent<MudText>(46);
                        item.AddComponentParameter(47, "Typo", Typo.body2);
                        item.AddComponentParameter(48, "Class", "font-weight-medium");
                        item.AddAttribute(49, "ChildContent", (RenderFragment)(b => b.AddContent(50, _selectedDefinition.Title)));
                        item.CloseComponent();

                        item.CloseElement();
                    }
                }));
                grid.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildBaselineCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(0);
        builder.AddComponentParameter(1, "Elevation", 1);
        builder.AddComponentParameter(2, "Class", "pa-8 text-center rounded-lg border border-solid");
        builder.AddComponentParameter(3, "Style", "border-color: #E2E8F0;");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudIcon>(5);
            card.AddComponentParameter(6, "Icon", BaselineIconSvg);
            card.AddComponentParameter(7, "Size", Size.Large);
            card.AddComponentParameter(8, "Color", Color.Success);
            card.AddComponentParameter(9, "Class", "mb-2");
            card.CloseComponent();

            card.OpenComponent<MudText>(10);
            card.AddComponentParameter(11, "Typo", Typo.h6);
            card.AddComponentParameter(12, "Class", "font-weight-bold");
            card.AddAttribute(13, "ChildContent", (RenderFragment)(b => b.AddContent(14, "Universal Baseline Applicability")));
            card.CloseComponent();

            card.OpenComponent<MudText>(15);
            card.AddComponentParameter(16, "Typo", Typo.body2);
            card.AddComponentParameter(17, "Color", Color.Secondary);
            card.AddComponentParameter(18, "Class", "mb-4");
            card.AddAttribute(19, "ChildContent", (RenderFragment)(b => b.AddContent(20, "No restrictive criteria have been assigned. This statutory compliance is considered universally applicable to all managed client organizations.")));
            card.CloseComponent();

            card.OpenComponent<MudButton>(21);
            card.AddComponentParameter(22, "Variant", Variant.Filled);
            card.AddComponentParameter(23, "Color", Color.Primary);
            card.AddComponentParameter(24, "StartIcon", AddIconSvg);
            // Uses the same OpenCreateRuleDialog handler as the header button, so both paths fill
            // the dialog identically.
            card.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateRuleDialog));
            card.AddAttribute(26, "ChildContent", (RenderFragment)(b => b.AddContent(27, "Add Selective Rule Criteria")));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildRulesTable(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(0);
        builder.AddComponentParameter(1, "Elevation", 1);
        builder.AddComponentParameter(2, "Class", "rounded-lg border border-solid");
        builder.AddComponentParameter(3, "Style", "border-color: #E2E8F0;");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudTable<ComplianceRuleSummaryDto>>(5);
            // The table reads _rules. Every load replaces or clears that list, and the next render
            // shows the current rules.
            card.AddComponentParameter(6, "Items", _rules);
            card.AddComponentParameter(7, "Hover", true);
            card.AddComponentParameter(8, "Dense", true);
            card.AddComponentParameter(9, "Striped", true);
            // Seven header cells, matching the seven cells BuildRuleRow emits in the same order.
            // Adding or moving a column means changing both places.
            card.AddAttribute(10, "HeaderContent", (RenderFragment)(header =>
            {
                AddHeaderCell(header, 11, "Sl No.", "width: 50px;");
                AddHeaderCell(header, 12, "Rule Code", null);
                AddHeaderCell(header, 13, "Description / Rationale", null);
                AddHeaderCell(header, 14, "Evaluation Criteria (AND)", null);
                AddHeaderCell(header, 15, "Effective Period", null);
                AddHeaderCell(header, 16, "Status", null);
                AddHeaderCell(header, 17, "Actions", "text-align: right;");
            }));
            // MudTable calls this RenderFragment<T> once per item, passing that rule. The region
            // lets BuildRuleRow number its frames from 0.
            card.AddAttribute(18, "RowTemplate", (RenderFragment<ComplianceRuleSummaryDto>)(rule => row =>
            {
                row.OpenRegion(19);
                BuildRuleRow(row, rule);
                row.CloseRegion();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string text, string? style)
    {
        // The caller's sequence number becomes the region's, and the inner numbers 0 to 3 stay
        // fixed. That way several header cells from one fragment do not collide.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        // The Style parameter is added only when a style is passed. With null the cell keeps the
        // table's default styling.
        if (style != null)
        {
            builder.AddComponentParameter(1, "Style", style);
        }
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(3, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void BuildRuleRow(RenderTreeBuilder row, ComplianceRuleSummaryDto rule)
    {
        row.OpenComponent<MudTd>(0);
        row.AddComponentParameter(1, "DataLabel", "Sl No.");
        // The serial number is the rule's position in _rules plus one, so the first rule shows 1.
        // IndexOf searches the list once for every row rendered.
        row.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(3, _rules.IndexOf(rule) + 1)));
        row.CloseComponent();

        row.OpenComponent<MudTd>(4);
        row.AddComponentParameter(5, "DataLabel", "Rule Code");
        row.AddAttribute(6, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudChip<string>>(7);
            cell.AddComponentParameter(8, "Size", Size.Small);
            cell.AddComponentParameter(9, "Color", Color.Primary);
            cell.AddComponentParameter(10, "Variant", Variant.Filled);
            cell.AddComponentParameter(11, "Class", "font-weight-bold");
            cell.AddAttribute(12, "ChildContent", (RenderFragment)(b => b.AddContent(13, rule.RuleCode)));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(14);
        row.AddComponentParameter(15, "DataLabel", "Description");
        row.AddAttribute(16, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(17);
            cell.AddComponentParameter(18, "Typo", Typo.body2);
            cell.AddAttribute(19, "ChildContent", (RenderFragment)(b => b.AddContent(20, rule.Description)));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(21);
        row.AddComponentParameter(22, "DataLabel", "Criteria");
        row.AddAttribute(23, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(24, "div");
            cell.AddAttribute(25, "class", "d-flex flex-column gap-1");
            // Each criterion renders as one chip reading field, operator and value, for example
            // AnnualTurnoverInr GREATER_THAN 2000000. The field is in code font and the value in
            // bold. The column header states that these are joined with AND.
            foreach (var crit in rule.Criteria)
            {
                cell.OpenComponent<MudChip<string>>(26);
                cell.AddComponentParameter(27, "Size", Size.Small);
                cell.AddComponentParameter(28, "Color", Color.Default);
                cell.AddComponentParameter(29, "Variant", Variant.Outlined);
                cell.AddAttribute(30, "ChildContent", (RenderFragment)(b =>
                {
                    b.OpenElement(31, "code");
                    b.AddContent(32, crit.FieldName);
                    b.CloseElement();
                    b.AddContent(33, " ");
                    b.AddContent(34, crit.Operator);
                    b.AddContent(35, " ");
                    b.OpenElement(36, "strong");
                    b.AddContent(37, crit.TargetValue);
                    b.CloseElement();
                }));
                cell.CloseComponent();
            }
            cell.CloseElement();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(38);
        row.AddComponentParameter(39, "DataLabel", "Effective");
        row.AddAttribute(40, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(41);
            cell.AddComponentParameter(42, "Typo", Typo.caption);
            cell.AddComponentParameter(43, "Color", Color.Secondary);
            cell.AddAttribute(44, "ChildContent", (RenderFragment)(b =>
            {
                // A null EffectiveFrom shows "All time". The " - " and the end date are added only
                // when EffectiveTo has a value. The dd MMM yyyy format takes month abbreviations
                // from the current culture.
                b.AddContent(45, rule.EffectiveFrom?.ToString("dd MMM yyyy") ?? "All time");
                if (rule.EffectiveTo.HasValue)
                {
                    b.OpenElement(46, "span");
                    b.AddContent(47, " - ");
                    b.AddContent(48, rule.EffectiveTo.Value.ToString("dd MMM yyyy"));
                    b.CloseElement();
                }
            }));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(49);
        row.AddComponentParameter(50, "DataLabel", "Status");
        row.AddAttribute(51, "ChildContent", (RenderFragment)(cell =>
        {
            // The two branches use different sequence numbers, so when a rule's status flips the
            // diff replaces the chip rather than patching it.
            if (rule.IsActive)
            {
                cell.OpenComponent<MudChip<string>>(52);
                cell.AddComponentParameter(53, "Size", Size.Small);
                cell.AddComponentParameter(54, "Color", Color.Success);
                cell.AddComponentParameter(55, "Variant", Variant.Filled);
                cell.AddAttribute(56, "ChildContent", (RenderFragment)(b => b.AddContent(57, "Active")));
                cell.CloseComponent();
            }
            else
            {
                cell.OpenComponent<MudChip<string>>(58);
                cell.AddComponentParameter(59, "Size", Size.Small);
                cell.AddComponentParameter(60, "Color", Color.Default);
                cell.AddComponentParameter(61, "Variant", Variant.Filled);
                cell.AddAttribute(62, "ChildContent", (RenderFragment)(b => b.AddContent(63, "Inactive")));
                cell.CloseComponent();
            }
        }));
        row.CloseComponent();

        row.OpenComponent<MudTd>(64);
        row.AddComponentParameter(65, "DataLabel", "Actions");
        row.AddComponentParameter(66, "Style", "text-align: right;");
        row.AddAttribute(67, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudIconButton>(68);
            cell.AddComponentParameter(69, "Icon", EditIconSvg);
            cell.AddComponentParameter(70, "Size", Size.Small);
            cell.AddComponentParameter(71, "Color", Color.Primary);
            // Both lambdas capture this row's rule, so each row's edit and delete buttons act on
            // their own rule and id.
            cell.AddComponentParameter(72, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditRuleDialog(rule)));
            cell.CloseComponent();

            cell.OpenComponent<MudIconButton>(73);
            cell.AddComponentParameter(74, "Icon", DeleteIconSvg);
            cell.AddComponentParameter(75, "Size", Size.Small);
            cell.AddComponentParameter(76, "Color", Color.Error);
            cell.AddComponentParameter(77, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteRuleAsync(rule.Id)));
            cell.CloseComponent();
        }));
        row.CloseComponent();
    }

    private void BuildRuleDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Options", _dialogOptions);
        // Visible and VisibleChanged bind the dialog both ways. Closing it with the dialog's own
        // close button, enabled in _dialogOptions, writes false back into _isRuleDialogOpen.
        builder.AddComponentParameter(2, "Visible", _isRuleDialogOpen);
        builder.AddComponentParameter(3, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _isRuleDialogOpen = value; }));
        builder.AddAttribute(4, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(5, "div");
            title.AddAttribute(6, "class", "d-flex align-center");
            title.OpenComponent<MudIcon>(7);
            // Icon and title text both switch on _editingRuleId: edit wording when an id is set,
            // create wording when it is null.
            title.AddComponentParameter(8, "Icon", _editingRuleId.HasValue ? EditIconSvg : AddCircleIconSvg);
            title.AddComponentParameter(9, "Color", Color.Primary);
            title.AddComponentParameter(10, "Class", "mr-2");
            title.CloseComponent();
            title.OpenComponent<MudText>(11);
            title.AddComponentParameter(12, "Typo", Typo.h6);
            title.AddAttribute(13, "ChildContent", (RenderFragment)(b => b.AddContent(14, _editingRuleId.HasValue ? "Edit Applicability Rule" : "Create New Applicability Rule")));
            title.CloseComponent();
            title.CloseElement();
        }));
        builder.AddAttribute(15, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenRegion(16);
            BuildRuleDialogContent(content);
            content.CloseRegion();
        }));
        builder.AddAttribute(17, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(18);
            // Cancel only hides the dialog. The fields keep their values until the next call to an
            // open method overwrites them.
            actions.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isRuleDialogOpen = false; }));
            actions.AddComponentParameter(20, "Variant", Variant.Text);
            actions.AddAttribute(21, "ChildContent", (RenderFragment)(b => b.AddContent(22, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(23);
            actions.AddComponentParameter(24, "Color", Color.Primary);
            actions.AddComponentParameter(25, "Variant", Variant.Filled);
            // Save runs SaveRuleAsync directly; no form validation runs in between, so
            // SaveRuleAsync's own checks are what block a save.
            actions.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveRuleAsync));
            actions.AddAttribute(27, "ChildContent", (RenderFragment)(b => b.AddContent(28, "Save Rule")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildRuleDialogContent(RenderTreeBuilder content)
    {
        content.OpenComponent<MudGrid>(0);
        content.AddComponentParameter(1, "Spacing", 2);
        content.AddAttribute(2, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(3);
            grid.AddComponentParameter(4, "xs", 12);
            grid.AddComponentParameter(5, "sm", 6);
            grid.AddAttribute(6, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(7);
                item.AddComponentParameter(8, "Label", "Rule Code (Unique)");
                // Required only marks the field in the UI. The check that actually stops a blank
                // code is in SaveRuleAsync, and the same applies to the description field.
                item.AddComponentParameter(9, "Required", true);
                item.AddComponentParameter(10, "Variant", Variant.Outlined);
                item.AddComponentParameter(11, "Margin", Margin.Dense);
                item.AddComponentParameter(12, "Placeholder", "e.g. GST_TURNOVER_GT_20L, PF_MANDATORY_20_STAFF");
                item.AddComponentParameter(13, "Value", _ruleCode);
                item.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _ruleCode = value; }));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(15);
            grid.AddComponentParameter(16, "xs", 12);
            grid.AddComponentParameter(17, "sm", 6);
            grid.AddAttribute(18, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudSwitch<bool>>(19);
                item.AddComponentParameter(20, "Label", "Rule Enabled in Evaluation");
                item.AddComponentParameter(21, "Color", Color.Success);
                item.AddComponentParameter(22, "Value", _ruleIsActive);
                item.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { _ruleIsActive = value; }));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(24);
            grid.AddComponentParameter(25, "xs", 12);
            grid.AddAttribute(26, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(27);
                item.AddComponentParameter(28, "Label", "Rule Description / Statutory Justification");
                item.AddComponentParameter(29, "Required", true);
                item.AddComponentParameter(30, "Variant", Variant.Outlined);
                item.AddComponentParameter(31, "Margin", Margin.Dense);
                item.AddComponentParameter(32, "Lines", 2);
                item.AddComponentParameter(33, "Value", _ruleDescription);
                item.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _ruleDescription = value; }));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        content.CloseComponent();

        content.OpenComponent<MudDivider>(35);
        content.AddComponentParameter(36, "Class", "my-3");
        content.CloseComponent();

        content.OpenElement(37, "div");
        content.AddAttribute(38, "class", "d-flex justify-space-between align-center mb-2");
        content.OpenElement(39, "div");
        content.OpenComponent<MudText>(40);
        content.AddComponentParameter(41, "Typo", Typo.subtitle2);
        content.AddComponentParameter(42, "Class", "font-weight-bold");
        content.AddAttribute(43, "ChildContent", (RenderFragment)(b => b.AddContent(44, "Criteria Evaluated (Conjunction: AND)")));
        content.CloseComponent();
        content.OpenComponent<MudText>(45);
        content.AddComponentParameter(46, "Typo", Typo.caption);
        content.AddComponentParameter(47, "Color", Color.Secondary);
        content.AddAttribute(48, "ChildContent", (RenderFragment)(b => b.AddContent(49, "All conditions in this rule must be satisfied for the compliance to apply.")));
        content.CloseComponent();
        content.CloseElement();
        content.OpenComponent<MudButton>(50);
        content.AddComponentParameter(51, "Variant", Variant.Outlined);
        content.AddComponentParameter(52, "Color", Color.Primary);
        content.AddComponentParameter(53, "Size", Size.Small);
        content.AddComponentParameter(54, "StartIcon", AddIconSvg);
        content.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCriterionRow));
        content.AddAttribute(56, "ChildContent", (RenderFragment)(b => b.AddContent(57, "Add Condition")));
        content.CloseComponent();
        content.CloseElement();

        // The loop emits the same sequence numbers on every pass, so Blazor matches the cards by
        // position. After a middle row is removed, each later card rebinds to the model that
        // shifted into its place.
        for (var i = 0; i < _criteriaRows.Count; i++)
        {
            // The copy is needed because a C# for loop shares one variable across passes. Without
            // it, every remove button would see the final value, equal to Count, which
            // RemoveCriterionRow ignores.
            var index = i;
            // Each card captures its own row object, so the select and text callbacks below write
            // into that row's model and not into another row's.
            var row = _criteriaRows[index];
            content.OpenComponent<MudCard>(58);
            content.AddComponentParameter(59, "Elevation", 0);
            content.AddComponentParameter(60, "Class", "pa-2 mb-2 rounded-lg border border-solid");
            content.AddComponentParameter(61, "Style", "border-color: #CBD5E1; background-color: #F8FAFC;");
            content.AddAttribute(62, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenElement(63, "div");
                card.AddAttribute(64, "class", "d-flex gap-2 align-center");

                card.OpenComponent<MudSelect<string>>(65);
                card.AddComponentParameter(66, "Label", "Entity Attribute");
                card.AddComponentParameter(67, "Variant", Variant.Outlined);
                card.AddComponentParameter(68, "Margin", Margin.Dense);
                card.AddComponentParameter(69, "Dense", true);
                card.AddComponentParameter(70, "Style", "min-width: 200px;");
                // Value and ValueChanged bind both ways: each choice is written into
                // row.FieldName, and the next render shows it back. Operator and TargetValue
                // follow the same pattern.
                card.AddComponentParameter(71, "Value", row.FieldName);
                card.AddComponentParameter(72, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { row.FieldName = value; }));
                card.AddAttribute(73, "ChildContent", (RenderFragment)(options =>
                {
                    foreach (var (value, text) in AttributeOptions)
                    {
                        AddSelectItem(options, 74, value, text);
                    }
                }));
                card.CloseComponent();

                card.OpenComponent<MudSelect<string>>(75);
                card.AddComponentParameter(76, "Label", "Operator");
                card.AddComponentParameter(77, "Variant", Variant.Outlined);
                card.AddComponentParameter(78, "Margin", Margin.Dense);
                card.AddComponentParameter(79, "Dense", true);
                card.AddComponentParameter(80, "Style", "min-width: 140px;");
                card.AddComponentParameter(81, "Value", row.Operator);
                card.AddComponentParameter(82, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { row.Operator = value; }));
                card.AddAttribute(83, "ChildContent", (RenderFragment)(options =>
                {
                    foreach (var (value, text) in OperatorOptions)
                    {
                        AddSelectItem(options, 84, value, text);
                    }
                }));
                card.CloseComponent();

                card.OpenComponent<MudTextField<string>>(85);
                card.AddComponentParameter(86, "Label", "Target Value");
                card.AddComponentParameter(87, "Variant", Variant.Outlined);
                card.AddComponentParameter(88, "Margin", Margin.Dense);
                card.AddComponentParameter(89, "Placeholder", "e.g. true, 2000000, Maharashtra");
                card.AddComponentParameter(90, "Class", "flex-grow-1");
                card.AddComponentParameter(91, "Value", row.TargetValue);
                card.AddComponentParameter(92, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { row.TargetValue = value; }));
                card.CloseComponent();

                // The delete button shows only when more than one row exists, which keeps at least
                // one criterion in the dialog. With two rows both show it, and after one is
                // removed neither does.
                if (_criteriaRows.Count > 1)
                {
                    card.OpenComponent<MudIconButton>(93);
                    card.AddComponentParameter(94, "Icon", DeleteIconSvg);
                    card.AddComponentParameter(95, "Color", Color.Error);
                    card.AddComponentParameter(96, "Size", Size.Small);
                    card.AddComponentParameter(97, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveCriterionRow(index)));
                    card.CloseComponent();
                }

                card.CloseElement();
            }));
            content.CloseComponent();
        }
    }

    private static void AddSelectItem(RenderTreeBuilder builder, int sequence, string value, string text)
    {
        // The region takes the caller's sequence number, 74 or 84. The loops call this with the
        // same number for every option, and the inner numbers 0 to 3 repeat inside each region.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelectItem<string>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(3, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
