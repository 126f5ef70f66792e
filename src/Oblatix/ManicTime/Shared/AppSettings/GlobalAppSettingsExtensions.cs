namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Typed reads of fixed settings keys, with their defaults. Relative paths are resolved against
/// the settings file's folder.
/// </summary>
public static class GlobalAppSettingsExtensions
{
    public static string DataDir(this IGlobalAppSettingsSnapshot settings) =>
        Path.Combine(settings.BaseDir, settings.Get<string>("dataDir") ?? "Data");

    public static string LogsDir(this IGlobalAppSettingsSnapshot settings) =>
        Path.Combine(settings.BaseDir, settings.Get<string>("logsDir") ?? "Logs");

    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<DateTime?>("minActivityDate");

    public static string Url(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<string>("server.url") ?? "http://127.0.0.1:8080";
}
