/*
 * Registers LicenseResolver and ClientLicenseSettingsUpdater with Autofac, each as one shared
 * instance per container.
 */
using Autofac;

public class AutofacRegistrationModule: Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LicenseResolver>().SingleInstance();
        builder.RegisterType<ClientLicenseSettingsUpdater>().SingleInstance();
    }
}
