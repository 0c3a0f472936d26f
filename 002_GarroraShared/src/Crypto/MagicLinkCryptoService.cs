/*
 * Turns a magic-link payload into a URL-safe token and back. The payload is serialised to JSON and
 * encrypted with AES-GCM under a key hashed from the secret. The result is packed as nonce, tag,
 * then ciphertext in unpadded base64url. Decryption reverses these steps and then checks the
 * expiry, and both directions call DeriveKey, so the same secret must be passed to each.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garrora.Shared.Common;

namespace Garrora.Shared.Crypto;

public class MagicLinkCryptoService : IMagicLinkCryptoService
{
    private const int KeySizeInBytes = 32; // 256 bits
    private const int NonceSizeInBytes = 12; // 96 bits
    private const int TagSizeInBytes = 16; // 128 bits

    public string GenerateEncryptedToken(MagicLinkPayload payload, string secretKey)
    {
        string jsonPayload = JsonSerializer.Serialize(payload);
        byte[] plainBytes = Encoding.UTF8.GetBytes(jsonPayload);

        byte[] key = DeriveKey(secretKey);
        byte[] nonce = new byte[NonceSizeInBytes];
        RandomNumberGenerator.Fill(nonce);

        byte[] cipherBytes = new byte[plainBytes.Length];
        byte[] tag = new byte[TagSizeInBytes];

        using (var aesGcm = new AesGcm(key, TagSizeInBytes))
        {
            aesGcm.Encrypt(nonce, plainBytes, cipherBytes, tag);
        }

        using (var ms = new MemoryStream())
        {
            ms.Write(nonce, 0, nonce.Length);
            ms.Write(tag, 0, tag.Length);
            ms.Write(cipherBytes, 0, cipherBytes.Length);
            byte[] combinedBytes = ms.ToArray();

            // Swapping + and / and dropping = keeps the token usable in a URL; 31 combined bytes
            // encode to 44 characters, trimmed to 42.
            return Convert.ToBase64String(combinedBytes)
                .Replace("+", "-")
                .Replace("/", "_")
                .TrimEnd('=');
        }
    }

    public MagicLinkPayload? DecryptAndValidateToken(string encryptedToken, string secretKey)
    {
        try
        {
            string base64 = encryptedToken.Replace("-", "+").Replace("_", "/");
            // Restores the trimmed padding: 42 characters leave remainder 2 and get "==";
            // remainder 1 is never valid, so FromBase64String throws and the catch returns null.
            switch (base64.Length % 4)
            {
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
            }

            byte[] combinedBytes = Convert.FromBase64String(base64);
            if (combinedBytes.Length < (NonceSizeInBytes + TagSizeInBytes))
                return null;

            byte[] nonce = new byte[NonceSizeInBytes];
            byte[] tag = new byte[TagSizeInBytes];
            byte[] cipherBytes = new byte[combinedBytes.Length - NonceSizeInBytes - TagSizeInBytes];

            Buffer.BlockCopy(combinedBytes, 0, nonce, 0, NonceSizeInBytes);
            Buffer.BlockCopy(combinedBytes, NonceSizeInBytes, tag, 0, TagSizeInBytes);
            Buffer.BlockCopy(combinedBytes, NonceSizeInBytes + TagSizeInBytes, cipherBytes, 0, cipherBytes.Length);

            byte[] key = DeriveKey(secretKey);
            byte[] plainBytes = new byte[cipherBytes.Length];

            using (var aesGcm = new AesGcm(key, TagSizeInBytes))
            {
                // Decrypt throws when the tag does not match, as with a different secret or
                // altered bytes, and the catch turns that into null.
                aesGcm.Decrypt(nonce, cipherBytes, tag, plainBytes);
            }

            string jsonPayload = Encoding.UTF8.GetString(plainBytes);
            var payload = JsonSerializer.Deserialize<MagicLinkPayload>(jsonPayload);

            // An expired payload gets the same null result as any decoding failure.
            if (payload == null || payload.ExpiresAtUtc < DateTime.UtcNow)
                return null;

            return payload;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Pads the secret with '!' to at least 32 characters, then SHA-256 hashes its UTF-8 bytes to
    /// get the 32-byte AES-256 key.
    /// </summary>
    private static byte[] DeriveKey(string secretKey)
    {
        byte[] rawBytes = Encoding.UTF8.GetBytes(secretKey.PadRight(KeySizeInBytes, '!'));
        using (var sha256 = SHA256.Create())
        {
            return sha256.ComputeHash(rawBytes);
        }
    }
}
