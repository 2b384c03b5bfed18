/*
 * Encrypt and TryDecrypt both get the key through GetKey on every call, and GetKey creates the key
 * on first use. They share the layout the constants define, so each reads only what the other
 * wrote under the same key file.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Prilenia.UI.Services;

namespace Prilenia.Services;

/// <summary>
/// Authenticated encryption (AES-GCM) of the settings' secrets, under a random key kept in a
/// user-only file beside settings.json. Output is base64 of nonce | tag | ciphertext.
/// </summary>
public static class EncryptionService
{
    private const int NonceSize = 12, TagSize = 16;
    private static readonly object KeyLock = new();

    private static string KeyPath =>
        Path.Combine(UserSettingsService.SettingsDir, "settings.key");

    /// <summary>
    /// A fresh random nonce for each call makes equal inputs encrypt differently. A 5-byte input
    /// gives 12+16+5 = 33 bytes, which is 44 base64 characters.
    /// </summary>
    public static string Encrypt(string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        var output = new byte[NonceSize + TagSize + data.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(GetKey(), TagSize);
        aes.Encrypt(nonce, data, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return Convert.ToBase64String(output);
    }

    /// <summary>False for a value that is not ours: malformed, tampered with, or made under another key.</summary>
    public static bool TryDecrypt(string cipher, out string? plain)
    {
        plain = null;
        try
        {
            var input = Convert.FromBase64String(cipher);
            // Anything shorter can't hold a nonce and a tag; exactly 28 bytes decrypts to an empty
            // string.
            if (input.Length < NonceSize + TagSize) return false;
            var data = new byte[input.Length - NonceSize - TagSize];
            using var aes = new AesGcm(GetKey(), TagSize);
            aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize + TagSize),
                input.AsSpan(NonceSize, TagSize), data);
            plain = Encoding.UTF8.GetString(data);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// The lock keeps concurrent first calls from writing two different keys. A missing key file,
    /// or one not 32 bytes long, is replaced by a new key, and values made under the old key then
    /// fail TryDecrypt.
    /// </summary>
    private static byte[] GetKey()
    {
        lock (KeyLock)
        {
            if (File.Exists(KeyPath))
            {
                var existing = File.ReadAllBytes(KeyPath);
                if (existing.Length == 32) return existing;
            }
            Directory.CreateDirectory(UserSettingsService.SettingsDir);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(KeyPath, key);
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                File.SetUnixFileMode(KeyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return key;
        }
    }
}
