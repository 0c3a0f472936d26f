/*
 * Builds text context for AI prompts from a compliance definition, a task, a document excerpt, a
 * conversation or report data, returning one string each time.
 */
namespace GARRORA.Services.AI;

public interface IAiContextBuilder
{
    Task<String> BuildComplianceContextAsync(Guid definitionId, Guid? clientOrgId = null);
    Task<String> BuildTaskAssignmentContextAsync(Guid taskId);
    Task<String> BuildDocumentContextAsync(String fileName, String textExcerpt);
    Task<String> BuildChatContextAsync(Guid conversationId);
    Task<String> BuildReportContextAsync(String reportCode, String reportSummaryData);
}
