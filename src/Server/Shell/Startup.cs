using Autofac;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Oblatix.ManicTime.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Shell;

/// <summary>
/// The web host's pipeline: request logging, telemetry sampling, controllers with the Newtonsoft
/// JSON formatter, routing, bearer-token authentication, UI requests, authorization; a failed AssertAuthorized is answered with 403, a NotFoundException with 404, an OperationValidationException with 400 and its message.
/// </summary>
public class Startup(IContainer container)
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers().AddNewtonsoftJson();
        // No default scheme, not even the only one: a request is authenticated where the default
        // policy is asked for, by [Authorize] or by a UI request that needs it.
        AppContext.SetSwitch("Microsoft.AspNetCore.Authentication.SuppressAutoDefaultScheme", true);
        services.AddAuthentication().AddBearerToken();
        services.AddAuthorization(options => options.DefaultPolicy = new AuthorizationPolicyBuilder(BearerTokenDefaults.AuthenticationScheme).RequireAuthenticatedUser().Build());
        services.AddContainerKeyRepository(container);
        services.Configure<AppInsightsSamplingSettings>(options =>
        {
            if (container.Resolve<GlobalAppSettings>().GetSnapshot().Get<JObject>("appInsights.sampling") is { } sampling)
                new JsonSerializer().Populate(sampling.CreateReader(), options);
        });
        services.AddApplicationInsightsTelemetry(options =>
        {
            // No connection string and no Azure look-ups: nothing leaves this machine.
            options.ConnectionString = null;
            options.EnableQuickPulseMetricStream = false;
            options.EnableAzureInstanceMetadataTelemetryModule = false;
            options.EnableAppServicesHeartbeatTelemetryModule = false;
            options.EnableHeartbeat = false;
            // The appInsights.sampling settings decide what is kept, not the SDK's own sampling.
            options.EnableAdaptiveSampling = false;
        });
    }

    public void Configure(IApplicationBuilder app)
    {
        if (Directory.Exists(FileServer.RootDir))
            app.UseFileServer(new FileServerOptions { FileProvider = new PhysicalFileProvider(FileServer.RootDir) });
        app.UseMiddleware<RequestLoggingMiddleware>();
        app.ConfigureAppInsights();
        app.UseRouting();
        app.UseAuthentication();
        app.UseUi();
        app.UseMiddleware<RopcgResponseMiddleware>();
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (AuthorizationException) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
            }
            catch (NotFoundException) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
            }
            catch (OperationValidationException e) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsync(e.Message);
            }
        });
        app.UseAuthorization();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }
}
