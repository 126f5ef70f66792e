using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Server.Shell;

// The application log is one for the process, so servers under test run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// The program's own web host, started as Program starts it, on a free port of 127.0.0.1, with the
/// test assembly's controllers as additional controllers.
/// </summary>
internal sealed class TestServer : IDisposable
{
    public TestServer(GlobalAppSettings? settings = null)
    {
        Settings = settings ?? TestSettings.Create();
        CipherKeyLoader.LoadKey();
        CipherKeyLoader.LoadIv();
        Logger = new FileLoggerWriter(Settings.GetSnapshot().LogsDir());
        ApplicationLog.Initialize(Logger);
        Controller = new WebHostController(Settings, Logger, () => TimeSpan.Zero);
        Url = Controller.Initialize<Startup>(new ServerStartupArguments(), [typeof(TestServer).Assembly], start: true)!;
        Client = new HttpClient { BaseAddress = new Uri(Url) };
    }

    public GlobalAppSettings Settings { get; }
    public FileLoggerWriter Logger { get; }
    public WebHostController Controller { get; }
    public string Url { get; }
    public HttpClient Client { get; }

    public Task<HttpResponseMessage> SignInAsync(string username, string password) =>
        Client.PostAsync("/api/token", new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "password", ["username"] = username, ["password"] = password }));

    /// <summary>A client that sends the bearer token of that user.</summary>
    public async Task<HttpClient> ClientForAsync(string username, string password)
    {
        var response = await SignInAsync(username, password);
        response.EnsureSuccessStatusCode();
        var client = new HttpClient { BaseAddress = Client.BaseAddress };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["accessToken"]!);
        return client;
    }

    public void Dispose()
    {
        Controller.Stop("test");
        Controller.Shutdown();
    }
}
