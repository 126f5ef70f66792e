using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>The folder of static files that the server serves ("fileServer.rootDir", wwwroot beside the program unless set).</summary>
public static class FileServer
{
    public static string RootDir { get; private set; } = "";

    public static void Initialize(GlobalAppSettings settings)
    {
        RootDir = settings.GetSnapshot().Get<string>("fileServer.rootDir") ?? Path.Combine(AppContext.BaseDirectory, "wwwroot");
    }
}
