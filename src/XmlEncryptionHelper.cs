/*
 * Encrypts and decrypts XML elements with AES under one process-wide key and IV, which must be set
 * through SetKey and SetIv before either transform is called. The file key repository stores and
 * reads its files through these methods, so existing files only decrypt while the same key and IV
 * are supplied.
 */
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class XmlEncryptionHelper
{
    private static Func<byte[]> Key = null!;
    private static Func<byte[]> Iv = null!;

    internal static void SetKey(byte[] key)
    {
        Key = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        Iv = () => iv;
    }

    public static XElement? DecryptXml(byte[] encryptedXmlBytes)
    {
        if (Key == null! || Iv == null!)
            throw new InvalidOperationException("Crypto secrets are not provided.");

        using var aes = Aes.Create();
        using var dec = aes.CreateDecryptor(Key(), Iv());
        using var outStream = new MemoryStream();
        using (var xmlStream = new CryptoStream(outStream, dec, CryptoStreamMode.Write))
        {
            xmlStream.Write(encryptedXmlBytes);
            // Completing the final block removes the padding and can throw on a wrong key or
            // corrupt data; the buffer is then rewound so parsing starts at the beginning.
            xmlStream.FlushFinalBlock();
            outStream.Position = 0;

            return XElement.Load(outStream);
        }
    }

    public static byte[]? EncryptXml(XElement xmlDocument)
    {
        if (Key == null! || Iv == null!)
            throw new InvalidOperationException("Cryptographic parameters are not provided.");

        using var aes = Aes.Create();
        using var enc = aes.CreateEncryptor(Key(), Iv());
        using var outStream = new MemoryStream();
        using (var xmlStream = new CryptoStream(outStream, enc, CryptoStreamMode.Write))
        {
            xmlDocument.Save(xmlStream);
            xmlStream.FlushFinalBlock();
            outStream.Position = 0;
            return outStream.ToArray();
        }
    }
}
