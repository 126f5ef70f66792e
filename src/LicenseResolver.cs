/*
 * Reads the license text from the global client settings and turns it into a ConfigurationPair. A
 * default-kind key returns ConfigurationPair.Default without validation. Any other key has its
 * name and code checked by LicenseValidator. Null comes back when no parsable license exists or
 * the validator returns no status.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseResolver
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly LicenseValidator _licenseValidator;

    public LicenseResolver(GlobalAppSettings globalAppSettings, LicenseValidator licenseValidator)
    {
        _globalAppSettings = globalAppSettings;
        _licenseValidator = licenseValidator;
    }

    public ConfigurationPair Resolve()
    {
        ClientSettingsDto clientSettings = _globalAppSettings
            .GetSnapshotForGlobalScope(null, false)
            .GetClientSettings()
            .DeserializeGlobal();

        // Missing settings or a missing licensing section pass null into Parse, which then returns
        // null.
        var licensing = clientSettings?.Licensing;

        var licenseKey = LicenseKey.Parse(licensing?.License);
        if (licenseKey == null)
        {
            return null;
        }

        if (licenseKey.Kind == LicenseKind.Default)
        {
            return ConfigurationPair.Default;
        }

        var settings = _licenseValidator.GetLicenseStatus(licenseKey.Name, licenseKey.Code);
        if (settings == null)
        {
            return null;
        }

        return new ConfigurationPair(licenseKey, settings);
    }
}
