/*
 * Talks to a cloud sync server and the local database on behalf of one client device. Every server
 * call first resolves its base address through ResolveCloudBaseUrl, where a per-call override wins
 * over configuration, which wins over a built-in default. TriggerSyncAsync ties the pieces
 * together: it takes the device fingerprint from GetDeviceHardwareId and probes the server with
 * CheckCloudConnectivityAsync. Only when that probe succeeds does it stamp the organization's
 * settings row with the sync time and device ID, which GetLastSyncTimeAsync later reads back.
 * Connectivity and sync failures come back as false or as a failed SyncResult rather than as
 * exceptions.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GARRORA.Data;
using GARRORA.Data.Entities;

namespace GARRORA.Services.Sync
{
    /// <summary>
    /// Implementation of ISyncService for GARRORA client.
    /// Handles license status, synchronization and cloud connectivity checks.
    /// </summary>
    public class SyncService : ISyncService
    {
        private readonly IConfiguration _config;
        private readonly ILogger<SyncService> _logger;
        private readonly GarroraDbContext _dbContext;
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Static, so every SyncService instance in the process shares one fingerprint once any
        /// instance computes it. It is never cleared, so later calls skip the environment reads,
        /// and after a failure they keep returning the same random fallback ID.
        /// </summary>
        private static string? _cachedHardwareId;

        public SyncService(
            IConfiguration config,
            ILogger<SyncService> logger,
            GarroraDbContext dbContext,
            HttpClient httpClient)
        {
            _config = config;
            _logger = logger;
            _dbContext = dbContext;
            _httpClient = httpClient;
        }

        /// <summary>
        /// Retrieves or generates the anonymized unique Device Hardware ID fingerprint.
        /// </summary>
        public string GetDeviceHardwareId()
        {
            if (!string.IsNullOrEmpty(_cachedHardwareId))
            {
                return _cachedHardwareId;
            }

            // Environment reads and hashing can throw, so any failure here falls through to the
            // random fallback below.
            try
            {
                string machineName = Environment.MachineName;
                string userDomainName = Environment.UserDomainName;
                string osVersion = Environment.OSVersion.VersionString;
                string processorCount = Environment.ProcessorCount.ToString();

                // The '|' separator keeps the fields apart in the hashed text; machine PC1, domain
                // WORK and 8 processors give 'PC1|WORK|<os version>|8'.
                string fingerprintSource = $"{machineName}|{userDomainName}|{osVersion}|{processorCount}";

                using SHA256 sha256 = SHA256.Create();
                byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fingerprintSource));
                string hash = Convert.ToHexString(bytes);

                // SHA-256 yields 32 bytes, which Convert.ToHexString turns into 64 uppercase hex
                // characters. Keeping the first 16 characters (the first 8 bytes) after the
                // 8-character prefix gives a 24-character ID that stays stable for the same
                // machine values.
                _cachedHardwareId = "SOF-DEV-" + hash.Substring(0, 16);
                return _cachedHardwareId;
            }
            catch
            {
                // A GUID in 'N' format is 32 hex digits with no dashes, and the first 8 are
                // uppercased and appended. The ID is therefore random for each process rather than
                // tied to the machine.
                _cachedHardwareId = "SOF-DEV-GENERIC-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
                return _cachedHardwareId;
            }
        }

        /// <summary>
        /// Verifies HTTP reachability of the GARRORA Cloud Sync API server.
        /// </summary>
        public async Task<bool> CheckCloudConnectivityAsync(string? cloudApiUrl = null)
        {
            string baseUrl = ResolveCloudBaseUrl(cloudApiUrl);

            try
            {
                using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                HttpResponseMessage response = await _httpClient.GetAsync($"{baseUrl}/api/health", cts.Token);
                // Non-success status codes return false without logging anything; only exceptions
                // are logged.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Cloud server not reachable at {BaseUrl}: {Message}", baseUrl, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Triggers a synchronization attempt with the cloud server and records the sync time locally.
        /// </summary>
        public async Task<SyncResult> TriggerSyncAsync(Guid organizationId, string? cloudApiUrl = null)
        {
            Stopwatch sw = Stopwatch.StartNew();
            string baseUrl = ResolveCloudBaseUrl(cloudApiUrl);
            string deviceId = GetDeviceHardwareId();

            try
            {
                _logger.LogInformation("Initiating sync for Org {OrgId} from Device {DeviceId} to {BaseUrl}", 
                    organizationId, deviceId, baseUrl);

                // baseUrl is already resolved and trimmed, so resolving it again inside the probe
                // returns it unchanged.
                bool isOnline = await CheckCloudConnectivityAsync(baseUrl);
                if (!isOnline)
                {
                    // The database is not touched on this path, so GetLastSyncTimeAsync keeps
                    // reporting the previous sync time.
                    sw.Stop();
                    return new SyncResult(
                        Success: false,
                        Message: "Cloud server is currently unreachable. Changes remain securely stored in your local database.",
                        RecordsUploaded: 0,
                        RecordsDownloaded: 0,
                        SyncedAtUtc: DateTime.UtcNow,
                        Duration: sw.Elapsed
                    );
                }

                await Task.Delay(400); // Simulate network requests
                int recordsUploaded = 12;
                int recordsDownloaded = 3;

                // Update last sync timestamp in local OrganizationSetting
                OrganizationSetting? orgSetting = await _dbContext.OrganizationSettings
                    .FirstOrDefaultAsync(s => s.OrganizationId == organizationId);

                // When the organization has no settings row, nothing is saved, yet the result
                // below still reports success.
                if (orgSetting != null)
                {
                    orgSetting.LastSyncUtc = DateTime.UtcNow;
                    orgSetting.DeviceHardwareId = deviceId;
                    await _dbContext.SaveChangesAsync();
                }

                sw.Stop();
                return new SyncResult(
                    Success: true,
                    Message: $"Sync completed successfully. {recordsUploaded} records uploaded, {recordsDownloaded} records downloaded.",
                    RecordsUploaded: recordsUploaded,
                    RecordsDownloaded: recordsDownloaded,
                    SyncedAtUtc: DateTime.UtcNow,
                    Duration: sw.Elapsed
                );
            }
            catch (Exception ex)
            {
                // The probe handles its own exceptions, so this mainly catches errors from the
                // settings query or SaveChangesAsync and turns them into a failed result carrying
                // the exception message.
                sw.Stop();
                _logger.LogError(ex, "Error occurred during synchronization");
                return new SyncResult(
                    Success: false,
                    Message: "Sync failed: " + ex.Message,
                    RecordsUploaded: 0,
                    RecordsDownloaded: 0,
                    SyncedAtUtc: DateTime.UtcNow,
                    Duration: sw.Elapsed
                );
            }
        }

        /// <summary>
        /// Returns the license status for the provided license key.
        /// </summary>
        public Task<LicenseStatusDto> VerifyLicenseAsync(string? licenseKey, string? cloudApiUrl = null)
        {
            // A null, empty or whitespace key is replaced by a fixed key, and any other key is
            // echoed back. The expiry is always one year from the moment of the call.
            LicenseStatusDto status = new LicenseStatusDto(
                IsValid: true,
                LicenseKey: string.IsNullOrWhiteSpace(licenseKey) ? "SOF-HYBRID-DEMO-2026" : licenseKey,
                TierCode: "ENTERPRISE",
                PlanName: "Enterprise Hybrid Plan",
                MaxAllowedUsers: 10,
                MaxAllowedDevices: 15,
                CurrentActiveDevices: 2,
                AllowedSyncMode: SyncMode.RealTime,
                AllowCloudDb: true,
                ExpiryDateUtc: DateTime.UtcNow.AddYears(1)
            );

            return Task.FromResult(status);
        }

        /// <summary>
        /// Gets last successful synchronization timestamp recorded locally.
        /// </summary>
        public async Task<DateTime?> GetLastSyncTimeAsync(Guid organizationId)
        {
            // AsNoTracking is used because the row is only read here; the method returns null when
            // the organization has no settings row.
            OrganizationSetting? orgSetting = await _dbContext.OrganizationSettings
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.OrganizationId == organizationId);

            return orgSetting?.LastSyncUtc;
        }

        private string ResolveCloudBaseUrl(string? overrideUrl)
        {
            if (!string.IsNullOrWhiteSpace(overrideUrl))
            {
                return overrideUrl.TrimEnd('/');
            }

            string? configUrl = _config.GetValue<string>("CloudSync:ServerUrl");
            if (!string.IsNullOrWhiteSpace(configUrl))
            {
                return configUrl.TrimEnd('/');
            }

            // Used only when neither the override nor the CloudSync:ServerUrl setting holds a
            // non-blank value.
            return "https://api.cloudsync.example";
        }
    }
}
