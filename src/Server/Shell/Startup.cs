using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Oblatix.ManicTime.Server.Web;

namespace Server.Shell;

/// <summary>The web host's pipeline: controllers with the Newtonsoft JSON formatter, routing, authentication and authorization.</summary>
public class Startup
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers().AddNewtonsoftJson();
    }

    public void Configure(IApplicationBuilder app)
    {
        if (Directory.Exists(FileServer.RootDir))
            app.UseFileServer(new FileServerOptions { FileProvider = new PhysicalFileProvider(FileServer.RootDir) });
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }
}
