namespace GARRORA.DTOs;

/// <summary>
/// Platform-wide counts for the admin dashboard; the two event counts cover the last 24 hours.
/// </summary>
public record AdminDashboardStatsDto(
    int TotalOrganizations,
    int ActiveOrganizations,
    int TotalUsers,
    int ActiveUsers,
    int ActiveSubscriptions,
    int ExpiredSubscriptions,
    decimal TotalRevenueInr,
    int ActivePartners,
    int OpenLeads,
    int ActiveComplianceJobs,
    int AuditEventsLast24h,
    int SecurityEventsLast24h);
