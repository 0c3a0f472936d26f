/*
 * Immutable positional record with the fields for saving an opportunity tied to a lead; Id,
 * PlanId, PartnerOrgId and AssignedSalesRepId may be null.
 */
using System;

namespace GARRORA.DTOs
{
    public record SaveOpportunityRequest(
        Guid? Id,
        Guid LeadId,
        string Title,
        decimal EstimatedValueInr,
        string Stage,
        Guid? PlanId,
        Guid? PartnerOrgId,
        Guid? AssignedSalesRepId,
        DateTime ExpectedCloseDate,
        string WinLossReason
    );
}
