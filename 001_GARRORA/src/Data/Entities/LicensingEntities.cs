/*
 * Entity classes for license keys and the devices registered to them, margin rules and the margin
 * amounts recorded against partner orders, and target and incentive definitions, each mapped to
 * the table named in its [Table] attribute. Rows refer to one another through Guid key properties,
 * and the nullable navigation properties beside those keys hold the related objects only when they
 * are assigned or loaded. Ids and creation times come from property initializers, so a newly
 * constructed object already has a fresh Guid and the current UTC time.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace GARRORA.Data.Entities;

[Table("LicenseKeys")]
public class LicenseKey
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string KeyCode { get; set; } = string.Empty;
    public Guid? PlanId { get; set; }
    public Guid? CustomerOrgId { get; set; }
    public Guid? PartnerOrderId { get; set; }
    /// <summary>
    /// Status is free text. "ACTIVE" is set only by the initializer when the object is constructed,
    /// and nothing in this class limits which values it may take.
    /// </summary>
    public string Status { get; set; } = "ACTIVE";
    /// <summary>
    /// MaxDevices has no initializer, so a new key holds 0 until it is set. This class does not
    /// compare it with the number of RegisteredDevices.
    /// </summary>
    public int MaxDevices { get; set; }
    public DateTime? ActivatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public SubscriptionPlan? Plan { get; set; }
    public Organization? CustomerOrg { get; set; }
    public PartnerOrder? PartnerOrder { get; set; }
    /// <summary>
    /// The empty list lets devices be added to a new key without a null check. LicenseDevice has no
    /// navigation back to its key and links only through LicenseKeyId.
    /// </summary>
    public ICollection<LicenseDevice> RegisteredDevices { get; set; } = new List<LicenseDevice>();
}

[Table("LicenseDevices")]
public class LicenseDevice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid LicenseKeyId { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public string? DeviceName { get; set; }
    public string? Platform { get; set; }
    public string? OperatingSystem { get; set; }
    public DateTime RegisteredAt { get; set; }
    public DateTime? LastSyncAt { get; set; }
}

[Table("MarginRules")]
public class MarginRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? PlanId { get; set; }
    public string PartnerTypeCode { get; set; } = string.Empty;
    public int HierarchyLevel { get; set; }
    public decimal MarginPercent { get; set; }
    public decimal SharePercent { get; set; }
    public int RulePriority { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime EffectiveFrom { get; set; }
    /// <summary>
    /// EffectiveTo is nullable, so a rule can have a validity window that starts at EffectiveFrom
    /// and has no end.
    /// </summary>
    public DateTime? EffectiveTo { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public SubscriptionPlan? Plan { get; set; }
}

[Table("MarginTransactions")]
public class MarginTransaction
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PartnerOrderId { get; set; }
    public Guid PartnerOrgId { get; set; }
    public string PartnerTypeCode { get; set; } = string.Empty;
    public int HierarchyLevel { get; set; }
    /// <summary>
    /// Amounts are decimal, so rupee values use base-ten arithmetic without binary floating-point
    /// rounding.
    /// </summary>
    public decimal BaseAmountInr { get; set; }
    public decimal AppliedRatePercent { get; set; }
    public decimal EarnedMarginInr { get; set; }
    public decimal SharedUpLineInr { get; set; }
    public string? CalculationBasis { get; set; }
    public DateTime CalculatedAt { get; set; }
}

[Table("TargetDefinitions")]
public class TargetDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? PartnerOrgId { get; set; }
    public Guid? StaffUserId { get; set; }
    public Guid? FinancialYearId { get; set; }
    public string TargetPeriod { get; set; } = string.Empty;
    public string? PeriodCode { get; set; }
    public string TargetMetric { get; set; } = string.Empty;
    public decimal TargetValue { get; set; }
    public decimal AchievedValue { get; set; }
    /// <summary>
    /// AchievementPercentage is stored, not computed here. It changes only when assigned, so it can
    /// disagree with TargetValue and AchievedValue if either of those is updated on its own.
    /// </summary>
    public decimal AchievementPercentage { get; set; }
    public string Status { get; set; } = "ACTIVE";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public Organization? PartnerOrg { get; set; }
    public User? StaffUser { get; set; }
}

[Table("IncentiveRules")]
public class IncentiveRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string BeneficiaryType { get; set; } = string.Empty;
    public string MetricType { get; set; } = string.Empty;
    public decimal MinAchievementPercent { get; set; }
    /// <summary>
    /// The upper bound is nullable, so a rule can set only a minimum. IncentivePercent and
    /// IncentiveAmountInr are both nullable, so a row may carry either one, both or neither.
    /// </summary>
    public decimal? MaxAchievementPercent { get; set; }
    public decimal? IncentivePercent { get; set; }
    public decimal? IncentiveAmountInr { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
