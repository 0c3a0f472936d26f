/*
 * Billing data. It holds subscription plans with per-feature quotas, an organization's
 * subscription to a plan, invoices that one organization raises to another with their lines and
 * payments, and per-feature usage counters. Amounts are decimal and named in INR. Required
 * navigations such as Invoice.BillingOrganization start as null! so the non-nullable type
 * compiles; they have no value until the related row is loaded or assigned.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace GARRORA.Data.Entities;

[Table("SubscriptionPlans")]
public class SubscriptionPlan
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string PlanCode { get; set; } = string.Empty;
    public string PlanName { get; set; } = string.Empty;
    /// <summary>
    /// A plan stores five separate prices: monthly and annual, dealer monthly and dealer annual,
    /// and an MRP annual price. Nothing here derives one price from another.
    /// </summary>
    public decimal MonthlyPriceInr { get; set; }
    public decimal AnnualPriceInr { get; set; }
    public decimal DealerMonthlyPriceInr { get; set; }
    public decimal DealerAnnualPriceInr { get; set; }
    public decimal MrpAnnualPriceInr { get; set; }
    public string? OfferTag { get; set; }
    /// <summary>
    /// A new plan allows 2 devices unless it is set otherwise.
    /// </summary>
    public int MaxDevices { get; set; } = 2;
    public bool HasWhatsappApi { get; set; }
    public bool HasOnlineDatabaseOption { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public ICollection<PlanFeature> Features { get; set; } = new List<PlanFeature>();
}

[Table("PlanFeatures")]
public class PlanFeature
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PlanId { get; set; }
    public string FeatureCode { get; set; } = string.Empty;
    /// <summary>
    /// A long, the same as CurrentUsageValue in OrganizationQuotaUsage, which also has a
    /// FeatureCode field. This class does not compare quota and usage.
    /// </summary>
    public long QuotaValue { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

[Table("OrganizationSubscriptions")]
public class OrganizationSubscription
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid PlanId { get; set; }
    /// <summary>
    /// A subscription starts as "ACTIVE" with CancelledAt null. StartDate and EndDate have no
    /// defaults and must be set by the caller.
    /// </summary>
    public string Status { get; set; } = "ACTIVE";
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public DateTime? CancelledAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public Organization Organization { get; set; } = null!;
    public SubscriptionPlan Plan { get; set; } = null!;
}

[Table("invoices")]
public class Invoice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// The issuing organization and the billed organization. Each id has its own navigation below.
    /// </summary>
    public Guid BillingOrganizationId { get; set; }
    public Guid BilledToOrganizationId { get; set; }
    public Guid FinancialYearId { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public string InvoiceCategory { get; set; } = "SUBSCRIPTION";
    public DateTime InvoiceDate { get; set; }
    public DateTime DueDate { get; set; }
    public decimal SubTotalInr { get; set; }
    public decimal TaxTotalInr { get; set; }
    /// <summary>
    /// SubTotalInr, TaxTotalInr, TotalAmountInr and PaidAmountInr are stored values. Nothing here
    /// sums Lines or Payments into them or changes Status when they change.
    /// </summary>
    public decimal TotalAmountInr { get; set; }
    public decimal PaidAmountInr { get; set; }
    /// <summary>
    /// A new invoice is "UNPAID" with PaidAt null.
    /// </summary>
    public string Status { get; set; } = "UNPAID";
    public DateTime? PaidAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public Organization BillingOrganization { get; set; } = null!;
    public Organization BilledToOrganization { get; set; } = null!;
    public FinancialYear FinancialYear { get; set; } = null!;
    public ICollection<InvoiceLine> Lines { get; set; } = new List<InvoiceLine>();
    public ICollection<Payment> Payments { get; set; } = new List<Payment>();
}

[Table("InvoiceLines")]
public class InvoiceLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid InvoiceId { get; set; }
    public string Description { get; set; } = string.Empty;
    public string? SacHsnCode { get; set; }
    /// <summary>
    /// Quantity defaults to 1. LineTotalInr is stored, not computed from Quantity, UnitPriceInr and
    /// TaxRatePercent, so the writer sets all four.
    /// </summary>
    public decimal Quantity { get; set; } = 1m;
    public decimal UnitPriceInr { get; set; }
    public decimal TaxRatePercent { get; set; }
    public decimal LineTotalInr { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

[Table("payments")]
public class Payment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid InvoiceId { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid? FinancialYearId { get; set; }
    public decimal AmountInr { get; set; }
    public DateTime PaymentDate { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public string? GatewayTransactionId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public Invoice Invoice { get; set; } = null!;
    public Organization Organization { get; set; } = null!;
}

[Table("OrganizationQuotaUsages")]
public class OrganizationQuotaUsage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public string FeatureCode { get; set; } = string.Empty;
    /// <summary>
    /// UpdatedAt is stamped only when the object is built. Changing CurrentUsageValue does not
    /// refresh it.
    /// </summary>
    public long CurrentUsageValue { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
