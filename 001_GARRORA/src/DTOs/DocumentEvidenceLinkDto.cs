/*
 * Immutable record tying an evidence item to its task and compliance job, plus its verification
 * state.
 */
using System;

namespace GARRORA.DTOs;

public record DocumentEvidenceLinkDto(
    Guid EvidenceId,
    Guid TaskId,
    string? TaskTitle,
    string? StepTitle,
    string ComplianceJobTitle,
    bool IsVerified,
    string? VerifiedByName,
    DateTime? VerifiedAt,
    string? VerificationRemarks,
    DateTime UploadedAt
);
