using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>The screenshots on disk: one folder a user under the screenshots folder (the settings' folder, or Screenshots in the data folder).</summary>
public class ScreenshotsDiagnosticsService(GlobalAppSettings settings)
{
    public string ScreenshotsDir => settings.GetSnapshot().GetScreenshotsSettings().Dir ?? Path.Combine(settings.GetSnapshot().DataDir(), "Screenshots");

    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var dir = Path.Combine(ScreenshotsDir, userId);
        if (Directory.Exists(dir))
            Directory.Delete(dir, recursive: true);
        return Task.CompletedTask;
    }
}
