/*
 * Immutable record types carrying compliance task evidence, comments, status-transition history
 * and a status-change request; they hold data only, with no validation, and statuses,
 * classification and visibility travel as plain strings.
 */
namespace GARRORA.DTOs
{
    public record TaskEvidenceDto(
        Guid Id,
        Guid TaskId,
        Guid DocumentId,
        string FileName,
        string FileExtension,
        long FileSizeBytes,
        string Classification,
        bool IsVerified,
        string? VerifiedByUserName,
        DateTime? VerifiedAt,
        string? VerificationRemarks,
        DateTime UploadedAt);

    public record ComplianceCommentDto(
        Guid Id,
        Guid AuthorUserId,
        string AuthorUserName,
        string Body,
        string VisibilityScope,
        DateTime CreatedAt,
        Guid? ComplianceTaskId);

    public record WorkflowStateTransitionDto(
        Guid Id,
        string FromStatus,
        string ToStatus,
        string TransitionedByUserName,
        string? Remarks,
        DateTime TransitionedAt);

    /// <summary>
    /// Note is optional and defaults to null when a caller omits it.
    /// </summary>
    public record UpdateTaskStatusRequest(
        Guid TaskId,
        string NewStatus,
        string? Note = null);
}
