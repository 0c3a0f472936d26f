/*
 * Immutable positional records for the partner channel: one input for creating a partner order,
 * and read shapes for license keys and margin rules.
 */
namespace GARRORA.DTOs;

public record CreatePartnerOrderRequest(
    Guid PartnerOrgId,
    Guid CustomerOrgId,
    Guid? DealerStaffUserId,
    Guid PlanId,
    int LicenseKeyCount,
    decimal TotalAmountInr
);

/// <summary>
/// Order, customer, activation and expiry fields are nullable, so a key may carry none of them,
/// while the name and code strings are non-nullable.
/// </summary>
public record LicenseKeyDto(
    Guid Id,
    Guid? PartnerOrderId,
    string OrderNumber,
    Guid? CustomerOrgId,
    string CustomerOrgName,
    string PlanName,
    string KeyCode,
    string Status,
    DateTime? ActivatedAt,
    DateTime? ExpiresAt,
    DateTime CreatedAt
);

public record MarginRuleDto(
    Guid Id,
    string PartnerTypeCode,
    Guid? PlanId,
    string PlanName,
    int HierarchyLevel,
    decimal MarginPercent,
    decimal SharePercent,
    int RulePriority,
    DateTime EffectiveFrom,
    DateTime? EffectiveTo,
    bool IsActive
);
