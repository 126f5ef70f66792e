using Oblatix.ManicTime.Shared.CustomWorkTime;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>A settings object under one key; its defaults where the key is missing.</summary>
public class SettingsSection<T>(GlobalAppSettings settings, string key) where T : new()
{
    /// <summary>
    /// Completes at once. A missing key gives new T() with its property defaults, never null.
    /// </summary>
    public Task<T> GetOrDefaultAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(settings.GetSnapshot().Get<T>(key) ?? new T());
}

public class LeaveSettings
{
    public bool AutoAssignAnnualLeaveOnUserCreate { get; set; }
    public decimal DefaultNewUserLeave { get; set; }
}

public class WebAccessSettings
{
    public bool IsPersonalAccessEnabled { get; set; }
}

public enum DeleteOptions
{
    None,
}

public static class SettingsScopes
{
    /// <summary>
    /// The id becomes the scope key as a string, e.g. user 42 gives ("User", "42").
    /// </summary>
    public static SettingsScope User(int userId) => new("User", userId.ToString());
}


public static class CustomWorkTimeSettingsExtensions
{
    /// <summary>
    /// A missing key gives an empty list. The setter below writes the same key.
    /// </summary>
    public static List<UserCustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<List<UserCustomWorkTime>>("workTime.customWorkTime") ?? [];

    public static void SetWorkTimeCustomWorkTime(this GlobalAppSettingsUpdater updater, List<UserCustomWorkTime> customWorkTimes) =>
        updater.Set("workTime.customWorkTime", customWorkTimes);

}
