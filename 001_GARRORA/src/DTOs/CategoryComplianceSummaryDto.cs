/*
 * Immutable positional record carrying one category's job counts by status and a completion
 * percentage.
 */
namespace GARRORA.DTOs;

public record CategoryComplianceSummaryDto(
    Guid CategoryId,
    string CategoryCode,
    string CategoryName,
    int TotalJobs,
    int CompletedJobs,
    int InProgressJobs,
    int OverdueJobs,
    decimal CompletionPercentage);
