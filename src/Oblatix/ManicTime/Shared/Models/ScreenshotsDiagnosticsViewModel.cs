namespace Oblatix.ManicTime.Shared.Models;

/// <summary>The screenshot diagnostics of a tracking database.</summary>
public class ScreenshotsDiagnosticsViewModel
{
}
