/*
 * Adds Application Insights sampling to the telemetry chain when a percentage is configured. The
 * category and severity processor is put ahead of the standard sampling processor so it sees each
 * item first. The chain is then built and the settings are logged.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
    {
        var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>()!.Value;
        // A null percentage fails this pattern, as does 150, so nothing is set up; 0 through 100
        // inclusive qualify.
        if (settings.Percentage is >= 0 and <= 100D)
        {
            var builder = app.ApplicationServices.GetService<TelemetryConfiguration>()!.DefaultTelemetrySink.TelemetryProcessorChainBuilder;
            if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel != null)
            {
                builder.Use(next => new ExtendedSamplingTelemetryProcessor(next, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
            }

            // Excluded types are passed as one comma list, e.g. Event and Exception become
            // Event,Exception.
            builder.UseSampling(settings.Percentage.Value, settings.ExcludedTypes == null ? null : string.Join(",", settings.ExcludedTypes));

            builder.Build();

            var logger = app.ApplicationServices.GetService<ILoggerFactory>()!.CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!);

            logger.LogInformation("Sampling enabled: " + settings.ToJson());
        }

        return app;
    }
}
