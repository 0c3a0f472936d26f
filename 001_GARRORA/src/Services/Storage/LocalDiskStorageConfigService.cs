/*
 * Manages storage provider configurations in the database, both per organization and system-wide,
 * where a null OrganizationId marks a system-wide row and a Guid.Empty organization argument
 * selects that scope when saving or activating. Credentials are encrypted with a data protector
 * before storage, and listings report only whether credentials exist. Reads for an organization
 * include the system-wide rows, and the active lookup prefers the organization's own row. Making a
 * config active deactivates the other configs of its scope, and connection tests hand the stored
 * config to a provider picked by its type.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Storage;
using Microsoft.AspNetCore.DataProtection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GARRORA.Services.Storage
{
    public class StorageConfigService : IStorageConfigService
    {
        private readonly GarroraDbContext _context;
        private readonly IStorageProviderFactory _providerFactory;
        /// <summary>
        /// Ciphertext written by this service can only be unprotected by a protector created with
        /// the same purpose string as in the constructor.
        /// </summary>
        private readonly IDataProtector _credentialsProtector;

        public StorageConfigService(GarroraDbContext context, IStorageProviderFactory providerFactory, IDataProtectionProvider dataProtection)
        {
            _context = context;
            _providerFactory = providerFactory;
            _credentialsProtector = dataProtection.CreateProtector("StorageProviderCredentials");
        }

        public async Task<List<StorageConfigDto>> GetConfigsAsync(Guid organizationId)
        {
            // Get configs for tenant OR global system-wide ones (OrganizationId == null)
            var q = await _context.StorageProviderConfigs
                .AsNoTracking()
                .Where(c => c.OrganizationId == organizationId || c.OrganizationId == null)
                .OrderByDescending(c => c.IsActive)
                .ThenBy(c => c.ProviderType)
                .ToListAsync();

            // The DTO carries a flag for whether credentials are stored, never the encrypted value
            // itself; rows come back active first, then by provider type.
            return q.Select(c => new StorageConfigDto(
                c.Id,
                c.OrganizationId,
                c.ProviderType,
                c.BucketOrBasePath,
                c.EndpointUrl,
                !string.IsNullOrWhiteSpace(c.EncryptedCredentialsJson),
                c.IsActive,
                c.CreatedAt,
                c.UpdatedAt
            )).ToList();
        }

        /// <summary>
        /// Returns a tracked entity, or null when neither the organization nor the system-wide
        /// scope has an active row.
        /// </summary>
        public async Task<StorageProviderConfig?> GetActiveConfigAsync(Guid organizationId)
        {
            // Try to find active config for this tenant first
            var config = await _context.StorageProviderConfigs
                .FirstOrDefaultAsync(c => c.OrganizationId == organizationId && c.IsActive);

            // If no tenant-specific config, fall back to global system-wide config
            if (config == null)
            {
                config = await _context.StorageProviderConfigs
                    .FirstOrDefaultAsync(c => c.OrganizationId == null && c.IsActive);
            }

            return config;
        }

        /// <summary>
        /// Looks up by id alone, with no organization filter.
        /// </summary>
        public async Task<StorageProviderConfig?> GetConfigByIdAsync(Guid configId)
        {
            return await _context.StorageProviderConfigs
                .FirstOrDefaultAsync(c => c.Id == configId);
        }

        public async Task<bool> SaveConfigAsync(Guid organizationId, SaveStorageConfigRequest request)
        {
            try
            {
                // Drops any entities already tracked by this context so the SaveChangesAsync below
                // only writes the new row added in this call.
                _context.ChangeTracker.Clear();
                if (request.Id.HasValue && request.Id.Value != Guid.Empty)
                {
                    // Guid.Empty maps to the system-wide scope; an id from another scope is not
                    // found here and falls through to creating a new row with a fresh id.
                    Guid? scopeOrgId = organizationId != Guid.Empty ? organizationId : null;
                    var existing = await _context.StorageProviderConfigs
                        .AsNoTracking()
                        .FirstOrDefaultAsync(c => c.Id == request.Id.Value && c.OrganizationId == scopeOrgId);

                    if (existing != null)
                    {
                        // A blank credentials field keeps the stored ciphertext, so editing other
                        // settings does not wipe the credentials.
                        string credsToSave = string.IsNullOrWhiteSpace(request.CredentialsJson)
                            ? existing.EncryptedCredentialsJson
                            : _credentialsProtector.Protect(request.CredentialsJson);

                        // ExecuteUpdateAsync runs directly against the database, bypassing the
                        // change tracker, so no SaveChangesAsync is needed on this path.
                        await _context.StorageProviderConfigs
                            .Where(c => c.Id == existing.Id)
                            .ExecuteUpdateAsync(s => s
                                .SetProperty(x => x.ProviderType, request.ProviderType)
                                .SetProperty(x => x.BucketOrBasePath, request.BucketOrBasePath)
                                .SetProperty(x => x.EndpointUrl, request.EndpointUrl)
                                .SetProperty(x => x.EncryptedCredentialsJson, credsToSave)
                                .SetProperty(x => x.IsActive, request.IsActive)
                                .SetProperty(x => x.UpdatedAt, DateTime.UtcNow));

                        // Deactivate other active configs for the same scope if this one is to be active
                        if (request.IsActive)
                        {
                            // The scope comes from the stored row, and this row's own id is
                            // excluded so the update just made is not undone.
                            Guid? targetOrgId = existing.OrganizationId;
                            await _context.StorageProviderConfigs
                                .Where(c => c.OrganizationId == targetOrgId && c.Id != existing.Id && c.IsActive)
                                .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, false));
                        }

                        return true;
                    }
                }

                // Create new
                var newEntity = new StorageProviderConfig
                {
                    Id = Guid.NewGuid(),
                    OrganizationId = organizationId != Guid.Empty ? organizationId : null,
                    ProviderType = request.ProviderType,
                    BucketOrBasePath = request.BucketOrBasePath,
                    EndpointUrl = request.EndpointUrl,
                    IsActive = request.IsActive,
                    CreatedAt = DateTime.UtcNow
                };

                // Without credentials the new row keeps the entity's default
                // EncryptedCredentialsJson.
                if (!string.IsNullOrWhiteSpace(request.CredentialsJson))
                {
                    newEntity.EncryptedCredentialsJson = _credentialsProtector.Protect(request.CredentialsJson);
                }

                // This bulk update runs before the new row is saved, so the new entity is not
                // among the rows it deactivates.
                if (request.IsActive)
                {
                    Guid? targetOrgId = organizationId != Guid.Empty ? organizationId : null;
                    // Deactivate existing active configs for the same scope
                    await _context.StorageProviderConfigs
                        .Where(c => c.OrganizationId == targetOrgId && c.IsActive)
                        .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, false));
                }

                await _context.StorageProviderConfigs.AddAsync(newEntity);
                await _context.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                // Clearing again stops a failed added entity from being written by a later save on
                // the same context.
                _context.ChangeTracker.Clear();
                throw new ApplicationException("Failed to save storage configuration: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// One statement sets IsActive to whether each row's id equals configId, e.g. rows A, B, C
        /// in scope with configId B end as false, true, false; if configId is not in the scope,
        /// every row there becomes inactive, and the method returns true either way.
        /// </summary>
        public async Task<bool> SetActiveConfigAsync(Guid organizationId, Guid configId)
        {
            // Activate the chosen config and deactivate all other configs for this org (Guid.Empty: the system-wide ones)
            Guid? scopeOrgId = organizationId != Guid.Empty ? organizationId : null;
            await _context.StorageProviderConfigs
                .Where(c => c.OrganizationId == scopeOrgId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, x => x.Id == configId));

            return true;
        }

        public async Task<bool> TestConnectionAsync(Guid configId)
        {
            var config = await _context.StorageProviderConfigs
                .FirstOrDefaultAsync(c => c.Id == configId);

            if (config == null)
            {
                // An unknown id is reported as a failed test rather than an exception.
                return false;
            }

            // The provider is chosen by the stored ProviderType and receives the whole config,
            // including the encrypted credentials field.
            var provider = _providerFactory.GetProvider(config.ProviderType);
            return await provider.TestConnectionAsync(config);
        }
    }

    /// <summary>
    /// Carries the content stream together with its storage key, content type and size in bytes.
    /// </summary>
    public record StorageUploadRequest(
        string StorageKey,
        System.IO.Stream ContentStream,
        string ContentType,
        long FileSizeBytes);

    /// <summary>
    /// The hash and ETag are nullable, so a result may come back without them.
    /// </summary>
    public record StorageUploadResult(
        string StorageKey,
        string? Sha256Hash,
        string? ETag,
        long FileSizeBytes);

    /// <summary>
    /// Pairs the downloaded stream with a file name, size, and a content type that may be null.
    /// </summary>
    public record StorageDownloadResult(
        System.IO.Stream ContentStream,
        string? ContentType,
        string FileName,
        long FileSizeBytes);
}
