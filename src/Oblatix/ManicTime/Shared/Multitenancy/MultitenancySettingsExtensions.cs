using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public static class MultitenancySettingsExtensions
{
    /// <summary>"multitenancy.enabled": the server hosts many tenants (the cloud mode).</summary>
    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot settings) => settings.Get<bool>("multitenancy.enabled");
}
