using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Server.Multitenancy;

/// <summary>"multitenancy.enabled" and "multitenancy.applicationMode" (Standard unless set).</summary>
public class MultitenancySettings(GlobalAppSettings settings) : IMultitenancySettings
{
    public bool Enabled => settings.GetSnapshot().MultitenancyEnabled();
    public ApplicationMode ApplicationMode => settings.GetSnapshot().Get<ApplicationMode?>("multitenancy.applicationMode") ?? ApplicationMode.Standard;
}
