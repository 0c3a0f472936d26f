/*
 * Immutable records describe a compliance job to create, optionally nesting ordered steps that may
 * carry their own tasks; both nested lists default to null.
 */
namespace GARRORA.DTOs;

public record CreateComplianceJobDto(
    Guid ClientOrganizationId,
    Guid ComplianceDefinitionId,
    Guid? TemplateVersionId,
    Guid FinancialYearId,
    Guid PeriodId,
    DateTime DueDate,
    List<CreateComplianceStepDto>? Steps = null);

public record CreateComplianceStepDto(
    string Title,
    int StepOrder,
    bool RequiresApproval,
    List<CreateComplianceTaskDto>? Tasks = null);
