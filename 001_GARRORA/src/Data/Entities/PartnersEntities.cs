/*
 * Entity classes for the partner side: a partner profile per organization with an optional parent
 * dealer, tier and partner-type reference data, leads with their follow-ups and opportunities,
 * partner orders, and the commission rows recorded against them. A lead can carry several
 * opportunities, and through ConvertedToOrganizationId and ConvertedAt it can point to the
 * organization it became. PartnerOrder links the selling partner organization, an optional
 * customer organization and a plan, and it holds the Commissions and Margins collections recorded
 * for that order.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace GARRORA.Data.Entities;

public class PartnerProfile
{
    /// <summary>
    /// PartnerProfile has no Id. It is tied to one organization through OrganizationId and its
    /// Organization navigation.
    /// </summary>
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// ParentDealerOrgId is nullable, so a profile can have no parent. HierarchyLevel defaults to 1
    /// and is stored rather than derived from the parent link, and nothing here updates it when the
    /// parent changes.
    /// </summary>
    public Guid? ParentDealerOrgId { get; set; }
    /// <summary>
    /// PartnerTypeCode and TierCode are strings that default to "DEALER" and "STANDARD". No
    /// navigation connects them to PartnerTypeDefinition or PartnerTier.
    /// </summary>
    public string PartnerTypeCode { get; set; } = "DEALER";
    public string TierCode { get; set; } = "STANDARD";
    public int HierarchyLevel { get; set; } = 1;
    public bool IsActive { get; set; } = true;
    public DateTime OnboardedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public Organization Organization { get; set; } = null!;
    public Organization? ParentDealerOrg { get; set; }
    public ICollection<PartnerOrder> Orders { get; set; } = new List<PartnerOrder>();
    public ICollection<CommissionTransaction> Commissions { get; set; } = new List<CommissionTransaction>();
}

[Table("PartnerTiers")]
public class PartnerTier
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string TierCode { get; set; } = string.Empty;
    public string TierName { get; set; } = string.Empty;
    /// <summary>
    /// The tier's DefaultMarginPercent is nullable, while
    /// PartnerTypeDefinition.DefaultMarginPercent is not. A tier can therefore leave it unset, but
    /// a type always holds a number, 0 unless assigned.
    /// </summary>
    public decimal? DefaultMarginPercent { get; set; }
}

[Table("PartnerTypeDefinitions")]
public class PartnerTypeDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string TypeCode { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    public int DefaultHierarchyLevel { get; set; } = 1;
    public decimal DefaultMarginPercent { get; set; }
    public bool AllowsSubDealers { get; set; }
    public bool IsActive { get; set; } = true;
}

[Table("Leads")]
public class Lead
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? PartnerOrgId { get; set; }
    public Guid? AssignedSalesRepId { get; set; }
    public Guid? ConvertedToOrganizationId { get; set; }
    public string ContactName { get; set; } = string.Empty;
    public string? OrganizationName { get; set; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public string? LeadSource { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Status is free text starting at "NEW". ConvertedAt and ConvertedToOrganizationId stay null
    /// until they are set.
    /// </summary>
    public string Status { get; set; } = "NEW";
    public DateTime? ConvertedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public Organization? PartnerOrg { get; set; }
    public User? AssignedSalesRep { get; set; }
    public Organization? ConvertedToOrganization { get; set; }
    public ICollection<LeadFollowUp> FollowUps { get; set; } = new List<LeadFollowUp>();
    public ICollection<Opportunity> Opportunities { get; set; } = new List<Opportunity>();
}

[Table("LeadFollowUps")]
public class LeadFollowUp
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid LeadId { get; set; }
    public Guid UserId { get; set; }
    public DateTime InteractionAt { get; set; }
    public string? InteractionNotes { get; set; }
    public DateTime? NextFollowUpDate { get; set; }
    public bool IsCompleted { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public Lead Lead { get; set; } = null!;
    /// <summary>
    /// UserId is a required Guid while User is nullable, so the key is present even when the User
    /// object is not loaded.
    /// </summary>
    public User? User { get; set; }
}

[Table("Opportunities")]
public class Opportunity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid LeadId { get; set; }
    public Guid? PartnerOrgId { get; set; }
    public Guid? AssignedSalesRepId { get; set; }
    public Guid? PlanId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Stage { get; set; } = "PROSPECTING";
    public decimal EstimatedValueInr { get; set; }
    public DateTime ExpectedCloseDate { get; set; }
    public DateTime? ClosedAt { get; set; }
    public string? WinLossReason { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Opportunity has the same pattern: LeadId is required but the Lead navigation is nullable.
    /// </summary>
    public Lead? Lead { get; set; }
    public Organization? PartnerOrg { get; set; }
    public User? AssignedSalesRep { get; set; }
    public SubscriptionPlan? Plan { get; set; }
}

[Table("PartnerOrders")]
public class PartnerOrder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PartnerOrgId { get; set; }
    public Guid? CustomerOrgId { get; set; }
    public Guid? DealerStaffUserId { get; set; }
    public Guid PlanId { get; set; }
    public Guid? FinancialYearId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    /// <summary>
    /// LicenseKeyCount has no initializer and starts at 0. TotalAmountInr is stored here and is not
    /// calculated from the count or the plan.
    /// </summary>
    public int LicenseKeyCount { get; set; }
    public decimal TotalAmountInr { get; set; }
    public string Status { get; set; } = "PENDING";
    public DateTime OrderDate { get; set; }
    public DateTime? FulfilledAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// [ForeignKey] binds PartnerOrg to PartnerOrgId. PartnerOrder has two Organization
    /// navigations, PartnerOrg and CustomerOrg, and naming the key fixes which property the partner
    /// link uses.
    /// </summary>
    [ForeignKey(nameof(PartnerOrgId))]
    public Organization PartnerOrg { get; set; } = null!;
    public Organization? CustomerOrg { get; set; }
    public User? DealerStaffUser { get; set; }
    public SubscriptionPlan Plan { get; set; } = null!;
    public ICollection<CommissionTransaction> Commissions { get; set; } = new List<CommissionTransaction>();
    public ICollection<MarginTransaction> Margins { get; set; } = new List<MarginTransaction>();
}

[Table("CommissionTransactions")]
public class CommissionTransaction
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PartnerOrgId { get; set; }
    public Guid? PartnerOrderId { get; set; }
    public Guid? FinancialYearId { get; set; }
    /// <summary>
    /// Gross, deduction and net are three stored values. Nothing here derives the net, so for
    /// example 1000 gross and 100 deduction do not set NetPayoutInr to 900 by themselves.
    /// </summary>
    public decimal GrossCommissionInr { get; set; }
    public decimal TdsDeductionInr { get; set; }
    public decimal NetPayoutInr { get; set; }
    public string Status { get; set; } = "PENDING";
    public DateTime EarnedAt { get; set; }
    public DateTime? PaidAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// This attribute binds PartnerOrg to PartnerOrgId in the same way. PartnerOrgId is required
    /// while PartnerOrderId is optional, so a commission row can exist without an order.
    /// </summary>
    [ForeignKey(nameof(PartnerOrgId))]
    public Organization PartnerOrg { get; set; } = null!;
    public PartnerOrder? PartnerOrder { get; set; }
    public FinancialYear? FinancialYear { get; set; }
}
