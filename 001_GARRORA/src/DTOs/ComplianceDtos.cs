/*
 * Immutable positional records with value equality that hold local AI inference output, compliance
 * advice, staff task recommendations and document analysis results.
 */
using System;
using System.Collections.Generic;

namespace GARRORA.DTOs;

/// <summary>
/// ErrorMessage defaults to null, so a successful response can be built without it.
/// </summary>
public record LocalAiInferenceResponse(
    bool Success,
    string ResponseText,
    int ContextTokens,
    int OutputTokens,
    int DurationMs,
    string? ErrorMessage = null
);

public record ComplianceAdviceResultDto(
    string ComplianceCode,
    string Title,
    string AdvisorySummary,
    string StatutoryExplanation,
    string PracticalFilingChecklist,
    string Disclaimer
);

/// <summary>
/// RecommendedStaffUserId is nullable, so a recommendation can carry a name without a staff user
/// id.
/// </summary>
public record TaskAssignmentRecommendationDto(
    Guid TaskId,
    Guid? RecommendedStaffUserId,
    string RecommendedStaffName,
    string MatchReason,
    string PrioritySuggestion,
    int ConfidenceScorePercent
);

/// <summary>
/// Record equality compares KeyExtractedFields by list reference, not by its entries.
/// </summary>
public record DocumentAnalysisResultDto(
    string FileName,
    string SuggestedClassification,
    string DetectedDocumentType,
    string Summary,
    List<ExtractedMetadataPairDto> KeyExtractedFields,
    string SuggestedComplianceRelevance
);

public record ExtractedMetadataPairDto(
    string Key,
    string Value,
    float Confidence
);
