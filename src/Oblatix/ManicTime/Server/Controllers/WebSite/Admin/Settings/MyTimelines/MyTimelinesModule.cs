/*
 * Autofac module registering the timeline merge service with one shared instance per lifetime
 * scope.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class MyTimelinesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // ReSharper disable once RedundantTypeArgumentsOfMethod
        builder.RegisterType<MyTimelinesControllerService>().InstancePerLifetimeScope();
    }
}
