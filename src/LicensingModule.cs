/*
 * Registers one shared FileLicenseProvider, and LicenseStatusService as the single shared
 * LicenseValidator.
 */
using Autofac;

internal class LicensingModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<FileLicenseProvider>().SingleInstance();
        builder.RegisterType<LicenseStatusService>().As<LicenseValidator>().SingleInstance();
    }
}
