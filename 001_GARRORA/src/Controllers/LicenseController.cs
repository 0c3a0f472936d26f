/*
 * Tracks which devices have registered against a license key and answers license checks, using a
 * process-wide in-memory dictionary keyed by license key, so registrations last only as long as
 * the process. VerifyLicense reports limits and whether the calling device may use the license.
 * RegisterDevice adds or refreshes a device under a lock on that key's list, RevokeDevice removes
 * one, and GetActiveDevices returns the stored list. Limits come from the key text itself: a key
 * containing "ENT" in any case gets 25 devices, and any other key gets 5.
 */
using Microsoft.AspNetCore.Mvc;
using GARRORA.Data;
using System.Collections.Concurrent;

namespace GARRORA.Controllers;

public record LicenseVerificationRequest(
    string LicenseKey,
    string DeviceId,
    string Platform);

public record LicenseVerificationResponse(
    bool IsValid,
    string LicenseKey,
    string Tier,
    int MaxAllowedUsers,
    int MaxAllowedDevices,
    int ActiveDeviceCount,
    bool IsCurrentDeviceAuthorized,
    bool AllowCloudDatabase,
    string AllowedSyncMode,
    DateTime ExpiresAtUtc);

[ApiController]
[Route("api/[controller]")]
public class LicenseController : ControllerBase
{
    // Thread-safe in-memory device store for the current server instance
    // Key: LicenseKey, Value: List of registered device info objects
    private static readonly ConcurrentDictionary<string, List<DeviceRecord>> _licenseDevices = new();

    private readonly GarroraDbContext _context;
    private readonly ILogger<LicenseController> _logger;

    public LicenseController(GarroraDbContext context, ILogger<LicenseController> logger)
    {
        _context = context;
        _logger = logger;
    }

    [HttpPost("verify")]
    public IActionResult VerifyLicense([FromBody] LicenseVerificationRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.LicenseKey))
        {
            return BadRequest(new { Message = "License key is required." });
        }

        // GetOrAdd creates an empty list the first time a key is seen, so a verify call alone also
        // adds the key to the static dictionary.
        var devices = _licenseDevices.GetOrAdd(request.LicenseKey, _ => new List<DeviceRecord>());

        // A device counts as already authorized only if the same DeviceId was registered earlier
        // under this exact key, compared case-sensitively.
        bool isCurrentDeviceAuthorized = devices.Any(d => d.DeviceId == request.DeviceId);

        // Hardcoded baseline limits
        int maxDevices = 5;
        int maxUsers = 5;

        // Example: a key "acme-ent-01" contains "ENT" when case is ignored, giving 25 devices and
        // 20 users, while "ACME-PRO-01" keeps 5 and 5.
        if (request.LicenseKey.Contains("ENT", StringComparison.OrdinalIgnoreCase))
        {
            maxDevices = 25;
            maxUsers = 20;
        }

        // Every non-blank key is reported valid, and the expiry is computed fresh on each call as
        // one year from now. IsCurrentDeviceAuthorized is also true for an unregistered device
        // while a slot is free: with 3 of 5 devices stored, a new id gets true, and with 5 of 5 it
        // gets false.
        var response = new LicenseVerificationResponse(
            IsValid: true,
            LicenseKey: request.LicenseKey,
            Tier: request.LicenseKey.Contains("ENT", StringComparison.OrdinalIgnoreCase) ? "ENTERPRISE" : "PROFESSIONAL",
            MaxAllowedUsers: maxUsers,
            MaxAllowedDevices: maxDevices,
            ActiveDeviceCount: devices.Count,
            IsCurrentDeviceAuthorized: isCurrentDeviceAuthorized || devices.Count < maxDevices,
            AllowCloudDatabase: true,
            AllowedSyncMode: "REALTIME",
            ExpiresAtUtc: DateTime.UtcNow.AddYears(1));

        return Ok(response);
    }

    [HttpPost("register-device")]
    public IActionResult RegisterDevice([FromBody] DeviceRegistrationRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.LicenseKey) || string.IsNullOrWhiteSpace(request.DeviceId))
        {
            return BadRequest(new { Message = "LicenseKey and DeviceId are required." });
        }

        var devices = _licenseDevices.GetOrAdd(request.LicenseKey, _ => new List<DeviceRecord>());

        // Locking the list itself serializes register and revoke for the same key, so the lookup,
        // limit check and add below happen as one step on a non-thread-safe List.
        lock (devices)
        {
            var existingDevice = devices.FirstOrDefault(d => d.DeviceId == request.DeviceId);
            if (existingDevice != null)
            {
                existingDevice.LastSeenUtc = DateTime.UtcNow;
                existingDevice.DeviceName = request.DeviceName;
                return Ok(new { Success = true, Message = "Device already registered and refreshed.", TotalActiveDevices = devices.Count });
            }

            // Uses the same "ENT" test as maxDevices in VerifyLicense, so both endpoints agree on
            // the device limit.
            int maxAllowed = request.LicenseKey.Contains("ENT", StringComparison.OrdinalIgnoreCase) ? 25 : 5;

            // Example: a key without "ENT" that already has 5 stored devices rejects a sixth new
            // id with 400 and "(5/5)". Refreshing an existing id returns earlier and never reaches
            // this check.
            if (devices.Count >= maxAllowed)
            {
                return BadRequest(new
                {
                    Success = false,
                    Message = $"Device limit reached ({devices.Count}/{maxAllowed}). Please revoke an inactive device from SuperAdmin."
                });
            }

            devices.Add(new DeviceRecord
            {
                DeviceId = request.DeviceId,
                DeviceName = request.DeviceName,
                Platform = request.Platform,
                RegisteredAtUtc = DateTime.UtcNow,
                LastSeenUtc = DateTime.UtcNow
            });
        }

        _logger.LogInformation("New device registered for license {License}: {DeviceName} ({DeviceId})", request.LicenseKey, request.DeviceName, request.DeviceId);
        // TotalActiveDevices is the list count after the new device was added.
        return Ok(new { Success = true, Message = "Device registered successfully.", TotalActiveDevices = devices.Count });
    }

    [HttpPost("revoke-device")]
    public IActionResult RevokeDevice([FromBody] DeviceRevocationRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.LicenseKey) || string.IsNullOrWhiteSpace(request.DeviceId))
        {
            return BadRequest(new { Message = "LicenseKey and DeviceId are required." });
        }

        // An unknown key or device id still returns success, so revoking the same device twice
        // gives the same answer.
        if (_licenseDevices.TryGetValue(request.LicenseKey, out var devices))
        {
            lock (devices)
            {
                devices.RemoveAll(d => d.DeviceId == request.DeviceId);
            }
        }

        return Ok(new { Success = true, Message = "Device revoked successfully." });
    }

    [HttpGet("devices/{licenseKey}")]
    public IActionResult GetActiveDevices(string licenseKey)
    {
        // An unknown key returns an empty list without creating a dictionary entry.
        if (_licenseDevices.TryGetValue(licenseKey, out var devices))
        {
            return Ok(devices);
        }

        return Ok(new List<DeviceRecord>());
    }
}

/// <summary>
/// Mutable entry held in the in-memory lists; RegisterDevice updates LastSeenUtc and DeviceName in
/// place when the same id registers again.
/// </summary>
public class DeviceRecord
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string Platform { get; set; } = "Windows";
    public DateTime RegisteredAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
}
