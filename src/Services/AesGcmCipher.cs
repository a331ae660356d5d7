/*
 * Encrypts and decrypts strings with AES-GCM, packing a random 12-byte nonce, the ciphertext and a
 * 16-byte tag into one Base64 string. Keys come from FixedKey or DeriveKeyFromSheetValue, both
 * 32-byte SHA-256 digests, and Decrypt needs the same key that Encrypt used. DecryptOrOriginal
 * reads values that may be stored either plain or encrypted.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace EvvoDex.Services;

public static class AesGcmCipher
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const string FixedKeyPhrase = "REPLACE_WITH_KEY_PHRASE";

    /// <summary>
    /// This is the SHA-256 digest of the UTF-8 phrase, a 32-byte key, so AesGcm runs as AES-256.
    /// </summary>
    public static readonly byte[] FixedKey =
        SHA256.HashData(Encoding.UTF8.GetBytes(FixedKeyPhrase));

    public static string Encrypt(string plainText, byte[] key)
    {
        var plain = Encoding.UTF8.GetBytes(plainText);
        var nonce = new byte[NonceSize];
        // GCM adds no padding, so a 5-byte input yields 12+5+16 = 33 combined bytes, or 44 Base64
        // characters.
        var resultCipher = new byte[plain.Length];
        var tag = new byte[TagSize];

        // A fresh nonce per call makes two encryptions of the same text differ.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, resultCipher, tag);

        var combined = new byte[NonceSize + resultCipher.Length + TagSize];
        Buffer.BlockCopy(nonce, 0, combined, 0, NonceSize);
        Buffer.BlockCopy(resultCipher, 0, combined, NonceSize, resultCipher.Length);
        Buffer.BlockCopy(tag, 0, combined, NonceSize + resultCipher.Length, TagSize);

        return Convert.ToBase64String(combined);
    }

    /// <summary>
    /// Bad Base64, input under 28 bytes, a wrong key or altered data all give null rather than an
    /// exception, since AesGcm.Decrypt throws on a tag mismatch.
    /// </summary>
    public static string? Decrypt(string encryptedBase64, byte[] key)
    {
        try {
            var combined = Convert.FromBase64String(encryptedBase64);
            if (combined.Length < NonceSize + TagSize) return null;

            var nonce = new byte[NonceSize];
            var tag = new byte[TagSize];
            var cipher = new byte[combined.Length - NonceSize - TagSize];

            Buffer.BlockCopy(combined, 0, nonce, 0, NonceSize);
            Buffer.BlockCopy(combined, NonceSize, cipher, 0, cipher.Length);
            Buffer.BlockCopy(combined, NonceSize + cipher.Length, tag, 0, TagSize);

            var plain = new byte[cipher.Length];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(nonce, cipher, tag, plain);

            return Encoding.UTF8.GetString(plain);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Trimming first makes values that differ only in outer whitespace give the same key.
    /// </summary>
    public static byte[] DeriveKeyFromSheetValue(string sheetValue)
    {
        var salted = sheetValue.Trim() + "+1";
        var bytes = Encoding.UTF8.GetBytes(salted);
        return SHA256.HashData(bytes);
    }

    /// <summary>
    /// This only checks for Base64 of at least 28 bytes, so plain text that happens to decode that
    /// way also counts.
    /// </summary>
    public static bool IsEncrypted(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        try {
            var decoded = Convert.FromBase64String(value);
            return decoded.Length >= NonceSize + TagSize;
        } catch {
            return false;
        }
    }

    public static string DecryptOrOriginal(string value, byte[] key)
    {
        // Null becomes an empty string, blank text comes back unchanged, and a failed decrypt
        // returns the input.
        if (string.IsNullOrWhiteSpace(value)) return value ?? "";
        if (!IsEncrypted(value)) return value;
        return Decrypt(value, key) ?? value;
    }
}
