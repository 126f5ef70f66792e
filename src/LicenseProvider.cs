using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;

/// <summary>
///     Provides file-based licenses whose keys are DES encrypted.
/// </summary>
internal partial class FileLicenseProvider : LicenseProvider
{
    private readonly ILogger _logger;

    private const string _encryptionChars = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ"; // exclude I,O,1,0 uppercase

    #region DES INITIALIZATION

    // Initialization vector for the DES service.
    private static byte[] _initVec1;

    // Key for the DES service.
    private static byte[] _key1;

    #endregion // DES INITIALIZATION

    /// <summary>
    /// Static, so one current license is shared by every provider instance, and ActivateLicense
    /// replaces it for all callers.
    /// </summary>
    private static SettingEntry? _licensedComponent;


    public FileLicenseProvider(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger(StringTable.yyu(11495));
    }

    /// <summary>
    ///     Loads the licensed component and makes it the current one.
    /// </summary>
    public static void ActivateLicense(string unlicensedComponentName)
    {
        // The entry is fully loaded before it is published, so if LoadFromXml throws, the previous
        // current license stays in place.
        var licensedComponent = new SettingEntry();
        licensedComponent.LoadFromXml(unlicensedComponentName);
        _licensedComponent = licensedComponent;
    }


    /// <summary>
    ///     The currently licensed component.
    /// </summary>
    public static SettingEntry? CurrentLicense { get => _licensedComponent; set => _licensedComponent = value; }


    #region CalculateHash

    /// <summary>
    ///     Calculate an alphanumeric hash key for the licensed component
    ///     and the assembly identifier.
    /// </summary>
    /// <returns>
    ///     Hash for the current license
    /// </returns>
    public virtual string CalculateHash(SettingEntry licensedComponent, string assemblyIdentifier, int days)
    {
        if (licensedComponent == null)
        {
            throw new ArgumentNullException(StringTable.yyu(11412));
        }

        // A null Description cannot be turned into key bytes, so it is rejected as a state error
        // rather than an argument error.
        if (licensedComponent.Description == null)
        {
            throw new InvalidOperationException(StringTable.yyu(11425));
        }

        // A null identifier is hashed as an empty one, so null and "" produce the same hash.
        if (assemblyIdentifier == null)
        {
            assemblyIdentifier = string.Empty;
        }

        var keyBytes = CreateByteArrayFromHexString(licensedComponent.Description, licensedComponent.Level);
        var assemblyIdentifierBytes = Encoding.UTF8.GetBytes(assemblyIdentifier);
        return CalculateHash(licensedComponent, keyBytes, assemblyIdentifierBytes, days);
    }

    #endregion // CalculateHash

    /// <summary>
    ///     Validates the license key in design time mode and returns
    ///     the assembly identifier it holds.
    /// </summary>
    public virtual string? ReadLicenseKey(string licenseKey)
    {
        string? assemblyIdentifier = null;
        // Design-time mode with the flag set; the identifier comes back only through the ref
        // argument and stays null if CreateLicense does not set it.
        CreateLicense(licenseKey, LicenseUsageMode.Designtime, true, ref assemblyIdentifier);
        return assemblyIdentifier;
    }

    /// <summary>
    ///     Stores the license key of a component, identified by its type.
    /// </summary>
    public virtual void SaveLicenseForType(Type componentType, ProductLicense licensedComponent)
    {
        if (licensedComponent == null)
        {
            throw new ArgumentNullException(StringTable.yyu(12109));
        }

        var location = GetCompleteComponentName(LicenseManager.CurrentContext, componentType);
        SaveKey(location, licensedComponent.LicenseKey);
    }

    /// <summary>
    ///     Validate a license key and, if valid, store it for the component type.
    /// </summary>
    public virtual ProductLicense? LoadLicenseForType(Type componentType, string licenseKey)
    {
        // Nothing is written when validation fails; the null result is passed back unchanged.
        var license = ValidateLicenseKey(licenseKey);
        if (license != null)
        {
            SaveLicenseForType(componentType, license);
        }
        return license;
    }

    /// <summary>
    ///     Stores the license key of a component in the given file.
    /// </summary>
    public virtual void SaveLicenseToPath(string unlicensedComponentName, ProductLicense licensedComponent)
    {
        if (licensedComponent == null)
        {
            throw new ArgumentNullException(StringTable.yyu(12117));
        }

        // With a null type, GetLicenseKeyName yields the license directory that the file name is
        // joined to.
        var directory = GetLicenseKeyName(LicenseManager.CurrentContext, null);
        var location = Path.Combine(directory, unlicensedComponentName);
        SaveKey(location, licensedComponent.LicenseKey);
    }

    /// <summary>
    ///     Validate a license key and, if valid, store it in the given file.
    /// </summary>
    public virtual ProductLicense? LoadLicenseFromPath(string unlicensedComponentName, string licenseKey)
    {
        var license = ValidateLicenseKey(licenseKey);
        if (license != null)
        {
            SaveLicenseToPath(unlicensedComponentName, license);
        }
        return license;
    }

    /// <summary>
    ///     Delete a license of a component, identified
    ///     by its <see cref="Type"/>
    /// </summary>
    public virtual void DeleteLicenseForType(Type componentType)
    {
        var location = GetCompleteComponentName(LicenseManager.CurrentContext, componentType);
        KeyStore.xde(location);
    }

    /// <summary>
    ///     Delete a license stored in the given file.
    /// </summary>
    public virtual void DeleteLicenseFromPath(string unlicensedComponentName)
    {
        var directory = GetLicenseKeyName(LicenseManager.CurrentContext, null);
        var location = Path.Combine(directory, unlicensedComponentName);
        KeyStore.xde(location);
    }

    /// <summary>
    ///     Validate a license key and give back the license
    /// </summary>
    public ProductLicense? ValidateLicenseKey(string? licenseKey)
    {
        string? assemblyIdentifier = null;
        return CreateLicense(licenseKey, LicenseManager.CurrentContext.UsageMode, false, ref assemblyIdentifier);
    }

    /// <summary>
    ///     Activates the component, see <see cref="ActivateLicense(string)"/>,
    ///     before validating the license key.
    /// </summary>
    public ProductLicense? ActivateAndValidate(string unlicensedComponentType, string licenseKey)
    {
        // Activation must come first so validation runs against the newly loaded component; it
        // also changes CurrentLicense for every caller.
        ActivateLicense(unlicensedComponentType);
        return ValidateLicenseKey(licenseKey);
    }

    /// <summary>
    ///     Reads the license key from the given file and validates it.
    /// </summary>
    public virtual ProductLicense? GetLicense(string fileName)
    {
        var directory = GetLicenseKeyName(LicenseManager.CurrentContext, null);
        var location = Path.Combine(directory, fileName);
        // ReadLicenseFile returns null for a missing file, and that null is passed to validation
        // rather than failing here.
        var licenseKey = ReadLicenseFile(location);
        return ValidateLicenseKey(licenseKey);
    }

    /// <summary>
    ///     Activates the component before reading and validating
    ///     the license key stored in the given file.
    /// </summary>
    public ProductLicense? ActivateStoredLicense(string unlicensedComponentType, string fileName)
    {
        ActivateLicense(unlicensedComponentType);
        return GetLicense(fileName);
    }


    /// <summary>
    ///     Creates a license for the given type.
    /// </summary>
    /// <returns>
    ///     The license that corresponds to the saved
    ///     license key or license file.
    /// </returns>
    public override License? GetLicense(LicenseContext context, Type type, object? instance, bool allowExceptions)
    {
        ProductLicense? license = null;
        // If in runtime, look for a saved license key
        if (context.UsageMode == LicenseUsageMode.Runtime)
        {
            // Any failure while reading or using the saved key is swallowed, so the file lookup
            // below serves as the fallback.
            try
            {
                string savedKey = context.GetSavedLicenseKey(type, null)!;
                license = CreateLicense(savedKey, context, type);
            }
            catch
            {
            }
        }

        // Otherwise or if no saved license key is available, look for a license file
        if (license == null)
        {
            var licenseKey = ReadLicenseFile(GetCompleteComponentName(context, type));
            license = CreateLicense(licenseKey, context, type);
        }

        // A null license is returned only when allowExceptions is false.
        if (license == null && allowExceptions)
        {
            throw new LicenseException(type, instance, StringTable.yyu(12125));
        }

        return license;
    }

    #region GetLicense

    /// <summary>
    ///     Creates a license for the type from the key named after
    ///     the resource assembly and the type.
    /// </summary>
    [Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
    public virtual ProductLicense? GetLicense(LicenseContext context, Assembly? resourceAssembly, Type type)
    {
        if (resourceAssembly == null)
        {
            return null;
        }

        var componentName = KeyStore.xdd(resourceAssembly, type);
        return CreateLicense(componentName, context, type);
    }

    #endregion // GetLicense

    #region Methods

    /// <summary>
    ///     Encrypt data to a license key
    /// </summary>
    /// <returns>
    ///     the encrypted string, using a DES crypto service provider
    /// </returns>
    protected internal virtual string EncryptToString(byte[] data, CryptoContext chars)
    {
        // A new DES instance is built on each call from the static IV and key, which must already
        // be set. With the default PKCS7 padding, the output is rounded up to whole 8-byte blocks,
        // so 10 input bytes give 16.
        var cryptoDes = DES.Create();
        cryptoDes.IV = _initVec1;
        cryptoDes.Key = _key1;

        // create string from encrypted bytearray
        return KeyStore.xcs(cryptoDes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length), chars);
    }

    /// <summary>
    ///     Decrypt a license key to its data
    /// </summary>
    /// <returns>
    ///     the decrypted data, using a DES crypto service provider
    /// </returns>
    protected internal virtual byte[] DecryptFromString(string licenseKey, CryptoContext chars)
    {
        // create bytearray from encrypted string
        var licenseKeyBytes = KeyStore.xct(licenseKey, chars);

        var cryptoDes = DES.Create();
        cryptoDes.IV = _initVec1;
        cryptoDes.Key = _key1;
        // Input that is not whole padded blocks, or that was encrypted under another key or IV,
        // makes TransformFinalBlock throw.
        return cryptoDes.CreateDecryptor().TransformFinalBlock(licenseKeyBytes, 0, licenseKeyBytes.Length);
    }

    /// <summary>
    ///     Extends a key of the short length to the full key length.
    /// </summary>
    static byte[] NormalizeKeySize(byte[] keyBytes)
    {
        // Only keys of exactly this length are extended; any other length is returned as the same
        // array.
        if (keyBytes.Length != ConstantPool.yza(7))
        {
            return keyBytes;
        }

        // The new array starts zero-filled, so the bytes after the copied key stay zero.
        var bytesFixed = new byte[KeyStore.xdh(ConstantPool.yza(16))];
        Array.Copy(keyBytes, 0, bytesFixed, 0, keyBytes.Length);

        return bytesFixed;
    }

    /// <summary>
    ///     Calculates the payload and the digest of the licensed component
    ///     from its key.
    /// </summary>
    internal static void EncryptLicenseData(SettingEntry licensedComponent)
    {
        var keyBytes = CreateByteArrayFromHexString(licensedComponent.Description, licensedComponent.Level);
        keyBytes = NormalizeKeySize(keyBytes);

        // The IV is taken from the leading key bytes, with the remainder left zero, so each
        // component encrypts under its own IV but the shared key.
        var initVecBytes = new byte[KeyStore.xdh(ConstantPool.yza(16))];
        Array.Copy(keyBytes, 0, initVecBytes, 0, ConstantPool.yza(7));

        var cryptoDes = DES.Create();
        cryptoDes.IV = initVecBytes;
        cryptoDes.Key = _key1;
        var encryptedBytes = cryptoDes.CreateEncryptor().TransformFinalBlock(keyBytes, 0, keyBytes.Length);

        // The first Level bytes of the ciphertext are kept. Level must not exceed the ciphertext
        // length, or Array.Copy throws.
        var assemblyIdentifierInBytes = new byte[KeyStore.xdh(licensedComponent.Level)];
        Array.Copy(encryptedBytes, 0, assemblyIdentifierInBytes, 0, licensedComponent.Level);
        assemblyIdentifierInBytes = NormalizeKeySize(assemblyIdentifierInBytes);

        // Both values are produced with the same SigningKey: Payload covers the key bytes, and
        // Digest covers the truncated ciphertext.
        licensedComponent.Payload = KeyStore.xcv(licensedComponent.SigningKey, keyBytes);

        licensedComponent.Digest = KeyStore.xcv(licensedComponent.SigningKey, assemblyIdentifierInBytes);
    }

    /// <summary>
    ///     Reads the first line of a license file
    /// </summary>
    protected virtual string? ReadLicenseFile(string? location)
    {
        string? value = null;

        try
        {
            // File.Exists is false for a null or malformed path, so those cases return null
            // without throwing.
            if (File.Exists(location))
            {
                using Stream dataStream = new FileStream(location, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new StreamReader(dataStream);
                // Only the first line is read, and an empty file yields null.
                value = reader.ReadLine();
            }
        }
        catch (Exception e)
        {
            // Unless the flag is set, the exception propagates; otherwise it is logged and null is
            // returned.
            if (!KeyStore.zev)
            {
                throw;
            }

            var message = string.Format(LicenseMessages.ReadFailureFormat, e.Message, location);
            LogLicenseError(LicenseMessages.ReadFailureCategory, message);
        }

        return value;
    }

    /// <summary>
    ///     Write a license key to a license file
    /// </summary>
    protected virtual void SaveKey(string? location, string key)
    {
        try
        {
            // Create the complete Directory
            var directory = Path.GetDirectoryName(location);
            // If the location has no directory part, GetDirectoryName gives null and
            // CreateDirectory throws, which ends up in the catch below.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Then Create the complete File
            using Stream dataStream = new FileStream(location, FileMode.Create, FileAccess.Write, FileShare.None);
            var writer = new StreamWriter(dataStream);
            writer.WriteLine(key);
            // Closing the writer flushes the key to the stream; the using then disposes the
            // already closed stream.
            writer.Close();
        }
        catch (Exception e)
        {
            if (!KeyStore.zev)
            {
                throw;
            }

            var message = string.Format(LicenseMessages.WriteFailureFormat, e.Message, location);
            LogLicenseError(LicenseMessages.WriteFailureCategory, message);
        }
    }

    /// <summary>
    ///     Gets the name of the license key of a type
    /// </summary>
    protected virtual string? GetLicenseKeyName(LicenseContext context, Type? unlicensedComponentType)
    {
        return KeyStore.xdg(context, unlicensedComponentType);
    }

    /// <summary>
    ///     Create a complete component name string from a context
    ///     and a type by using
    ///     <see cref="GetLicenseKeyName(LicenseContext, Type)"/>
    /// </summary>
    /// <returns>The complete component name</returns>
    protected virtual string GetCompleteComponentName(LicenseContext context, Type? unlicensedComponentType)
    {
        var unlicensedComponentTypeName = GetLicenseKeyName(context, unlicensedComponentType);
        // The type must not be null, because FullName is dereferenced here.
        return string.Format(StringTable.yyu(11890), unlicensedComponentTypeName, unlicensedComponentType!.FullName);
    }

    protected virtual void LogLicenseError(string source, string message)
    {
        // The source category is itself a format string that receives the component name.
        var licensedComponentName = CurrentLicense != null ? CurrentLicense.Name : LicenseMessages.DefaultLogSource;
        KeyStore.xdf(string.Format(source, licensedComponentName), message);
    }

    #endregion // Methods
}


internal class LicenseStatusService(FileLicenseProvider licenseProvider, GlobalAppSettings appSettings) : LicenseValidator
{
    private readonly string _standardLicenseKeyLocation = StringTable.yyu(11902);

    public UserLeaveSettings? GetLicenseStatus(string unlicensedComponentName, string? hash)
    {
        // The limit date is read before validation, and expiry is compared against it below.
        var dailyLimit = appSettings.GetSnapshot(null, false).Get<DateOnly>(StringTable.yyu(8915));

        // This activates the standard location and so replaces the shared CurrentLicense; a null
        // hash reaches ValidateLicenseKey as null.
        var form = licenseProvider.ActivateAndValidate(_standardLicenseKeyLocation, hash!);
        if (form == null)
        {
            return null;
        }

        var extender = new LicenseKeyParts(form.LicenseeName);

        // PadLeft only pads values shorter than three characters, matching the three-character
        // signature taken from the licensee name.
        var isValid = extender.Signature == KeyStore.xch(unlicensedComponentName).PadLeft(3, (char)ConstantPool.yza(21));
        if (!isValid)
        {
            return null;
        }

        // The first argument is true when the expiry falls before the limit date.
        return new UserLeaveSettings(extender.Expiry < dailyLimit, extender.Expiry, extender.Seats,
            LicenseKeyHashGenerator.GenerateHash(hash));
    }

    private class LicenseKeyParts
    {
        public string Signature { get; }
        public DateOnly Expiry { get; }
        public int? Seats { get; }

        public LicenseKeyParts(string extender)
        {
            // The licensee name must have at least six characters, or the range slices throw
            // ArgumentOutOfRangeException.
            Signature = extender[..3];
            // Expiry is January 1 of the base year plus the decoded day count; a count out of
            // range makes AddDays throw.
            Expiry = new DateOnly(ConstantPool.yza(22), 1, 1).AddDays(GetFormattedExtenderDaysLength(extender[3..6]));
            Seats = extender.Length == ConstantPool.yza(23)
                ? GetFormattedLicenseValue(extender.Substring(ConstantPool.yza(24), ConstantPool.yza(19)))
                : null;
        }

        private static int GetFormattedExtenderDaysLength(string dataString)
        {
            var formattedBytes = Base32Codec.xdn(dataString);
            // The three decoded values are digits of a positional number in base b: [1, 2, 3]
            // gives 1·b² + 2·b + 3.
            return formattedBytes[0] * ConstantPool.yza(3) * ConstantPool.yza(3) +
                   formattedBytes[1] * ConstantPool.yza(3) + formattedBytes[2];
        }

        private static int GetFormattedLicenseValue(string dataString)
        {
            var formattedBytes = Base32Codec.xdn(dataString);
            // This is the same positional scheme with four digits: [a, b, c, d] gives a·n³ + b·n²
            // + c·n + d.
            return formattedBytes[0] * ConstantPool.yza(3) * ConstantPool.yza(3) * ConstantPool.yza(3) +
                   formattedBytes[1] * ConstantPool.yza(3) * ConstantPool.yza(3) +
                   formattedBytes[2] * ConstantPool.yza(3) +
                   formattedBytes[3];
        }
    }
}
