/*
 * Declares per-organization storage configuration: listing configs as DTOs, reading the active
 * config or one by id as entities, saving, choosing the active config, and testing a connection by
 * config id.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;

namespace GARRORA.Services.Storage;

public interface IStorageConfigService
{
    Task<List<StorageConfigDto>> GetConfigsAsync(Guid organizationId);
    Task<StorageProviderConfig?> GetActiveConfigAsync(Guid organizationId);
    Task<StorageProviderConfig?> GetConfigByIdAsync(Guid configId);
    Task<bool> SaveConfigAsync(Guid organizationId, SaveStorageConfigRequest request);
    Task<bool> SetActiveConfigAsync(Guid organizationId, Guid configId);
    Task<bool> TestConnectionAsync(Guid configId);
}
