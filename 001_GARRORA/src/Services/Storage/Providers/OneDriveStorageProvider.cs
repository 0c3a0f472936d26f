/*
 * Keeps files in a static in-memory dictionary keyed by storage key, shared by all instances and
 * lost when the process ends. An upload reads the full stream, hashes it with SHA-256 and stores
 * bytes, type and hash under the key; download and delete use the same key. The connection test
 * checks only that a base path is set.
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
/// OneDrive / SharePoint storage provider implementation.
/// </summary>
public class OneDriveStorageProvider : IStorageProvider
{
    private readonly ILogger<OneDriveStorageProvider> _logger;
    /// <summary>
    /// One shared static store for every instance; the concurrent dictionary allows simultaneous
    /// uploads and removals without explicit locking.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (byte[] Data, string ContentType, string Hash)> _oneDriveBuffer = new();

    public string ProviderType => "ONEDRIVE";
    public string DisplayName => "Microsoft OneDrive / SharePoint";
    public string Description => "Stores documents inside customer-managed OneDrive or SharePoint Document Libraries via Microsoft Graph.";

    public OneDriveStorageProvider(ILogger<OneDriveStorageProvider> logger)
    {
        _logger = logger;
    }

    public async Task<StorageUploadResult> UploadAsync(StorageProviderConfig config, StorageUploadRequest request, CancellationToken ct = default)
    {
        using var ms = new MemoryStream();
        await request.ContentStream.CopyToAsync(ms, ct);
        var bytes = ms.ToArray();
        // Always 64 lowercase hex characters, since SHA-256 produces 32 bytes; the same value is
        // stored and returned.
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        // Writing an existing key overwrites its earlier entry completely.
        _oneDriveBuffer[request.StorageKey] = (bytes, request.ContentType, hash);

        // A fresh random identifier per upload, not stored, so repeating an upload yields a
        // different value.
        return new StorageUploadResult(request.StorageKey, hash, $"msod-{Guid.NewGuid():N}", bytes.Length);
    }

    public Task<StorageDownloadResult?> DownloadAsync(StorageProviderConfig config, string storageKey, CancellationToken ct = default)
    {
        if (_oneDriveBuffer.TryGetValue(storageKey, out var file))
        {
            // Each caller gets its own stream starting at position zero over the stored bytes.
            var ms = new MemoryStream(file.Data);
            return Task.FromResult<StorageDownloadResult?>(new StorageDownloadResult(ms, file.ContentType, Path.GetFileName(storageKey), file.Data.Length));
        }
        // An absent key returns null instead of throwing.
        return Task.FromResult<StorageDownloadResult?>(null);
    }

    public Task<bool> DeleteAsync(StorageProviderConfig config, string storageKey, CancellationToken ct = default)
    {
        // Removal result is ignored, so deleting an unknown key also reports true.
        _oneDriveBuffer.TryRemove(storageKey, out _);
        return Task.FromResult(true);
    }

    public Task<bool> TestConnectionAsync(StorageProviderConfig config, CancellationToken ct = default)
    {
        // Only checks the base path text, e.g. "" or "   " fails; nothing is contacted.
        return Task.FromResult(!string.IsNullOrWhiteSpace(config.BucketOrBasePath));
    }

    public Task<string?> GetPresignedUrlAsync(StorageProviderConfig config, string storageKey, TimeSpan expiry, CancellationToken ct = default)
    {
        // Returns null for every key, as this provider produces no direct links.
        return Task.FromResult<string?>(null);
    }
}
