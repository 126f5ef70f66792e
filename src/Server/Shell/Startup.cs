using Autofac;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Web;

namespace Server.Shell;

/// <summary>
/// The web host's pipeline: controllers with the Newtonsoft JSON formatter, routing, bearer-token
/// authentication, authorization; a failed AssertAuthorized is answered with 403, a NotFoundException with 404.
/// </summary>
public class Startup(IContainer container)
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers().AddNewtonsoftJson();
        services.AddAuthentication(BearerTokenDefaults.AuthenticationScheme).AddBearerToken();
        services.AddAuthorization();
        services.AddContainerKeyRepository(container);
    }

    public void Configure(IApplicationBuilder app)
    {
        if (Directory.Exists(FileServer.RootDir))
            app.UseFileServer(new FileServerOptions { FileProvider = new PhysicalFileProvider(FileServer.RootDir) });
        app.UseRouting();
        app.UseAuthentication();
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
        });
        app.UseAuthorization();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }
}
