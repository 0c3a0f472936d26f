namespace GARRORA.DTOs
{
    /// <summary>
    /// Contains the complete details and history of a compliance job.
    /// </summary>
    public record ComplianceJobDetailDto(
        Guid Id,
        Guid OwningOrganizationId,
        Guid ComplianceDefinitionId,
        string ClientLegalName,
        string? ClientTradeName,
        string? ClientPan,
        string? ClientGstin,
        string? ClientCin,
        string ComplianceCategoryCode,
        string ComplianceCategoryName,
        string ComplianceCode,
        string ComplianceTitle,
        string SectionReference,
        string PeriodCode,
        string PeriodName,
        string FinancialYearCode,
        DateTime DueDate,
        DateTime? StatutoryExtendedDueDate,
        string Status,
        int TotalTasks,
        int CompletedTasks,
        int ProgressPercentage,
        string? FilingAcknowledgmentNumber,
        string? UdinNumber,
        DateTime? StartedAt,
        DateTime? CompletedAt,
        List<ComplianceStepDetailDto> Steps,
        List<ComplianceCommentDto> Comments,
        List<WorkflowStateTransitionDto> History
    );
}
