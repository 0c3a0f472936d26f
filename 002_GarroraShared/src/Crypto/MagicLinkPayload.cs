/*
 * Holds everything one access link carries: the tenant, the target role and contact, an optional
 * job, the allowed steps and actions, and a validity window.
 */
using System;

namespace Garrora.Shared.Crypto;

public class MagicLinkPayload
{
    public Guid LinkId { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public string TargetRole { get; set; } = "CONSULTANT"; // CONSULTANT, VENDOR, CLIENT
    public string TargetEmail { get; set; } = string.Empty;
    public string TargetPhone { get; set; } = string.Empty;
    public Guid? TargetComplianceJobId { get; set; }
    public string[] AllowedStepIds { get; set; } = Array.Empty<string>();
    public string[] AllowedActions { get; set; } = { "VIEW", "UPDATE_STATUS", "UPLOAD_PROOF", "COMMENT" };
    public DateTime IssuedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Computed on its own at construction, like IssuedAtUtc, so a new payload expires about seven
    /// days after it was created unless the caller sets this.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; } = DateTime.UtcNow.AddDays(7);
    public bool AllowProofUpload { get; set; } = true;
}
