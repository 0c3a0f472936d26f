/*
 * Shows compliance categories and a paged, searchable list of definitions, loaded through
 * IComplianceCatalogService only for PLATFORM_ADMIN or CA_PARTNER users. LoadAsync reloads the
 * categories and then the current page of definitions. It runs after every filter or page change
 * and after every successful save or delete, so the lists always match the stored catalogue.
 * Category and definition editing use in-page dialogs, each driven by a show flag and form fields.
 * The Open method fills those fields and the Save method validates them before calling the
 * service.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using GARRORA.DTOs;
using GARRORA.Services.ComplianceCatalog;
using GARRORA.Services.Organizations;

namespace GARRORA.Components.Pages.Admin;

/// <summary>
/// The catalogue hub: categories and compliance definitions, each definition linking to its rules,
/// schedules and templates pages with ?defId=.
/// </summary>
public partial class ComplianceCatalogPage : ComponentBase
{
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IComplianceCatalogService CatalogService { get; set; } = default!;

    /// <summary>
    /// Sent with _page on every definitions request. _totalCount holds the full match count, so 60
    /// matches at this size make 3 pages.
    /// </summary>
    private const int PageSize = 25;

    /// <summary>
    /// Starts true so the first render shows the loading state. It stays true for users who fail
    /// the role check, because LoadAsync never runs for them.
    /// </summary>
    private bool _isLoading = true;
    private bool _isSaving;
    private List<ComplianceCategoryDto> _categories = new();
    private List<ComplianceDefinitionListItemDto> _definitions = new();
    /// <summary>
    /// The total across all pages, not _definitions.Count, which is at most PageSize.
    /// </summary>
    private int _totalCount;
    private int _page = 1;
    private string? _search;
    /// <summary>
    /// Null means no category filter. The same value becomes the default category of a new
    /// definition.
    /// </summary>
    private Guid? _categoryFilter;

    private readonly DialogOptions _dialogOptions = new() { MaxWidth = MaxWidth.Small, FullWidth = true, CloseButton = true };

    // Category dialog
    private bool _showCategoryDialog;
    /// <summary>
    /// Null while the dialog creates a new category, otherwise the id of the category being edited.
    /// </summary>
    private Guid? _editingCategoryId;
    private string _categoryCode = string.Empty;
    private string _categoryName = string.Empty;
    private string? _categoryDescription;

    // Definition dialog
    private bool _showDefinitionDialog;
    /// <summary>
    /// Bound to the definition dialog and replaced whole each time it opens, so nothing from a
    /// previous edit carries over.
    /// </summary>
    private SaveComplianceDefinitionDto _definitionForm = new();

    protected override async Task OnInitializedAsync()
    {
        // Users without either role get no data at all, because LoadAsync is never called.
        if (!OrgContext.HasRole("PLATFORM_ADMIN") && !OrgContext.HasRole("CA_PARTNER")) return;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _isLoading = true;
        try
        {
            // Categories are fetched again on every reload, so the filter list and the dialogs
            // pick up categories saved meanwhile.
            _categories = await CatalogService.GetCategoriesAsync();
            // Runs inside the same try, so a failure in either request produces one error snackbar
            // and still clears _isLoading.
            await LoadDefinitionsAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading the catalogue: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isLoading = false;
        }
    }

    private async Task LoadDefinitionsAsync()
    {
        // The sort order is always by code. Search, category and page come from the current filter
        // fields.
        var (items, total) = await CatalogService.GetDefinitionsAsync(new ComplianceCatalogFilterDto(
            Search: _search, CategoryId: _categoryFilter, Page: _page, PageSize: PageSize, SortBy: "code"));
        _definitions = items;
        _totalCount = total;
    }

    private async Task OnSearchChangedAsync(string value)
    {
        _search = value;
        // Returns to the first page, so a narrower result is not asked for at an old page. For
        // example, page 4 with 10 new matches would be empty.
        _page = 1;
        await LoadAsync();
    }

    private async Task OnCategoryFilterChangedAsync(Guid? value)
    {
        _categoryFilter = value;
        _page = 1;
        await LoadAsync();
    }

    private async Task OnPageChangedAsync(int page)
    {
        // Search and category filter are kept; only the page moves.
        _page = page;
        await LoadAsync();
    }

    private async Task ResetFiltersAsync()
    {
        _search = null;
        _categoryFilter = null;
        _page = 1;
        await LoadAsync();
    }

    private void OpenCategoryDialog(ComplianceCategoryDto? category)
    {
        // A null category clears every field, which opens the dialog in create mode.
        _editingCategoryId = category?.Id;
        _categoryCode = category?.Code ?? string.Empty;
        _categoryName = category?.Name ?? string.Empty;
        _categoryDescription = category?.Description;
        _showCategoryDialog = true;
    }

    private async Task SaveCategoryAsync()
    {
        // Description is optional. A blank code or name stops the save and leaves the dialog open.
        if (string.IsNullOrWhiteSpace(_categoryCode) || string.IsNullOrWhiteSpace(_categoryName))
        {
            Snackbar.Add("Code and Name are required.", Severity.Warning);
            return;
        }

        _isSaving = true;
        try
        {
            // Carries _editingCategoryId, which is null when the dialog was opened for a new
            // category.
            await CatalogService.SaveCategoryAsync(new SaveComplianceCategoryDto(_editingCategoryId, _categoryCode, _categoryName, _categoryDescription));
            Snackbar.Add("Category saved.", Severity.Success);
            // Closed only after the service call returns. On an exception the dialog stays open
            // with the user's entries.
            _showCategoryDialog = false;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to save category: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isSaving = false;
        }
    }

    private async Task DeleteCategoryAsync(ComplianceCategoryDto category)
    {
        // ShowMessageBox yields a nullable bool, so both "Cancel" and dismissing the box count as
        // no.
        if (await DialogService.ShowMessageBox("Delete Category", $"Delete category '{category.Name}'?", yesText: "Delete", cancelText: "Cancel") != true) return;
        try
        {
            // A false result gives no message and no reload.
            if (await CatalogService.DeleteCategoryAsync(category.Id))
            {
                Snackbar.Add("Category deleted.", Severity.Success);
                await LoadAsync();
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to delete category: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// An edit loads the stored definition so fields the list does not show (the organization) are
    /// kept on save.
    /// </summary>
    private async Task OpenDefinitionDialogAsync(Guid? definitionId)
    {
        if (definitionId is null)
        {
            // A new definition starts in the filtered category if there is one, otherwise in the
            // first category loaded.
            _definitionForm = new SaveComplianceDefinitionDto { CategoryId = _categoryFilter ?? _categories.First().Id };
        }
        else
        {
            // The form is built from the stored detail, not from the list row.
            var d = await CatalogService.GetDefinitionDetailAsync(definitionId.Value);
            if (d is null)
            {
                Snackbar.Add("Compliance definition not found.", Severity.Warning);
                return;
            }
            // A null jurisdiction becomes an empty string for the form field. All other values are
            // copied as stored.
            _definitionForm = new SaveComplianceDefinitionDto(d.Id, d.CategoryId, d.OrganizationId, d.Code, d.Title, d.SectionReference,
                d.Frequency, d.JurisdictionState ?? string.Empty, d.IsStatutory, d.IsActive, d.EffectiveFrom, d.EffectiveTo);
        }
        _showDefinitionDialog = true;
    }

    private async Task SaveDefinitionAsync()
    {
        // Guid.Empty is checked because a form whose category was never set carries the default
        // Guid.
        if (_definitionForm.CategoryId == Guid.Empty || string.IsNullOrWhiteSpace(_definitionForm.Code) || string.IsNullOrWhiteSpace(_definitionForm.Title))
        {
            Snackbar.Add("Category, Code and Title are required.", Severity.Warning);
            return;
        }

        _isSaving = true;
        try
        {
            await CatalogService.SaveDefinitionAsync(_definitionForm);
            Snackbar.Add("Compliance definition saved.", Severity.Success);
            _showDefinitionDialog = false;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to save definition: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isSaving = false;
        }
    }

    private async Task DeleteDefinitionAsync(ComplianceDefinitionListItemDto definition)
    {
        // The confirmation names the rules, schedules and templates, which go together with the
        // definition.
        if (await DialogService.ShowMessageBox("Delete Definition", $"Delete '{definition.Code} - {definition.Title}' with its rules, schedules and templates?", yesText: "Delete", cancelText: "Cancel") != true) return;
        try
        {
            if (await CatalogService.DeleteDefinitionAsync(definition.Id))
            {
                Snackbar.Add("Compliance definition deleted.", Severity.Success);
                await LoadAsync();
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to delete definition: {ex.Message}", Severity.Error);
        }
    }
}
