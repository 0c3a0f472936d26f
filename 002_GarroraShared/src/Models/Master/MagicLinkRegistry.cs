using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Garrora.Shared.Models.Master;

// Registry of issued magic links, their revocation and lite user assignment
[Table("MagicLinkRegistries")]
public class MagicLinkRegistry
{
    /// <summary>
    /// The link carries a token, but only its hash is stored here, capped at 128 characters.
    /// </summary>
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid TenantId { get; set; }
    public Guid AssignedByUserId { get; set; }

    // Optional: If restricted to specific job, otherwise null (tenant-wide access based on permissions)
    public Guid? TargetComplianceJobId { get; set; }

    [Required]
    [MaxLength(128)]
    [Column(TypeName = "varchar(128)")]
    public string TokenHash { get; set; } = string.Empty;

    [Required]
    [MaxLength(32)]
    [Column(TypeName = "varchar(32)")]
    public string TargetRole { get; set; } = "CONSULTANT"; // CONSULTANT, VENDOR, CLIENT

    [MaxLength(128)]
    [Column(TypeName = "varchar(128)")]
    public string TargetEmail { get; set; } = string.Empty;

    [MaxLength(16)]
    [Column(TypeName = "varchar(16)")]
    public string TargetPhone { get; set; } = string.Empty;

    // JSON string list of allowed actions (e.g., ["VIEW", "UPDATE_STATUS", "UPLOAD_PROOF"])
    [Column(TypeName = "text")]
    public string AllowedActionsJson { get; set; } = "[\"VIEW\",\"UPDATE_STATUS\",\"UPLOAD_PROOF\",\"COMMENT\"]";

    // JSON list of allowed workflow steps execution scopes
    [Column(TypeName = "text")]
    public string? AllowedStepIdsJson { get; set; }

    /// <summary>
    /// Together with ExpiresAt and IsRevoked, these limits bound how long and how often a link can
    /// be used. The default allows 50 accesses.
    /// </summary>
    public int MaxAccessCount { get; set; } = 50;

    public int AccessCount { get; set; } = 0;

    /// <summary>
    /// Has no default, so it stays DateTime.MinValue unless the creator sets it.
    /// </summary>
    public DateTime ExpiresAt { get; set; }

    public bool IsRevoked { get; set; } = false;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
