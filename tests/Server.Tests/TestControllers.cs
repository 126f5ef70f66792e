using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Shared.Ui;

namespace Server.Tests;

/// <summary>A UI request that asks for sign-in.</summary>
[UiRequest(Access = UiRequestAccess.Authenticated)]
public class PingUiRequest;

/// <summary>The UI requests action, as a plug-in gives it: tells whether the caller is authenticated.</summary>
public class UiRequestsController : Controller
{
    [HttpPost("ui-api/requests/{requestName}")]
    public bool Post(string requestName) => User.Identity?.IsAuthenticated == true;
}

/// <summary>The telemetry processors of the web host, in order.</summary>
public class TelemetryController(TelemetryConfiguration configuration) : Controller
{
    [HttpGet("test/telemetry")]
    public string[] Get() => configuration.DefaultTelemetrySink.TelemetryProcessors.Select(p => p.GetType().Name).ToArray();
}
