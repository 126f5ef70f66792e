using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>Screenshot settings; a null Dir is the default folder, a null KeepDays keeps them all.</summary>
public class ScreenshotsSettings(bool enabled, string? dir, string? logOnAs, int? keepDays, bool backupSettings)
{
    public bool Enabled { get; } = enabled;
    public string? Dir { get; } = dir;
    public string? LogOnAs { get; } = logOnAs;
    public int? KeepDays { get; } = keepDays;
    public bool BackupSettings { get; } = backupSettings;
}

/// <summary>The screenshot settings under "screenshots.settings"; off unless set.</summary>
public static class ScreenshotsSettingsExtensions
{
    private const string Key = "screenshots.settings";

    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<ScreenshotsSettings>(Key) ?? new ScreenshotsSettings(false, null, null, null, true);

    public static void SetScreenshotsSettings(this GlobalAppSettingsUpdater updater, ScreenshotsSettings screenshotsSettings) =>
        updater.Set(Key, screenshotsSettings);

    /// <summary>Turns screenshots on or off and keeps the rest.</summary>
    public static void SetScreenshotsEnabled(this GlobalAppSettingsUpdater updater, bool enabled)
    {
        var current = updater.GetScreenshotsSettings();
        updater.SetScreenshotsSettings(new ScreenshotsSettings(enabled, current.Dir, current.LogOnAs, current.KeepDays, current.BackupSettings));
    }
}
