using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared.Screenshots;

/// <summary>
/// Checks the screenshot storage provider ("screenshots.storageProvider", DefaultProviderName
/// unless set) at start; screenshots are kept on the local disk.
/// </summary>
public class ScreenshotStorageConfigurationService(IGlobalAppSettingsSnapshot settings) : IStartupService
{
    public static string DefaultProviderName { get; set; } = "LocalDisk";

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        var provider = settings.Get<string>("screenshots.storageProvider") ?? DefaultProviderName;
        if (provider != "LocalDisk")
            throw new NotSupportedException("Screenshot storage provider '" + provider + "' is not supported.");
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
