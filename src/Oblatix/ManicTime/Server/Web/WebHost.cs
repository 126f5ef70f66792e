using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// The ASP.NET Core host over the root container: its own registrations go into a child lifetime
/// scope, so controllers and middleware resolve the container's singletons.
/// </summary>
public sealed class WebHost(ILifetimeScope container, IGlobalAppSettingsSnapshot settings) : IWebHost, IDisposable
{
    private IHost? _host;

    public string? Url { get; private set; }

    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class
    {
        // ClearProviders drops the default logging providers, so framework entries go only to the
        // log file.
        _host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container))
            .ConfigureLogging(logging => logging.ClearProviders().AddProvider(fileLoggerWriter))
            .ConfigureWebHostDefaults(web => web
                .UseUrls(settings.Url())
                .ConfigureServices(services =>
                {
                    var parts = services.AddControllers().PartManager.ApplicationParts;
                    // Adds each extra assembly and this one unless it is already a part, so no
                    // controller assembly is registered twice.
                    foreach (var assembly in additionalControllerAssemblies.Append(typeof(WebHost).Assembly).Where(a => parts.OfType<AssemblyPart>().All(p => p.Assembly != a)))
                        parts.Add(new AssemblyPart(assembly));
                })
                .UseStartup(_ => (TStartup)ActivatorUtilities.CreateInstance(new AutofacServiceProvider(container), typeof(TStartup))))
            .Build();
    }

    public bool Start()
    {
        // Initialize must run first; otherwise _host is null and this throws.
        _host!.Start();
        // Only the first bound address is kept when the setting gives several.
        Url = _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        ApplicationLog.WriteInfo("Listening on " + Url);
        return true;
    }

    public void Stop(string reason)
    {
        ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
        // Blocks the caller for up to 30 seconds while the host shuts down.
        _host?.StopAsync(TimeSpan.FromSeconds(30)).Wait();
    }

    public void Dispose() => _host?.Dispose();
}
