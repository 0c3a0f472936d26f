/*
 * Assistant operations that answer questions, draft letters, polish text, triage notices, reshape
 * raw text into a target format and write client messages, plus advice on compliance definitions,
 * task assignment, documents, chat drafts and reports. The free-text calls return a raw inference
 * response, while each advice call has its own result type. The advice calls take the same
 * arguments as the matching IAiContextBuilder methods. The last call pages through the AI audit
 * log.
 */
using System.Threading;
using GARRORA.DTOs;

namespace GARRORA.Services.AI;

public interface ILocalAiAssistantService
{
    Task<LocalAiInferenceResponse> AskAssistantAsync(String question, String? contextTag = null, CancellationToken cancellationToken = default);
    Task<LocalAiInferenceResponse> DraftLetterAsync(LetterDraftRequestDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Callers that omit the tone get FORMAL_CA; tone is a plain string, so no fixed list of tones
    /// is enforced here.
    /// </summary>
    Task<TextPolishResultDto> PolishAndProofreadAsync(String text, String targetTone = "FORMAL_CA", CancellationToken cancellationToken = default);
    Task<NoticeTriageSummaryDto> TriageNoticeAsync(String noticeText, CancellationToken cancellationToken = default);
    /// <summary>
    /// Target format is a free string that falls back to CSV.
    /// </summary>
    Task<DataFormatResultDto> FormatUnstructuredDataAsync(String rawText, String targetFormat = "CSV", CancellationToken cancellationToken = default);
    Task<LocalAiInferenceResponse> GenerateClientCommunicationSnippetAsync(String templateType, String clientName, String details, CancellationToken cancellationToken = default);
    Task<ComplianceAdviceResultDto> GetComplianceAdviceAsync(Guid definitionId, Guid? clientOrgId = null, CancellationToken cancellationToken = default);
    Task<TaskAssignmentRecommendationDto> GetTaskAssignmentRecommendationAsync(Guid taskId, CancellationToken cancellationToken = default);
    Task<DocumentAnalysisResultDto> AnalyzeDocumentAsync(String fileName, String textExcerpt, CancellationToken cancellationToken = default);
    Task<ChatDraftAdviceDto> GetChatDraftAdviceAsync(Guid conversationId, CancellationToken cancellationToken = default);
    Task<ReportInsightsAdviceDto> GetReportInsightsAsync(String reportCode, String reportSummaryData, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pages start at 1 with 10 rows by default, and this call takes no cancellation token.
    /// </summary>
    Task<PagedReportResultDto<LocalAiAuditLogItemDto>> GetAiAuditLogsAsync(Int32 page = 1, Int32 pageSize = 10);
}
