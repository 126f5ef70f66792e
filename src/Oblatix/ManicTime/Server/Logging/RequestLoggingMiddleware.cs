using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Logging;

/// <summary>
/// Logs the requests that the "requestLogging" settings select, with their answer's status; the
/// matcher is made anew when the settings change.
/// </summary>
public class RequestLoggingMiddleware(RequestDelegate next, GlobalAppSettings settings, ILogger<RequestMatcher> logger)
{
    private (RequestLoggingSettings Settings, RequestMatcher Matcher)? _current;

    public async Task Invoke(HttpContext context)
    {
        var requestLoggingSettings = settings.GetSnapshot().Get<RequestLoggingSettings>("requestLogging") ?? RequestLoggingSettings.Default;
        var current = _current;
        if (current == null || !current.Value.Settings.AreEqualTo(requestLoggingSettings))
            _current = current = (requestLoggingSettings, RequestMatcher.Create(() => logger.IsEnabled(LogLevel.Debug), requestLoggingSettings, logger));

        try
        {
            await next(context);
        }
        catch when (!context.Response.HasStarted)
        {
            // The server answers a request that throws with 500.
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            throw;
        }
        finally
        {
            if (current.Value.Matcher.IsMatch(context))
                logger.LogInformation("Request {Method} {Path} from {Address}: {StatusCode}", context.Request.Method, context.Request.Path, context.Connection.RemoteIpAddress, context.Response.StatusCode);
        }
    }
}
