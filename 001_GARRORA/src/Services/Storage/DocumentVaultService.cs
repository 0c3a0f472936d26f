/*
 * Lists, reads, stores, versions, downloads, shares, archives and links vault documents for the
 * current user and organization, keeping metadata, versions, shares, task evidence and an access
 * log in the database while file bytes go to a storage provider picked by the document's provider
 * type. Each public method loads documents with `DeletedAt == null` where it filters deletion,
 * checks that the caller's organization owns, is the client of, manages the client of, or holds a
 * live share on the document, then works through the shared `GarroraDbContext`. Writes are staged
 * on the context and committed by one `SaveChangesAsync` per call. Uploads reach the provider
 * before that commit, so the stored key and hash come from the provider result. Access failures
 * come back as `null`, `false` or, for new versions, an `InvalidOperationException`, never as a
 * distinct "forbidden" value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;

namespace GARRORA.Services.Storage;

public partial class DocumentVaultService : IDocumentVaultService
{
    /// <summary>
    /// One context serves all methods; every entity added or changed here is committed through its
    /// `SaveChangesAsync`, so tracked changes from one step ride along with the next save in the
    /// same call.
    /// </summary>
    private readonly GarroraDbContext _context;
    private readonly IStorageConfigService _configService;
    /// <summary>
    /// Maps a provider type string such as "LOCAL_AGENT" to the object that moves file bytes to and
    /// from storage.
    /// </summary>
    private readonly IStorageProviderFactory _providerFactory;
    private readonly ILogger<DocumentVaultService> _logger;

    public DocumentVaultService(
        GarroraDbContext context,
        IStorageConfigService configService,
        IStorageProviderFactory providerFactory,
        ILogger<DocumentVaultService> logger)
    {
        _context = context;
        _configService = configService;
        _providerFactory = providerFactory;
        _logger = logger;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // 1. QUERIES & BROWSING
    // ─────────────────────────────────────────────────────────────────────────

    public async Task<PagedResult<DocumentItemDto>> GetDocumentsAsync(
        Guid currentUserId, Guid currentOrgId, bool isClientUser, DocumentFilterDto filter)
    {
        // Base query with eager load includes
        var query = _context.DocumentMetadata
            .AsNoTracking()
            .Include(d => d.OwningOrganization)
            .Include(d => d.ClientOrganization)
            .Include(d => d.FinancialYear)
            .Include(d => d.StorageConfig)
            .Include(d => d.UploadedByUser)
            .Include(d => d.Shares)
            .Include(d => d.TaskEvidenceLinks)
            .AsQueryable();

        // Isolation & Visibility rules
        if (isClientUser)
        {
            // Client users see their own client documents except RESTRICTED_LEGAL ones, plus any
            // document with an unexpired share to their organization or user; firm users below
            // also see documents they own, documents of clients they reach through an ACTIVE
            // relationship, and shared ones. Both branches compare `ExpiresAt` against the clock
            // inside the query, so a share with no expiry never lapses.
            query = query.Where(d => 
                (d.ClientOrganizationId == currentOrgId && d.Classification != "RESTRICTED_LEGAL") ||
                d.Shares.Any(s => (s.SharedWithOrgId == currentOrgId || s.SharedWithUserId == currentUserId) && (s.ExpiresAt == null || s.ExpiresAt > DateTime.UtcNow)));
        }
        else
        {
            // Firm user: files they own, files owned by client they service, or files explicitly shared with them
            query = query.Where(d => 
                d.OwningOrganizationId == currentOrgId || 
                d.ClientOrganizationId == currentOrgId ||
                _context.OrganizationRelationships.Any(r => r.FromOrganizationId == currentOrgId && r.ToOrganizationId == d.ClientOrganizationId && r.Status == "ACTIVE") ||
                d.Shares.Any(s => (s.SharedWithOrgId == currentOrgId || s.SharedWithUserId == currentUserId) && (s.ExpiresAt == null || s.ExpiresAt > DateTime.UtcNow)));
        }

        // Status filters
        if (string.Equals(filter.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
        {
            // Soft-deleted rows (`DeletedAt` set) are excluded in every status branch; only
            // archived versus not-archived changes between them.
            query = query.Where(d => !d.IsArchived && d.DeletedAt == null);
        }
        else if (string.Equals(filter.Status, "ARCHIVED", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(d => d.IsArchived && d.DeletedAt == null);
        }
        else
        {
            // Any other status value, including null or "ALL", returns both archived and active
            // documents.
            query = query.Where(d => d.DeletedAt == null);
        }

        // Classification filter
        if (!string.IsNullOrWhiteSpace(filter.Classification) && filter.Classification != "ALL")
        {
            // "ALL" or a blank value means no classification filter; anything else must match
            // exactly, including case.
            query = query.Where(d => d.Classification == filter.Classification);
        }

        // Client filter
        if (filter.ClientId.HasValue && filter.ClientId.Value != Guid.Empty)
        {
            query = query.Where(d => d.ClientOrganizationId == filter.ClientId.Value);
        }

        // Fiscal Year filter
        if (filter.FinancialYearId.HasValue && filter.FinancialYearId.Value != Guid.Empty)
        {
            query = query.Where(d => d.FinancialYearId == filter.FinancialYearId.Value);
        }

        // Storage Provider filter
        if (!string.IsNullOrWhiteSpace(filter.ProviderType) && filter.ProviderType != "ALL")
        {
            query = query.Where(d => d.StorageConfig.ProviderType == filter.ProviderType);
        }

        // Search text
        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // The term is trimmed and lowercased, and both sides of the comparison are lowercased
            // in the query, so "  Tax " matches a file named "TAX_return.pdf" or a client whose
            // legal name contains "tax".
            var term = filter.Search.Trim().ToLower();
            query = query.Where(d => 
                d.FileName.ToLower().Contains(term) || 
                (d.ClientOrganization != null && d.ClientOrganization.LegalName.ToLower().Contains(term)));
        }

        // Total record count before pagination
        var totalCount = await query.CountAsync();

        // Sorting
        var orderedQuery = (filter.SortBy?.ToLowerInvariant()) switch
        {
            "filename" => filter.SortDescending ? query.OrderByDescending(d => d.FileName) : query.OrderBy(d => d.FileName),
            "client" => filter.SortDescending ? query.OrderByDescending(d => d.ClientOrganization != null ? d.ClientOrganization.LegalName : "") : query.OrderBy(d => d.ClientOrganization != null ? d.ClientOrganization.LegalName : ""),
            "size" => filter.SortDescending ? query.OrderByDescending(d => d.FileSizeBytes) : query.OrderBy(d => d.FileSizeBytes),
            "classification" => filter.SortDescending ? query.OrderByDescending(d => d.Classification) : query.OrderBy(d => d.Classification),
            _ => filter.SortDescending ? query.OrderByDescending(d => d.CreatedAt) : query.OrderBy(d => d.CreatedAt)
        };

        // Secondary sorting to guarantee stable pagination
        query = orderedQuery.ThenByDescending(d => d.Id);

        // Pagination execution
        var page = Math.Max(1, filter.Page);
        // The count above runs on the filtered query before sorting and paging, so it is the total
        // across all pages. Page below 1 becomes 1, and page size is forced into 5..100, so a
        // request for 0 gets 5 rows and one for 500 gets 100.
        var pageSize = Math.Clamp(filter.PageSize, 5, 100);
        // Each sort key is followed by `Id` descending, so rows with equal file names or
        // timestamps keep one order and do not jump between pages. Page 3 with size 20 skips 40
        // rows and takes the next 20.
        var docs = await query
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        // Flatten into list DTOs
        var now = DateTime.UtcNow;
        // Mapping runs in memory on the loaded page; the share count uses one captured `now`, so
        // every row in the page judges expiry against the same instant, and a missing provider
        // config shows as LOCAL_AGENT.
        var dtos = docs.Select(d => new DocumentItemDto(
            d.Id,
            d.FileName,
            d.FileExtension,
            d.ContentType,
            d.FileSizeBytes,
            FormatBytes(d.FileSizeBytes),
            d.Classification,
            d.CurrentVersionNumber,
            d.Sha256Hash,
            d.StorageKey,
            d.OwningOrganizationId,
            d.OwningOrganization?.TradeName ?? d.OwningOrganization?.LegalName ?? "Firm",
            d.ClientOrganizationId,
            d.ClientOrganization?.TradeName ?? d.ClientOrganization?.LegalName,
            d.FinancialYearId,
            d.FinancialYear?.Code,
            d.StorageConfig?.ProviderType ?? "LOCAL_AGENT",
            FormatProviderName(d.StorageConfig?.ProviderType),
            d.UploadedByUser?.FullName ?? "System",
            d.CreatedAt,
            d.IsArchived,
            d.Shares.Count(s => s.ExpiresAt == null || s.ExpiresAt > now),
            d.TaskEvidenceLinks.Count
        )).ToList();

        // The returned page and size are the corrected values, not the raw filter input.
        return new PagedResult<DocumentItemDto>(dtos, totalCount, page, pageSize);
    }

    public async Task<DocumentDetailsDto?> GetDocumentDetailsAsync(
        Guid documentId, Guid currentUserId, Guid currentOrgId, bool isClientUser)
    {
        // Loaded with tracking, unlike the list query, because the same context then saves a VIEW
        // log entry. Shares are included three times only to pull in the user, organization and
        // creator behind each share.
        var doc = await _context.DocumentMetadata
            .Include(d => d.OwningOrganization)
            .Include(d => d.ClientOrganization)
            .Include(d => d.FinancialYear)
            .Include(d => d.StorageConfig)
            .Include(d => d.UploadedByUser)
            .Include(d => d.Versions)
                .ThenInclude(v => v.CreatedByUser)
            .Include(d => d.Shares)
                .ThenInclude(s => s.SharedWithUser)
            .Include(d => d.Shares)
                .ThenInclude(s => s.SharedWithOrg)
            .Include(d => d.Shares)
                .ThenInclude(s => s.CreatedByUser)
            .Include(d => d.TaskEvidenceLinks)
                .ThenInclude(e => e.Task)
                    .ThenInclude(t => t.Step)
                        .ThenInclude(s => s.Job)
                            .ThenInclude(j => j.ComplianceDefinition)
            .Include(d => d.TaskEvidenceLinks)
                .ThenInclude(e => e.VerifiedByUser)
            .Include(d => d.AccessLogs)
                .ThenInclude(l => l.User)
            .FirstOrDefaultAsync(d => d.Id == documentId && d.DeletedAt == null);

        // Missing and soft-deleted documents both give null.
        if (doc == null) return null;

        // Check security isolation
        bool hasAccess = doc.OwningOrganizationId == currentOrgId || 
                         doc.ClientOrganizationId == currentOrgId ||
                         doc.Shares.Any(s => (s.SharedWithOrgId == currentOrgId || s.SharedWithUserId == currentUserId) && (s.ExpiresAt == null || s.ExpiresAt > DateTime.UtcNow)) ||
                         await ManagesClientAsync(currentOrgId, doc.ClientOrganizationId);
        // The relationship lookup runs last and only when the cheaper in-memory checks all fail; a
        // caller without access gets null just as for a missing document.
        if (!hasAccess) return null;

        // Check restricted legal
        if (isClientUser && doc.Classification == "RESTRICTED_LEGAL")
        {
            // A client user who passed the access check as the client organization still needs a
            // live share to open a RESTRICTED_LEGAL document, matching the list filter that hides
            // such documents from client users.
            bool explicitlyShared = doc.Shares.Any(s => (s.SharedWithUserId == currentUserId || s.SharedWithOrgId == currentOrgId) && (s.ExpiresAt == null || s.ExpiresAt > DateTime.UtcNow));
            if (!explicitlyShared) return null;
        }

        // Log VIEW action
        try
        {
            // The VIEW entry is written before the details are built, so every successful open is
            // logged even though the returned list shows only the newest 15 entries.
            var viewLog = new DocumentAccessLog
            {
                DocumentId = doc.Id,
                UserId = currentUserId,
                ActionType = "VIEW",
                AccessedAt = DateTime.UtcNow
            };
            await _context.DocumentAccessLogs.AddAsync(viewLog);
            await _context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // A failed log write is only warned about; the details are still returned to the
            // caller.
            _logger.LogWarning(ex, "Failed to log document access for {DocId}", doc.Id);
        }

        // Map versions
        var versionsDtos = doc.Versions
            .OrderByDescending(v => v.VersionNumber)
            .Select(v => new DocumentVersionDto(
                v.Id,
                v.VersionNumber,
                v.FileSizeBytes,
                FormatBytes(v.FileSizeBytes),
                v.Sha256Hash,
                v.ChangeSummary,
                v.CreatedByUser?.FullName ?? "Unknown",
                v.CreatedAt))
            .ToList();

        // Map shares
        var sharesDtos = doc.Shares
            .OrderByDescending(s => s.CreatedAt)
            .Select(s => new DocumentShareDto(
                s.Id,
                s.SharedWithUserId,
                s.SharedWithUser?.FullName,
                s.SharedWithOrgId,
                s.SharedWithOrg?.TradeName ?? s.SharedWithOrg?.LegalName,
                s.CanDownload,
                s.MaxDownloadCount ?? 0,
                s.CurrentDownloadCount,
                s.ExpiresAt,
                s.ExpiresAt.HasValue && s.ExpiresAt.Value < DateTime.UtcNow,
                s.CreatedByUser?.FullName ?? "System",
                s.CreatedAt))
            .ToList();

        // Map task evidence links
        var evidenceDtos = doc.TaskEvidenceLinks
            .OrderByDescending(e => e.UploadedAt)
            .Select(e => new DocumentEvidenceLinkDto(
                e.Id,
                e.TaskId,
                e.Task?.Title ?? "Task Evidence",
                e.Task?.Step?.Title ?? "Step",
                e.Task?.Step?.Job?.ComplianceDefinition?.Title ?? "Compliance Job",
                e.IsVerified,
                e.VerifiedByUser?.FullName,
                e.VerifiedAt,
                e.VerificationRemarks,
                e.UploadedAt))
            .ToList();

        // Map access logs
        var logDtos = doc.AccessLogs
            .OrderByDescending(l => l.AccessedAt)
            .Take(15)
            .Select(l => new DocumentAccessLogDto(
                l.Id,
                l.User?.FullName ?? "System",
                l.ActionType,
                l.IpAddress,
                l.AccessedAt))
            .ToList();

        // Unlike the list DTO, details carry the storage base path, falling back to "Default
        // Vault" when the document has no config.
        return new DocumentDetailsDto(
            doc.Id,
            doc.FileName,
            doc.FileExtension,
            doc.ContentType,
            doc.FileSizeBytes,
            FormatBytes(doc.FileSizeBytes),
            doc.Classification,
            doc.CurrentVersionNumber,
            doc.Sha256Hash,
            doc.StorageKey,
            doc.OwningOrganizationId,
            doc.OwningOrganization?.TradeName ?? doc.OwningOrganization?.LegalName ?? "Firm",
            doc.ClientOrganizationId,
            doc.ClientOrganization?.TradeName ?? doc.ClientOrganization?.LegalName,
            doc.FinancialYearId,
            doc.FinancialYear?.Code,
            doc.StorageConfig?.ProviderType ?? "LOCAL_AGENT",
            doc.StorageConfig?.BucketOrBasePath ?? "Default Vault",
            doc.UploadedByUser?.FullName ?? "System",
            doc.CreatedAt,
            doc.IsArchived,
            versionsDtos,
            sharesDtos,
            evidenceDtos,
            logDtos);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // 2. UPLOADS & VERSIONS
    // ─────────────────────────────────────────────────────────────────────────

    public async Task<Guid> UploadDocumentAsync(
        Guid currentUserId, Guid currentOrgId, UploadDocumentRequest request, Stream fileStream)
    {
        // Find client storage config
        StorageProviderConfig? config = null;
        // An explicit config is used only if it is active and belongs to the caller's organization
        // or has no organization; otherwise the request's choice is ignored rather than rejected.
        if (request.StorageConfigId.HasValue && request.StorageConfigId.Value != Guid.Empty)
        {
            config = await _context.StorageProviderConfigs
                .FirstOrDefaultAsync(c => c.Id == request.StorageConfigId.Value && c.IsActive && (c.OrganizationId == currentOrgId || c.OrganizationId == null));
        }

        if (config == null)
        {
            config = await _configService.GetActiveConfigAsync(currentOrgId);
        }

        // With neither an explicit nor an active config, a LOCAL_AGENT config with base path
        // "ClientVault" is created and saved at once, so the document row below can reference its
        // Id.
        if (config == null)
        {
            // Fallback default virtual local vault mapping for system integrity
            config = new StorageProviderConfig
            {
                Id = Guid.NewGuid(),
                OrganizationId = currentOrgId,
                ProviderType = "LOCAL_AGENT",
                BucketOrBasePath = "ClientVault",
                IsActive = true,
                CreatedAt = DateTime.UtcNow
            };
            await _context.StorageProviderConfigs.AddAsync(config);
            await _context.SaveChangesAsync();
        }

        var docId = Guid.NewGuid();
        // The extension is lowercased, so "Return.PDF" is stored and recorded as ".pdf"; a name
        // without an extension gives an empty string.
        var ext = Path.GetExtension(request.FileName).ToLowerInvariant();
        var yr = DateTime.UtcNow.ToString("yyyy");
        var cvId = request.ClientOrgId?.ToString("N") ?? "firm";
        // The key groups files by owning organization, client (or "firm" when none) and current
        // UTC year, and ends with the document Id and version, e.g.
        // "vault/{org}/firm/{year}/{docId}_v1.pdf".
        var storageKey = $"vault/{currentOrgId:N}/{cvId}/{yr}/{docId:N}_v1{ext}";

        var provider = _providerFactory.GetProvider(config.ProviderType);
        // Bytes are sent to the provider before any document row is saved; if the provider throws,
        // nothing is written to the database for this upload.
        var uploadResult = await provider.UploadAsync(config, new StorageUploadRequest(
            storageKey, fileStream, request.ContentType, request.FileSizeBytes));

        // Size, hash and key come from the provider result, not from the request, so the database
        // records what the provider actually stored.
        var doc = new DocumentMetadata
        {
            Id = docId,
            OwningOrganizationId = currentOrgId,
            ClientOrganizationId = request.ClientOrgId,
            FinancialYearId = request.FinancialYearId,
            StorageConfigId = config.Id,
            FileName = request.FileName,
            FileExtension = ext,
            ContentType = request.ContentType,
            FileSizeBytes = uploadResult.FileSizeBytes,
            Sha256Hash = uploadResult.Sha256Hash,
            StorageKey = uploadResult.StorageKey,
            Classification = string.IsNullOrWhiteSpace(request.Classification) ? "STANDARD" : request.Classification,
            CurrentVersionNumber = 1,
            IsArchived = false,
            UploadedByUserId = currentUserId,
            CreatedAt = DateTime.UtcNow
        };

        // Version 1 repeats the document's key, size and hash; later versions each keep their own,
        // which is what lets downloads fetch an older version.
        var version1 = new DocumentVersion
        {
            DocumentId = doc.Id,
            VersionNumber = 1,
            StorageKey = uploadResult.StorageKey,
            FileSizeBytes = uploadResult.FileSizeBytes,
            Sha256Hash = uploadResult.Sha256Hash,
            ChangeSummary = request.InitialRemarks ?? "Initial filing upload",
            CreatedByUserId = currentUserId,
            CreatedAt = DateTime.UtcNow
        };

        // Link to task evidence if requested
        if (request.TaskId.HasValue && request.TaskId.Value != Guid.Empty)
        {
            var link = new TaskEvidence
            {
                TaskId = request.TaskId.Value,
                DocumentId = doc.Id,
                IsVerified = false,
                UploadedAt = DateTime.UtcNow
            };
            await _context.TaskEvidence.AddAsync(link);
        }

        var auditLog = new DocumentAccessLog
        {
            DocumentId = doc.Id,
            UserId = currentUserId,
            ActionType = "UPLOAD",
            AccessedAt = DateTime.UtcNow
        };

        // Document, first version, optional task evidence link and UPLOAD log entry are all
        // committed by this single save.
        await _context.DocumentMetadata.AddAsync(doc);
        await _context.DocumentVersions.AddAsync(version1);
        await _context.DocumentAccessLogs.AddAsync(auditLog);
        await _context.SaveChangesAsync();

        return doc.Id;
    }

    public async Task<int> UploadNewVersionAsync(
        Guid documentId, Guid currentUserId, Guid currentOrgId, UploadNewVersionRequest request, Stream fileStream)
    {
        var doc = await _context.DocumentMetadata
            .Include(d => d.StorageConfig)
            .FirstOrDefaultAsync(d => d.Id == documentId && d.DeletedAt == null);

        // A document the caller's organization cannot change is reported the same way as a missing
        // one.
        if (doc == null || !await HoldsDocumentAsync(doc, currentOrgId)) throw new InvalidOperationException("Document not found.");

        // Numbering follows the document's counter, so a document at version 3 gets version 4 and
        // a key ending "_v4" plus the new file's extension.
        var newVersionNumber = doc.CurrentVersionNumber + 1;
        var ext = Path.GetExtension(request.FileName).ToLowerInvariant();
        var yr = DateTime.UtcNow.ToString("yyyy");
        var cvId = doc.ClientOrganizationId?.ToString("N") ?? "firm";
        // The key uses the document's owning organization and client, not the caller's
        // organization, so a managing firm's upload lands beside the earlier versions.
        var storageKey = $"vault/{doc.OwningOrganizationId:N}/{cvId}/{yr}/{doc.Id:N}_v{newVersionNumber}{ext}";

        var provider = _providerFactory.GetProvider(doc.StorageConfig.ProviderType);
        var uploadResult = await provider.UploadAsync(doc.StorageConfig, new StorageUploadRequest(
            storageKey, fileStream, request.ContentType, request.FileSizeBytes));

        // Update metadata
        doc.CurrentVersionNumber = newVersionNumber;
        // The document row always mirrors the newest version; name, type, size, hash and key are
        // overwritten while older values live on only in their version rows.
        doc.FileName = request.FileName;
        doc.FileExtension = ext;
        doc.ContentType = request.ContentType;
        doc.FileSizeBytes = uploadResult.FileSizeBytes;
        doc.Sha256Hash = uploadResult.Sha256Hash;
        doc.StorageKey = uploadResult.StorageKey;

        var newVersion = new DocumentVersion
        {
            DocumentId = doc.Id,
            VersionNumber = newVersionNumber,
            StorageKey = uploadResult.StorageKey,
            FileSizeBytes = uploadResult.FileSizeBytes,
            Sha256Hash = uploadResult.Sha256Hash,
            ChangeSummary = request.ChangeSummary ?? $"Version {newVersionNumber} upload",
            CreatedByUserId = currentUserId,
            CreatedAt = DateTime.UtcNow
        };

        var auditLog = new DocumentAccessLog
        {
            DocumentId = doc.Id,
            UserId = currentUserId,
            ActionType = "NEW_VERSION",
            AccessedAt = DateTime.UtcNow
        };

        // The tracked document changes made above are saved together with the new version row and
        // the NEW_VERSION log entry.
        await _context.DocumentVersions.AddAsync(newVersion);
        await _context.DocumentAccessLogs.AddAsync(auditLog);
        await _context.SaveChangesAsync();

        return newVersionNumber;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // 3. DOWNLOADS & SHARING
    // ─────────────────────────────────────────────────────────────────────────

    public async Task<StorageDownloadResult?> DownloadDocumentAsync(
        Guid documentId, Guid currentUserId, Guid currentOrgId, string ipAddress)
    {
        // Passes a null version number, so this overload always fetches the current version.
        return await DownloadDocumentAsync(documentId, null, currentUserId, currentOrgId, ipAddress);
    }

    public async Task<StorageDownloadResult?> DownloadDocumentAsync(
        Guid documentId, int? versionNumber, Guid currentUserId, Guid currentOrgId, string? ipAddress = null)
    {
        var doc = await _context.DocumentMetadata
            .Include(d => d.StorageConfig)
            .Include(d => d.Versions)
            .Include(d => d.Shares)
            .FirstOrDefaultAsync(d => d.Id == documentId && d.DeletedAt == null);
        if (doc == null) return null;

        // The owning and client organizations and the firm managing the client always may
        // download; anyone else needs a share that allows download, has not expired and has
        // downloads left (a limit of 0 or none means no limit), and each such download counts.
        var now = DateTime.UtcNow;
        DocumentShare? share = null;
        // The relationship lookup runs only when the caller is neither owner nor client; with a
        // direct or managing relationship no share is used or counted. A share limit of 3 with 2
        // used allows one more download, after which the count reaches 3 and further requests get
        // null.
        if (doc.OwningOrganizationId != currentOrgId && doc.ClientOrganizationId != currentOrgId && !await ManagesClientAsync(currentOrgId, doc.ClientOrganizationId))
        {
            share = doc.Shares.FirstOrDefault(s =>
                (s.SharedWithOrgId == currentOrgId || s.SharedWithUserId == currentUserId) &&
                s.CanDownload &&
                (s.ExpiresAt == null || s.ExpiresAt > now) &&
                (s.MaxDownloadCount is null or <= 0 || s.CurrentDownloadCount < s.MaxDownloadCount));
            if (share == null) return null;
        }

        // A null version number means the current version.
        var version = doc.Versions.FirstOrDefault(v => v.VersionNumber == (versionNumber ?? doc.CurrentVersionNumber));
        // An unknown version number gives null rather than falling back to the current version.
        if (version == null) return null;

        // A document without a loaded config uses the owning organization's active config; if
        // there is none the download gives null.
        var config = doc.StorageConfig ?? await _configService.GetActiveConfigAsync(doc.OwningOrganizationId);
        if (config == null) return null;

        var provider = _providerFactory.GetProvider(config.ProviderType);
        var result = await provider.DownloadAsync(config, version.StorageKey);

        // The share count rises only after the provider returned the file, and it is saved
        // together with the DOWNLOAD log entry.
        if (share != null) share.CurrentDownloadCount++;
        await _context.DocumentAccessLogs.AddAsync(new DocumentAccessLog
        {
            DocumentId = doc.Id,
            UserId = currentUserId,
            ActionType = "DOWNLOAD",
            IpAddress = ipAddress,
            AccessedAt = now
        });
        await _context.SaveChangesAsync();

        return result;
    }

    public async Task<bool> ShareDocumentAsync(
        Guid documentId, Guid currentUserId, Guid currentOrgId, CreateDocumentShareRequest request)
    {
        var doc = await _context.DocumentMetadata
            .FirstOrDefaultAsync(d => d.Id == documentId && d.DeletedAt == null);
        // Holding a share does not let a user or organization share the document onward; only
        // holders may create shares.
        if (doc == null || !await HoldsDocumentAsync(doc, currentOrgId)) return false;

        // Request values are stored as given; the counter starts at 0, and a null limit or expiry
        // means unlimited downloads or no expiry when downloads are checked.
        var share = new DocumentShare
        {
            Id = Guid.NewGuid(),
            DocumentId = doc.Id,
            SharedWithUserId = request.SharedWithUserId,
            SharedWithOrgId = request.SharedWithOrgId,
            CanDownload = request.CanDownload,
            MaxDownloadCount = request.MaxDownloadCount,
            CurrentDownloadCount = 0,
            ExpiresAt = request.ExpiresAt,
            CreatedByUserId = currentUserId,
            CreatedAt = DateTime.UtcNow
        };

        var auditLog = new DocumentAccessLog
        {
            DocumentId = doc.Id,
            UserId = currentUserId,
            ActionType = "SHARE",
            AccessedAt = DateTime.UtcNow
        };

        await _context.DocumentShares.AddAsync(share);
        await _context.DocumentAccessLogs.AddAsync(auditLog);
        await _context.SaveChangesAsync();
        return true;
    }

    public async Task<bool> RevokeShareAsync(Guid shareId, Guid currentUserId, Guid currentOrgId)
    {
        var share = await _context.DocumentShares.FirstOrDefaultAsync(s => s.Id == shareId);
        // The owning document is read without a deletion filter, so shares on soft-deleted
        // documents can still be revoked by a holder; `FirstAsync` throws if no document row
        // matches the share.
        if (share == null || !await HoldsDocumentAsync(await _context.DocumentMetadata.FirstAsync(d => d.Id == share.DocumentId), currentOrgId)) return false;

        var auditLog = new DocumentAccessLog
        {
            DocumentId = share.DocumentId,
            UserId = currentUserId,
            ActionType = "REVOKE",
            AccessedAt = DateTime.UtcNow
        };

        // The share row is removed outright, so the REVOKE log entry is the only record left of
        // it.
        _context.DocumentShares.Remove(share);
        await _context.DocumentAccessLogs.AddAsync(auditLog);
        await _context.SaveChangesAsync();
        return true;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // 4. LINKAGES & ARCHIVE
    // ─────────────────────────────────────────────────────────────────────────

    public async Task<bool> VerifyEvidenceAsync(
        Guid evidenceId, Guid currentUserId, Guid currentOrgId, bool isVerified, string? remarks)
    {
        // The evidence is found only when the task's step's job is controlled by the caller's
        // organization; any other caller gets false as if it did not exist.
        var evidence = await _context.TaskEvidence.FirstOrDefaultAsync(e => e.Id == evidenceId && e.Task.Step.Job.ControllingOrganizationId == currentOrgId);
        if (evidence == null) return false;

        // Verifier and time are stamped even when `isVerified` is false, so un-verifying also
        // records who did it and when.
        evidence.IsVerified = isVerified;
        evidence.VerifiedByUserId = currentUserId;
        evidence.VerifiedAt = DateTime.UtcNow;
        evidence.VerificationRemarks = remarks;

        var auditLog = new DocumentAccessLog
        {
            DocumentId = evidence.DocumentId,
            UserId = currentUserId,
            ActionType = "VERIFY",
            AccessedAt = DateTime.UtcNow
        };

        await _context.DocumentAccessLogs.AddAsync(auditLog);
        await _context.SaveChangesAsync();
        return true;
    }

    public async Task<bool> AttachDocumentToTaskAsync(
        Guid documentId, Guid taskId, Guid currentUserId, Guid currentOrgId)
    {
        // Check if already attached
        bool exists = await _context.TaskEvidence.AnyAsync(e => e.TaskId == taskId && e.DocumentId == documentId);
        // Attaching is idempotent: an existing task and document pair returns true without adding
        // a second link.
        if (exists) return true;

        var evidence = new TaskEvidence
        {
            TaskId = taskId,
            DocumentId = documentId,
            IsVerified = false,
            UploadedAt = DateTime.UtcNow
        };

        await _context.TaskEvidence.AddAsync(evidence);
        await _context.SaveChangesAsync();
        return true;
    }

    public async Task<bool> ArchiveDocumentAsync(Guid documentId, Guid currentUserId, Guid currentOrgId)
    {
        var doc = await _context.DocumentMetadata
            .FirstOrDefaultAsync(d => d.Id == documentId);
        // The lookup has no deletion filter, so a soft-deleted document can still be marked
        // archived by a holder.
        if (doc == null || !await HoldsDocumentAsync(doc, currentOrgId)) return false;

        // Archiving only sets flags; archived documents drop out of the "ACTIVE" list status but
        // stay downloadable and visible under "ARCHIVED" or the default status.
        doc.IsArchived = true;
        doc.ArchivedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();
        return true;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // PRIVATE UTILITY METHODS
    // ─────────────────────────────────────────────────────────────────────────

    private Task<bool> ManagesClientAsync(Guid firmOrgId, Guid? clientOrgId) =>
        _context.OrganizationRelationships.AnyAsync(r => r.FromOrganizationId == firmOrgId && r.ToOrganizationId == clientOrgId && r.Status == "ACTIVE");

    // The owning and client organizations and the firm managing the client may change a document
    // and its shares; a share grants viewing and downloading only.
    private async Task<bool> HoldsDocumentAsync(DocumentMetadata doc, Guid orgId) =>
        doc.OwningOrganizationId == orgId || doc.ClientOrganizationId == orgId || await ManagesClientAsync(orgId, doc.ClientOrganizationId);

    private static string FormatBytes(long bytes)
    {
        // Zero and negative sizes both show as "0 B"; without this the logarithm below would be
        // undefined.
        if (bytes <= 0) return "0 B";
        string[] suffix = { "B", "KB", "MB", "GB", "TB" };
        // The unit index is the floor of log base 1024, so 1536 bytes gives log ≈ 1.06, index 1
        // and unit "KB".
        int i = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
        // The value is divided by 1024 to the unit index and rounded to one decimal, so 1536 bytes
        // becomes 1.5 and the result "1.5 KB".
        double r = Math.Round((double)bytes / Math.Pow(1024, i), 1);
        return $"{r} {suffix[i]}";
    }

    private static string FormatProviderName(string providerType)
    {
        // A null or unknown provider type falls to the last arm and shows as "Local Agent", which
        // is how the list labels documents without a config.
        return providerType switch
        {
            "LOCAL_AGENT" => "Customer Local Agent",
            "S3_COMPATIBLE" => "AWS S3 / MinIO Cloud",
            "GOOGLE_DRIVE" => "Google Drive",
            "ONEDRIVE" => "Microsoft OneDrive",
            "GARRORA_MANAGED" => "GARRORA Cloud Vault",
            _ => "Local Agent"
        };
    }
}
