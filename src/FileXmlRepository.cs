/*
 * Persists data protection key XML as one encrypted .xml file per key in a directory under the
 * application data directory. StoreElement checks the friendly name, encrypts the element with
 * XmlEncryptionHelper and writes the bytes. GetAllElements decrypts each .xml file at the top
 * level of that directory through the same helper, so the helper's key and IV must be set first. A
 * file that cannot be read, decrypted or parsed is logged, deleted and left out of the result.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;

internal class FileXmlRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _appSettings;
    private readonly ILogger _logger;

    public FileXmlRepository(IGlobalAppSettingsSnapshot appSettings, ILoggerFactory loggerFactory)
    {
        _appSettings = appSettings;
        _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }

    /// <summary>
    /// A missing directory yields an empty collection rather than an exception.
    /// </summary>
    public IReadOnlyCollection<XElement> GetAllElements() =>
        GetKeysDirectory() is { Exists: true } dir
            ? dir.EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly)
                .Select(ToXmlElement)
                .Where(a => a != null)
                .Cast<XElement>()
                .ToArray()
            : Array.Empty<XElement>();

    public void StoreElement(XElement element, string friendlyName)
    {
        if (element == null)
            throw new ArgumentNullException(nameof(element));

        // Only ASCII letters, digits, hyphen and underscore pass, so a name such as key-3f2a
        // becomes key-3f2a.xml, while ../x, an empty name or null throws.
        if (!(!string.IsNullOrEmpty(friendlyName) && friendlyName.All(a => a is >= '0' and <= '9' or >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '-' or '_')))
            throw new InvalidOperationException($"Unsafe file name '{friendlyName}'");

        var keysDir = GetKeysDirectory();
        var file = Path.Combine(keysDir.FullName, friendlyName + ".xml");

        _logger.LogInformation("Storing DataProtection key to '{0}'", file);

        keysDir.Create();
        File.WriteAllBytes(file, XmlEncryptionHelper.EncryptXml(element)!);
    }

    private XElement? ToXmlElement(FileSystemInfo element)
    {
        return Load(element.FullName);
    }

    private XElement? Load(string file)
    {
        XElement? element;
        try
        {
            element = XmlEncryptionHelper.DecryptXml(File.ReadAllBytes(file));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to load DataProtection key from file '{0}'", file);
            element = null;

            File.Delete(file);
        }

        return element;
    }

    private DirectoryInfo GetKeysDirectory() => new DirectoryInfo(
        Path.Combine(_appSettings.DataDir(), WindowsIdentityProvider.DataProtectionDirName));
}
