/*
 * Positional record carrying a lead's fields for saving, where Id, Notes, partner organization and
 * sales rep may be null.
 */
namespace GARRORA.DTOs;

public record SaveLeadRequest(
    Guid? Id,
    string ContactName,
    string OrganizationName,
    string Email,
    string PhoneNumber,
    string LeadSource,
    string Status,
    string? Notes,
    Guid? PartnerOrgId,
    Guid? AssignedSalesRepId
);
