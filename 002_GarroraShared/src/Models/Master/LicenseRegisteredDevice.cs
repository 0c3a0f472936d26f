/*
 * An entity row for one device registered under a license key. It stores the device fingerprint,
 * name, platform, registration and last-seen times, and a blocked flag.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Garrora.Shared.Models.Master;

[Table("LicenseRegisteredDevices")]
public class LicenseRegisteredDevice
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// This is the foreign key behind the LicenseKey navigation property below.
    /// </summary>
    public Guid LicenseKeyId { get; set; }

    /// <summary>
    /// Required and capped at 512 characters, the same as DeviceName.
    /// </summary>
    [Required]
    [MaxLength(512)]
    [Column(TypeName = "varchar(512)")]
    public string DeviceFingerprint { get; set; } = string.Empty;

    [MaxLength(512)]
    [Column(TypeName = "varchar(512)")]
    public string DeviceName { get; set; } = string.Empty;

    [Column(TypeName = "varchar(32)")]
    public string Platform { get; set; } = "WINDOWS";

    /// <summary>
    /// This and LastSeenAt both default to the construction time, so they start out equal.
    /// </summary>
    public DateTime RegisteredAt { get; set; } = DateTime.UtcNow;

    public DateTime LastSeenAt { get; set; } = DateTime.UtcNow;

    public bool IsBlocked { get; set; } = false;

    // Navigation
    [ForeignKey("LicenseKeyId")]
    public LicenseKey? LicenseKey { get; set; }
}
