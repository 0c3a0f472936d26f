namespace GARRORA.Controllers;

using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// Payload request sent to the cloud master activation portal to securely register the client device hardware ID.
/// </summary>
public record DeviceRegistrationRequest(
    string LicenseKey,
    string DeviceId,
    string DeviceName,
    string Platform
);

/// <summary>
/// Payload request sent to the cloud master activation portal to revoke (de-tethers) this device slot.
/// </summary>
public record DeviceRevocationRequest(
    string LicenseKey,
    string DeviceId
);
