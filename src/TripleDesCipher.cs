/*
 * Encrypts and decrypts strings with TripleDES, using a key and IV set beforehand through SetKey
 * and SetIv. Plaintext is UTF-8 encoded and ciphertext is carried as Base64. Encrypt and Decrypt
 * throw InvalidOperationException until both are set.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal static class TripleDesCipher
{
    private static Func<byte[]>? _getKey;
    private static Func<byte[]>? _getIv;

    internal static void SetKey(byte[] key)
    {
        // The lambda captures the array reference, so later changes to the caller's array affect
        // later operations.
        _getKey = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _getIv = () => iv;
    }

    internal static string Encrypt(string text)
    {
        EnsureInitialized();
        using (var des = TripleDES.Create())
        using (var cryptoTransform = des.CreateEncryptor(_getKey!(), _getIv!()))
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            // Uses the TripleDES defaults of CBC mode with PKCS7 padding, so the output is rounded
            // up to the next whole 8-byte block: 5 input bytes become 8, and 8 become 16.
            var result = cryptoTransform.TransformFinalBlock(bytes, 0, bytes.Length);
            return Convert.ToBase64String(result);
        }
    }

    internal static string Decrypt(string text)
    {
        EnsureInitialized();
        using (var des = TripleDES.Create())
        using (var cryptoTransform = des.CreateDecryptor(_getKey!(), _getIv!()))
        {
            var bytes = Convert.FromBase64String(text);
            // FromBase64String throws FormatException on input that isn't Base64, and a key, IV or
            // padding mismatch can throw CryptographicException.
            var result = cryptoTransform.TransformFinalBlock(bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(result);
        }
    }

    private static void EnsureInitialized()
    {
        if (_getKey == null || _getIv == null)
        {
            throw new InvalidOperationException("Crypto constants not set.");
        }
    }
}
