using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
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

/// <summary>How many of 1000 Information traces of a category, each of its own operation, the web host's telemetry chain keeps.</summary>
public class TelemetryController(TelemetryConfiguration configuration) : Controller
{
    [HttpGet("test/telemetry/{category}")]
    public int Kept(string category)
    {
        var channel = new CountingChannel();
        configuration.DefaultTelemetrySink.TelemetryChannel = channel;
        var client = new TelemetryClient(configuration);
        for (var i = 0; i < 1000; i++)
            client.TrackTrace(new TraceTelemetry("m", SeverityLevel.Information) { Context = { Operation = { Id = i.ToString() } }, Properties = { ["CategoryName"] = category } });
        return channel.Count;
    }

    private sealed class CountingChannel : ITelemetryChannel
    {
        public int Count;
        public bool? DeveloperMode { get; set; }
        public string? EndpointAddress { get; set; }
        public void Send(ITelemetry item) => Count++;
        public void Flush() { }
        public void Dispose() { }
    }
}
