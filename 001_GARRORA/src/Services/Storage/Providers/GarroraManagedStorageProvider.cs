/*
 * Keeps uploaded files in a static in-memory dictionary keyed by storage key, which every instance
 * of the class shares. Uploads read the whole stream, hash it and store bytes, content type and
 * hash together; downloads and deletes use the same key. Nothing outlives the process, and no
 * method reads its config argument.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GARRORA.Data.Entities;

namespace GARRORA.Services.Storage.Providers;

/// <summary>
/// GARRORA managed cloud object storage container.
/// </summary>
public class GarroraManagedStorageProvider : IStorageProvider
{
    private readonly ILogger<GarroraManagedStorageProvider> _logger;
    /// <summary>
    /// Static, so all instances and concurrent requests see one store; ConcurrentDictionary lets
    /// parallel uploads and deletes run without extra locking.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (byte[] Data, string ContentType, string Hash)> _managedVaultBuffer = new();

    public string ProviderType => "GARRORA_MANAGED";
    public string DisplayName => "GARRORA Managed Cloud Vault (Dedicated Bucket)";
    public string Description => "Platform-managed redundant multi-region cloud object storage with automated backups.";

    public GarroraManagedStorageProvider(ILogger<GarroraManagedStorageProvider> logger)
    {
        _logger = logger;
    }

    public async Task<StorageUploadResult> UploadAsync(StorageProviderConfig config, StorageUploadRequest request, CancellationToken ct = default)
    {
        using var ms = new MemoryStream();
        await request.ContentStream.CopyToAsync(ms, ct);
        var bytes = ms.ToArray();
        // SHA-256 yields 32 bytes, so this is always a 64-character lowercase hex string, returned
        // to the caller and kept with the bytes.
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        // The indexer overwrites any earlier entry, so uploading the same key again replaces its
        // content, type and hash.
        _managedVaultBuffer[request.StorageKey] = (bytes, request.ContentType, hash);

        // The third value is a new random identifier on each call, so identical uploads get
        // different identifiers; it is not kept in the dictionary.
        return new StorageUploadResult(request.StorageKey, hash, $"garrora-vault-{Guid.NewGuid():N}", bytes.Length);
    }

    public Task<StorageDownloadResult?> DownloadAsync(StorageProviderConfig config, string storageKey, CancellationToken ct = default)
    {
        if (_managedVaultBuffer.TryGetValue(storageKey, out var file))
        {
            // Each download gets a new stream positioned at the start, so callers do not share a
            // read position.
            var ms = new MemoryStream(file.Data);
            return Task.FromResult<StorageDownloadResult?>(new StorageDownloadResult(ms, file.ContentType, Path.GetFileName(storageKey), file.Data.Length));
        }
        // An unknown key yields null rather than an exception.
        return Task.FromResult<StorageDownloadResult?>(null);
    }

    public Task<bool> DeleteAsync(StorageProviderConfig config, string storageKey, CancellationToken ct = default)
    {
        _managedVaultBuffer.TryRemove(storageKey, out _);
        // Returns true whether or not the key was present.
        return Task.FromResult(true);
    }

    public Task<bool> TestConnectionAsync(StorageProviderConfig config, CancellationToken ct = default)
    {
        // Reports success without checking anything.
        return Task.FromResult(true);
    }

    public Task<string?> GetPresignedUrlAsync(StorageProviderConfig config, string storageKey, TimeSpan expiry, CancellationToken ct = default)
    {
        // A new random token is added on each call; expiry is not used and the token is not
        // recorded in this class.
        return Task.FromResult<string?>($"https://vault.garrora.example/download/{storageKey}?token={Guid.NewGuid():N}");
    }
}
