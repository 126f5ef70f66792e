using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Host.WindowsService;

/// <summary>Windows only: the service's name, from "windowsService.name".</summary>
[SupportedOSPlatform("windows")]
public static class WindowsServiceHelper
{
    public static string ServiceName { get; private set; } = "Server";

    public static void Initialize(GlobalAppSettings settings)
    {
        ServiceName = settings.GetSnapshot().Get<string>("windowsService.name") ?? ServiceName;
    }
}
