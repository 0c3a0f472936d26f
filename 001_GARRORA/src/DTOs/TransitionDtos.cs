/*
 * Immutable request records carry the inputs for assigning tasks, approving or rejecting steps,
 * adding comments and attaching evidence.
 */
namespace GARRORA.DTOs;

public record AssignTaskRequest(
    Guid TaskId,
    Guid TargetUserId,
    string Reason);

public record StepApprovalRequest(
    Guid StepId,
    bool IsApproved,
    string Remarks);

public record AddCommentRequest(
    Guid? TaskId,
    string Body,
    string VisibilityScope);

/// <summary>
/// The file content travels as raw bytes, and Classification is "STANDARD" when the caller omits
/// it.
/// </summary>
public record AttachEvidenceRequest(
    Guid TaskId,
    string FileName,
    string ContentType,
    byte[] FileBytes,
    string Classification = "STANDARD");
