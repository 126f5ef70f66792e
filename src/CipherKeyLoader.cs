/*
 * Supplies fixed key and IV bytes to TripleDesCipher and XmlEncryptionHelper; LoadKey and LoadIv
 * must both run before TripleDesCipher can encrypt or decrypt.
 */
using System;
using System.Linq;

internal static class CipherKeyLoader
{
    internal static void LoadKey()
    {
        var keyText = "71fAbKIu4bNd0LmRz2uzPzEF";
        // Each character is cast to one byte, which keeps only the low eight bits of its UTF-16
        // value.
        TripleDesCipher.SetKey(keyText.Select(c => (byte)c).ToArray());
        XmlEncryptionHelper.SetKey(Convert.FromBase64String("DOlE4o0J9YJBkBQkcBG5HeucvHS8sU6tutidKEvMOIA="));
    }

    internal static void LoadIv()
    {
        var ivText = "Cnb7hdlw";
        TripleDesCipher.SetIv(ivText.Select(c => (byte)c).ToArray());
        XmlEncryptionHelper.SetIv(Convert.FromBase64String("vY3Yd0y5E74VsH1W/ZFfPQ=="));
    }
}
