/*
 * A positional record that bundles dashboard counts, a decimal filing success rate and two lists
 * of job summaries.
 */
using System.Collections.Generic;

namespace GARRORA.DTOs
{
    public record DashboardSummaryDto(
        int TotalClients, 
        int PendingComplianceCount, 
        int OverdueCount, 
        int CompletedThisMonthCount, 
        decimal FilingSuccessRate,
        List<ComplianceJobDto> UpcomingDeadlines,
        List<ComplianceJobDto> RecentActivities
    );
}
