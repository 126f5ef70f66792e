using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using Oblatix.ManicTime.Shared.Logging;

/// <summary>Helpers of the licence files and keys.</summary>
internal static class KeyStore
{
    /// <summary>The key alphabet: digits and upper-case letters without I, O, 1 and 0.</summary>
    internal const string KeyAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>Whether licence file errors are logged instead of thrown.</summary>
    internal static bool zev => true;

    /// <summary>The signature of a licence name: its checksum in key-alphabet digits, without leading zeros.</summary>
    internal static string xch(string name)
    {
        var checksum = name.Aggregate(0, (sum, c) => (sum * 31 + c) % (32 * 32 * 32));
        var text = "";
        do
        {
            text = KeyAlphabet[checksum % 32] + text;
            checksum /= 32;
        }
        while (checksum > 0);
        return text;
    }

    /// <summary>Reads the Base64 content of the named element.</summary>
    internal static byte[] xck(XmlReader reader, string elementName) => Convert.FromBase64String(reader.ReadElementString(elementName));

    /// <summary>Writes the signing key as XML under the named element, the private part only when asked.</summary>
    internal static void xcm(RSACryptoServiceProvider key, XmlWriter writer, string elementName, bool includePrivateParameters) =>
        writer.WriteElementString(elementName, key.ToXmlString(includePrivateParameters));

    /// <summary>Reads the signing key from the XML under the named element.</summary>
    internal static void xcn(RSACryptoServiceProvider key, XmlReader reader, string elementName) => key.FromXmlString(reader.ReadElementString(elementName));

    /// <summary>Writes bytes as text over the key alphabet, five bits a character.</summary>
    internal static string xcs(byte[] data, CryptoContext chars) => Oblatix.ManicTime.Shared.Utils.Base32.ConvertToString(data, KeyAlphabet);

    /// <summary>Reads text over the key alphabet back into bytes; a character outside it throws.</summary>
    internal static byte[] xct(string text, CryptoContext chars)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var value in Base32Codec.xdn(text))
        {
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(buffer >> bits));
            }
        }

        return bytes.ToArray();
    }

    /// <summary>A new signing key.</summary>
    internal static RSACryptoServiceProvider xcu() => new();

    /// <summary>Signs data with the signing key, over SHA-1.</summary>
    internal static byte[] xcv(RSACryptoServiceProvider key, byte[] data)
    {
        try
        {
            return key.SignData(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        }
        catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException)
        {
            throw new Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution.SHA1EncryptionNotSupportedException(e.Message, e);
        }
    }

    /// <summary>The licence key that the resource assembly holds for the type, in its resource named after the type.</summary>
    internal static string? xdd(Assembly resourceAssembly, Type type)
    {
        using var stream = resourceAssembly.GetManifestResourceStream(type.FullName + ".lic");
        return stream == null ? null : new StreamReader(stream).ReadLine();
    }

    /// <summary>Deletes a stored key file.</summary>
    internal static void xde(string location)
    {
        if (File.Exists(location))
            File.Delete(location);
    }

    /// <summary>Logs a licence error.</summary>
    internal static void xdf(string source, string message) => ApplicationLog.WriteInfo("{0}: {1}", source, message);

    /// <summary>The folder of the licence files: the folder of the type's assembly, or of the program.</summary>
    internal static string xdg(LicenseContext context, Type? type) =>
        Path.GetDirectoryName((type?.Assembly ?? typeof(KeyStore).Assembly).Location)!;

    /// <summary>A byte count rounded up to whole DES blocks of eight bytes.</summary>
    internal static int xdh(int length) => (length + 7) / 8 * 8;
}
