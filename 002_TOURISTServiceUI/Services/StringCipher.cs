/*
 * Encrypts and decrypts strings with AES-256-GCM, using a key derived from a secret by
 * HKDF-SHA256. Each payload is Base64 of a 0x02 version byte, a 12-byte nonce, a 16-byte tag and
 * the ciphertext. Decrypt reads back exactly what Encrypt writes.
 */
using System.Security.Cryptography;
using System.Text;

namespace TOURISTServiceUI;

public static class StringCipher
{
    private static readonly byte[] SHkdfSalt = [0x00];
    private static readonly byte[] SHkdfInfo = Encoding.UTF8.GetBytes("StringCipher:v2:Aes256Gcm");
    private static readonly byte[] SHkdfFileInfo = Encoding.UTF8.GetBytes("FileCipher:v1:Aes256Gcm:Chunked");
    private static readonly byte[] SMagic = Encoding.UTF8.GetBytes("AGSF");

    public static string Encrypt(string plaintext, string secret)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(secret);

        // Each call draws a fresh random nonce, so encrypting the same text twice gives different
        // output.
        byte[] nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        byte[] plainBytes = Encoding.UTF8.GetBytes(plaintext);
        byte[] cipherBytes = new byte[plainBytes.Length];
        byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];
        byte[] key = DeriveKey(secret);
        try
        {
            using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
            aes.Encrypt(nonce, plainBytes, cipherBytes, tag);
        }
        finally
        {
            // The key and plaintext bytes are wiped even if encryption throws. The plaintext
            // string passed in is left untouched.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plainBytes);
        }

        // For example, "hi" is 2 bytes, so the payload is 1+12+16+2 = 31 bytes, which is 44 Base64
        // characters.
        byte[] payload = new byte[1 + nonce.Length + tag.Length + cipherBytes.Length];
        payload[0] = 0x02;
        nonce.CopyTo(payload.AsSpan(1));
        tag.CopyTo(payload, 1 + nonce.Length);
        cipherBytes.CopyTo(payload, 1 + nonce.Length + tag.Length);
        return Convert.ToBase64String(payload);
    }

    public static string Decrypt(string base64Payload, string secret)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(secret);

        byte[] payload;
        try { payload = Convert.FromBase64String(base64Payload); }
        catch (FormatException) { throw new CryptographicException("Payload is not valid Base64."); }

        // Any payload shorter than 29 bytes, or one not starting with 0x02, is rejected. An empty
        // payload reports version 00.
        if (payload.Length < 1 + AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize || payload[0] != 0x02)
            throw new CryptographicException($"Unsupported or corrupt payload (version {payload.FirstOrDefault():X2}).");

        ReadOnlySpan<byte> nonce = payload.AsSpan(1, AesGcm.NonceByteSizes.MaxSize);
        ReadOnlySpan<byte> tag = payload.AsSpan(1 + AesGcm.NonceByteSizes.MaxSize, AesGcm.TagByteSizes.MaxSize);
        ReadOnlySpan<byte> cipher = payload.AsSpan(1 + AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize);

        byte[] key = DeriveKey(secret);
        byte[] plainBytes = new byte[cipher.Length];

        try
        {
            using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
            // This throws if the secret is wrong or any byte was altered, because the tag check
            // fails.
            aes.Decrypt(nonce, cipher, tag, plainBytes);
            return Encoding.UTF8.GetString(plainBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plainBytes);
        }
    }

    /// <summary>
    /// The salt and info are fixed, so the same secret always yields the same 32-byte key.
    /// </summary>
    private static byte[] DeriveKey(string secret) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(secret), 32, SHkdfSalt, SHkdfInfo);
}
