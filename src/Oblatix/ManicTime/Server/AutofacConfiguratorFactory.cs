using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Multitenancy;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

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
        builder.Populate(new ServiceCollection());
        builder.RegisterInstance(LoggerFactory.Create(logging => logging.AddProvider(new FileLoggerWriter(_settings.GetSnapshot().LogsDir())))).As<ILoggerFactory>();
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));
        builder.RegisterModule<AutofacRegistrationModule>();
        builder.RegisterModule<LicensingModule>();
        builder.RegisterModule<ManicTimeAuthenticationModule>();
        builder.RegisterModule<LinksModule>();
        builder.RegisterType<DocumentVersionSigner>().SingleInstance();
        if (_settings.GetSnapshot().MultitenancyEnabled())
            builder.RegisterType<CloudWebCatApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        else
            builder.RegisterType<HashedApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        builder.RegisterInstance(TimeProvider.System);
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        builder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().SingleInstance();
        builder.RegisterType<TeamDatabase>().SingleInstance();
        builder.RegisterType<LeaveService>().SingleInstance();
        builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
        builder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
        builder.RegisterType<NotificationService>().SingleInstance();
        builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
        builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        builder.RegisterType<TeamMembersChecker>();
        builder.RegisterType<VisibleUsersChecker>();
        builder.RegisterPrimaryTeams();
        builder.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();
        builder.Register(c => c.Resolve<TeamDatabase>().Saved).As<IObservable<TeamSaved>>();
        builder.RegisterModule<MyTimelinesModule>();
        builder.RegisterType<ServerTagTimelineService>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterType<ErrorHelper>().SingleInstance();
        builder.RegisterType<RequestTypeCache>().SingleInstance();
        builder.RegisterActiveDirectory();
        IContainer? container = null;
        builder.Register(_ => container!).As<IContainer>().ExternallyOwned();
        container = builder.Build();
        return new AutofacServiceProvider(container);
    }
}
