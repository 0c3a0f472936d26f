using Garrora.Shared.Common;

namespace Garrora.Shared.Models.Tenant;

/// <summary>
/// A form or link entry in the downloads vault.
/// </summary>
public class LocalDownloadAndForm
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public FormVaultCategory FormCategory { get; set; } = FormVaultCategory.LegalDeedsAndAgreements;

    public string Country { get; set; } = "India";
    /// <summary>
    /// Compared as strings against OrgType names. An empty list sets no restriction by this model.
    /// </summary>
    public List<string> ApplicableOrgTypes { get; set; } = new(); // e.g. ["Proprietorship", "HUF"]

    public ResourceType ResourceType { get; set; } = ResourceType.DownloadableFile;
    /// <summary>
    /// The ResourceType decides which of the two URLs applies, and the other one stays null.
    /// </summary>
    public string? FileDownloadUrl { get; set; } // If it's a secure downloadable file
    public string? ExternalWebsiteUrl { get; set; } // If clicking redirects outward
    public string? FileExtension { get; set; } // e.g. .docx, .pdf, .xlsx

    public int DisplayOrder { get; set; }
    /// <summary>
    /// This copy is used when there is no network access.
    /// </summary>
    public string? LocalCachedFilePath { get; set; } // For air-gapped offline mode
}
