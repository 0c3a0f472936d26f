namespace GARRORA.DTOs;

/// <summary>One opportunity row projected for the grid.</summary>
public record OpportunityListItemDto(
    Guid Id,
    Guid LeadId,
    string Title,
    string? LeadContactName,
    string? LeadOrganizationName,
    string Stage,
    decimal EstimatedValueInr,
    string? PlanName,
    string? PartnerOrgName,
    string? AssignedSalesRepName,
    DateTime ExpectedCloseDate,
    DateTime? ClosedAt
);
