using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Garrora.Shared.Common;

namespace Garrora.Shared.Models.Master;

/// <summary>
/// An entry in the downloadable forms and links library, filtered by category, country and
/// organisation type.
/// </summary>
[Table("MasterDownloadsAndForms")]
public class MasterDownloadAndForm
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    [Required]
    [MaxLength(256)]
    [Column(TypeName = "varchar(256)")]
    public string Title { get; set; } = string.Empty;

    [Required]
    [MaxLength(1000)]
    [Column(TypeName = "varchar(1000)")]
    public string Description { get; set; } = string.Empty;

    // Maps to the master form lists (GST Forms, Income Tax Forms, FSSAI, FEMA, Petition Attachments, etc.)
    public FormVaultCategory FormCategory { get; set; } = FormVaultCategory.LegalDeedsAndAgreements;

    /// <summary>
    /// Free text defaulting to "India", so filters must match this exact spelling.
    /// </summary>
    [MaxLength(64)]
    [Column(TypeName = "varchar(64)")]
    public string Country { get; set; } = "India";

    // Entity permission filters (e.g., "Proprietorship", "Private Limited", "Trust", "Nidhi Co", "FPO", "SPV", "LLP", "Partnership", "Individual")
    public List<string> ApplicableOrgTypes { get; set; } = new();

    /// <summary>
    /// Decides which of the two URL fields below is meaningful. Both are nullable and neither is
    /// required.
    /// </summary>
    public ResourceType ResourceType { get; set; } = ResourceType.DownloadableFile;

    [MaxLength(1200)]
    [Column(TypeName = "varchar(1200)")]
    public string? FileDownloadUrl { get; set; }

    [MaxLength(1200)]
    [Column(TypeName = "varchar(1200)")]
    public string? ExternalWebsiteUrl { get; set; }

    [MaxLength(32)]
    [Column(TypeName = "varchar(32)")]
    public string? FileExtension { get; set; } // e.g. ".pdf", ".docx", ".xlsx"

    /// <summary>
    /// Sort key within a listing. Entries that keep the default 0 fall back to whatever order the
    /// query returns.
    /// </summary>
    public int DisplayOrder { get; set; } = 0;

    /// <summary>
    /// Inactive entries keep their row instead of being deleted.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
