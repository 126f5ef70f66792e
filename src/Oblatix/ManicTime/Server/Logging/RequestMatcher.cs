/*
 * Decides, per HTTP request, whether it should be logged. Create turns RequestLoggingSettings into
 * sets and parsed path patterns, and drops unparseable IP addresses with a warning. IsMatch
 * requires every filter to pass, and a null filter accepts all requests. debugLogEnabled is a
 * delegate, so the current debug level is read on each request.
 */
using System.Net;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Logging;

public class RequestMatcher(

    Func<bool> debugLogEnabled,
    bool logAllDebugRequests,
    IReadOnlySet<IPAddress>? addresses,
    IReadOnlySet<string>? deviceNames,
    IReadOnlySet<string>? environmentIds,
    RequestMatcherPath[]? paths
)
{
    public static RequestMatcher Create(
        Func<bool> debugLogEnabled, RequestLoggingSettings requestLoggingSettings, ILogger<RequestMatcher> logger
    ) {
        // If every configured address is invalid, the address set is empty rather than null, so
        // the address filter then rejects every request.
        return new RequestMatcher(
            debugLogEnabled: debugLogEnabled,
            logAllDebugRequests: requestLoggingSettings.LogAllDebugRequests,
            addresses: requestLoggingSettings.Addresses == null
                ? null
                : requestLoggingSettings.Addresses.Select(ipAddress => {
                    if (IPAddress.TryParse(ipAddress, out var ip)) {
                        return ip;
                    }

                    logger.LogWarning("Invalid IP address {address}. It will be ignored", ipAddress);

                    // The null entry is removed by OfType<IPAddress> below.
                    return null;
                }).OfType<IPAddress>().ToHashSet(),
            deviceNames: requestLoggingSettings.DeviceNames?.ToHashSet(),
            environmentIds: requestLoggingSettings.EnvironmentIds?.ToHashSet(),
            paths: requestLoggingSettings.Paths?.Select(RequestMatcherPath.Parse).ToArray()
        );
    }

    public bool IsMatch(HttpContext context) {
        return MatchDebug(context) && MatchAddress(context) && MatchPath(context.Request.Path)
            && MatchHeader(context, "ManicTime-Env-DeviceSystemName", deviceNames)
            && MatchHeader(context, "ManicTime-Env-EnvironmentId", environmentIds);
    }


    private bool MatchDebug(HttpContext context) {
        // A request passes if debug logging is on, or if logAllDebugRequests is set and the
        // request carries an X-Request-ID header.
        return debugLogEnabled() || (logAllDebugRequests && context.Request.Headers.ContainsKey("X-Request-ID"));
    }

    private bool MatchAddress(HttpContext context) {
        return addresses == null
            || (context.Connection.RemoteIpAddress is { } remoteIp && addresses.Contains(remoteIp));
    }

    private bool MatchPath(string path) {
        // Trailing slashes are removed, so "/api/timelines/" matches a pattern of
        // "/api/timelines".
        var requestPath = path.TrimEnd('/');

        return paths == null || paths.Any(p => p.Matches(requestPath));
    }

    private bool MatchHeader(HttpContext context, string headerName, IReadOnlySet<string>? headerValues) {
        // StringValues.ToString joins multiple header values with commas, so a repeated header
        // must match as the joined string. The set comparison is case-sensitive.
        return headerValues == null
            || (context.Request.Headers.TryGetValue(headerName, out var headerValue)
                && headerValues.Contains(headerValue.ToString())
            );
    }
}
