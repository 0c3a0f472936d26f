/*
 * An entity row for one compliance's due date in one financial year and period. It holds the
 * calculated date, an optional extended date with its notification reference, and a flag for the
 * extension.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Garrora.Shared.Models.Master;

[Table("MasterDueDateRules")]
public class MasterDueDateRule
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// This is the foreign key behind the Compliance navigation property below.
    /// </summary>
    public Guid ComplianceId { get; set; }

    [Required]
    [MaxLength(20)]
    [Column(TypeName = "varchar(20)")]
    public string FinancialYear { get; set; } = string.Empty; // e.g. "FY2025-26"

    [Required]
    [MaxLength(200)]
    [Column(TypeName = "varchar(200)")]
    public string PeriodLabel { get; set; } = string.Empty; // e.g. "May 2025 (Q4/FY End)"

    public DateTime CalculatedDueDate { get; set; }

    /// <summary>
    /// Kept apart from IsExtended, and nothing in this type keeps the two in step.
    /// </summary>
    public DateTime? ExtendedDueDate { get; set; }

    [MaxLength(4000)]
    [Column(TypeName = "text")]
    public string? OfficialNotificationRef { get; set; } // e.g. "Notification No. 12/2025"

    public bool IsExtended { get; set; } = false;

    /// <summary>
    /// Set only when the object is constructed, and nothing here updates it when a field changes.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    // Navigation
    [ForeignKey("ComplianceId")]
    public MasterCompliance? Compliance { get; set; }
}
