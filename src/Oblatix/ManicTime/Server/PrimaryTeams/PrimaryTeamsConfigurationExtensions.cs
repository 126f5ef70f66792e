using Autofac;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamsConfigurationExtensions
{
    /// <summary>
    /// All three are singletons, so the observer and the startup service share one scheduler.
    /// </summary>
    public static ContainerBuilder RegisterPrimaryTeams(this ContainerBuilder builder)
    {
        builder.RegisterType<PrimaryTeamSavedObserver>().SingleInstance();
        builder.RegisterType<PrimaryTeamUpdater>().SingleInstance();
        builder.RegisterType<PrimaryTeamUpdaterScheduler>().SingleInstance();

        return builder;
    }
}
