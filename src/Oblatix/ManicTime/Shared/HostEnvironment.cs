namespace Oblatix.ManicTime.Shared;

public enum HostEnvironmentType
{
    Console,
    WindowsService,
}

public static class HostEnvironment
{
    /// <summary>
    /// Console unless the start sets WindowsService.
    /// </summary>
    public static HostEnvironmentType Type { get; set; } = HostEnvironmentType.Console;
}
