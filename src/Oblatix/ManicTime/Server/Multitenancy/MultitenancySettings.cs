using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Server.Multitenancy;

/// <summary>"multitenancy.enabled" and "multitenancy.applicationMode" (Standard unless set).</summary>
public class MultitenancySettings(IGlobalAppSettingsSnapshot settings) : IMultitenancySettings
{
    public bool Enabled => settings.MultitenancyEnabled();
    public ApplicationMode ApplicationMode => settings.Get<ApplicationMode?>("multitenancy.applicationMode") ?? ApplicationMode.Standard;
}
