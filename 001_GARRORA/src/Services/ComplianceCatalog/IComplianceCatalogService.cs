/*
 * Declares the compliance catalog: categories, filtered definition pages and definition details,
 * and for each definition its templates with steps, its rules and its schedules. Beyond the
 * catalog itself, it evaluates applicability, generates jobs in batches, and lists financial years
 * and clients. Save calls return the saved summary or detail DTO as a nullable value, and delete
 * calls return a bool.
 */
using GARRORA.DTOs;

namespace GARRORA.Services.ComplianceCatalog;

public interface IComplianceCatalogService
{
    Task<List<ComplianceCategoryDto>> GetCategoriesAsync();
    Task<ComplianceCategoryDto?> SaveCategoryAsync(SaveComplianceCategoryDto dto);
    Task<bool> DeleteCategoryAsync(Guid id);
    /// <summary>
    /// Returns the filtered page and the total count together in one named tuple, so paging can be
    /// sized without a second query.
    /// </summary>
    Task<(List<ComplianceDefinitionListItemDto> Definitions, int TotalCount)> GetDefinitionsAsync(ComplianceCatalogFilterDto filter);
    Task<ComplianceDefinitionDetailDto?> GetDefinitionDetailAsync(Guid id);
    Task<ComplianceDefinitionDetailDto?> SaveDefinitionAsync(SaveComplianceDefinitionDto dto);
    Task<bool> DeleteDefinitionAsync(Guid id);
    Task<List<ComplianceTemplateSummaryDto>> GetTemplatesForDefinitionAsync(Guid definitionId);
    Task<List<TemplateStepDetailDto>> GetTemplateStepsAsync(Guid templateId);
    /// <summary>
    /// Creating a new version is the only template write here; templates have no save or delete
    /// call.
    /// </summary>
    Task<ComplianceTemplateSummaryDto?> CreateNewTemplateVersionAsync(CreateNewTemplateVersionDto dto);
    Task<List<ComplianceRuleSummaryDto>> GetRulesForDefinitionAsync(Guid definitionId);
    Task<ComplianceRuleSummaryDto?> SaveRuleAsync(SaveComplianceRuleDto dto);
    Task<bool> DeleteRuleAsync(Guid ruleId);
    Task<List<ComplianceScheduleSummaryDto>> GetSchedulesForDefinitionAsync(Guid definitionId);
    Task<ComplianceScheduleSummaryDto?> SaveScheduleAsync(SaveComplianceScheduleDto dto);
    Task<bool> DeleteScheduleAsync(Guid scheduleId);
    Task<ApplicabilityEvaluationSummaryDto> EvaluateApplicabilityAsync(EvaluateApplicabilityRequestDto request);
    Task<BatchGenerateComplianceJobsResultDto> BatchGenerateJobsAsync(BatchGenerateComplianceJobsRequestDto request);
    Task<List<FinancialYearDto>> GetFinancialYearsAsync();
    /// <summary>
    /// The firm organization id defaults to null, so callers may omit it.
    /// </summary>
    Task<List<ClientLookupItemDto>> GetClientsAsync(Guid? caFirmOrgId = null);
}
