using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;
using Xunit;

namespace Server.Tests;

public class StartTests
{
    [Fact]
    public async Task WebHostControllerAnswersHttpAndCreatesItsFolders()
    {
        // Declared outside the using so that the log file can be read after disposal, by which
        // time it holds "Application stopped.".
        var server = new TestServer();
        using (server)
        {
            // The test settings use port 0, so only the loopback host is fixed and the port is
            // chosen at start.
            Assert.StartsWith("http://127.0.0.1:", server.Url);
            Assert.Equal(System.Net.HttpStatusCode.NotFound, (await server.Client.GetAsync("/unknown")).StatusCode);
            Assert.True(File.Exists(Path.Combine(server.Settings.GetSnapshot().DataDir(), "server.db")));
        }

        Assert.Contains("Application stopped.", File.ReadAllText(server.Logger.FilePath));
    }

    [Fact]
    public async Task CommittedSettingIsReadBackAndReachesSubscribers()
    {
        var settings = TestSettings.Create();
        IGlobalAppSettingsSnapshot? notified = null;
        using var subscription = settings.Subscribe(s => notified = s);

        using (var updater = await settings.GetUpdaterAsync())
        {
            updater.Set("server.url", "http://127.0.0.1:5000");
        }
        // Disposing an updater without CommitAsync drops the change and notifies no subscriber.
        Assert.Null(notified);
        Assert.Equal("http://127.0.0.1:0", settings.GetSnapshot().Url());

        using (var updater = await settings.GetUpdaterAsync())
        {
            updater.Set("server.url", "http://127.0.0.1:5001");
            await updater.CommitAsync();
        }

        Assert.Equal("http://127.0.0.1:5001", notified?.Url());
        // A fresh instance over the same file sees the value, so committing writes the file.
        Assert.Equal("http://127.0.0.1:5001", new GlobalAppSettings(settings.FilePath).GetSnapshot().Url());
    }

    [Fact]
    public void MissingSettingsFileMeansDefaults()
    {
        // The folder name is a new GUID, so no settings file exists there.
        var snapshot = new GlobalAppSettings(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "settings.json")).GetSnapshot();
        Assert.Equal("http://127.0.0.1:8080", snapshot.Url());
        Assert.Equal(Path.Combine(snapshot.BaseDir, "Data"), snapshot.DataDir());
        Assert.Null(snapshot.MinActivityDate());
    }

    [Fact]
    public async Task StartupServiceControllerStartsAndStopsTheStartedServices()
    {
        var started = new RecordingService(fail: false);
        var failing = new RecordingService(fail: true);
        var controller = new StartupServiceController([started, failing]);

        // A service that throws on start does not make StartAllServicesAsync throw, and it is
        // never stopped.
        await controller.StartAllServicesAsync(CancellationToken.None);
        Assert.True(started.IsRunning);

        await controller.StopAllServicesAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
        Assert.False(started.IsRunning);
        Assert.Equal(0, failing.Stops);
    }

    private sealed class RecordingService(bool fail) : IStartupService
    {
        public bool IsRunning { get; private set; }
        public int Stops { get; private set; }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            if (fail)
                throw new InvalidOperationException("fails to start");
            IsRunning = true;
            return Task.FromResult(StartupServiceStartResult.Started);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Stops++;
            IsRunning = false;
            return Task.CompletedTask;
        }
    }
}
