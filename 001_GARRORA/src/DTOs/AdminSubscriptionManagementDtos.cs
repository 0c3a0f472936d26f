/*
 * Records that carry an admin's filter, paging and sort choices for organization subscriptions,
 * and one row of the resulting list.
 */
namespace GARRORA.DTOs;

/// <summary>
/// Null filters are optional; by default the first page holds ten rows sorted by EndDate in
/// ascending order.
/// </summary>
public record AdminOrganizationSubscriptionFilterDto(
    string? Search = null,
    string? Status = null,
    string? PlanCode = null,
    string? OrgTypeCode = null,
    int Page = 1,
    int PageSize = 10,
    string SortBy = "EndDate",
    bool SortDescending = false);

public record AdminOrganizationSubscriptionItemDto(
    Guid OrganizationId,
    string OrganizationName,
    string OrgTypeCode,
    string? PanNumber,
    string? Gstin,
    Guid? SubscriptionId,
    string? PlanName,
    string? PlanCode,
    string? Status,
    DateTime? StartDate,
    DateTime? EndDate,
    int? DaysRemaining,
    decimal TotalPaidInr,
    string? PaymentStatus);
