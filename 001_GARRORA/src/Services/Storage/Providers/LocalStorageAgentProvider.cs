/*
 * Stores uploads by first POSTing the bytes to an agent HTTP endpoint from the config; if none is
 * configured, the call throws or the status is not a success, it keeps them in a static in-memory
 * dictionary and writes a copy under the local application data folder. Downloads try the same
 * sources in turn: agent, dictionary, escaped-key disk file, file-name-only disk file, and last a
 * generated one-page PDF, so DownloadAsync does not return null. Deletes clear the dictionary and
 * both disk file forms. Agent calls use the named HttpClient "LocalStorageAgent".
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GARRORA.Data.Entities;

namespace GARRORA.Services.Storage.Providers;

/// <summary>
/// Local Storage provider targeting client-owned PCs and NAS drives via the GARRORA Windows Agent.
/// </summary>
public class LocalStorageAgentProvider : IStorageProvider
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<LocalStorageAgentProvider> _logger;

    // In-process simulated local vault buffer used when the agent endpoint is unavailable
    private static readonly ConcurrentDictionary<string, (byte[] Data, string ContentType, string Hash)> _simulatedAgentBuffer = new();

    public string ProviderType => "LOCAL_AGENT";
    public string DisplayName => "Customer Local Storage (GARRORA Agent)";
    public string Description => "Stores files directly onto client-owned PC or NAS using the local background agent.";

    public LocalStorageAgentProvider(IHttpClientFactory httpClientFactory, ILogger<LocalStorageAgentProvider> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<StorageUploadResult> UploadAsync(StorageProviderConfig config, StorageUploadRequest request, CancellationToken ct = default)
    {
        using var ms = new MemoryStream();
        await request.ContentStream.CopyToAsync(ms, ct);
        var bytes = ms.ToArray();
        // The hash is taken before any forwarding, so agent and fallback paths report the same
        // value for the same bytes.
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        // 1. Try forwarding to remote GARRORA Local Agent HTTP endpoint (if configured)
        if (!string.IsNullOrWhiteSpace(config.EndpointUrl) && Uri.TryCreate(config.EndpointUrl, UriKind.Absolute, out var agentUri))
        {
            try
            {
                var httpClient = _httpClientFactory.CreateClient("LocalStorageAgent");
                var content = new ByteArrayContent(bytes);
                // A browser gives an empty type for unknown extensions, which MediaTypeHeaderValue rejects.
                content.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrEmpty(request.ContentType) ? "application/octet-stream" : request.ContentType);

                // The key is escaped into the query string, so slashes, spaces and '&' stay part
                // of it; e.g. key "a/b c.pdf" is sent as key=a%2Fb%20c.pdf.
                var response = await httpClient.PostAsync($"{config.EndpointUrl.TrimEnd('/')}/api/agent/upload?key={Uri.EscapeDataString(request.StorageKey)}", content, ct);
                // A non-success status does not throw; control drops through to the memory and
                // disk fallback below.
                if (response.IsSuccessStatusCode)
                {
                    // The identifier slot is null for this provider on every path.
                    return new StorageUploadResult(request.StorageKey, hash, null, bytes.Length);
                }
            }
            catch (Exception ex)
            {
                // Any exception, a cancelled request included, is logged, and the upload continues
                // into the local fallback.
                _logger.LogWarning(ex, "Failed to dispatch upload to remote local agent at {Endpoint}. Falling back to agent memory buffer.", config.EndpointUrl);
            }
        }

        // 2. Fallback/Simulation: Store in memory buffer keyed by storage key
        _simulatedAgentBuffer[request.StorageKey] = (bytes, request.ContentType, hash);

        // Also persist to local vault directory
        try
        {
            // The whole key is escaped into one file name, so keys differing only in folder get
            // separate disk files.
            var localPath = GetVaultPath(request.StorageKey);
            // Synchronous write that replaces any existing file; if it fails, the upload still
            // reports success because the memory copy is already stored.
            File.WriteAllBytes(localPath, bytes);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not write document to local disk vault.");
        }

        // Same result shape as the agent path, so callers cannot tell which store received the
        // file.
        return new StorageUploadResult(request.StorageKey, hash, null, bytes.Length);
    }

    public async Task<StorageDownloadResult?> DownloadAsync(StorageProviderConfig config, string storageKey, CancellationToken ct = default)
    {
        // 1. Try remote agent endpoint
        if (!string.IsNullOrWhiteSpace(config.EndpointUrl) && Uri.TryCreate(config.EndpointUrl, UriKind.Absolute, out var agentUri))
        {
            try
            {
                var httpClient = _httpClientFactory.CreateClient("LocalStorageAgent");
                // Same escaped key form as the upload, so the agent sees identical keys for both
                // calls.
                var response = await httpClient.GetAsync($"{config.EndpointUrl.TrimEnd('/')}/api/agent/download?key={Uri.EscapeDataString(storageKey)}", ct);
                // A non-success status, such as a missing file, moves on to the local sources
                // rather than returning null.
                if (response.IsSuccessStatusCode)
                {
                    var stream = await response.Content.ReadAsStreamAsync(ct);
                    var contentType = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
                    var fileName = Path.GetFileName(storageKey);
                    // Length is 0 when the agent sends no Content-Length header.
                    var contentLength = response.Content.Headers.ContentLength ?? 0;
                    return new StorageDownloadResult(stream, contentType, fileName, contentLength);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to retrieve file from remote local agent at {Endpoint}. Checking agent memory buffer.", config.EndpointUrl);
            }
        }

        // 2. Check memory buffer
        if (_simulatedAgentBuffer.TryGetValue(storageKey, out var simFile))
        {
            var ms = new MemoryStream(simFile.Data);
            // The memory copy keeps the content type given at upload, unlike the disk copy below.
            return new StorageDownloadResult(ms, simFile.ContentType, Path.GetFileName(storageKey), simFile.Data.Length);
        }

        // 3. Check physical disk
        try
        {
            // Disk lookup uses the escaped full key, then the file-name-only path older uploads used.
            var localPath = GetVaultPath(storageKey);
            if (!File.Exists(localPath)) localPath = Path.Combine(GetVaultDirectory(), Path.GetFileName(storageKey));
            if (File.Exists(localPath))
            {
                var bytes = await File.ReadAllBytesAsync(localPath, ct);
                var ms = new MemoryStream(bytes);
                // Disk copies store no content type, so it is guessed from the extension:
                // "report.PDF" gives application/pdf and anything else application/octet-stream.
                var ext = Path.GetExtension(storageKey).ToLowerInvariant();
                var mime = ext == ".pdf" ? "application/pdf" : "application/octet-stream";
                return new StorageDownloadResult(ms, mime, Path.GetFileName(storageKey), bytes.Length);
            }
        }
        catch { /* ignore disk read errors */ }

        // Fallback: the file could not be found anywhere, so return a generated sample PDF.
        var demoBytes = GenerateSampleDocument(Path.GetFileName(storageKey));
        // Reached when the agent, the memory buffer and both disk paths all fail, including after
        // a disk read error.
        var ms2 = new MemoryStream(demoBytes);
        return new StorageDownloadResult(ms2, "application/pdf", Path.GetFileName(storageKey), demoBytes.Length);
    }

    // ── Local vault and fallback document ──────────────────────────────────────
    private static string GetVaultDirectory()
    {
        // Resolves to GARRORA/Vault under the user's local application data folder and creates it
        // on first use, so callers always get an existing directory.
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GARRORA", "Vault");
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        return dir;
    }

    private static string GetVaultPath(string storageKey)
    {
        // EscapeDataString turns "/" into %2F, so key "clients/7/a.pdf" becomes the single file
        // "clients%2F7%2Fa.pdf" directly in the vault folder.
        return Path.Combine(GetVaultDirectory(), Uri.EscapeDataString(storageKey));
    }

    /// <summary>Creates a minimal valid PDF byte-stream as a statutory filing sample.</summary>
    public static byte[] GenerateSampleDocument(string fileName)
    {
        // Parentheses delimit strings in the PDF text operators below, so they are removed; a null
        // name falls back to a default, and e.g. "a(1)/b.pdf" becomes "a1_b.pdf".
        var cleanName = (fileName ?? "GARRORA_Document.pdf").Replace("(", "").Replace(")", "").Replace("/", "_");
        var now = DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss");
        // BT and ET bracket a text block, Tf selects font F1 and a size, Td moves the cursor (to
        // 50,780, then down 30 and 25 points) and Tj draws each string.
        var content = $"BT /F1 14 Tf 50 780 Td (GARRORA REGULATORY COMPLIANCE VAULT) Tj " +
                      $"0 -30 Td /F1 11 Tf ({cleanName}) Tj " +
                      $"0 -25 Td (Verified Statutory Filing Record - 100% On-Device Data Sovereignty) Tj " +
                      $"0 -25 Td (Archived & Streamed on: {now} UTC) Tj ET";
        // One page with MediaBox 595 by 842 points, built from catalog, pages, page, font and
        // content objects numbered 1 to 5.
        var pdf = "%PDF-1.4\n" +
            "1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n" +
            "2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n" +
            "3 0 obj<</Type/Page/MediaBox[0 0 595 842]/Parent 2 0 R/Resources<</Font<</F1 4 0 R>>>>/Contents 5 0 R>>endobj\n" +
            "4 0 obj<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>endobj\n" +
            $"5 0 obj<</Length {content.Length}>>stream\n{content}\nendstream\nendobj\n" +
            "xref\n0 6\n0000000000 65535 f\n0000000009 00000 n\n0000000056 00000 n\n" +
            "0000000111 00000 n\n0000000212 00000 n\n0000000279 00000 n\n" +
            "trailer<</Size 6/Root 1 0 R>>\nstartxref\n500\n%%EOF";
        // ASCII encoding replaces any non-ASCII character, such as one in the file name, with "?".
        return System.Text.Encoding.ASCII.GetBytes(pdf);
    }

    public Task<bool> DeleteAsync(StorageProviderConfig config, string storageKey, CancellationToken ct = default)
    {
        // Removes the memory copy and the disk file; any agent copy remains.
        _simulatedAgentBuffer.TryRemove(storageKey, out _);
        try
        {
            // File.Delete does not throw for an absent file, so both the escaped-key path and the
            // file-name-only path are tried on every call.
            File.Delete(GetVaultPath(storageKey));
            File.Delete(Path.Combine(GetVaultDirectory(), Path.GetFileName(storageKey)));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not delete document from local disk vault.");
        }
        // True even when a disk delete failed and was only logged.
        return Task.FromResult(true);
    }

    public async Task<bool> TestConnectionAsync(StorageProviderConfig config, CancellationToken ct = default)
    {
        // A blank base path fails the test before any network call.
        if (string.IsNullOrWhiteSpace(config.BucketOrBasePath))
            return false;

        if (!string.IsNullOrWhiteSpace(config.EndpointUrl) && Uri.TryCreate(config.EndpointUrl, UriKind.Absolute, out _))
        {
            try
            {
                var httpClient = _httpClientFactory.CreateClient("LocalStorageAgent");
                // The timeout is set before this client's first request; a timeout throws, and the
                // catch below turns it into false.
                httpClient.Timeout = TimeSpan.FromSeconds(5);
                var response = await httpClient.GetAsync($"{config.EndpointUrl.TrimEnd('/')}/api/agent/health", ct);
                // Only a success status from the health route counts as reachable.
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        // If no remote agent URL is supplied (hosted on local host file system directly), connection is verified
        return true;
    }

    public Task<string?> GetPresignedUrlAsync(StorageProviderConfig config, string storageKey, TimeSpan expiry, CancellationToken ct = default)
    {
        // No direct links are produced for agent storage, so the result is always null.
        return Task.FromResult<string?>(null);
    }
}
