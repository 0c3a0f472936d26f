/*
 * Contract for turning a magic-link payload into a secret-keyed token and back.
 */
namespace Garrora.Shared.Crypto;

public interface IMagicLinkCryptoService
{
    string GenerateEncryptedToken(MagicLinkPayload payload, string secretKey);
    MagicLinkPayload? DecryptAndValidateToken(string encryptedToken, string secretKey);
}
