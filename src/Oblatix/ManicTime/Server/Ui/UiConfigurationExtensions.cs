/*
 * Adds the UI request authentication middleware to the pipeline and returns the builder for
 * chaining.
 */
using Microsoft.AspNetCore.Builder;

namespace Oblatix.ManicTime.Server.Ui
{
    public static class UiConfigurationExtensions
    {
        public static IApplicationBuilder UseUi(this IApplicationBuilder app)
        {
            return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
        }
    }
}
