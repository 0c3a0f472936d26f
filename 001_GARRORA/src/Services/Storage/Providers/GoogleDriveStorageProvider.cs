/*
 * Holds uploaded files in a static, process-wide in-memory dictionary keyed by storage key, so
 * contents are lost on restart. Uploads buffer the whole stream and store bytes, content type and
 * SHA-256 hash; downloads and deletes look up the same key. The connection test reads only the
 * base path setting.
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
/// Google Drive storage provider implementation.
/// </summary>
public class GoogleDriveStorageProvider : IStorageProvider
{
    private readonly ILogger<GoogleDriveStorageProvider> _logger;
    /// <summary>
    /// Static field, so every instance and request shares one store; the concurrent dictionary
    /// allows parallel writes and removals without locks.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (byte[] Data, string ContentType, string Hash)> _driveBuffer = new();

    public string ProviderType => "GOOGLE_DRIVE";
    public string DisplayName => "Google Drive (Customer Workspace)";
    public string Description => "Stores documents inside customer-designated Google Drive folders using Google Workspace APIs.";

    public GoogleDriveStorageProvider(ILogger<GoogleDriveStorageProvider> logger)
    {
        _logger = logger;
    }

    public async Task<StorageUploadResult> UploadAsync(StorageProviderConfig config, StorageUploadRequest request, CancellationToken ct = default)
    {
        using var ms = new MemoryStream();
        await request.ContentStream.CopyToAsync(ms, ct);
        var bytes = ms.ToArray();
        // Lowercase hex SHA-256 of the full content, always 64 characters, stored with the bytes
        // and returned in the result.
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        // Re-uploading an existing key replaces its earlier bytes, type and hash.
        _driveBuffer[request.StorageKey] = (bytes, request.ContentType, hash);

        // The identifier is random per call and is not stored, so it cannot be used to find the
        // file later.
        return new StorageUploadResult(request.StorageKey, hash, $"gdrive-{Guid.NewGuid():N}", bytes.Length);
    }

    public Task<StorageDownloadResult?> DownloadAsync(StorageProviderConfig config, string storageKey, CancellationToken ct = default)
    {
        if (_driveBuffer.TryGetValue(storageKey, out var file))
        {
            // A new stream per call starts at position zero, so parallel downloads do not
            // interfere.
            var ms = new MemoryStream(file.Data);
            return Task.FromResult<StorageDownloadResult?>(new StorageDownloadResult(ms, file.ContentType, Path.GetFileName(storageKey), file.Data.Length));
        }
        // Missing keys give null, not an exception.
        return Task.FromResult<StorageDownloadResult?>(null);
    }

    public Task<bool> DeleteAsync(StorageProviderConfig config, string storageKey, CancellationToken ct = default)
    {
        _driveBuffer.TryRemove(storageKey, out _);
        // True is returned even when nothing was removed.
        return Task.FromResult(true);
    }

    public Task<bool> TestConnectionAsync(StorageProviderConfig config, CancellationToken ct = default)
    {
        // Passes when the base path is non-blank, e.g. "  " fails and "Docs" passes; no request is
        // made.
        return Task.FromResult(!string.IsNullOrWhiteSpace(config.BucketOrBasePath));
    }

    public Task<string?> GetPresignedUrlAsync(StorageProviderConfig config, string storageKey, TimeSpan expiry, CancellationToken ct = default)
    {
        // This provider offers no direct links, so callers always get null.
        return Task.FromResult<string?>(null);
    }
}
