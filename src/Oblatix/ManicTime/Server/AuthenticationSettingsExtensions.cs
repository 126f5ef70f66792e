using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

public static class AuthenticationSettingsExtensions
{
    /// <summary>"authentication.type": ManicTime (password users, the default), Windows or OpenIdConnect.</summary>
    public static string AuthenticationType(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<string>("authentication.type") ?? "ManicTime";
}
