/*
 * Immutable positional records that carry a lead-conversion request in and its outcome back out,
 * compared by value.
 */
using System;

namespace GARRORA.DTOs
{
    public record ConvertLeadRequest(
        Guid LeadId,
        Guid? ExistingOrgId,
        string NewOrgLegalName,
        string PanNumber,
        string Gstin,
        Guid? PlanId,
        string BillingCycle,
        string InitialOpportunityTitle
    );

    /// <summary>
    /// OpportunityId and SubscriptionId are nullable, so a result can carry an organization without
    /// either one.
    /// </summary>
    public record ConvertLeadResultDto(
        bool Success,
        string Message,
        Guid OrganizationId,
        Guid? OpportunityId,
        Guid? SubscriptionId
    );
}
