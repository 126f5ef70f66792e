using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public enum ApplicationMode
{
    Standard,
    PersonalAccounts,
}

public interface IMultitenancySettings
{
    bool Enabled { get; }
    ApplicationMode ApplicationMode { get; }
}
