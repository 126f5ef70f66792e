using System;
using System.Security.Cryptography;
using System.Text;

internal static class TripleDesCipher
{
    private static Func<byte[]>? _getKey;
    private static Func<byte[]>? _getVI;

    internal static void SetKey(byte[] key)
    {
        _getKey = () => key;
    }

    internal static void SetIv(byte[] vi)
    {
        _getVI = () => vi;
    }

    internal static string Encrypt(string text)
    {
        EnsureInitialized();
        using (var des = TripleDES.Create())
        using (var cryptoTransform = des.CreateEncryptor(_getKey!(), _getVI!()))
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            var result = cryptoTransform.TransformFinalBlock(bytes, 0, bytes.Length);
            var value = Convert.ToBase64String(result);
            return value; 
        }
    }

    internal static string Decrypt(string text)
    {
        EnsureInitialized();
        using (var des = TripleDES.Create())
        using (var cryptoTransform = des.CreateDecryptor(_getKey!(), _getVI!()))
        {
            var bytes = Convert.FromBase64String(text);
            var result = cryptoTransform.TransformFinalBlock(bytes, 0, bytes.Length);
            var value = System.Text.Encoding.UTF8.GetString(result);
            return value;
        }
    }

    private static void EnsureInitialized()
    {
        if (_getKey == null || _getVI == null)
        {
            throw new System.InvalidOperationException("Crypto constants not set.");
        }
    }
}
