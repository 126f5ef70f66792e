using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

/// <summary>The directory the users come from (Windows only).</summary>
public interface IActiveDirectoryApi
{
}

[SupportedOSPlatform("windows")]
public class WindowsActiveDirectoryApi : IActiveDirectoryApi
{
}
