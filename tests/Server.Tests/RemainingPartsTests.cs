using System.Diagnostics;
using System.Net.Http.Headers;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.UserDataMoving.Target;
using Xunit;

namespace Server.Tests;

public class RemainingPartsTests
{
    [Fact]
    public async Task UiRequestsReachTheirActionAuthenticatedOrUntouched()
    {
        using var server = new TestServer();
        var admin = await server.ClientForAsync("admin", "pw");

        // A known request gives true only for a signed-in caller; an unknown request or an
        // anonymous caller gets false rather than an error.
        Assert.Equal("true", await (await admin.PostAsync("/ui-api/requests/PingUiRequest", null)).Content.ReadAsStringAsync());
        Assert.Equal("false", await (await admin.PostAsync("/ui-api/requests/Unknown", null)).Content.ReadAsStringAsync());
        Assert.Equal("false", await (await server.Client.PostAsync("/ui-api/requests/PingUiRequest", null)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task RequestLoggingLogsExactlyTheMatchingRequests()
    {
        using var server = new TestServer();
        var caller = server.Client;
        async Task<bool> LoggedAsync(object settings, string path, params (string, string)[] headers)
        {
            using (var updater = await server.Settings.GetUpdaterAsync())
            {
                var json = JObject.FromObject(settings);
                json["logAllDebugRequests"] = true;
                updater.Set("requestLogging", json);
                await updater.CommitAsync();
            }

            var request = new HttpRequestMessage(HttpMethod.Get, path) { Headers = { { "X-Request-ID", "1" } } };
            foreach (var (name, value) in headers)
                request.Headers.Add(name, value);
            await caller.SendAsync(request);
            // The log file grows across cases, so each case uses its own path and searches only
            // for it.
            return File.ReadAllLines(server.Logger.FilePath).Any(line => line.Contains($"Request GET {path} from"));
        }

        // A path filter matches the path with a trailing slash but not a child path; "*" matches
        // any suffix.
        Assert.True(await LoggedAsync(new { paths = new[] { "/api/timelines" } }, "/api/timelines/"));
        Assert.False(await LoggedAsync(new { paths = new[] { "/api/timelines" } }, "/api/timelines/x"));
        Assert.True(await LoggedAsync(new { paths = new[] { "/api/*" } }, "/api/x"));
        Assert.False(await LoggedAsync(new { paths = new[] { "/api/*" } }, "/other"));
        // An address that cannot be parsed is warned about and skipped, the other addresses still
        // apply, and alone it matches nothing.
        Assert.True(await LoggedAsync(new { addresses = new[] { "127.0.0.1", "not-an-address" } }, "/a1"));
        Assert.Contains(File.ReadAllLines(server.Logger.FilePath), line => line.Contains("WARNING") && line.Contains("not-an-address"));
        Assert.False(await LoggedAsync(new { addresses = new[] { "not-an-address" } }, "/a2"));
        Assert.True(await LoggedAsync(new { deviceNames = new[] { "pc1" } }, "/d1", ("ManicTime-Env-DeviceSystemName", "pc1")));
        Assert.False(await LoggedAsync(new { deviceNames = new[] { "pc1" } }, "/d2", ("ManicTime-Env-DeviceSystemName", "pc2")));
        Assert.True(await LoggedAsync(new { environmentIds = new[] { "e1" } }, "/e1", ("ManicTime-Env-EnvironmentId", "e1")));
        // An environment filter does not match a request without the header.
        Assert.False(await LoggedAsync(new { environmentIds = new[] { "e1" } }, "/e2"));

        caller = await server.ClientForAsync("admin", "pw");
        Assert.True(await LoggedAsync(new { paths = new[] { "/ui-api/license/check" } }, "/ui-api/license/check"));
        // The failing request is still logged, with its 500 status.
        Assert.Contains(File.ReadAllLines(server.Logger.FilePath), line => line.Contains("Request GET /ui-api/license/check from") && line.Contains(": 500"));
    }

    [Fact]
    public async Task SamplingSettingsDecideWhatIsKept()
    {
        using var server = new TestServer(TestSettings.Create(new { appInsights = new { sampling = new { percentage = 10, excludedCategories = new[] { "Important" } } } }));
        // At 10 percent, about 100 items are expected; the range allows for sampling randomness.
        Assert.InRange(int.Parse(await server.Client.GetStringAsync("/test/telemetry/other")), 30, 300);
        // Items in an excluded category are all kept.
        Assert.Equal("1000", await server.Client.GetStringAsync("/test/telemetry/important.things"));
    }

    [Fact]
    public void ExcludedCategoriesAndSeveritiesAreKeptWhole()
    {
        var kept = new List<ITelemetry>();
        // Severities of Warning and above are kept whole, like the excluded category.
        var processor = new ExtendedSamplingTelemetryProcessor(new Capture(kept), ["Important"], SeverityLevel.Warning);
        ITelemetry Trace(string category, SeverityLevel severity)
        {
            var trace = new TraceTelemetry("m", severity) { Properties = { ["CategoryName"] = category } };
            ((ISupportSampling)trace).SamplingPercentage = 10;
            return trace;
        }

        foreach (var telemetry in new[] { Trace("important.things", SeverityLevel.Information), Trace("other", SeverityLevel.Error), Trace("other", SeverityLevel.Information) })
            processor.Process(telemetry);

        // The first two are kept whole by category and by severity; the third keeps its 10
        // percent.
        Assert.Equal([100d, 100d, 10d], kept.Select(t => ((ISupportSampling)t).SamplingPercentage!.Value));
    }

    private sealed class Capture(List<ITelemetry> kept) : ITelemetryProcessor
    {
        public void Process(ITelemetry item) => kept.Add(item);
    }

    [Fact]
    public async Task JsonConsoleOptionWritesOneJsonObjectALine()
    {
        var settings = TestSettings.Create();
        // Runs the built server executable with its own settings file.
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Server"), ["--settings", settings.FilePath, "--json-console"]) { RedirectStandardOutput = true })!;
        var lines = new List<string>();
        while (await process.StandardOutput.ReadLineAsync() is { } line)
        {
            lines.Add(line);
            if (line.Contains("Listening on"))
                Process.Start("kill", ["-TERM", process.Id.ToString()]).WaitForExit();
        }

        // Every line is one JSON object whose error field is "Output".
        Assert.All(lines, line => Assert.Equal("Output", (string)JObject.Parse(line)["error"]!));
        Assert.EndsWith(" started.", (string)JObject.Parse(lines.Single(l => l.Contains("started")))["message"]!);
        Assert.EndsWith(" stopped.", (string)JObject.Parse(lines[^1])["message"]!);
    }

    [Fact]
    public async Task NdJsonStreamHasOneDocumentALine()
    {
        using var stream = new MemoryStream();
        await new[] { new { Name = "a", Count = 1 }, new { Name = "b", Count = 2 } }.ToAsyncEnumerable().WriteToNdJsonStreamAsync(stream);
        // Property names are camel-cased, and every document, the last one included, ends with a
        // newline.
        Assert.Equal("{\"name\":\"a\",\"count\":1}\n{\"name\":\"b\",\"count\":2}\n", System.Text.Encoding.UTF8.GetString(stream.ToArray()));
    }

    [Fact]
    public void TransferResourcesCarryEveryField()
    {
        var time = DateTimeOffset.UtcNow;
        var screenshot = ScreenshotDocumentsResource.Create("oidc", "env", time, 7);
        // The sequence is compared as a long.
        Assert.Equal(("oidc", "env", time, 7L), (screenshot.OpenIdConnectUserId, screenshot.EnvironmentId, screenshot.ScreenshotTime, screenshot.Sequence));

        var report = SharedReportResource.Create(new SharedReport { Id = 3, Hash = "h", Name = "n", TagCombinations = ["t"], BillableFilterType = 2 });
        Assert.Equal((3, "h", "n", "t", 2), (report.Id, report.Hash, report.Name, report.TagCombinations.Single(), report.BillableFilterType));
    }
}
