using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

/// <summary>
/// The key checks of the file licence provider. A key is text over the key alphabet (hyphens and
/// spaces left out) that decrypts to: the days (2 bytes), the quantity (2 bytes), the hash's length
/// (1 byte), the hash, and the assembly identifier in UTF-8, which is the licensee's name. It is
/// valid for the activated component when the hash is the one calculated for that identifier.
/// </summary>
internal partial class FileLicenseProvider
{
    /// <summary>
    ///     Creates the license that a key holds for the current component; null when there is no
    ///     current component or the key is refused. With returnIdentifier the key's assembly
    ///     identifier is given back too.
    /// </summary>
    protected virtual ProductLicense? CreateLicense(string? licenseKey, LicenseUsageMode usageMode, bool returnIdentifier, ref string? assemblyIdentifier)
    {
        var component = CurrentLicense;
        if (component == null || string.IsNullOrWhiteSpace(licenseKey))
        {
            return null;
        }

        byte[] data;
        try
        {
            data = DecryptFromString(licenseKey.Replace("-", "").Replace(" ", "").ToUpperInvariant(), component.Kind);
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException)
        {
            return null;
        }

        if (data.Length < 5 || data.Length < 5 + data[4])
        {
            return null;
        }

        var days = BitConverter.ToUInt16(data, 0);
        var quantity = BitConverter.ToUInt16(data, 2);
        var hash = Encoding.ASCII.GetString(data, 5, data[4]);
        var identifier = Encoding.UTF8.GetString(data, 5 + data[4], data.Length - 5 - data[4]);
        if (hash != CalculateHash(component, identifier, days))
        {
            return null;
        }

        if (returnIdentifier)
        {
            assemblyIdentifier = identifier;
        }

        return new ProductLicense(licenseKey, quantity, identifier);
    }

    /// <summary>
    ///     Creates the license of a type from a key; a key accepted at design time is saved in the
    ///     context.
    /// </summary>
    protected virtual ProductLicense? CreateLicense(string? licenseKey, LicenseContext context, Type type)
    {
        string? assemblyIdentifier = null;
        var license = CreateLicense(licenseKey, context.UsageMode, false, ref assemblyIdentifier);
        if (license != null && context.UsageMode == LicenseUsageMode.Designtime)
        {
            context.SetSavedLicenseKey(type, license.LicenseKey);
        }

        return license;
    }

    /// <summary>
    ///     The component's key (hex text) as bytes, cut or zero-filled to the key length.
    /// </summary>
    internal static byte[] CreateByteArrayFromHexString(string hexString, int length)
    {
        var bytes = Base32Codec.DecodeToBytes(hexString);
        Array.Resize(ref bytes, length);
        return bytes;
    }

    /// <summary>
    ///     The alphanumeric hash of the component's key, the assembly identifier and the days:
    ///     the first eight bytes of their SHA-1 digest, over the key alphabet.
    /// </summary>
    public virtual string CalculateHash(SettingEntry licensedComponent, byte[] keyBytes, byte[] assemblyIdentifierBytes, int days)
    {
        byte[] digest;
        try
        {
            digest = SHA1.HashData([.. keyBytes, .. assemblyIdentifierBytes, .. BitConverter.GetBytes(days)]);
        }
        catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException)
        {
            throw new SHA1EncryptionNotSupportedException(e.Message, e);
        }

        return KeyStore.xcs(digest[..8], licensedComponent.Kind);
    }
}
