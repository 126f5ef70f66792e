using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Shared.Windows;

[SupportedOSPlatform("windows")]
public static class SharedWindowsHelper
{
    /// <summary>The NetBIOS name of the domain the machine is in (its own name outside a domain).</summary>
    public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
}
