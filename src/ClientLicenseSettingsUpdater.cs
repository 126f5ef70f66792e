/*
 * Writes a license key into the global client settings. A key of kind Licensed is first checked
 * with the license validator. The formatted key is then stored as the "licensing" entry of the
 * global dynamic settings and committed through a scoped settings updater.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Server;

using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

internal class ClientLicenseSettingsUpdater
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly LicenseValidator _licenseValidator;

    public ClientLicenseSettingsUpdater(GlobalAppSettings globalAppSettings, LicenseValidator licenseValidator)
    {
        this._globalAppSettings = globalAppSettings;
        this._licenseValidator = licenseValidator;
    }

    public async Task UpdateLicenseAsync(LicenseKey license, CancellationToken ct = default)
    {
        if (license.Kind == LicenseKind.Licensed)
        {
            var validLicense = this._licenseValidator.GetLicenseStatus(license.Name, license.Code);
            // A Licensed key with a null status aborts with an exception before any settings are
            // read or changed.
            if (validLicense is null)
            {
                throw new InvalidOperationException("Somehow lost the valid role");
            }
        }

        var licensingDto = new ClientSettingsLicensingDto
        {
            License = license.Format()
        };

        // The updater is scoped by using and is released when the method returns, after
        // CommitAsync has run.
        using var globalSettings = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(ct).ConfigureAwait(false);
        var clientSettings = globalSettings.GetClientSettings();
        // The record copy replaces only Global, so the other client settings fields are written
        // back as they were read.
        globalSettings.SetClientSettings(clientSettings with
        {
            Global = new DynamicSettings(clientSettings.Global)
                        .Update("licensing", licensingDto)
                        .Serialize()
        });


        await globalSettings.CommitAsync(ct).ConfigureAwait(false);
    }
}
