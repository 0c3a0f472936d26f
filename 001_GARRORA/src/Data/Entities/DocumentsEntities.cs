/*
 * Document storage data. It covers storage provider configurations and document metadata with a
 * current version number and storage key. It also covers version history, shares with an
 * organization or user that can cap downloads and expire, and access logs. DocumentMetadata uses
 * explicit ForeignKey attributes to link its Versions, Shares and AccessLogs to the DocumentId
 * property on each child. None of those child classes has a navigation back to the document.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace GARRORA.Data.Entities;

[Table("StorageProviderConfigs")]
public class StorageProviderConfig
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Nullable, so a configuration can exist without belonging to one organization.
    /// </summary>
    public Guid? OrganizationId { get; set; }
    public string ProviderType { get; set; } = string.Empty;
    public string? EndpointUrl { get; set; }
    public string? BucketOrBasePath { get; set; }
    /// <summary>
    /// Credentials are stored as JSON text under this name. This class itself does no encryption or
    /// decryption.
    /// </summary>
    public string? EncryptedCredentialsJson { get; set; }
    /// <summary>
    /// Starts false, unlike the IsActive flags on other entities, so a new configuration is
    /// inactive until it is turned on.
    /// </summary>
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

[Table("document_metadata")]
public class DocumentMetadata
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OwningOrganizationId { get; set; }
    public Guid? ClientOrganizationId { get; set; }
    public Guid? FinancialYearId { get; set; }
    public Guid? StorageConfigId { get; set; }
    public Guid? UploadedByUserId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string? FileExtension { get; set; }
    public string? ContentType { get; set; }
    public long FileSizeBytes { get; set; }
    public string? Sha256Hash { get; set; }
    /// <summary>
    /// A storage key and hash on the document itself, next to the ones on each DocumentVersion.
    /// Nothing here keeps these or CurrentVersionNumber in step with Versions.
    /// </summary>
    public string StorageKey { get; set; } = string.Empty;
    public int CurrentVersionNumber { get; set; } = 1;
    public string Classification { get; set; } = "GENERAL";
    public bool IsArchived { get; set; }
    public DateTime? ArchivedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public Organization OwningOrganization { get; set; } = null!;
    public Organization? ClientOrganization { get; set; }
    public FinancialYear? FinancialYear { get; set; }
    public StorageProviderConfig? StorageConfig { get; set; }
    public User? UploadedByUser { get; set; }
    /// <summary>
    /// nameof gives the text "DocumentId". On a collection, the ForeignKey attribute names the key
    /// property on the child type.
    /// </summary>
    [ForeignKey(nameof(DocumentVersion.DocumentId))] public ICollection<DocumentVersion> Versions { get; set; } = new List<DocumentVersion>();
    [ForeignKey(nameof(DocumentShare.DocumentId))] public ICollection<DocumentShare> Shares { get; set; } = new List<DocumentShare>();
    [ForeignKey(nameof(DocumentAccessLog.DocumentId))] public ICollection<DocumentAccessLog> AccessLogs { get; set; } = new List<DocumentAccessLog>();
    public ICollection<TaskEvidence> TaskEvidenceLinks { get; set; } = new List<TaskEvidence>();
}

[Table("DocumentVersions")]
public class DocumentVersion
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DocumentId { get; set; }
    /// <summary>
    /// No default, so an unset value is 0. Nothing here makes version numbers unique per document.
    /// </summary>
    public int VersionNumber { get; set; }
    public string StorageKey { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public string? Sha256Hash { get; set; }
    public string? ChangeSummary { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public User? CreatedByUser { get; set; }
}

[Table("DocumentShares")]
public class DocumentShare
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DocumentId { get; set; }
    /// <summary>
    /// Both targets are nullable. Nothing here requires exactly one of them to be set.
    /// </summary>
    public Guid? SharedWithOrgId { get; set; }
    public Guid? SharedWithUserId { get; set; }
    public bool CanDownload { get; set; } = true;
    public int? MaxDownloadCount { get; set; }
    /// <summary>
    /// Starts at 0. This class only stores it next to the optional MaxDownloadCount; it neither
    /// increments nor compares them.
    /// </summary>
    public int CurrentDownloadCount { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public Organization? SharedWithOrg { get; set; }
    public User? SharedWithUser { get; set; }
    public User? CreatedByUser { get; set; }
}

[Table("DocumentAccessLogs")]
public class DocumentAccessLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DocumentId { get; set; }
    public Guid? UserId { get; set; }
    public string ActionType { get; set; } = string.Empty;
    public string? IpAddress { get; set; }
    /// <summary>
    /// Has no default. The code writing the log entry must set the access time.
    /// </summary>
    public DateTime AccessedAt { get; set; }
    public User? User { get; set; }
}
