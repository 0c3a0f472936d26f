/*
 * Declares document vault operations, each run under the caller's user and organization ids.
 * Listing and details also take a client-user flag. Content arrives as a stream for a new document
 * or a new version, and downloads can name a version. The contract also covers sharing and
 * revoking shares, evidence verification, attaching a document to a task and archiving.
 */
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;

namespace GARRORA.Services.Storage;

public interface IDocumentVaultService
{
    // Query Operations
    Task<PagedResult<DocumentItemDto>> GetDocumentsAsync(Guid currentUserId, Guid currentOrgId, bool isClientUser, DocumentFilterDto filter);
    Task<DocumentDetailsDto?> GetDocumentDetailsAsync(Guid documentId, Guid currentUserId, Guid currentOrgId, bool isClientUser);
    
    // Command Operations
    Task<Guid> UploadDocumentAsync(Guid currentUserId, Guid currentOrgId, UploadDocumentRequest request, Stream fileStream);
    Task<int> UploadNewVersionAsync(Guid documentId, Guid currentUserId, Guid currentOrgId, UploadNewVersionRequest request, Stream fileStream);
    /// <summary>
    /// A null version number is allowed, and the IP address defaults to null for callers that have
    /// none.
    /// </summary>
    Task<StorageDownloadResult?> DownloadDocumentAsync(Guid documentId, int? versionNumber, Guid currentUserId, Guid currentOrgId, string? ipAddress = null);
    
    // Sharing & Workflow Ops
    Task<bool> ShareDocumentAsync(Guid documentId, Guid currentUserId, Guid currentOrgId, CreateDocumentShareRequest request);
    Task<bool> RevokeShareAsync(Guid shareId, Guid currentUserId, Guid currentOrgId);
    /// <summary>
    /// isVerified carries the outcome, and remarks may be null.
    /// </summary>
    Task<bool> VerifyEvidenceAsync(Guid evidenceId, Guid currentUserId, Guid currentOrgId, bool isVerified, string? remarks);
    Task<bool> AttachDocumentToTaskAsync(Guid documentId, Guid taskId, Guid currentUserId, Guid currentOrgId);
    Task<bool> ArchiveDocumentAsync(Guid documentId, Guid currentUserId, Guid currentOrgId);
}
