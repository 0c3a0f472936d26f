/*
 * Defines one storage backend, identified by a provider type string with a display name and a
 * description. Its upload, download, delete, connection test and presigned URL methods each take
 * the config entity and an optional cancellation token. IStorageProviderFactory resolves a
 * provider by that type string or returns all providers.
 */
using GARRORA.Data.Entities;

namespace GARRORA.Services.Storage;

public interface IStorageProvider
{
    string ProviderType { get; }
    string DisplayName { get; }
    string Description { get; }

    Task<StorageUploadResult> UploadAsync(StorageProviderConfig config, StorageUploadRequest request, CancellationToken ct = default);
    Task<StorageDownloadResult> DownloadAsync(StorageProviderConfig config, string storageKey, CancellationToken ct = default);
    Task<bool> DeleteAsync(StorageProviderConfig config, string storageKey, CancellationToken ct = default);
    Task<bool> TestConnectionAsync(StorageProviderConfig config, CancellationToken ct = default);
    /// <summary>
    /// The URL lifetime is passed as a TimeSpan.
    /// </summary>
    Task<string> GetPresignedUrlAsync(StorageProviderConfig config, string storageKey, TimeSpan expiry, CancellationToken ct = default);
}

public interface IStorageProviderFactory
{
    IStorageProvider GetProvider(string providerType);
    IEnumerable<IStorageProvider> GetAllProviders();
}
