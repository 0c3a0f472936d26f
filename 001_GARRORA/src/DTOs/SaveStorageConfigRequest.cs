/*
 * Positional record holding one storage provider configuration, with an optional identifier.
 */
namespace GARRORA.DTOs;

public record SaveStorageConfigRequest(
    Guid? Id,
    string ProviderType,
    string BucketOrBasePath,
    string EndpointUrl,
    string CredentialsJson,
    bool IsActive);
