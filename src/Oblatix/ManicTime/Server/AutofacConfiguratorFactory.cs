using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server;

/// <summary>Builds the root container that the web host and the startup services resolve from.</summary>
public class AutofacConfiguratorFactory
{
    private readonly GlobalAppSettings _settings;
    private readonly ServerStartupArguments _arguments;

    private AutofacConfiguratorFactory(GlobalAppSettings settings, ServerStartupArguments arguments)
    {
        _settings = settings;
        _arguments = arguments;
    }

    public static AutofacConfiguratorFactory Create(GlobalAppSettings settings, ServerStartupArguments arguments) => new(settings, arguments);

    public IServiceProvider Configure()
    {
        var builder = new ContainerBuilder();
        builder.RegisterInstance(_settings);
        builder.RegisterInstance(_arguments);
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterType<WebHost>().As<IWebHost>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();
        builder.RegisterType<StorageConfigurationStartupService>().AsSelf().As<IStartupService>().SingleInstance();
        builder.RegisterType<ScreenshotStorageConfigurationService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<DocumentDatabase>().SingleInstance();
        builder.Populate(new ServiceCollection().AddLogging(logging => logging.AddProvider(new FileLoggerWriter(_settings.GetSnapshot().LogsDir()))));
        builder.RegisterModule<AutofacRegistrationModule>();
        builder.RegisterModule<LicensingModule>();
        builder.RegisterType<DocumentVersionSigner>().SingleInstance();
        if (_settings.GetSnapshot().MultitenancyEnabled())
            builder.RegisterType<CloudWebCatApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        else
            builder.RegisterType<HashedApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        return new AutofacServiceProvider(builder.Build());
    }
}
