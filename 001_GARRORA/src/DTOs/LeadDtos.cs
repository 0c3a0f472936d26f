namespace GARRORA.DTOs;

// ─── List item ────────────────────────────────────────────────────────────────

/// <summary>One row shown in the lead list page.</summary>
public record LeadListItemDto(
    Guid Id,
    string ContactName,
    string OrganizationName,
    string? Email,
    string? PhoneNumber,
    string LeadSource,
    string Status,
    string PartnerOrgName,
    string? AssignedSalesRepName,
    DateTime? NextFollowUpDate,
    bool IsFollowUpOverdue,
    DateTime CreatedAt);

// ─── Detail ───────────────────────────────────────────────────────────────────

/// <summary>Full lead record shown in the detail page.</summary>
public record LeadDetailDto(
    Guid Id,
    string ContactName,
    string OrganizationName,
    string? Email,
    string? PhoneNumber,
    string LeadSource,
    string Status,
    string? Notes,
    Guid? PartnerOrgId,
    string PartnerOrgName,
    Guid? AssignedSalesRepId,
    string? AssignedSalesRepName,
    Guid? ConvertedToOrganizationId,
    string? ConvertedToOrganizationName,
    DateTime? ConvertedAt,
    DateTime CreatedAt,
    DateTime? UpdatedAt,
    List<LeadFollowUpDto> FollowUps,
    List<OpportunityListItemDto> Opportunities);
