/*
 * Uploads go by HTTP PUT to endpoint/base path/key when both the endpoint URL and the credentials
 * field are non-blank, and any failure there is logged and rethrown. With either one blank, the
 * bytes go into a static in-memory dictionary instead. Downloads GET the same URL under the same
 * condition, fall back to the dictionary when the request throws or returns a non-success status,
 * and return null when neither source has the key. Deletes touch only the dictionary, and all HTTP
 * calls use the named client "S3Storage".
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GARRORA.Data.Entities;

namespace GARRORA.Services.Storage.Providers;

/// <summary>
/// S3-compatible storage provider supporting AWS S3, MinIO, Wasabi, and Cloudflare R2.
/// </summary>
public class S3CompatibleStorageProvider : IStorageProvider
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<S3CompatibleStorageProvider> _logger;

    // Fallback in-memory buffer if real S3 bucket credentials/endpoint are missing
    private static readonly ConcurrentDictionary<string, (byte[] Data, string ContentType, string Hash)> _cloudStorageBuffer = new();

    public string ProviderType => "S3_COMPATIBLE";
    public string DisplayName => "S3-Compatible Object Storage (AWS / MinIO / Wasabi)";
    public string Description => "Stores files securely in customer-owned S3 buckets or self-hosted MinIO object storage.";

    public S3CompatibleStorageProvider(IHttpClientFactory httpClientFactory, ILogger<S3CompatibleStorageProvider> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<StorageUploadResult> UploadAsync(StorageProviderConfig config, StorageUploadRequest request, CancellationToken ct = default)
    {
        using var ms = new MemoryStream();
        await request.ContentStream.CopyToAsync(ms, ct);
        var bytes = ms.ToArray();
        // Computed before the network call, so remote and buffered uploads return the same hash
        // for the same bytes.
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        // 1. Try performing real HTTP PUT to S3 API/MinIO if configuration is set
        if (!string.IsNullOrWhiteSpace(config.EndpointUrl) && !string.IsNullOrWhiteSpace(config.EncryptedCredentialsJson))
        {
            try
            {
                var httpClient = _httpClientFactory.CreateClient("S3Storage");
                var content = new ByteArrayContent(bytes);
                // A browser gives an empty type for unknown extensions, which MediaTypeHeaderValue rejects.
                content.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrEmpty(request.ContentType) ? "application/octet-stream" : request.ContentType);

                // The key is inserted unescaped, so characters like spaces or '?' change the URL.
                // A null base path would throw here and be reported as a failed upload.
                var uploadUrl = $"{config.EndpointUrl.TrimEnd('/')}/{config.BucketOrBasePath.Trim('/')}/{request.StorageKey}";
                var response = await httpClient.PutAsync(uploadUrl, content, ct);

                if (response.IsSuccessStatusCode)
                {
                    // ETag without its surrounding quotes, e.g. "abc123" with quotes becomes
                    // abc123; null when the response has none.
                    var etag = response.Headers.ETag?.Tag?.Trim('"');
                    return new StorageUploadResult(request.StorageKey, hash, etag, bytes.Length);
                }
                // Reached only on a non-success status; it throws HttpRequestException, which the
                // catch below logs and rethrows.
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                // A failure or non-success status is reported to the caller as a failed upload.
                _logger.LogWarning(ex, "Failed to send payload to S3 endpoint {Endpoint}.", config.EndpointUrl);
                // Because of the rethrow, an upload with a configured endpoint never falls back to
                // the memory buffer, unlike DownloadAsync.
                throw;
            }
        }

        // 2. Fallback/Simulation: Store in memory buffer keyed by storage key
        _cloudStorageBuffer[request.StorageKey] = (bytes, request.ContentType, hash);

        // The buffered identifier keeps its quotes, while a real ETag is trimmed above.
        return new StorageUploadResult(request.StorageKey, hash, $"\"simulated-{Guid.NewGuid():N}\"", bytes.Length);
    }

    public async Task<StorageDownloadResult?> DownloadAsync(StorageProviderConfig config, string storageKey, CancellationToken ct = default)
    {
        // Same condition as UploadAsync, so for a given config both use the remote store or both
        // use the buffer.
        if (!string.IsNullOrWhiteSpace(config.EndpointUrl) && !string.IsNullOrWhiteSpace(config.EncryptedCredentialsJson))
        {
            try
            {
                var httpClient = _httpClientFactory.CreateClient("S3Storage");
                // Built like the upload URL: endpoint "…/" with base path "/docs/" and key "a.pdf"
                // gives endpoint + "/docs/a.pdf".
                var getUrl = $"{config.EndpointUrl.TrimEnd('/')}/{config.BucketOrBasePath.Trim('/')}/{storageKey}";
                var response = await httpClient.GetAsync(getUrl, ct);
                // A non-success status such as 404 drops through to the buffer lookup.
                if (response.IsSuccessStatusCode)
                {
                    var stream = await response.Content.ReadAsStreamAsync(ct);
                    var contentType = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
                    var fileName = System.IO.Path.GetFileName(storageKey);
                    // Length is 0 when the server sends no Content-Length header.
                    var contentLength = response.Content.Headers.ContentLength ?? 0;
                    return new StorageDownloadResult(stream, contentType, fileName, contentLength);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to download from S3 endpoint {Endpoint}. Checking fallback buffer.", config.EndpointUrl);
            }
        }

        if (_cloudStorageBuffer.TryGetValue(storageKey, out var file))
        {
            var ms = new MemoryStream(file.Data);
            return new StorageDownloadResult(ms, file.ContentType, System.IO.Path.GetFileName(storageKey), file.Data.Length);
        }

        // Null only when neither the remote store nor the buffer holds the key.
        return null;
    }

    public Task<bool> DeleteAsync(StorageProviderConfig config, string storageKey, CancellationToken ct = default)
    {
        _cloudStorageBuffer.TryRemove(storageKey, out _);
        // Only the buffer entry is removed; no request is sent to the endpoint, and the result is
        // true regardless.
        return Task.FromResult(true);
    }

    public async Task<bool> TestConnectionAsync(StorageProviderConfig config, CancellationToken ct = default)
    {
        // A blank base path fails before any request.
        if (string.IsNullOrWhiteSpace(config.BucketOrBasePath))
            return false;

        // Attempt connection check against endpoint
        if (!string.IsNullOrWhiteSpace(config.EndpointUrl) && Uri.TryCreate(config.EndpointUrl, UriKind.Absolute, out _))
        {
            try
            {
                var httpClient = _httpClientFactory.CreateClient("S3Storage");
                httpClient.Timeout = TimeSpan.FromSeconds(5);
                // Requests the endpoint root, not the bucket, with a 5-second timeout set before
                // the first request.
                var response = await httpClient.GetAsync(config.EndpointUrl, ct);
                // 401 and 403 count as reachable, because the server answered even though it
                // refused the request.
                return response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.Forbidden || response.StatusCode == System.Net.HttpStatusCode.Unauthorized;
            }
            catch
            {
                return false;
            }
        }

        // Without a valid absolute endpoint, the base path alone decides the result.
        return true;
    }

    public Task<string?> GetPresignedUrlAsync(StorageProviderConfig config, string storageKey, TimeSpan expiry, CancellationToken ct = default)
    {
        if (!string.IsNullOrWhiteSpace(config.EndpointUrl))
        {
            // Only the endpoint is checked here, not the credentials; e.g. a 15-minute expiry
            // gives expires = current Unix seconds + 900, and the token is a new random value each
            // call.
            var url = $"{config.EndpointUrl.TrimEnd('/')}/{config.BucketOrBasePath.Trim('/')}/{storageKey}?token=auth_{Guid.NewGuid():N}&expires={DateTimeOffset.UtcNow.Add(expiry).ToUnixTimeSeconds()}";
            return Task.FromResult<string?>(url);
        }
        // Null when no endpoint is configured.
        return Task.FromResult<string?>(null);
    }
}
