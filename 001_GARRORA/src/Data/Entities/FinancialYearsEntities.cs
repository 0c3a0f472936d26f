/*
 * Financial year data: years with their compliance periods, and closure records that track who
 * closed a year and who later reopened it. A year keeps IsActive, IsClosed and IsArchived as
 * separate flags. Nothing in these classes rules out combinations such as closed and still active.
 * FinancialYearClosure holds the closing and reopening details as its own row.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace GARRORA.Data.Entities;

public class FinancialYear
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Nullable, so a year can exist without belonging to one organization.
    /// </summary>
    public Guid? OrganizationId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public bool IsActive { get; set; }
    public bool IsClosed { get; set; }
    public bool IsArchived { get; set; }
    public DateTime? ClosedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public ICollection<CompliancePeriod> CompliancePeriods { get; set; } = new List<CompliancePeriod>();
}

public class CompliancePeriod
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid FinancialYearId { get; set; }
    public string PeriodCode { get; set; } = string.Empty;
    public string PeriodName { get; set; } = string.Empty;
    public string PeriodType { get; set; } = "MONTHLY";
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    /// <summary>
    /// Optional. It is a separate date from EndDate, so a period can have a cutoff that is not its
    /// last day.
    /// </summary>
    public DateTime? StatutoryCutoffDate { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public FinancialYear FinancialYear { get; set; } = null!;
}

[Table("FinancialYearClosures")]
public class FinancialYearClosure
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid FinancialYearId { get; set; }
    public DateTime ClosedAt { get; set; }
    public Guid? ClosedByUserId { get; set; }
    public string? ClosureRemarks { get; set; }
    /// <summary>
    /// ReopenedAt, ReopenedByUserId and ReopenReason stay null until a year is reopened.
    /// </summary>
    public bool AllowsCorrectionFiling { get; set; }
    public DateTime? ReopenedAt { get; set; }
    public Guid? ReopenedByUserId { get; set; }
    public string? ReopenReason { get; set; }
}
