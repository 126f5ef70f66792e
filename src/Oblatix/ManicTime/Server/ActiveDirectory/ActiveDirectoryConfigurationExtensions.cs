/*
 * Registers WindowsActiveDirectoryApi as the one shared IActiveDirectoryApi on Windows; on any
 * other system the builder comes back unchanged.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

public static class ActiveDirectoryConfigurationExtensions
{
    public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
    {
        if (OperatingSystem.IsWindows())
            builder.RegisterType<WindowsActiveDirectoryApi>().As<IActiveDirectoryApi>().SingleInstance();

        return builder;
    }
}
