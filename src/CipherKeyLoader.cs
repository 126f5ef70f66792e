using System;
using System.Linq;

internal static class CipherKeyLoader
{
    internal static void LoadKey()
    {
        var keyText = "KEY_PLACEHOLDER";
        TripleDesCipher.SetKey(keyText.Select(c => (byte)c).ToArray());
        XmlEncryptionHelper.SetKey(Convert.FromBase64String("BASE64_KEY_PLACEHOLDER"));
    }

    internal static void LoadIv()
    {
        var ivText = "IV_PLACEHOLDER";
        TripleDesCipher.SetIv(ivText.Select(c => (byte)c).ToArray());
        XmlEncryptionHelper.SetIv(Convert.FromBase64String("BASE64_IV_PLACEHOLDER"));
    }
}
