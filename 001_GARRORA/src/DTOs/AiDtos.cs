using System.Collections.Generic;

namespace GARRORA.DTOs
{
    // Draft this chat reply for me
    public record ChatDraftAdviceDto(
        string SummaryOfConversation,
        string SuggestedReply,
        List<string> ExtractedActionItems);

    // Reports insights
    public record ReportInsightsAdviceDto(
        string ExecutiveSummary,
        List<string> KeyObservations,
        List<string> RecommendedActions);

    // Draft this letter for me
    public record LetterDraftRequestDto(
        string LetterType,
        string RecipientName,
        string Subject,
        string KeyPoints,
        string Tone = "FORMAL_CA");

    // Polish my text
    public record TextPolishResultDto(
        string OriginalText,
        string PolishedText,
        string Tone,
        List<string> Improvements);

    // Triage this notice
    public record NoticeTriageSummaryDto(
        string Summary,
        List<string> KeyIssues,
        List<string> ActionItems,
        string? DeadlineOrCaution);

    // Fix my data format
    public record DataFormatResultDto(
        string? FormattedOutput,
        string? TargetFormat,
        string? DetectedType);
}
