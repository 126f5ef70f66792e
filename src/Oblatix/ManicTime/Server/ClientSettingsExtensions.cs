using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

/// <summary>The client settings, kept under "clientSettings".</summary>
public static class ClientSettingsExtensions
{
    public static ClientSettingsRecord GetClientSettings(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<ClientSettingsRecord>("clientSettings") ?? new ClientSettingsRecord(null);

    public static void SetClientSettings(this GlobalAppSettingsUpdater updater, ClientSettingsRecord clientSettings) =>
        updater.Set("clientSettings", clientSettings);
}
